/*
 * Handles search options and content categories for the content service. Search-option calls
 * forward to the remote content service through a client proxy created per call: an empty
 * submitter is replaced by the default, service faults are mapped to ContentFault, and the proxy
 * is closed in a finally block. Category and submitter cross-reference calls work directly on a
 * DLXEntities context, one per call, and copy entity rows into schema objects. Each
 * cross-reference row ties a submitter id to one category with a sort order and an enabled flag,
 * and deleting a category removes those rows first.
 */
using System;
using System.Collections.Generic;
using VelnetoRSSWebServicesSchema;
using Velneto.RetailPlatform.ContentService;
using System.Web.Configuration;

using SD = Velneto.RetailPlatform.BusinessObjects;
using CS = Velneto.RetailPlatform.ContentService;
using CSSR = Velneto.RetailPlatform.ContentService.ServiceRef;
using CP = Velneto.RetailPlatform.CommonDefs;
using KWS  = VelnetoRSSWebServicesSchema;
using KWSS = VelnetoRSSWebServicesStorage;
using System.Linq;
using KWSTA = Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using System.Data.Linq;
using System.ServiceModel;
using Microsoft.ApplicationInsights;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Velneto.RetailPlatform.ContentGlyphinator;

using Velneto.RetailPlatform;
using System.Net.Http;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Instr = Velneto.RetailPlatform.Instrumentation;

namespace RpContentServiceImpl
{
	public partial class ContentServiceImpl : IContentServiceImpl
	{
		public CS.SearchOptions UpdateSearchOptions(string submitterId, CS.SearchOptions searchOptions)
		{
			string traceParams = String.Format("UpdateSearchOptions() with submitterId=\"{0}\", searchOption={1}",
				QuotedStringOrNull(submitterId), searchOptions);
			Log.LogDebug("Entering {0}", traceParams);

			CS.SearchOptions updatedOptions = null;
			CSSR.ContentServiceClient svcProxy = null;

			try
			{
				// Both null and "" count as unspecified, so the remote service never receives an
				// empty submitter id from this method.
				if (submitterId == null || submitterId.Length == 0)
				{
					// If submitter is not specified, assume the default sumitter. This is not really
					// accurate, but this works better with assumptions in the current code.
					submitterId = DefaultSubmitterId;
				}
				svcProxy = new CSSR.ContentServiceClient();
				updatedOptions = svcProxy.UpdateSearchOptions(submitterId, searchOptions);
			}
			catch (FaultException<CSSR.ContentServiceFault> Wsfe)
			{
				Log.LogErr("UpdateSearchOptions: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
					Wsfe.Detail.ErrCode, Wsfe.Detail.Message);
				//lets find which type of error it is, and throw the correct exception
				ThrowAsContentFault(Wsfe, null, submitterId);
				// This return is reached only if ThrowAsContentFault returns without throwing, in
				// which case the caller gets null.
				return null;
			}
			catch (FaultException<ContentFault>)
			{
				// A FaultException<ContentFault> raised inside the try is rethrown unchanged so
				// the general handler below does not turn it into an InternalError fault.
				throw;
			}
			catch (Exception exc)
			{
				Log.LogException(exc, "UpdateSearchOptions: Unexpected exception, msg={0}", exc.Message);
				ContentFault.Throw(ErrorClass.Server, ErrorCode.InternalError, "Unexpected exception");
			}
			finally
			{
				Close(svcProxy);
			}
			Log.LogDebug("Leaving {0}", traceParams);
			return updatedOptions;
		}

