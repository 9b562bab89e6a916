/*
 * Queries design content from the remote content service and returns it as a page of
 * ContentResults. Most entry points follow the same steps: convert the language, use
 * DefaultSubmitterId when no submitter is given, open a ContentServiceClient, build a filter list
 * from the caller's filter string plus added usage, design, product or sibling filters, call
 * GetContent, and map each returned item through PopulateContentResult. GetContentForDesigns also
 * masks and re-sorts popularity using GetSortMask, and GetSpecificContentDesigns simply delegates
 * to it. GetContentForDesignWithSearchOptions skips the filter list and calls the client directly.
 * A service fault with InvalidFilter becomes a ContentFault InvalidFilter, and other service
 * faults go to ThrowAsContentFault. Any other exception becomes GeneralFailure, and the client is
 * closed in every finally block.
 */
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentServiceSchema;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using Velneto.RetailPlatform.Styles;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using VelnetoRSSWebServices.Caching;
using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>
        /// Returns one page of designs of a single usage type. An empty or null designType falls
        /// back to UsageType.LAYOUT_DESIGN. Any other value only has to parse as a DesignUsageType
        /// name, and the string itself, not the parsed value, is what goes into the USAGE filter.
        /// The method returns null if GetContent returns null.
        /// </summary>
        public ContentResults GetDesigns(
            string designType,
            string[] productDescIds,
            string submitterId,
            string languageStr,
            string filters,
            int startingOffset, int maxNumberToGet)
        {
            // A null productDescIds array is logged as an empty string, so the log does not tell
            // null apart from an empty array.
            Log.LogDebug($"GetDesigns() with designType=\"{designType}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            ContentResults contentResult = null;
            ContentServiceClient contentServiceClient = null;

            try
            {
                // The language is converted before the client exists, so if this fails the finally
                // block calls Close with a null client.
                Language language = ConvertLanguage(languageStr);

                // A null or empty submitter is replaced with the service default. Whitespace
                // counts as a real submitter id here.
                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                if (designType == null || designType.Length == 0)
                {
                    designType = UsageType.LAYOUT_DESIGN;
                }
                else
                {
                    // make sure design type converts into a valid DesignUsageType
                    if (!System.Enum.TryParse(designType, out DesignUsageType _))
                    {
                        Log.LogConcern($"GetDesigns: designType parameter \"{designType}\" is invalid. It must be a string that can be parsed into the enum {typeof(DesignUsageType).FullName}");
                        ContentFault.Throw(ErrorClass.Concern, ErrorCode.UnexpectedException, "Unexpected exception");
                    }
                }

                contentServiceClient = new ContentServiceClient();

                // The caller's filter string is turned into Filter objects. The client is passed
                // in because CreateFilterList takes it as an argument.
                List<Filter> filterList = CreateFilterList(filters, language, contentServiceClient);

                // Create a filter for the design type
                bool checkUsageMatch = false;
                // A caller-supplied USAGE filter is allowed only when its Id equals designType
                // exactly, by case-sensitive string comparison. For example, with designType
                // "LAYOUT", a USAGE "LAYOUT" filter is kept and a second one is not added, while a
                // USAGE "layout" filter is rejected as InvalidFilter.
                foreach (Filter filter in filterList)
                {
                    if (filter.Grouping == GroupingType.USAGE)
                    {
                        if (filter.Id == designType)
                        {
                            checkUsageMatch = true;
                        }
                        else
                        {
                            Log.LogConcern($"GetDesigns does not accept filters of type USAGE");
                            ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidFilter, "GetDesigns does not accept filters of type USAGE");
                        }
                    }
                }
                if (!checkUsageMatch)
                {
                    // Exactly one USAGE filter is added when the caller supplied none, so the
                    // query is always limited to this design type.
                    filterList.Add(new Filter() { Grouping = GroupingType.USAGE, Id = designType });
                }

                // Add the productDescIds filters
                if (productDescIds != null)
                {
                    foreach (string productDescId in productDescIds)
                    {
                        // Each product id is handed to AddProductFilters, which receives the list
                        // by ref and appends to it in array order.
                        AddProductFilters(productDescId, ref filterList);
                    }
                }

                // Paging is passed through to GetContent. A null response skips building results,
                // so the method returns null rather than an empty ContentResults.
                GetContentResponse getContentResponse = GetContent(contentServiceClient, submitterId, language, filterList, startingOffset, maxNumberToGet);
                if (getContentResponse != null)
                {
                    // ContentCount is the service's total of available items, not the size of this
                    // page. StartingOffset echoes the index the service actually used.
                    contentResult = new ContentResults
                    {
                        Contents = new ContentDescriptions(),
                        ContentCount = getContentResponse.AvailableContentCount,
                        StartingOffset = getContentResponse.StartingIndex
                    };
                    // Items keep the service's order here, because GetDesigns applies no
                    // popularity sort.
                    for (int i = 0; i < getContentResponse.Content.Length; ++i)
                    {
                        ContentDescription content = PopulateContentResult(getContentResponse.Content[i]);
                        contentResult.Contents.Add(content);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ContentServiceFault> fe)
            {
                // The fault detail from the remote service is logged before it is translated into
                // a ContentFault.
                Log.LogErr($"GetDesigns: FaultException from RpContentService - ErrorCode = {fe.Detail.ErrCode}, Message = {fe.Detail.Message}");
                if (fe.Detail.ErrCode == ContentServiceError.InvalidFilter)
                {
                    ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidFilter, "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(fe, null, submitterId);
                }
                // This is reached only if the translation calls above return instead of throwing.
                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw; //just the rethrow the ContentFault
            }
            catch (Exception e)
            {
                // The caller sees only the generic message, while the exception and its message go
                // to the log.
                Log.LogException(e, $"GetDesigns: Unexpected exception, msg={e.Message}");
                ContentFault.Throw(ErrorClass.Error, ErrorCode.GeneralFailure, "Unexpected exception");
            }
            finally
            {
                // Close runs on every path, including early failures where the client was never
                // created and is still null.
                Close(contentServiceClient);
            }
            // The leaving log runs only on the normal path, so fault paths do not write it, unlike
            // the two methods that log in their finally blocks.
            Log.LogDebug($"Leaving GetDesigns() with designType=\"{designType}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            return contentResult;
        }

        /// <summary>
        /// Chooses a popularity mask from the first ENHANCEMENT filter whose lowercased Id is in
        /// exactly one of AtHomeProducts and InStoreProducts. Filters of any other grouping are
        /// ignored.
        /// </summary>
        private uint GetSortMask(List<Filter> filters)
        {
            foreach (var filter in filters.Where(f => f.Grouping == GroupingType.ENHANCEMENT))
            {
                // Ids are lowercased before the lookup, so the two sets only match if their
                // entries are stored in lowercase.
                bool atHome = AtHomeProducts.Contains(filter.Id.ToLower());
                bool inStore = InStoreProducts.Contains(filter.Id.ToLower());
                // A product found in both sets, or in neither, gives no clear choice and is
                // skipped, so a later ENHANCEMENT filter can still decide the mask.
                if (atHome ^ inStore)
                {
                    // Keep only one 16-bit half of Popularity: an at-home product keeps the high
                    // half (ATHOMEMASK), an in-store product keeps the low half (INSTOREMASK).
                    // The two halves are never mixed in one sort.
                    return atHome ? ATHOMEMASK : INSTOREMASK;
                }
            }

            // When no filter decides, the caller leaves the service's order and popularity values
            // untouched.
            return NOSORTMASK;
        }

        /// <summary>
        /// Passes a null design type to GetContentForDesigns, so the ids are treated as LAYOUT
        /// designs and the USAGE filter equal to UsageType.LAYOUT_DESIGN is removed.
        /// </summary>
        public ContentResults GetSpecificContentDesigns(
            string[] generalContentDesignIds,
            string[] productDescIds,
            string submitterId,
            string languageStr,
            string filters,
            int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug($"Entering GetSpecificContentDesigns() with generalContentDesignIds=\"{(generalContentDesignIds != null ? string.Join(",", generalContentDesignIds) : "")}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            ContentResults contentResult = GetContentForDesigns(null, generalContentDesignIds, productDescIds, submitterId, languageStr, filters, startingOffset, maxNumberToGet);
            Log.LogDebug($"Leaving GetSpecificContentDesigns() with generalContentDesignIds=\"{(generalContentDesignIds != null ? string.Join(",", generalContentDesignIds) : "")}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            return contentResult;
        }

        /// <summary>
        /// Returns content belonging to specific design ids. At least one id is required, and null
        /// entries are rejected. Each id becomes a filter whose grouping is the design type. The
        /// returned page is re-sorted by masked popularity when GetSortMask finds an at-home or
        /// in-store product.
        /// </summary>
        public ContentResults GetContentForDesigns(
			string designType,
            string[] designIds,
            string[] productDescIds,
            string submitterId,
            string languageStr,
            string filters,
            int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug($"Entering GetContentForDesigns() with designType=\"{designType}\", designIds=\"{(designIds != null ? string.Join(",", designIds) : "")}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            ContentResults contentResult = null;
            ContentServiceClient contentServiceClient = null;

            try
            {
                Language language = ConvertLanguage(languageStr);

                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                // serviceDesignType is assigned either by the default branch or by TryParse. On a
                // failed parse it holds the enum default, but ContentFault.Throw follows on that
                // branch.
                DesignUsageType serviceDesignType;
                if (designType == null || designType.Length == 0)
                {
                    designType = UsageType.LAYOUT_DESIGN;
                    // The default string and the enum value are set together, so that the USAGE
                    // removal below and the grouping cast agree.
                    serviceDesignType = DesignUsageType.LAYOUT;
                }
                else if (!Enum.TryParse(designType, out serviceDesignType))
                {
                        Log.LogConcern($"GetContentForDesigns: designType parameter \"{designType}\" is invalid. It must be a string that can be parsed into the enum {typeof(DesignUsageType).FullName}");
                        ContentFault.Throw(ErrorClass.Concern, ErrorCode.UnexpectedException, "Unexpected exception");
                }

                contentServiceClient = new ContentServiceClient();

                List<Filter> filterList = CreateFilterList(filters, language, contentServiceClient);

                // Remove any usage filter of type design type
                foreach (var localFilter in filterList.Where(f => f.Grouping == GroupingType.USAGE && f.Id == designType).ToList())
                {
                    filterList.Remove(localFilter);
                }

                // Add the design id filters
                if (designIds != null && designIds.Length != 0)
                {
                    foreach (string designId in designIds)
                    {
                        // Only null is rejected, so an empty-string id still becomes a filter.
                        // Duplicate ids each add their own filter.
                        if (designId == null)
                        {
                            Log.LogConcern("GetContentForDesigns: null design id");
                            ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidId, "null design id");
                        }

                        // The DesignUsageType value is cast straight to GroupingType, so the two
                        // enums have to share numeric values for the grouping to mean the design
                        // type.
                        filterList.Add(new Filter()
                        {
                            Grouping = (GroupingType)serviceDesignType,
                            Id = designId
                        });
                    }
                }
                else
                {
                    // A null array and an empty array are both rejected before any call to the
                    // service.
                    Log.LogConcern("GetContentForDesigns: no design ids specified");
                    ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidId, "no design ids");
                }

                // Add the productDescIds filters
                if (productDescIds != null)
                {
                    foreach (string productDescId in productDescIds)
                    {
                        AddProductFilters(productDescId, ref filterList);
                    }
                }

                GetContentResponse getContentResponse = GetContent(contentServiceClient, submitterId, language, filterList, startingOffset, maxNumberToGet);
                if (getContentResponse != null)
                {
                    // sort by popularity if its at home or instore product
                    uint sortMask = GetSortMask(filterList);
                    if (sortMask != NOSORTMASK)
                    {
                        // Keep only the at home or in store word of popularity before sorting
                        getContentResponse.Content = getContentResponse.Content.Select(c =>
                                {
                                    // This writes the masked value back into each content item, so
                                    // Popularity is changed for good in the response and not only
                                    // for the sort key. The cast to int keeps the 32 bits, and
                                    // the sort reads them back unsigned, so bit 31 ranks highest.
                                    c.Popularity &= (int)sortMask;
                                    return c;
                                })
                            .OrderByDescending(c => (uint)c.Popularity).ToArray();
                    }

                    // Results are built from the masked and re-sorted Content when a sort was
                    // applied. Otherwise the service's order is kept.
                    contentResult = new ContentResults
                    {
                        Contents = new ContentDescriptions(),
                        ContentCount = getContentResponse.AvailableContentCount,
                        StartingOffset = getContentResponse.StartingIndex
                    };
                    for (int i = 0; i < getContentResponse.Content.Length; ++i)
                    {
                        // PopulateContentResult receives each item after masking, so any
                        // popularity it copies is the masked value.
                        ContentDescription content = PopulateContentResult(getContentResponse.Content[i]);
                        contentResult.Contents.Add(content);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ContentServiceFault> fe)
            {
                // Unlike GetDesigns, this catch block has no return, so if the translation
                // returns, control reaches the leaving log and returns the still-null
                // contentResult.
                Log.LogErr($"GetContentForDesigns: FaultException from RpContentService - ErrorCode = {fe.Detail.ErrCode}, Message = {fe.Detail.Message}");
                if (fe.Detail.ErrCode == ContentServiceError.InvalidFilter)
                {
                    ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidFilter, "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(fe, null, submitterId);
                }
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw; //just the rethrow the ContentFault
            }
            catch (Exception e)
            {
                // Unexpected errors are logged with the exception, and the caller gets a generic
                // GeneralFailure.
                Log.LogException(e, $"GetContentForDesigns: Unexpected exception, msg={e.Message}");
                ContentFault.Throw(ErrorClass.Error, ErrorCode.GeneralFailure, "Unexpected exception");
            }
            finally
            {
                Close(contentServiceClient);
            }
            Log.LogDebug($"Leaving GetContentForDesigns() with designType=\"{designType}\", designIds=\"{(designIds != null ? string.Join(",", designIds) : "")}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{submitterId}\", language=\"{languageStr}\", filters=\"{filters}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
            return contentResult;
        }

        /// <summary>
        /// Sends a structured SearchOptions query for one design straight to the client method of
        /// the same name. designType and designId are forwarded as given, without parsing or
        /// defaults. There is no language conversion or filter string, and the response is shaped
        /// by FormatContentResults.
        /// </summary>
        public ContentResults GetContentForDesignWithSearchOptions(
			string submitterId,
			SearchOptions searchOptions,
            string designType,
			string designId,
			int startingOffset,
			int maxNumberToGet)
		{
			// QuotedStringOrNull is used so the log can show null apart from an empty design type
			// or id.
			Log.LogDebug($"Entering GetContentForDesignWithSearchOptions() with submitterId=\"{submitterId}\", searchOptions={searchOptions}, designType = {QuotedStringOrNull(designType)}, designId = {QuotedStringOrNull(designId)}, startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");

			// This method calls the client itself rather than GetContent, so it checks the offset
			// and count here.
			if (startingOffset < 0)
			{
				Log.LogConcern($"GetContentForDesignWithSearchOptions: invalid startingOffset {startingOffset}");
				ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidOffset, $"Invalid startingOffset {startingOffset}");
			}
			// A negative count is rejected, and zero becomes int.MaxValue, so asking for 0 means
			// no limit on the page size.
			if (maxNumberToGet < 0)
				{
					Log.LogConcern($"GetContentForDesignWithSearchOptions: invalid maxNumberToGet {maxNumberToGet}");
					ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidCount, "Invalid count {0}", maxNumberToGet);
				}
			else if (maxNumberToGet == 0)
				{
					maxNumberToGet = int.MaxValue;	// 0 is a special case; return "everything" (well, a lot, anyway).
				}

			ContentServiceClient contentServiceClient = null;

			try
			{
				if (string.IsNullOrEmpty(submitterId))
				{
					submitterId = this.DefaultSubmitterId;
				}

				// The client is created only after the offset and count checks, so a rejected
				// argument never opens a client.
				contentServiceClient = new ContentServiceClient();

				// The possibly replaced maxNumberToGet and default submitter are what reach the
				// service.
				GetContentResponse getContentResponse = contentServiceClient.GetContentForDesignWithSearchOptions(submitterId, searchOptions, designType, designId, startingOffset, maxNumberToGet);
				// Returning from inside try still runs the finally block, so the client is closed
				// and the leaving log is written before the caller gets the result.
				return FormatContentResults(getContentResponse);
			}
			catch (System.ServiceModel.FaultException<ContentServiceFault> fe)
			{
				Log.LogErr($"GetContentForDesignWithSearchOptions: FaultException from RpContentService - ErrorCode = {fe.Detail.ErrCode}, Message = {fe.Detail.Message}");
				if (fe.Detail.ErrCode == ContentServiceError.InvalidFilter)
				{
					// There is no filter string to quote, so an InvalidFilter fault is reported as
					// invalid search options.
					ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidFilter, "Invalid search options");
				}
				else
				{
					ThrowAsContentFault(fe, null, submitterId);
				}
			}
			catch (System.ServiceModel.FaultException<ContentFault>)
			{
				throw; //just the rethrow the ContentFault
			}
			catch (Exception e)
			{
				Log.LogException(e, $"GetContentForDesignWithSearchOptions: Unexpected exception, msg={e.Message}");
				ContentFault.Throw(ErrorClass.Error, ErrorCode.GeneralFailure, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
				// The leaving log sits in finally, so it is written on success and on every fault
				// path.
				Log.LogDebug($"Leaving GetContentForDesignWithSearchOptions() with submitterId=\"{submitterId}\", searchOptions={searchOptions}, designType = {QuotedStringOrNull(designType)}, designId = {QuotedStringOrNull(designId)}, startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}.");
			}
			// Reached only when a catch block returns without throwing.
			return null;
		}

		/// <summary>
		/// Returns content that shares a design with contentId, expressed as an AFTERCARD filter on
		/// that id. contentId must be non-empty. No USAGE filter is added and no popularity sort is
		/// applied, so items keep the service's order.
		/// </summary>
		public ContentResults GetSiblingsInDesignForContent(
			string contentId,
			string[] productDescIds,
			string submitterId,
			string languageStr,
			string filters,
			int startingOffset, int maxNumberToGet)
		{
			// The call description is built once and reused by the entering log and the leaving
			// log in finally.
			string functionCall = $"GetSiblingsInDesignForContent() with contentId=\"{QuotedStringOrNull(contentId)}\", productDescIds=\"{(productDescIds != null ? string.Join(",", productDescIds) : "")}\", submitterId=\"{QuotedStringOrNull(submitterId)}\", languageStr=\"{QuotedStringOrNull(languageStr)}\", filters=\"{QuotedStringOrNull(filters)}\", startingOffset={startingOffset}, maxNumberToGet={maxNumberToGet}";
			Log.LogDebug($"Entering {functionCall}");

			ContentResults contentResult = null;
			ContentServiceClient contentServiceClient = null;

			try
			{
				// contentId is checked before the language conversion and before the client is
				// created, so an invalid id opens no client.
				if (String.IsNullOrEmpty(contentId))
				{
					Log.LogConcern("GetSiblingsInDesignForContent: null or empty content id");
					ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidId, "null or empty content id");
				}

				Language language = ConvertLanguage(languageStr);

				if (string.IsNullOrEmpty(submitterId))
				{
					submitterId = this.DefaultSubmitterId;
				}

				contentServiceClient = new ContentServiceClient();

				List<Filter> filterList = CreateFilterList(filters, language, contentServiceClient);

				// The AFTERCARD filter is appended after the caller's filters without any
				// duplicate check, so a caller-supplied AFTERCARD filter would sit alongside it.
				filterList.Add(new Filter() { Grouping = GroupingType.AFTERCARD, Id = contentId }); // sibling of contentId

				// Add the productDescIds filters
				if (productDescIds != null)
				{
					foreach (string productDescId in productDescIds)
					{
						AddProductFilters(productDescId, ref filterList);
					}
				}

				// A null response leaves contentResult null, which is then returned.
				GetContentResponse getContentResponse = GetContent(contentServiceClient, submitterId, language, filterList, startingOffset, maxNumberToGet);
				if (getContentResponse != null)
				{
					contentResult = new ContentResults
					{
						Contents = new ContentDescriptions(),
						ContentCount = getContentResponse.AvailableContentCount,
						StartingOffset = getContentResponse.StartingIndex
					};
					// Each item is mapped in service order into the result collection.
					for (int i = 0; i < getContentResponse.Content.Length; ++i)
					{
						ContentDescription content = PopulateContentResult(getContentResponse.Content[i]);
						contentResult.Contents.Add(content);
					}
				}
			}
			catch (System.ServiceModel.FaultException<ContentServiceFault> fe)
			{
				Log.LogErr($"GetSiblingsInDesignForContent: FaultException from RpContentService - ErrorCode = {fe.Detail.ErrCode}, Message = {fe.Detail.Message}");
				if (fe.Detail.ErrCode == ContentServiceError.InvalidFilter)
				{
					// The original filter string is quoted back in the InvalidFilter fault.
					ContentFault.Throw(ErrorClass.Concern, ErrorCode.InvalidFilter, "Invalid filter string \"{0}\"", filters);
				}
				else
				{
					ThrowAsContentFault(fe, null, submitterId);
				}
			}
			catch (System.ServiceModel.FaultException<ContentFault>)
			{
				throw; //just the rethrow the ContentFault
			}
			catch (Exception e)
			{
				Log.LogException(e, $"GetSiblingsInDesignForContent: Unexpected exception, msg={e.Message}");
				ContentFault.Throw(ErrorClass.Error, ErrorCode.GeneralFailure, "Unexpected exception");
			}
			finally
			{
				Close(contentServiceClient);
				// Logging in finally records the exit even when a fault is being thrown.
				Log.LogDebug($"Leaving {functionCall}");
			}
			return contentResult;
		}
	}
}
