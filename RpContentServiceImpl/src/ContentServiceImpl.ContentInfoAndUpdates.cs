/*
 * Forwards content reads and updates to RpContentService, opening a new ContentServiceClient on
 * each call and closing it in a finally block. Replies are converted into schema result types, and
 * service faults become ContentFault errors. GetContentSummaries parses the filter and omission
 * strings, lets a language from the filters replace the caller's, and maps each returned
 * ContentInfo to a ContentSummary. The single-item read and the updates wrap one ContentInfo
 * through PopulateContentResult. The updates check their arguments first, then run the remote call
 * between PrepareForContentJob and CleanupContentJob, setting the shared job status message under
 * its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Compilation;

using CD = Velneto.RetailPlatform.CommonDefs;
using KRSSWS = VelnetoRSSWebServices;
using KSV = VelnetoRSSWebServices.Caching;
using KTA = Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using STY = Velneto.RetailPlatform.Styles;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using System.ServiceModel;

using KSchema = VelnetoRSSWebServicesSchema;
using LSchema = VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.ContentGlyphinator;
using BOF = Velneto.RetailPlatform.BusinessObjects.BOFactory;
using System.Security.Policy;
using VelnetoRSSWebServicesSchema;
using Newtonsoft.Json;
using System.ServiceModel.Channels;
using System.Net.Http;
using System.Net.Http.Headers;
using Velneto.RetailPlatform.KeyVaultAccessor;


using KStrg = VelnetoRSSWebServicesStorage;



namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
		#region Public Service Methods

		public ContentSummaryResults GetContentSummaries(string submitterId, string languageStr, string filters, 
				int startingOffset, int maxNumberToGet, string omit)
		{
			// The signature text is built once so the entry log and every error log for this call
			// show the same argument values.
			string sig = string.Format("GetContentSummaries(\"{0}\",\"{1}\",\"{2}\",{3},{4},\"{5}\")", 
				submitterId, languageStr, filters, startingOffset, maxNumberToGet, omit);
			Log.LogDebug("Entering {0}", sig);

			// Stays null when GetContentEx2 returns null, so the caller then gets null rather than
			// an empty result.
			ContentSummaryResults csr = null;
			// Declared outside the try so the finally block can close whatever was created.
			ContentServiceClient contentServiceClient = null;
			try
			{
                // Convert language string to enum, without validation.
                Velneto.RetailPlatform.ContentService.ServiceRef.Language language = ConvertLanguage(languageStr,false);

                // Default submitterId if empty.
                if ((submitterId == null) || (submitterId.Length == 0))
				{
					// An empty string is treated the same as null, so both fall back to
					// DefaultSubmitterId.
					submitterId = DefaultSubmitterId;
				}

				// The client must exist before CreateFilterList, which receives it as an argument.
				contentServiceClient = new ContentServiceClient();

                // Convert filter string into a list of Filter instances.
                //   Noting that some Filters have an implicit or explicit language, adjust the language we use
                //   to call GetContent if a filter that specifies some other language exists.
				List<Filter> filterList = CreateFilterList(filters, language, contentServiceClient);

                // The parsed Omit value goes straight to GetContentEx2 and is not used anywhere
                // else in this method.
                Omit omitValue = ParseOmissionList(omit);

                // The language found in the filters only takes effect through the switch below.
                Language implicitOrExplicitFilterLanguage = GetFilterLanguage(filterList);

                // Unspecified, Default and AutomaticClientApplication from the filters mean no filter language
                // was set, so the caller's language stays in force; any other filter language
                // replaces it.
                switch (implicitOrExplicitFilterLanguage)
                {
                    case Language.Unspecified:
                    case Language.Default:
                    case Language.AutomaticClientApplication:
                        break;
                    default:
						// Both the filter language and the original string are logged, so the
						// override can be traced later.
						Log.LogInfo("Using filter language({0}) instead of passed language({1})", implicitOrExplicitFilterLanguage, languageStr);
                        language = implicitOrExplicitFilterLanguage;
                        break;
                }



                // Call GetContent service method and build an instance of ContentSummaryResults.
                GetContentResponse gcr = GetContentEx2(contentServiceClient, submitterId, language, filterList, startingOffset, maxNumberToGet, omitValue);
                // A null response skips all result building.
                if (gcr != null)
                {
                    csr = new ContentSummaryResults();

					// The list is created even when gcr.Content is empty, so a successful call
					// with no matches returns an empty Contents rather than null.
					csr.Contents = new ContentSummaries();

					// Do not return BaseURI.
					csr.BaseURI = null;
					// Taken from the response's AvailableContentCount rather than
					// gcr.Content.Length, so it can differ from the number of summaries added
					// below.
					csr.ContentCount = gcr.AvailableContentCount;
					// Echoes the response's StartingIndex rather than the requested
					// startingOffset.
					csr.StartingOffset = gcr.StartingIndex;

					for (int i = 0; i < gcr.Content.Length; i++)
					{
						ContentInfo ci = gcr.Content[i];

						ContentSummary cs = new ContentSummary();

						cs.Id = ci.Id;
						cs.LocalizedName = ci.LocalizedName;
						cs.GlyphURL = ci.GlyphURL;
						// Designs stays null when the source has none, so an absent list and an
						// empty one remain distinguishable.
						if (ci.Designs != null)
						{
							cs.Designs = new Designs();
							foreach (DesignRef thisDesign in ci.Designs)
							{
								// Only Identifier and GroupingType are copied, and the
								// GroupingType enum becomes its name string through ToString.
								cs.Designs.Add(new Design{ Identifier = thisDesign.Identifier, GroupingType = thisDesign.GroupingType.ToString() });
							}
						}
						// Collections follows the same rule: it is left null when the source is
						// null, and otherwise the ids are copied in order.
						if (ci.ContentCollections != null)
						{
							cs.Collections = new KSchema.Ids();
							cs.Collections.AddRange(ci.ContentCollections);
						}

						csr.Contents.Add(cs);
					}
                }
            }
			catch(FaultException<ContentServiceFault> fault)
			{
				// Remote faults are mapped here. InvalidFilter becomes a USER FilterString fault
				// that quotes the caller's raw filter string, and any other code goes to
				// ThrowAsContentFault with the submitter id and no content id.
				Log.LogErr("{0}: FaultException from RpContentService - ErrorCode = {1}, Message = {2}", 
						sig, fault.Detail.ErrCode, fault.Detail.Message);
				if (fault.Detail.ErrCode == ContentServiceError.InvalidFilter)
				{
					Velneto.RetailPlatform.ContentService.ContentFault.Throw
						(ErrorClass.USER, ErrorCode.FilterString, "Invalid filter string \"{0}\"", filters);
				}
				else
				{
					// At this point submitterId already holds DefaultSubmitterId if the caller
					// passed null or empty.
					ThrowAsContentFault(fault, null, submitterId);
				}
				return null;
			}
			catch (FaultException<Velneto.RetailPlatform.ContentService.ContentFault>)
			{
				// A FaultException<ContentFault> raised inside the try is rethrown as it is.
				// Without this clause, the general Exception catch below would turn it into an
				// UncategorizedError.
				throw;
			}
			catch (Exception ex)
			{
				// The full exception is logged, but the caller only receives a GENERAL,
				// UncategorizedError fault with a fixed message.
				Log.LogException(ex, "{0}: Unexpected exception, msg={1}", sig, ex.Message);
				Velneto.RetailPlatform.ContentService.ContentFault.Throw
					(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				// Runs on success and on every fault path; contentServiceClient is still null if construction
				// failed, so Close must accept null.
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving {0}", sig);
			return csr;
		}

		/// <summary>
		/// Reads one content item as SuperSubmitterId, whatever the caller is. The result is shaped
		/// like a one-item page, or is null if the service returns no ContentInfo.
		/// </summary>
		public ContentResults GetContentInfo(string contentId, string languageStr)
		{	
			Log.LogDebug("Entering GetContentInfo() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);

            ContentResults cr = null;


            ContentServiceClient contentServiceClient = null;


			try
			{
                
				// These checks sit inside the try, unlike in the update methods. Faults raised
				// here therefore also pass through the catch clauses below.
				if (contentId == null)
				{
					Log.LogConcern("GetContentInfo: null content id");
					ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
				}
				if (contentId.Length == 0)
				{
					Log.LogConcern("GetContentInfo: empty content id");
					ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
				}

				Velneto.RetailPlatform.ContentService.ServiceRef.Language language = ConvertLanguage(languageStr, false);
				// SuperSubmitterId is used here rather than DefaultSubmitterId, which
				// GetContentSummaries uses.
				string submitterId = SuperSubmitterId;

				contentServiceClient = new ContentServiceClient();

				ContentInfo ci = contentServiceClient.GetContentInfo(submitterId, language, contentId);
                if (ci != null)
                {
                    cr = new ContentResults();

                    cr.Contents = new ContentDescriptions();

                    // A count of 1 and an offset of 0 describe a single-item page, so callers can
                    // treat this like a summaries page.
                    cr.ContentCount = 1;
                    cr.StartingOffset = 0;

                    // PopulateContentResult builds the full description. The same helper is used
                    // by every update method, so reads and updates return the same shape.
                    ContentDescription contentDesc = PopulateContentResult(ci);


                    cr.Contents.Add(contentDesc);



                }





            }


            catch (FaultException<ContentServiceFault> fault)
			{
				Log.LogErr("GetContentInfo: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				// Unlike GetContentSummaries, the content id is passed to ThrowAsContentFault and
				// the submitter id is not.
				ThrowAsContentFault(fault, contentId, null);
				return null;
			}
			catch (FaultException<ContentFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.LogException(ex, "GetContentInfo: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving GetContentInfo() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);
			return cr;
		}

        /// <summary>
        /// Arguments are checked before the job is prepared and before any client is created, so a
        /// rejected request starts no job. Popularity 0 is accepted and -1 is rejected; there is no
        /// upper bound. No cached objects are expired after this update.
        /// </summary>
        public ContentResults UpdateContentPopularity(string languageStr, string contentId, int updatedPopularity)
        {
            Log.LogDebug("Entering UpdateContentPopularity() with content id = \"{0}\", language = \"{1}\", updatedPopularity = \"{2}\".", contentId, languageStr, updatedPopularity);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentPopularity: null content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
            }
            if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentPopularity: empty content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
            }
            // Only negative values are refused; any non-negative int, including int.MaxValue, goes
            // on to the service.
            if (updatedPopularity < 0)
            {
                Log.LogConcern("UpdateContentPopularity: new popularity value out of range");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidPopularityValue, "invalid popularity value");
            }

            // Converted outside the try, so an exception from ConvertLanguage here is not turned
            // into a ContentFault or recorded by CleanupContentJob.
            Language language = ConvertLanguage(languageStr, false);

            ContentResults contentResults = null;

            ContentServiceClient contentServiceClient = null;
            // The same job name is passed to PrepareForContentJob and to every CleanupContentJob
            // call, so both refer to the same job.
            string contentJob = "Update Specific Content Popularity";
            // Called before the try. If it throws, no CleanupContentJob runs and no client is
            // closed, because none has been created yet.
            PrepareForContentJob(contentJob);
            try
            {
                //There will not be a submitterID passed
                //There will not need to be a 'default' submitterID as it is only for updating currently
                string submitterId = SuperSubmitterId;

                contentServiceClient = new ContentServiceClient();
                // mContentJobStatusMessage is instance state shared with other job methods, and
                // each method here writes it only while holding mContentJobStatusLockObject.
                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Update Specific Content Popularity started";
                }

                // The service returns the updated ContentInfo. A null reply leaves contentResults
                // null, but the job is still cleaned up as a success.
                ContentInfo ci = contentServiceClient.UpdateContentInfoPopularity(submitterId, language, contentId, updatedPopularity);
                if (ci != null)
                {
                    contentResults = new ContentResults();

                    contentResults.Contents = new ContentDescriptions();

                    contentResults.ContentCount = 1;
                    contentResults.StartingOffset = 0;

                    ContentDescription contentDesc = PopulateContentResult(ci);

                    contentResults.Contents.Add(contentDesc);
                }
                // Success cleanup passes a null message. It sits at the end of the try, so it is
                // reached only after every step above has completed.
                CleanupContentJob(contentJob, null);
            }
            catch (FaultException<ContentServiceFault> fault)
            {
                // The job is cleaned up with the fault's code and message before logging and
                // rethrowing, so the job state is closed before the fault leaves.
                CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
                Log.LogErr("UpdateContentPopularity: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                        fault.Detail.ErrCode, fault.Detail.Message);
                ThrowAsContentFault(fault, contentId, null);
            }
            catch (FaultException<ContentFault> fault)
            {
                CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentPopularity: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				throw fault;
			}
			catch (Exception ex)
            {
                // This four-argument overload hands the exception itself to the cleanup instead of
                // a formatted message.
                CleanupContentJob(contentJob, null, null, ex);
				Log.LogException(ex, "UpdateContentPopularity: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
            }
            finally
            {
                Close(contentServiceClient);
            }
            Log.LogDebug("Leaving UpdateContentPopularity() with content id = \"{0}\", language = \"{1}\", updatedPopularity = \"{2}\".", contentId, languageStr, updatedPopularity);
            // Reached only on the normal path, returning null if the service gave back no
            // ContentInfo.
            return contentResults;
        }

		/// <summary>
		/// Follows the same job flow as UpdateContentPopularity, but also expires cached objects
		/// tied to the updated content's Usage after a successful update.
		/// </summary>
		public ContentResults UpdateContentBulkAvailable(string languageStr, string contentId, bool updatedBulkAvailable)
		{
			Log.LogDebug("Entering UpdateContentBulkAvailable() with content id = \"{0}\", language = \"{1}\", updatedBulkAvailable = \"{2}\"", contentId, languageStr, updatedBulkAvailable);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentBulkAvailable: null content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
            }
            if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentBulkAvailable: empty content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
            }
            // No validation of the updated bulk availability value because a boolean has no range validation.
            Language language = ConvertLanguage(languageStr, false);

            ContentResults contentResults = null;

			ContentServiceClient contentServiceClient = null;
			string contentJob = "Update Specific Content Bulk Availability";
			PrepareForContentJob(contentJob);
			try
            {
                //There will not be a submitterID passed
                //There will not need to be a 'default' submitterID as it is only for updating currently
                string submitterId = SuperSubmitterId;
                contentServiceClient = new ContentServiceClient();
                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Update Specific Content Bulk Availability started";
                }

                ContentInfo ci = contentServiceClient.UpdateContentInfoBulkAvailable(submitterId, language, contentId, updatedBulkAvailable);
                if (ci != null)
                {
                    contentResults = new ContentResults();

                    contentResults.Contents = new ContentDescriptions();

                    contentResults.ContentCount = 1;
                    contentResults.StartingOffset = 0;

                    ContentDescription contentDesc = PopulateContentResult(ci);

                    contentResults.Contents.Add(contentDesc);
                    // The expiry key is a dot followed by the updated content's Usage. It runs
                    // only when the service returned a ContentInfo, and it runs before success
                    // cleanup, so an exception here takes the failure cleanup path.
                    ExpireCachedObjects("." + ci.Usage);
                }
                CleanupContentJob(contentJob, null);
			}
			catch (FaultException<ContentServiceFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentBulkAvailable: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				ThrowAsContentFault(fault, contentId, null);
			}
			catch (FaultException<ContentFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentBulkAvailable: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				throw fault;
			}
			catch (Exception ex)
			{
				CleanupContentJob(contentJob, null, null, ex);
				Log.LogException(ex, "UpdateContentBulkAvailable: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving UpdateContentBulkAvailable() with content id = \"{0}\", language = \"{1}\", updatedBulkAvailable = \"{2}\"", contentId, languageStr, updatedBulkAvailable);
            return contentResults;
        }

		/// <summary>
		/// retailSiteIdentifiers must not be null, because its Count is read by the entry log
		/// before any check and outside the try.
		/// </summary>
		public ContentResults UpdateContentRetailSites(string languageStr, string contentId, List<string> retailSiteIdentifiers)
		{
			Log.LogDebug("Entering UpdateContentRetailSites() with content id = \"{0}\", language = \"{1}\", retailSiteIdentifiers.Count = \"{2}\"", 
						 contentId, languageStr, retailSiteIdentifiers.Count);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentRetailSites: null content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
            }
            if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentRetailSites: empty content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
            }
            Language language = ConvertLanguage(languageStr, false);

            ContentResults contentResults = null;

			ContentServiceClient contentServiceClient = null;
			string contentJob = "Update Specific Content Retail Sites";
			PrepareForContentJob(contentJob);
			try
            {
                //There will not be a submitterID passed
                //There will not need to be a 'default' submitterID as it is only for updating currently
                string submitterId = SuperSubmitterId;

                contentServiceClient = new ContentServiceClient();
				lock (mContentJobStatusLockObject)
				{
					mContentJobStatusMessage = "Update Specific Content Retail Sites started";
				}

                // The list is copied to an array for the service call. An empty list is not
                // rejected and is sent as an empty array.
                ContentInfo ci = contentServiceClient.UpdateContentInfoRetailSites(submitterId, language, contentId, retailSiteIdentifiers.ToArray());
                if (ci != null)
                {
                    contentResults = new ContentResults();

                    contentResults.Contents = new ContentDescriptions();

                    contentResults.ContentCount = 1;
                    contentResults.StartingOffset = 0;

                    ContentDescription contentDesc = PopulateContentResult(ci);

                    contentResults.Contents.Add(contentDesc);
                    // Cached objects for the content's Usage are expired only after the service
                    // reports a result, and before the job is marked complete.
                    ExpireCachedObjects("." + ci.Usage);
                }
                CleanupContentJob(contentJob, null);
			}
			catch (FaultException<ContentServiceFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentRetailSites: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				ThrowAsContentFault(fault, contentId, null);
			}
			catch (FaultException<ContentFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentRetailSites: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				throw fault;
			}
			catch (Exception ex)
			{
				CleanupContentJob(contentJob, null, null, ex);
				Log.LogException(ex, "UpdateContentRetailSites: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving UpdateContentRetailSites() with content id = \"{0}\", language = \"{1}\", retailSiteIdentifiers.Count = \"{2}\"", 
						 contentId, languageStr, retailSiteIdentifiers.Count);
            return contentResults;
        }

		/// <summary>
		/// countryCodes must not be null: its Count is read in the entry log before validation,
		/// outside the try. The codes themselves are not checked here.
		/// </summary>
		public ContentResults UpdateContentCountries(string languageStr, string contentId, List<string> countryCodes)
		{
			Log.LogDebug("Entering UpdateContentCountries() with content id = \"{0}\", language = \"{1}\", countryCodes.Count = \"{2}\"", 
						 contentId, languageStr, countryCodes.Count);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentCountries: null content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
            }
            if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentCountries: empty content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
            }
            Language language = ConvertLanguage(languageStr, false);

            ContentResults contentResults = null;

            ContentServiceClient contentServiceClient = null;
			string contentJob = "Update Specific Content Countries";
			PrepareForContentJob(contentJob);

			try
            {
                //There will not be a submitterID passed
                //There will not need to be a 'default' submitterID as it is only for updating currently
                string submitterId = SuperSubmitterId;
                contentServiceClient = new ContentServiceClient();
				lock (mContentJobStatusLockObject)
				{
					mContentJobStatusMessage = "Update Specific Content Countries started";
				}

                // The country codes are sent in list order as an array, and an empty list reaches
                // the service unchanged.
                ContentInfo ci = contentServiceClient.UpdateContentInfoCountries(submitterId, language, contentId, countryCodes.ToArray());
                if (ci != null)
                {
                    contentResults = new ContentResults();

                    contentResults.Contents = new ContentDescriptions();

                    contentResults.ContentCount = 1;
                    contentResults.StartingOffset = 0;

                    ContentDescription contentDesc = PopulateContentResult(ci);

                    contentResults.Contents.Add(contentDesc);
                    // Uses the same cache expiry key as the bulk availability and retail site
                    // updates, namely a dot followed by the returned content's Usage.
                    ExpireCachedObjects("." + ci.Usage);
                }
                CleanupContentJob(contentJob, null);
			}
			catch (FaultException<ContentServiceFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentCountries: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				ThrowAsContentFault(fault, contentId, null);
			}
			catch (FaultException<ContentFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentCountries: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				throw fault;
			}
			catch (Exception ex)
			{
				CleanupContentJob(contentJob, null, null, ex);
				Log.LogException(ex, "UpdateContentCountries: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving UpdateContentCountries() with content id = \"{0}\", language = \"{1}\", countryCodes.Count = \"{2}\"", 
						 contentId, languageStr, countryCodes.Count);
            return contentResults;
        }

		/// <summary>
		/// Two language strings are converted separately: languageStr is passed as the call's
		/// language, and translationLanguageStr is passed alongside the new text. The new text must
		/// be non-null and non-empty, but whitespace-only text passes. No cached objects are
		/// expired after this update.
		/// </summary>
		public ContentResults UpdateContentTranslation(string languageStr, string contentId, string translationLanguageStr, string updatedTranslation)
        {
			Log.LogDebug("Entering UpdateContentTranslation() with content id = \"{0}\", language = \"{1}\", translationLanguage = \"{2}\", updatedTranslation = \"{3}\".",
					     contentId, languageStr, translationLanguageStr, updatedTranslation);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentTranslation: null content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "null content id");
            }
            if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentTranslation: empty content id");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidContentId, "empty content id");
            }
            if (updatedTranslation == null)
            {
                Log.LogConcern("UpdateContentPopularity: null updated translation");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidTranslation, "null updated translation");
            }
            // Reached with a non-null value only, so this separately rejects the empty string with
            // the same InvalidTranslation code.
            if (updatedTranslation != null && updatedTranslation.Length == 0)
            {
                Log.LogConcern("UpdateContentTranslation: empty updated translation");
                ContentFault.Throw(ErrorClass.USER, ErrorCode.InvalidTranslation, "empty updated translation");
            }
            Language language = ConvertLanguage(languageStr, false);

            // Both conversions use the same non-validating call, so this method does no further
            // check on either language.
            Language translationLanguage = ConvertLanguage(translationLanguageStr, false);

            ContentResults contentResults = null;

			ContentServiceClient contentServiceClient = null;
			string contentJob = "Update Specific Content Translation";
			PrepareForContentJob(contentJob);
			try
			{
                //There will not be a submitterID passed
                //There will not need to be a 'default' submitterID as it is only for updating currently
                string submitterId = SuperSubmitterId;

                contentServiceClient = new ContentServiceClient();
				lock (mContentJobStatusLockObject)
				{
					mContentJobStatusMessage = "Update Specific Content Translation started";
				}

                // Returns the updated ContentInfo. As in the other updates, a null reply means an
                // empty (null) result but a successful job cleanup.
                ContentInfo ci = contentServiceClient.UpdateContentInfoTranslation(submitterId, language, contentId, translationLanguage, updatedTranslation);
                if (ci != null)
                {
                    contentResults = new ContentResults();

                    contentResults.Contents = new ContentDescriptions();

                    contentResults.ContentCount = 1;
                    contentResults.StartingOffset = 0;

                    ContentDescription contentDesc = PopulateContentResult(ci);

                    contentResults.Contents.Add(contentDesc);
                }
                CleanupContentJob(contentJob, null);
            }
			catch (FaultException<ContentServiceFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentTranslation: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				ThrowAsContentFault(fault, contentId, null);
			}
			catch (FaultException<ContentFault> fault)
			{
				CleanupContentJob(contentJob, $"FaultException from Content Service - ErrorCode = {fault.Detail.ErrCode}, Message = {fault.Detail.Message}");
				Log.LogErr("UpdateContentTranslation: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
						fault.Detail.ErrCode, fault.Detail.Message);
				throw fault;
			}
			catch (Exception ex)
			{
				CleanupContentJob(contentJob, null, null, ex);
				Log.LogException(ex, "UpdateContentTranslation: Unexpected exception, msg={0}", ex.Message);
				ContentFault.Throw(ErrorClass.GENERAL, ErrorCode.UncategorizedError, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
			}
			Log.LogDebug("Leaving UpdateContentTranslation() with content id = \"{0}\", language = \"{1}\", translationLanguage = \"{2}\", updatedTranslation = \"{3}\".",
						 contentId, languageStr, translationLanguageStr, updatedTranslation);
            return contentResults;
        }

		#endregion
	}

}