		public ContentResults GetContentForSearchOptions(string submitterId, CS.SearchOptions searchOptions, int startingOffset, int maxNumberToGet)
		{
			Log.LogDebug("Entering GetContentForSearchOptions() with submitterId=\"{0}\", searchOptions={1}, startingOffset={2}, maxNumberToGet={3}.",
				submitterId, searchOptions, startingOffset, maxNumberToGet);

			// The checks run before the try block, so faults for bad arguments are not logged as
			// unexpected exceptions or rewrapped.
			if (startingOffset < 0)
			{
				Log.LogConcern("GetContentForSearchOptions: invalid startingOffset {0}", startingOffset);
				ContentFault.Throw(ErrorClass.Client, ErrorCode.InvalidOffset, "Invalid startingOffset {0}", startingOffset);
			}

			if (maxNumberToGet < 0)
			{
				Log.LogConcern("GetContentForSearchOptions: invalid maxNumberToGet {0}", maxNumberToGet);
				ContentFault.Throw(ErrorClass.Client, ErrorCode.InvalidCount, "Invalid count {0}", maxNumberToGet);
			}

			// A count of zero means no limit: the remote call is asked for up to Int32.MaxValue
			// items.
			if (maxNumberToGet == 0)
				maxNumberToGet = Int32.MaxValue;

			CSSR.ContentServiceClient svcProxy = null;

			try
			{
				if (submitterId == null || submitterId.Length == 0)
				{
					// If submitter is not specified, assume the default sumitter. This is not really
					// accurate, but this works better with assumptions in the current code.
					submitterId = DefaultSubmitterId;
				}
				svcProxy = new CSSR.ContentServiceClient();
				// The offset and count are passed through as given; the range actually returned is
				// reported back by the response's StartingIndex.
				CSSR.GetContentResponse contentResp = svcProxy.GetContentForSearchOptions(submitterId, searchOptions, startingOffset, maxNumberToGet);
				return FormatContentResults(contentResp);

			}
			catch (FaultException<CSSR.ContentServiceFault> Wsfe)
			{
				Log.LogErr("GetContentForSearchOptions: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
					Wsfe.Detail.ErrCode, Wsfe.Detail.Message);

				// Garbage input from the remote service is reported to our caller as a client-side
				// InvalidInput error; every other service error goes through ThrowAsContentFault.
				if (Wsfe.Detail.ErrCode == CSSR.ContentServiceError.garbageInput)
					ContentFault.Throw(ErrorClass.Client, ErrorCode.InvalidInput, "Invalid search options");
				else
				{
					//lets find which type of error it is, and throw the correct exception
					ThrowAsContentFault(Wsfe, null, submitterId);
				}
				return null;
			}
			catch (FaultException<ContentFault>)
			{
				throw;
			}
			catch (Exception exc)
			{
				Log.LogException(exc, "GetContentForSearchOptions: Unexpected exception, msg={0}", exc.Message);
				ContentFault.Throw(ErrorClass.Server, ErrorCode.InternalError, "Unexpected exception");
			}
			finally
			{
				Close(svcProxy);
				// Running in finally means this logs on every exit, including fault paths, and it
				// shows the submitter id after the default substitution.
				Log.LogDebug("Leaving GetContentForSearchOptions() with submitterId=\"{0}\", searchOptions={1}, startingOffset={2}, maxNumberToGet={3}.",
					submitterId, searchOptions, startingOffset, maxNumberToGet);
			}
			// Reached only if the fault-throwing call in a catch block returns instead of
			// throwing.
			return null;
		}

		/// <summary>
		/// Converts a remote content response into local ContentResults, one ContentDescription per
		/// item via PopulateContentResult; a null response gives null.
		/// </summary>
		private ContentResults FormatContentResults ( CSSR.GetContentResponse contentResp )
		{
			ContentResults results = null;
			
			if ( contentResp != null )
			{
				results = new ContentResults ();
				results.Contents = new ContentDescriptions ();
				// ContentCount is the total available on the service, not the number of items in
				// this page; for example, 3 items returned from offset 20 of 50 give ContentCount
				// 50, StartingOffset 20 and three entries.
				results.ContentCount = contentResp.AvailableContentCount;
				results.StartingOffset = contentResp.StartingIndex;

				// When the response is non-null, its Content array is read without a null check.
				for ( int i = 0; i < contentResp.Content.Length; i++ )
				{
					ContentDescription cdResult = PopulateContentResult ( contentResp.Content [i] );
					results.Contents.Add (cdResult);
				}
			}
			return results;
		}

		#region Content Category

		public List<VelnetoRSSWebServicesSchema.ContentCategory> GetContentCategories(string lang, int jtStartIndex, int jtPageSize, string jtSorting)
		{
			var language = ConvertLanguage(lang);

			var result = new List<VelnetoRSSWebServicesSchema.ContentCategory>();
			using (var ctx = new SD.DLXEntities())
			{
				// Categories are sorted by name before Skip and Take so that pages are stable; for
				// example, start 10 with size 5 returns the 11th to 15th names. Only Id and name
				// are copied.
				var query = ctx.ContentCategories.OrderBy(x => x.CategoryName).Skip(jtStartIndex).Take(jtPageSize);
				foreach (var item in query)
				{
					var cCategory = new VelnetoRSSWebServicesSchema.ContentCategory();
					cCategory.Id = item.Id;
					cCategory.CategoryName = item.CategoryName;
					result.Add(cCategory);
				}
				return result;
			}

		}

