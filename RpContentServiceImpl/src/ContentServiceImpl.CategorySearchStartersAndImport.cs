/*
 * Serves paged reads, creation, update and deletion of the links between content categories and
 * search starters, plus two operations that hand work elsewhere: fetching empty designs from the
 * remote content service, and starting a content import. Each database method opens and disposes
 * its own DLXEntities context, so no entity state carries over between calls. Create and update
 * take the search starter as one "id -- name" string, match the category and starter exactly,
 * save, and then copy the saved link into a CategorySSXRef. GetEmptyDesigns checks paging in a
 * private overload and turns remote faults into content faults. ImportContent checks its paths,
 * marks a job as started, and returns the job status while a separate thread runs the import and
 * later records how it ended.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.CommonDefs;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.LocalContentManager;
using VelnetoRSSWebServices.Caching;
using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.Styles;
using Velneto.RetailPlatform.SOA.Common;
using System.Web;
using VelnetoRSSWebServices;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.DataContracts;
using System.Net.Http;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using ContentCategory = VelnetoRSSWebServicesSchema.ContentCategory;
using ContentSearchStarter = VelnetoRSSWebServicesSchema.ContentSearchStarter;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>
        /// Returns search starter information for content categories
        /// </summary>
        /// <param name="contentCategoryName">The content category to return search starters for, null will bring back all</param>
        /// <param name="country">The country to return search starters for, null will bring back all</param>
        /// <param name="jtStartIndex">The starting index for the search starter array</param>
        /// <param name="jtPageSize">The number of search starter array elements to return</param>
        /// <param name="jtSorting">The parameters that the user is sorting the search starter list by</param>
        public CategorySSXRef[] GetContentCategoriesSearchStartersXRef(string contentCategoryName, string lang, string country, int jtStartIndex
                                                        , int jtPageSize, string jtSorting)
        {
            lang = "en_US";
            // Rows tagged "ALL" always qualify, and a given country adds its own rows; with
            // country "CA" a starter listed under either "ALL" or "CA" passes the filter.
            List<string> countries = country is null ? new List<string>() { "ALL" } : new List<string>() { "ALL", country };

            // Create storage for return datalist
            List<CategorySSXRef> dataList = new List<CategorySSXRef>();
            
            // The query is only composed here and runs when it is enumerated, so the sorting and
            // paging below are applied in the database.
            IQueryable<ContentCategorySearchStarterXRef> contentCategorySearchStarterXRefList = null;

            // Get all of the search starters from the db -- confine to specific countries
            using (DLXEntities dlxEnt = new DLXEntities())
            {
                // Both null and "" mean no category filter. Ordering by category name and then
                // SortOrder keeps Skip and Take stable across pages; with jtStartIndex 20 and
                // jtPageSize 10 the rows ranked 21 to 30 are returned.
                if (contentCategoryName != "" && contentCategoryName != null)
                {
                    contentCategorySearchStarterXRefList = dlxEnt.ContentCategorySearchStarterXRefs
                        .Where(xref => (xref.ContentCategory.CategoryName == contentCategoryName) && (xref.ContentSearchStarter.ContentSearchStarterCountries.Any(searchStarterCountry => countries.Contains(searchStarterCountry.CountryCode))))
                        .OrderBy(xref => xref.ContentCategory.CategoryName).ThenBy(xref => xref.SortOrder).Skip(jtStartIndex).Take(jtPageSize);
                }
                else
                {
                    // Case where they want all the search starters
                    contentCategorySearchStarterXRefList = dlxEnt.ContentCategorySearchStarterXRefs
                        .Where(xref => (xref.ContentSearchStarter.ContentSearchStarterCountries.Any(searchStarterCountry => countries.Contains(searchStarterCountry.CountryCode))))
                        .OrderBy(xref => xref.ContentCategory.CategoryName).ThenBy(xref => xref.SortOrder).Skip(jtStartIndex).Take(jtPageSize);
                }

                // Materializes the page and makes sure each row's category and search starter
                // references are loaded, so the navigation properties read while building results
                // are populated.
                foreach (var record in contentCategorySearchStarterXRefList.ToArray())
                {
                    // Now we need to load the relationship which is technically a 1 row query
                    if (!record.ContentCategoryReference.IsLoaded)
                        record.ContentCategoryReference.Load();

                    // Now we need to load the relationship which should also be a 1 row query
                    if (!record.ContentSearchStarterReference.IsLoaded)
                        record.ContentSearchStarterReference.Load();
                }

                // Read each category name search starter x ref in the DB and add the record to our List object
                foreach (ContentCategorySearchStarterXRef ccssXRef in contentCategorySearchStarterXRefList)
                {
                    // Each link becomes one result holding exactly one category and one search
                    // starter; the starter's numeric Id is turned into a string and its Language
                    // is set to "".
                    CategorySSXRef CategorySSXRef = new CategorySSXRef
                    {
                        Id = ccssXRef.Id,
                        IsEnabled = ccssXRef.IsEnabled,
                        IsEnabledAfterRollOff = (bool)ccssXRef.IsEnabledAfterRollOff,
                        SortOrder = ccssXRef.SortOrder,
                        ContentCategories = new ContentCategoryCollection
                        {
                            new ContentCategory()
                            {
                                Id = ccssXRef.ContentCategory.Id,
                                CategoryName = ccssXRef.ContentCategory.CategoryName
                            }
                        },
                        SearchStarters = new ContentSearchStarterCollection
                        {
                            new ContentSearchStarter()
                            {
                                Id = ccssXRef.ContentSearchStarter.Id.ToString(),
                                Name = ccssXRef.ContentSearchStarter.Name,
                                Filters = ccssXRef.ContentSearchStarter.Filters,
                                Language = ""
                            }
                        }
                    };
                    dataList.Add(CategorySSXRef);
                }

                // The array is built inside the using block, because the entities' navigation
                // properties are read while the context is still open.
                return dataList.ToArray();
            }
        }

        /// <summary>
        /// Creates a content category search starter for a given combination and inserts it into the database
        /// </summary>
        /// <param name="IsEnabled">True/False</param>
        /// <param name="IsEnabledAfterRollOff">True/False</param>
        /// <param name="SortOrder">Sort Order Value</param>
        /// <param name="ContentCategoryName">Content Category Name -- Search by Name</param>
        /// <param name="ContentSearchStarterName">Content Search Starter Name -- Search by Name</param>
        /// <param name="ContentSearchStarterId">Content Search Starter Id -- Search by Id from the box below it using the name</param>
        /// <returns>Generated CategorySSXRef</returns>
        public CategorySSXRef CreateContentCategorySearchStarter(bool IsEnabled, bool IsEnabledAfterRollOff,
                                                                          int SortOrder, string ContentCategoryName, string ContentSearchStarterName, string ContentSearchStarterId)
        {
            // Stays null only if an exception leaves the method before the result is built.
            CategorySSXRef CategorySSXRef = null;

            // The starter is given as "id -- name": "42 -- Birthday" splits into "42" and
            // "Birthday", so cssId is 42. Without the separator the second element is missing and
            // reading it throws; a non-numeric id makes Convert.ToInt32 throw FormatException. The
            // ContentSearchStarterId argument is replaced by the id taken from this string.
            var idAndName = ContentSearchStarterName.Split(new string[] { " -- " }, StringSplitOptions.None);
            ContentSearchStarterId = idAndName[0];
            int cssId = Convert.ToInt32(ContentSearchStarterId);

            ContentSearchStarterName = idAndName[1];

            using (DLXEntities dlxEnt = new DLXEntities())
            {
                // The new link gets its flags and sort order here; its category and starter are
                // attached below.
                var ccssXRef = new ContentCategorySearchStarterXRef();
                ccssXRef.IsEnabled = IsEnabled;
                ccssXRef.SortOrder = SortOrder;
                ccssXRef.IsEnabledAfterRollOff = IsEnabledAfterRollOff;
                
                // Single throws unless exactly one category has this name. Adding the link to that
                // category's collection sets its category side.
                dlxEnt.ContentCategories.Where(c => c.CategoryName == ContentCategoryName).Single().ContentCategorySearchStarterXRefs.Add(ccssXRef);

                // The starter must match on both id and name, so a stale name with a valid id
                // still finds no row and Single throws.
                dlxEnt.ContentSearchStarters.Where(s => s.Name == ContentSearchStarterName && s.Id == cssId).Single().ContentCategorySearchStarterXRefs.Add(ccssXRef);

                // Both relationships are set before the single save, so the link row is written
                // with its category and starter together.
                dlxEnt.SaveChanges();

                // The result is built after SaveChanges, so it reflects the state that was saved.
                CategorySSXRef = new CategorySSXRef()
                {
                    Id = ccssXRef.Id,
                    IsEnabledAfterRollOff = (bool)ccssXRef.IsEnabledAfterRollOff,
                    SortOrder = ccssXRef.SortOrder,
                    IsEnabled = ccssXRef.IsEnabled,
                    ContentCategories = new ContentCategoryCollection
                    {
                        new ContentCategory()
                        {
                            Id = ccssXRef.ContentCategory.Id,
                            CategoryName = ccssXRef.ContentCategory.CategoryName
                        }
                    },
                    SearchStarters = new ContentSearchStarterCollection
                    {
                        new ContentSearchStarter()
                        {
                            Id = ccssXRef.ContentSearchStarter.Id.ToString(),
                            Name = ccssXRef.ContentSearchStarter.Name,
                            Language = "",
                            Filters = ccssXRef.ContentSearchStarter.Filters
                        }
                    }
                };
            }

            return CategorySSXRef;
        }

        /// <summary>
        /// Updates an existing content category search starter
        /// </summary>
        /// <param name="Id">An Id of the row being updated</param>
        /// <param name="IsEnabled">True/False</param>
        /// <param name="IsEnabledAfterRollOff">True/False</param>
        /// <param name="SortOrder">Sort Order Value</param>
        /// <param name="ContentCategoryName">Content Category Name -- Search by Name</param>
        /// <param name="ContentSearchStarterName">Content Search Starter Name -- Search by Name</param>
        /// <param name="ContentSearchStarterId">Content Search Starter Id -- Search by Id from the box below it using the name</param>
        /// <returns>Generated CategorySSXRef</returns>
        public CategorySSXRef UpdateContentCategorySearchStarter(int Id, bool IsEnabled, bool IsEnabledAfterRollOff
                                                                         , int SortOrder, string ContentCategoryName, string ContentSearchStarterName, string ContentSearchStarterId)
        {
            // Uses the same "id -- name" format as create: "7 -- Holiday" gives ssId 7 and the
            // name "Holiday", and the same parsing failures apply.
            var idAndName = ContentSearchStarterName.Split(new string[] { " -- " }, StringSplitOptions.None);
            ContentSearchStarterId = idAndName[0];
            int ssId = Convert.ToInt32(ContentSearchStarterId);

            ContentSearchStarterName = idAndName[1];
            CategorySSXRef CategorySSXRef = null;

            using (DLXEntities dlxEnt = new DLXEntities())
            {
                // Include loads the current category and starter along with the link. Single
                // throws if no link has this Id.
                ContentCategorySearchStarterXRef ccssXRef = dlxEnt.ContentCategorySearchStarterXRefs
                    .Include("ContentCategory").Include("ContentSearchStarter")
                    .Where(ccss => ccss.Id == Id).Single();

                // The new category and starter are resolved before any field changes, so a failed
                // lookup throws while the tracked link is still unmodified.
                var cc = dlxEnt.ContentCategories.Where(c => c.CategoryName == ContentCategoryName).Single();

                var css = dlxEnt.ContentSearchStarters.Where(s => s.Name == ContentSearchStarterName && s.Id == ssId).Single();

                // Do the update here
                ccssXRef.IsEnabled = IsEnabled;
                // Every editable field is overwritten, so callers must send the full set of
                // values, not only the changed ones.
                ccssXRef.SortOrder = SortOrder;
                ccssXRef.IsEnabledAfterRollOff = IsEnabledAfterRollOff;
                // Reassigning the navigation properties moves the link to the chosen category and
                // starter.
                ccssXRef.ContentCategory = cc;
                ccssXRef.ContentSearchStarter = css;

                // Copies the link's current scalar values onto the tracked entity with the same
                // key in the named entity set before saving.
                dlxEnt.ApplyCurrentValues("ContentCategorySearchStarterXRefs", ccssXRef);
                dlxEnt.SaveChanges();

                // Built from the updated entity, so the result shows the category and starter the
                // link now points to.
                CategorySSXRef = new CategorySSXRef()
                {
                    Id = ccssXRef.Id,
                    SortOrder = ccssXRef.SortOrder,
                    IsEnabled = ccssXRef.IsEnabled,
                    IsEnabledAfterRollOff = (bool)ccssXRef.IsEnabledAfterRollOff,
                    ContentCategories = new ContentCategoryCollection
                    {
                        new ContentCategory()
                        {
                            Id = ccssXRef.ContentCategory.Id,
                            CategoryName = ccssXRef.ContentCategory.CategoryName
                        }
                    },
                    SearchStarters = new ContentSearchStarterCollection
                    {
                        new ContentSearchStarter()
                        {
                            Id = ccssXRef.ContentSearchStarter.Id.ToString(),
                            Name = ccssXRef.ContentSearchStarter.Name,
                            Language = "",
                            Filters = ccssXRef.ContentSearchStarter.Filters
                        }
                    }
                };
            }

            return CategorySSXRef;
        }

        /// <summary>
        /// Deletes a given search starter from the database permanently
        /// </summary>
        /// <param name="ccssId">Search starter to be deleted</param>
        public void DeleteContentCategorySearchStarter(string ccssId)
        {
            // Convert.ToInt32 returns 0 for a null string and throws FormatException for
            // non-numeric text.
            int id = Convert.ToInt32(ccssId);
            using (DLXEntities dlxEnt = new DLXEntities())
            {
                // First throws InvalidOperationException when no link has this id, so deleting a
                // missing id fails rather than doing nothing.
                ContentCategorySearchStarterXRef record = dlxEnt.ContentCategorySearchStarterXRefs.Where(cc => cc.Id == id).First();
                dlxEnt.DeleteObject(record);
                // DeleteObject only marks the row, and it is removed from the database when
                // SaveChanges runs.
                dlxEnt.SaveChanges();
            }
        }

        /// <summary>
        /// Public entry point that prepares the language, submitter and client, calls the remote
        /// service, and turns any failure into a content fault.
        /// </summary>
        public ContentResults GetEmptyDesigns(string submitterId, string designType, string languageStr, int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug("Entering GetEmptyDesigns(\"{0}\",\"{1}\",\"{2}\",{3},{4})", submitterId, designType, languageStr, startingOffset, maxNumberToGet);
            ContentServiceClient csClient = null;
            try
            {
                // The language is converted first, so a bad language string fails before a client
                // is created.
                Language csLanguage = ConvertLanguage(languageStr, false);

                if (submitterId == null || submitterId.Length == 0)
                {
                    // A null or empty submitter falls back to DefaultSubmitterId, and the value
                    // logged on exit is this replacement.
                    submitterId = DefaultSubmitterId;
                }

                // A new client is made for each call and is closed in the finally block whatever
                // the outcome.
                csClient = new ContentServiceClient();
                var getContentResponse = GetEmptyDesigns(csClient, submitterId, designType, csLanguage, startingOffset, maxNumberToGet);
                return FormatContentResults(getContentResponse);
            }
            catch (FaultException<ContentServiceFault> fe)
            {
                // Remote input-parameter errors are reported as an unknown design type, with the
                // design type quoted; any other remote error code goes to ThrowAsContentFault.
                Log.LogErr("GetContent: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", fe.Detail.ErrCode, fe.Detail.Message);
                if (fe.Detail.ErrCode == ContentServiceError.InputParameterErrors)
                    ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidDesignType, "Unrecognized design type: {0}", QuotedStringOrNull(designType));
                ThrowAsContentFault(fe, null, submitterId);
            }
            catch (FaultException<ContentFault>)
            {
                // A FaultException<ContentFault> raised inside the try, such as from the paging
                // checks in the overload, passes through unchanged and does not reach the generic
                // handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its details, and then a generic content fault
                // is raised in its place.
                Log.LogException(ex, "GetContent: Unexpected exception, msg={0}", ex);
                ContentFault.Throw();
            }
            finally
            {
                Close(csClient);
                Log.LogDebug("Leaving GetEmptyDesigns(\"{0}\",\"{1}\",\"{2}\",{3},{4})", submitterId, designType, languageStr, startingOffset, maxNumberToGet);
            }
            // Reached only if a catch block finishes without throwing.
            return null;
        }

        /// <summary>
        /// Checks the paging arguments before asking the remote service for empty designs.
        /// </summary>
        private GetContentResponse GetEmptyDesigns(ContentServiceClient csClient, string submitterId, string designType, Language language, int startingOffset, int maxNumberToGet)
        {
            // Negative offsets and counts are refused with separate error codes, so the caller can
            // tell which argument was wrong.
            if (startingOffset < 0)
            {
                Log.LogConcern("GetEmptyDesigns: invalid startingOffset {0}", startingOffset);
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidStartingOffset, "Invalid startingOffset {0}", startingOffset);
            }
            if (maxNumberToGet < 0)
            {
                Log.LogConcern("GetEmptyDesigns: invalid maxNumberToGet {0}", maxNumberToGet);
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidCount, "Invalid count {0}", maxNumberToGet);
            }

            // A count of zero means no limit: (startingOffset 10, maxNumberToGet 0) asks for every
            // design from offset 10 onward.
            if (maxNumberToGet == 0)
                maxNumberToGet = int.MaxValue;

            return csClient.GetEmptyDesigns(submitterId, designType, language, startingOffset, maxNumberToGet);
        }


        /// <summary>
        /// Checks its arguments and paths, starts the import on its own thread, and returns the job
        /// status right away without waiting for the import to finish.
        /// </summary>
        public Data ImportContent(string installPath, string mediaName, bool updateExistingContent, bool installVendorPackage)
        {
            Log.LogDebug("Entering ImportContent(\"{0}\",\"{1}\",{2},{3})", installPath, mediaName, updateExistingContent, installVendorPackage);
            // Null and empty values are refused for both names, and the same fault is raised in
            // either case.
            if (string.IsNullOrEmpty(installPath))
            {
                Log.LogConcern("ImportContent: install path is null");
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidArgument, "installPath is null");
            }
            if (string.IsNullOrEmpty(mediaName))
            {
                Log.LogConcern("ImportContent: media name is null");
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidArgument, "mediaName is null");
            }

            string baseImportPath = null;
            try
            {
                // A missing setting leaves baseImportPath null, and Path.Combine below then throws
                // ArgumentNullException.
                baseImportPath = ConfigurationManager.AppSettings["IEC_BaseImportPath"];
            }
            catch (Exception ex)
            {
                Log.LogWarn("ImportContent: Failed to get app.config value \"IEC_BaseImportPath\": {0}", ex.Message);
                ContentFault.Throw(ErrorClass.SecondaryError, ErrorCode.ErrorReadingConfigurationValues, "error getting config information");
            }

            // Path.Combine returns installPath itself when it is rooted, which is why the combined
            // path is checked against the base next.
            string fullInstallPath = Path.Combine(baseImportPath, installPath);
            // As in ExportContent, a rooted installPath or ".." segments must not leave the base.
            if (!IsInsideBase(baseImportPath, fullInstallPath))
            {
                Log.LogConcern("ImportContent: install path \"{0}\" is not inside \"{1}\"", installPath, baseImportPath);
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidArgument, "install path \"{0}\" is not inside the import folder", installPath);
            }
            // The folder must exist before the job is marked as started, so a bad path raises a
            // fault and starts no job.
            if (!Directory.Exists(fullInstallPath))
            {
                Log.LogConcern("ImportContent: folder \"{0}\" does not exist", fullInstallPath);
                ContentFault.Throw(ErrorClass.PrimaryError, ErrorCode.InvalidArgument, "folder \"{0}\" does not exist", fullInstallPath);
            }

            string jobType = "Content Import";
            // Called before the thread starts, so the job status returned below already shows this
            // import job.
            PrepareForContentJob(jobType);
            try
            {
                // Everything in this thread's body runs after ImportContent has returned; the
                // lambda captures the checked path and options.
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        LocalContentManager LCM = new LocalContentManager();

                        LCM.InstallPath = fullInstallPath;
                        LCM.InstallMediaName = mediaName;
                        LCM.UpdateContentIsSelected = updateExistingContent;
                        LCM.InstallVendorPackage = installVendorPackage;
                        // Progress events from the content manager are passed to UpdateJobStatus,
                        // so the job status changes while the install runs.
                        LCM.CurrentProgress += new EventHandler<LCMProgressEventArgs>(UpdateJobStatus);

                        Log.LogInfo("Starting ImportContent(\"{0}\",\"{1}\",{2},{3})", installPath, mediaName, updateExistingContent, installVendorPackage);
                        LCM.Install(null);

                        // A null identifier list counts as zero. The plural "s" is added only
                        // above one: 3 gives "Installed 3 pieces of Content successfully", while 0
                        // and 1 use "piece".
                        int numPiecesImported = (LCM.InstalledContentInfoIdentifiers == null) ? 0 : LCM.InstalledContentInfoIdentifiers.Count;
                        CleanupContentJob(jobType, string.Format("Installed {0} piece{1} of Content successfully", numPiecesImported, (numPiecesImported > 1) ? "s" : ""), true);
                        Log.LogInfo("Finished ImportContent(\"{0}\",\"{1}\",{2},{3})", installPath, mediaName, updateExistingContent, installVendorPackage);
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "ImportContent: Unexpected exception, msg={0}", ex);
                        // Failures inside the thread cannot reach the caller, so they are recorded
                        // by passing the exception to CleanupContentJob, with success set to null.
                        CleanupContentJob(jobType, ex: ex, success: null);
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "ImportContent: Unexpected exception, msg={0}", ex);
                // Covers failures while creating or starting the thread, so the job prepared above
                // is still cleaned up.
                CleanupContentJob(jobType, ex: ex, success: null);
            }

            Log.LogDebug("Exiting ImportContent(\"{0}\",\"{1}\",{2},{3})", installPath, mediaName, updateExistingContent, installVendorPackage);
            // Returns the status of the job at this moment, which usually shows the import as
            // still running.
            return ContentJobStatus();
        }
    }
}