		public VelnetoRSSWebServicesSchema.ContentCategory CreateContentCategory(string contentcategoryName)
		{
			VelnetoRSSWebServicesSchema.ContentCategory cCategory = null;
			var traceParams = String.Format("CreateContentCategory(\"{0}\")", String.IsNullOrEmpty(contentcategoryName) ? "null or empty name" : contentcategoryName);
			Log.LogDebug("Entering {0}", traceParams);

			using (SD.DLXEntities db = new SD.DLXEntities())
			{
				var newCategory = new SD.ContentCategory();
				newCategory.CategoryName = contentcategoryName;
				// The new category is only queued here and gets its Id when SaveChanges runs
				// below.
				db.ContentCategories.AddObject(newCategory);

				// The trim applies only to the stored key, so the name passed in must match it
				// exactly, with no surrounding spaces of its own.
				var translation = db.Translations.Where(x => x.LookupKey.Trim() == contentcategoryName).Select(x => x.LookupKey);

				if (translation == null || translation.Count() <= 0)
				{
					// One placeholder translation is added per language code already present in
					// the table; for example, existing "en" and "de" rows give two new rows whose
					// text is the category name. If the table is empty, none are added.
					var languages = db.Translations.Select(lang => lang.LanguageCode).Distinct();
					foreach (var lang in languages)
					{
						var transdetail = new SD.Translation();
						transdetail.LanguageCode = lang;
						transdetail.LookupKey = contentcategoryName;
						transdetail.Text = contentcategoryName;
						transdetail.IsVelnetoInstalled = false;
						db.Translations.AddObject(transdetail);
					}
				}
				// A single SaveChanges commits the category and its translations together.
				db.SaveChanges();
				cCategory = new VelnetoRSSWebServicesSchema.ContentCategory { Id = newCategory.Id, CategoryName = newCategory.CategoryName };

			}
			Log.LogDebug("Leaving {0}", traceParams);
			return cCategory;
		}

		public VelnetoRSSWebServicesSchema.ContentCategory UpdateContentcategory(VelnetoRSSWebServicesSchema.ContentCategory cCategory)
		{
			VelnetoRSSWebServicesSchema.ContentCategory updatedCategory = null;
			string traceParams = String.Format("Entering UpdateContentcategory(\"{0}\")", cCategory.Id);
			Log.LogDebug("Entering {0}", traceParams);

			try
			{
				var id = cCategory.Id;
				using (var ctx = new SD.DLXEntities())
				{
					// The result is discarded, but the query loads the existing row into the
					// context, which ApplyCurrentValues needs in order to find an entry with the
					// same key. Single also throws if the Id does not exist, which ends up as an
					// InternalError fault.
					ctx.ContentCategories
					   .Include("ContentCategorySearchStarterXRefs")
					   .Include("ContentCategorySubmitterIdXRefs")
					   .Where(cc => cc.Id == id)
					   .Single();

					var newCC = new SD.ContentCategory();
					newCC.Id = id;
					newCC.CategoryName = cCategory.CategoryName;
					// Copies the scalar values of newCC, which is detached, onto the tracked entry
					// with the same key, so only the name changes in the stored row.
					ctx.ApplyCurrentValues<SD.ContentCategory>("ContentCategories", newCC);
					ctx.SaveChanges();
					updatedCategory = new VelnetoRSSWebServicesSchema.ContentCategory() { Id = newCC.Id, CategoryName = newCC.CategoryName };
				}

			}
			catch (Exception exc)
			{
				Log.LogException(exc, "UpdateContentcategory: Unexpected exception, msg={0}", exc.Message);
				ContentFault.Throw(ErrorClass.Server, ErrorCode.InternalError, "Unexpected exception");
			}

			Log.LogDebug("Leaving {0}.", traceParams);
			return updatedCategory;
		}

		public void DeleteContentCategory(string contentcategoryId)
		{
			// A non-numeric string throws a FormatException here, outside the try; a null string
			// converts to 0.
			var id = Convert.ToInt32(contentcategoryId);
			using (SD.DLXEntities db = new SD.DLXEntities())
			{
				try
				{
					// First throws if no category has this Id. The two Include calls load the
					// cross-reference rows so they can be deleted in the same save.
					var categoryToDelete = db.ContentCategories
						   .Include("ContentCategorySearchStarterXRefs")
						   .Include("ContentCategorySubmitterIdXRefs")
						   .Where(cc => cc.Id == id)
						   .First();
					//Delete other parent objects that are in db.
					foreach (var c in categoryToDelete.ContentCategorySearchStarterXRefs.ToArray())
					{
						// Each loop runs over a ToArray snapshot because DeleteObject removes the
						// row from the navigation collection that is being enumerated.
						db.DeleteObject(c);
					}
					foreach (var c in categoryToDelete.ContentCategorySubmitterIdXRefs.ToArray())
					{
						db.DeleteObject(c);
					}
					//Delete the content category
					db.DeleteObject(categoryToDelete);
					// Cross-reference rows and the category are removed in one SaveChanges, with
					// the dependants marked for deletion first.
					db.SaveChanges();

				}
				catch (Exception exc)
				{
					throw exc;
				}
			}
		}
		#endregion Content Category

		#region Content Category SubmitterId

		public List<VelnetoRSSWebServicesSchema.ContentCategorySubmitter> GetCategoriesForSubmitter(string submitterId, string lang, int jtStartIndex, int jtPageSize, string jtSorting)
		{
			var language = ConvertLanguage(lang);

			var result = new List<VelnetoRSSWebServicesSchema.ContentCategorySubmitter>();
			IQueryable<SD.ContentCategorySubmitterIdXRef> querysubmitter = null;
			using (var ctx = new SD.DLXEntities())
			{
				// A null or empty submitter id lists cross-references for every submitter.
				if ((submitterId != "") && (submitterId != null))
				{
					// Include loads each row's category so item.ContentCategory can be read in the
					// loop below. Sorting by submitter and then sort order keeps Skip and Take
					// paging consistent.
					querysubmitter = ctx.ContentCategorySubmitterIdXRefs.Include("ContentCategory")
									.Where(s => s.SubmitterId == submitterId)
									.OrderBy(f => f.SubmitterId).ThenBy(o => o.SortOrder).Skip(jtStartIndex).Take(jtPageSize);
				}
				else
				{
					querysubmitter = ctx.ContentCategorySubmitterIdXRefs.Include("ContentCategory")
									.OrderBy(f => f.SubmitterId).ThenBy(o => o.SortOrder).Skip(jtStartIndex).Take(jtPageSize);
				}
				foreach (var item in querysubmitter)
				{
					var submitter = new VelnetoRSSWebServicesSchema.ContentCategorySubmitter();
					submitter.Id = item.Id;
					submitter.SubmitterId = item.SubmitterId;
					submitter.SortOrder = item.SortOrder;
					submitter.IsEnabled = item.IsEnabled;
					// Each cross-reference row yields its own ContentCategorySubmitter whose
					// collection holds exactly one category.
					var ccategories = new VelnetoRSSWebServicesSchema.ContentCategoryCollection();
					ccategories.Add(new VelnetoRSSWebServicesSchema.ContentCategory { Id = item.ContentCategory.Id, CategoryName = item.ContentCategory.CategoryName });
					submitter.ContentCategories = ccategories;
					result.Add(submitter);
				}
				return result;
			}
		}

		public VelnetoRSSWebServicesSchema.ContentCategorySubmitter CreateContentCategorySubmitter(bool isEnabled, int sortOrder,
			string submitterId, string contentCategoryName, int contentCategoryId)
		{
			var traceParams = String.Format("CreateContentCategorySubmitter() with  IsEnabled=\"{0}\", SortOrder=\"{1}\", submitterId=\"{2}\", ContentCategoryName={3}.",
				isEnabled, sortOrder, QuotedStringOrNull(submitterId), QuotedStringOrNull(contentCategoryName));
			Log.LogDebug("Entering {0}", traceParams);

			VelnetoRSSWebServicesSchema.ContentCategorySubmitter createdSubmitter = null;

			using (SD.DLXEntities db = new SD.DLXEntities())
			{

				var sub = new SD.ContentCategorySubmitterIdXRef();
				sub.IsEnabled = isEnabled;
				sub.SortOrder = sortOrder;
				sub.SubmitterId = submitterId;
				// The category is found by name, not by contentCategoryId; Single throws if no
				// category has that name or if several do. Nothing here catches the exception.
				var cc = db.ContentCategories
							.Where(c => c.CategoryName == contentCategoryName)
							.Single();
				// Adding the new row to the tracked category's collection is what attaches it to
				// the context, so SaveChanges inserts it.
				cc.ContentCategorySubmitterIdXRefs.Add(sub);
				db.SaveChanges();

				createdSubmitter = new VelnetoRSSWebServicesSchema.ContentCategorySubmitter { Id = sub.Id, SubmitterId = sub.SubmitterId, IsEnabled = sub.IsEnabled, SortOrder = sub.SortOrder };
				var categories = new VelnetoRSSWebServicesSchema.ContentCategoryCollection();
				// After the save, sub.Id is populated and sub.ContentCategory points to cc through
				// the relationship.
				categories.Add(new VelnetoRSSWebServicesSchema.ContentCategory { Id = sub.ContentCategory.Id, CategoryName = sub.ContentCategory.CategoryName });
				createdSubmitter.ContentCategories = categories;

			}
			Log.LogDebug("Leaving {0}", traceParams);
			return createdSubmitter;
		}

		public VelnetoRSSWebServicesSchema.ContentCategorySubmitter UpdateContentCategorySubmitter(int id, bool isEnabled,
			int sortOrder, string submitterId, string contentCategoryName, int cCategoryId)
		{
			var traceParams = String.Format("CreateContentCategorySubmitter() with  Id=\"{0}\", IsEnabled=\"{1}\", SortOrder=\"{2}\", submitterId=\"{3}\", ContentCategoryName=\"{4}\", ContentcategoryId={5}.",
				id, isEnabled, sortOrder, QuotedStringOrNull(submitterId), QuotedStringOrNull(contentCategoryName), cCategoryId);
			Log.LogDebug("Entering {0}", traceParams);

			VelnetoRSSWebServicesSchema.ContentCategorySubmitter updatedSubmitter = null;

			using (SD.DLXEntities db = new SD.DLXEntities())
			{

				var contentCategorySubmitter = db.ContentCategorySubmitterIdXRefs.Include("ContentCategory")
					.Where(submitter => submitter.Id == id)
					.Single();

				// As in the create path, the category is picked by name, and cCategoryId is used
				// only in the trace text; Single throws on zero or several matches.
				var cCategory = db.ContentCategories
					.Where(c => c.CategoryName == contentCategoryName)
					.Single();

				contentCategorySubmitter.IsEnabled = isEnabled;
				contentCategorySubmitter.SortOrder = sortOrder;
				contentCategorySubmitter.SubmitterId = submitterId;
				// Setting the navigation property moves the row to the chosen category when the
				// changes are saved.
				contentCategorySubmitter.ContentCategory = cCategory;
				db.ApplyCurrentValues<SD.ContentCategorySubmitterIdXRef>("ContentCategorySubmitterIdXRefs", contentCategorySubmitter);
				db.SaveChanges();

				updatedSubmitter = new VelnetoRSSWebServicesSchema.ContentCategorySubmitter { Id = contentCategorySubmitter.Id, SubmitterId = contentCategorySubmitter.SubmitterId, SortOrder = contentCategorySubmitter.SortOrder, IsEnabled = contentCategorySubmitter.IsEnabled };
				var categories = new VelnetoRSSWebServicesSchema.ContentCategoryCollection();
				// Read after the save, so the result reports the category the row now belongs to.
				categories.Add(new VelnetoRSSWebServicesSchema.ContentCategory { Id = contentCategorySubmitter.ContentCategory.Id, CategoryName = contentCategorySubmitter.ContentCategory.CategoryName });
				updatedSubmitter.ContentCategories = categories;

			}
			Log.LogDebug("Leaving {0}", traceParams);
			return updatedSubmitter;
		}

		public void DeleteContentCategorySubmitter(int submitterId_Id)
		{
			var id = submitterId_Id;
			using (SD.DLXEntities db = new SD.DLXEntities())
			{
				// First throws if no cross-reference has this Id. Only that row is removed; the
				// category itself is kept.
				var contentCategorySubmitter = db.ContentCategorySubmitterIdXRefs
						 .Where(cc => cc.Id == id)
						 .First();

				db.DeleteObject(contentCategorySubmitter);
				db.SaveChanges();
			}
		}

		#endregion Content Category SubmitterId
	}

}
