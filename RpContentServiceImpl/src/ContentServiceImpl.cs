/*
 * Wraps a remote content service client behind the IContentServiceImpl interface: each public
 * method validates its arguments, opens a new ServiceRef.ContentServiceClient, calls the matching
 * remote operation, converts the returned package or results into the web-facing types, and closes
 * the client in a finally block. Remote faults of type ContentServiceFault are translated into
 * ContentFault, ContentFault itself passes through unchanged, and any other exception becomes a
 * generic Undefined fault. Process-wide state lives in static members: configuration values and
 * greeting-card product lists loaded on first use, a document DB client built once under a lock,
 * and content-job flags and status fields guarded by their own lock objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.Globalization;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;

// CSD includes
using RPCommonDefs;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.Config;

// Rss includes - Platform - Content
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentGlyphinator;
using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

// Rss includes - Platform - RetailerDetails

// Rss includes - Platform - Specialty Product
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;

// Rss includes - Platform - Linq

// Rss includes - ROS
using RpLinq2SqlDLX;
using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using RpLinq2SqlRetailer;
using VelnetoRSSWebServices.Caching;

using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

using Newtonsoft.Json;

using Velneto.RetailPlatform.KeyVaultAccessor;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        #region Fields
        private const string DesignerSupplierDesignGlyphFilename = "DesignGlyph.jpg";
        private const string LayoutsMultiSearchId = "LayoutsMulti";
        /// <summary>
        /// These masks split a 32-bit value into halves: ATHOMEMASK keeps the upper 16 bits,
        /// INSTOREMASK keeps the lower 16 bits, and NOSORTMASK keeps all 32.
        /// </summary>
        private const uint ATHOMEMASK = 0xffff0000;
        private const uint INSTOREMASK = 0x0000ffff;
        private const uint NOSORTMASK = 0xffffffff;
        /// <summary>
        /// Verbatim string, so the backslash is a literal separator between section and key path;
        /// DefaultTemplateLibraryID and DefaultTemplateLibraryPK both read from this section.
        /// </summary>
        private const string GreetingCardV2ConfigKey = @"SOAPrivate\GreetingCardV2";
        private const string AssetFrontFaceSubstr = "FRONT_FACE";

        #region Statics
        private static HttpClient mHttpClient = null;
        #region Logging
        /// <summary>
        /// Optionally set by elements outside the ContentServiceImpl impl, auto-creates defaults
        /// </summary>
        static ITraceLoggingHelper mLog = null;
        #endregion Logging

        #region Caching
        static IObjectCache mContentSearchStarterCollectionCache = null; // global cache obj for layouts
        #endregion

        #region Content Jobs
        // Import and Export are managed together, never two running at one time
        static Object mContentImportExportStarting = new Object();

        #region ContentJobInProgress
        /// <summary>
        /// Only guards mContentJobInProgress; the job status fields below use
        /// mContentJobStatusLockObject instead.
        /// </summary>
        static Object mContentJobInProgressLockObject = new Object();
        static bool mContentJobInProgress = false;

        /// <summary>
        /// Each get and each set takes the lock on its own, so every access sees the latest value,
        /// but a read followed by a write from a caller is two separate locked steps, not one
        /// atomic check-and-set.
        /// </summary>
        static bool ContentJobInProgress
        {
            set
            {
                lock (mContentJobInProgressLockObject)
                {
                    mContentJobInProgress = value;
                } // lock
            }
            get
            {
                lock (mContentJobInProgressLockObject)
                {
                    return mContentJobInProgress;
                } // lock
            }
        } // ContentJobInProgress
        #endregion ContentJobInProgress

        #region Content Job Status
        /// <summary>
        /// One lock object shared by all five status fields, so a type, messages, percentage and
        /// extra info can be read or written as a consistent set while it is held.
        /// </summary>
        static Object mContentJobStatusLockObject = new Object();
        static string mContentJobStatusType = null;
        static string mContentJobStatusMessage = null;
        static string mContentJobStatusMessage2 = null;
        /// <summary>
        /// Starts at 0.0 with no job having reported progress.
        /// </summary>
        static double mContentJobStatusPercentage = 0.0;
        static string mContentJobStatusExtraInfo = null;
        #endregion Content Job Status
        #endregion Content Jobs

        #region Calendar Data
        static string mCalendarContentResponseFormat = null;
        /// <summary>
        /// Reads AppSettings on first use and caches the value; if the key is absent the field
        /// stays null, so every later get reads the configuration again.
        /// </summary>
        static string CalendarContentResponseFormat
        {
            get
            {
                if (mCalendarContentResponseFormat == null)
                {
                    mCalendarContentResponseFormat = System.Configuration.ConfigurationManager.AppSettings["CalendarContentResponseFormat"];
                }
                return mCalendarContentResponseFormat;
            }
        }        
        static string mCalendarContentPath = null;
        /// <summary>
        /// Built from the qualified content root with "\\Calendar" appended, e.g. a root of
        /// "D:\\content" gives "D:\\content\\Calendar".
        /// </summary>
        static string CalendarContentPath
        {
            get
            {
                if (mCalendarContentPath == null)
                {
                    mCalendarContentPath = PathAccessor.Qualify("{content-root}");
                    // If the root cannot be qualified the field stays null, the suffix is not
                    // added, and the next get tries again.
                    if (mCalendarContentPath != null)
                    {
                        mCalendarContentPath = mCalendarContentPath + "\\Calendar";
                    }
                }
                return mCalendarContentPath;
            }
        }
        /// <summary>
        /// Nullable so that a computed false is cached too; HasValue, not the bool itself, tells
        /// whether configuration has been read.
        /// </summary>
        static Nullable<bool> mbUseGeneratedCalendarContentResponses = null;
        static bool UseGeneratedCalendarContentResponses
        {
            get
            {
                if (!mbUseGeneratedCalendarContentResponses.HasValue)
                {
                    // Set to false before reading so a missing key or any value other than "true"
                    // leaves the live path in effect.
                    mbUseGeneratedCalendarContentResponses = false; // default to live for any read failures on the config          
                    string useGeneratedCalendarContentResponses = System.Configuration.ConfigurationManager.AppSettings["UseGeneratedCalendarContentResponses"];
                    if (useGeneratedCalendarContentResponses != null)
                    {
                        // Case-insensitive, so "true", "True" and "TRUE" enable generated
                        // responses; "yes" or "1" do not.
                        if (String.Compare(useGeneratedCalendarContentResponses, "true", true) == 0) // true ignore case
                        {
                            mbUseGeneratedCalendarContentResponses = true;
                        }
                    }

                }
                // Evaluated once per process; a later change to the app setting has no effect
                // until restart.
                return mbUseGeneratedCalendarContentResponses.Value;
            }
        }
        #endregion 

        #region GC products
        static List<string> atHomeProducts = null;
        /// <summary>
        /// Greeting-card products whose delivery prompt property is ship_to_home, as lowercased
        /// identifiers so callers can compare against a lowercased id.
        /// </summary>
        static List<string> AtHomeProducts
        {
            get
            {
                if (atHomeProducts == null)
                {
                    // All three conditions compare lowercased values, so matching ignores case in
                    // the stored names, identifiers and values; an empty result is still a
                    // non-null list and is cached, so the query runs once per process unless two
                    // threads race on the null check.
                    atHomeProducts = new DlxDbClassesDataContext().ProductProperties
                        .Where(p =>
                            p.propertyName.ToLower() == "attr.productdeliveryprompt" &&
                            p.productIdentifier.ToLower().Contains("greet") &&
                            p.propertyValue.ToLower() == "ship_to_home"
                        )
                        .Select(p => p.productIdentifier.ToLower()).ToList();
                }
                return atHomeProducts;
            }
        }


        static List<string> inStoreProducts = null;
        /// <summary>
        /// Same query as AtHomeProducts but selects products whose delivery prompt is
        /// pick_up_at_store.
        /// </summary>
        static List<string> InStoreProducts
        {
            get
            {
                if (inStoreProducts == null)
                {
                    inStoreProducts = new DlxDbClassesDataContext().ProductProperties
                        .Where(p =>
                            p.propertyName.ToLower() == "attr.productdeliveryprompt" &&
                            p.productIdentifier.ToLower().Contains("greet") &&
                            p.propertyValue.ToLower() == "pick_up_at_store"
                        ).Select(p => p.productIdentifier.ToLower()).ToList();
                }
                return inStoreProducts;
            }
        }
        #endregion

        #region Document DB - KA

        #region DocDB lock
        static Object mDocumentDBCreationLock = new Object();
        #endregion DocDB lock

        #region DocDB static properties

        static IKADocumentDBClient mDocumentDB = null;
        /// <summary>
        /// Double-checked creation: the outer null check avoids taking the lock once the client
        /// exists, and the inner check stops a second thread that waited on the lock from building
        /// another client.
        /// </summary>
        static IKADocumentDBClient DocumentDB
        {
            get
            {
                if (mDocumentDB == null)
                {
                    lock (mDocumentDBCreationLock)
                    {
                        if (mDocumentDB == null)
                        {
                            // Section and key that may name the collection configuration to use;
                            // when that key is absent the default
                            // "SOAPrivate\\DocumentDBKACollection" is passed instead.
                            string docDBCollectionRefs = "SOAPrivate\\DocumentDBCollectionRefs";
                            string docDBCollectionRef = "ContentSearchResults";

                            VelnetoRSSWebServicesStorage.KADocumentDBClient ddbClient =
                                new VelnetoRSSWebServicesStorage.KADocumentDBClient(
                                    new Velneto.RetailPlatform.SOA.Common.PlatformConfig(
                                        Cfg.ValueExists(docDBCollectionRefs, docDBCollectionRef)
                                    ? Cfg.GetString(docDBCollectionRefs, docDBCollectionRef)
                                    : "SOAPrivate\\DocumentDBKACollection"),  // Platform recommended Default
                                    new SimpleTraceLoggingHelper("DDB"));

                            ((IKADocumentDBClient)ddbClient).Init();
                            // Assigned only after Init returns, so the field is never set to an
                            // uninitialised client; if the constructor or Init throws, the field
                            // stays null and the next access tries again.
                            mDocumentDB = ddbClient;
                        }
                    }
                }

                return mDocumentDB;
            }
        }

        #endregion DocDB static properties
        #endregion Document DB

        #region GC
        static string mDefaultTemplateLibraryID = null;
        /// <summary>
        /// Read from the GreetingCardV2 section; null when the key is missing, in which case the
        /// lookup is repeated on every get.
        /// </summary>
        static string DefaultTemplateLibraryID
        {
            get
            {
                if (mDefaultTemplateLibraryID == null)
                {
                    string key = "UniversalTemplateLibraryId";
                    mDefaultTemplateLibraryID = (Cfg.ValueExists(GreetingCardV2ConfigKey, key)
                                                 ? Cfg.GetString(GreetingCardV2ConfigKey, key)
                                                 : null);
                }
                return mDefaultTemplateLibraryID;
            }
        }


        static string mDefaultTemplateLibraryPK = null;
        /// <summary>
        /// Same pattern as DefaultTemplateLibraryID, reading the UniversalTemplateLibraryPk key
        /// from the same section.
        /// </summary>
        static string DefaultTemplateLibraryPK
        {
            get
            {
                if (mDefaultTemplateLibraryPK == null)
                {
                    string key = "UniversalTemplateLibraryPk";
                    mDefaultTemplateLibraryPK = (Cfg.ValueExists(GreetingCardV2ConfigKey, key)
                                                 ? Cfg.GetString(GreetingCardV2ConfigKey, key)
                                                 : null);
                }
                return mDefaultTemplateLibraryPK;
            }
        }

        static string mCreateDomainLayoutEndpointBaseUrl = null;
        /// <summary>
        /// Read from AppSettings on first use; a missing key leaves null and causes a fresh read
        /// each time.
        /// </summary>
        static string CreateDomainLayoutEndpointBaseUrl
        {
            get
            {
                if (mCreateDomainLayoutEndpointBaseUrl == null)
                {
                    mCreateDomainLayoutEndpointBaseUrl = System.Configuration.ConfigurationManager.AppSettings["CreateDomainLayoutEndpointBaseUrl"];
                }
                return mCreateDomainLayoutEndpointBaseUrl;
            }
        }
        #endregion Generic Content
        #endregion Statics

        /// <summary>
        /// Defines whether this class intializes and uses the cache
        /// </summary>
        private Nullable<bool> bUseCache = null;
        #endregion Fields

        #region Constructors
        public ContentServiceImpl()
        {
        }
        #endregion Constructors

        /// <summary>
        /// Runs once before the type is first used; the comparison is exact and case-sensitive, so
        /// "True" does not turn Application Insights on, unlike the case-insensitive check in
        /// UseGeneratedCalendarContentResponses.
        /// </summary>
        static ContentServiceImpl()
        {
            if (System.Configuration.ConfigurationManager.AppSettings["AppInsightsEnabled"] == "true")
                TelemetryConfiguration.Active.InstrumentationKey = System.Configuration.ConfigurationManager.AppSettings["AppInsightsInstrumentationKey"];
        }

        #region GetCategorizedContentSearchStartersPkg
        /// <summary>
        /// Requires a non-empty submitterId; country and ifModifiedSince are passed to the remote
        /// call as given. A null response returns the empty package created below rather than null.
        /// </summary>
        public CategorizedContentSearchStartersPkg GetCategorizedContentSearchStartersPkg(  string submitterId
                                                                                            , string country
                                                                                            , string ifModifiedSince)
        {
            string methodLogStr = string.Format("GetCategorizedContentSearchStartersPkg(submitter={0},country={1}, ifModifiedSince={2})",
                                                    submitterId, country, ifModifiedSince);

            Log.LogDebug("Entering {0}.", methodLogStr);
            CategorizedContentSearchStartersPkg package = new CategorizedContentSearchStartersPkg();
            // Created before the try so the finally block can close it on every path.
            ServiceRef.ContentServiceClient contentService = new ServiceRef.ContentServiceClient();
            try
            {
                if (string.IsNullOrEmpty(submitterId))
                {
                    Log.LogConcern("{0}: Null or empty submitterId", methodLogStr);
                    // Raised inside the try, so it reaches the FaultException<ContentFault> catch
                    // below and is rethrown as is rather than being turned into an Undefined
                    // fault.
                    ContentFault.Throw(ErrorClass.InvalidRequest, ErrorCode.RequiredParameterMissing, "{0}: Null or empty submitterId", methodLogStr);
                }
                ServiceRef.GetCategorizedSearchStartersPkgResponse searchStartersPkgResponse = contentService.GetCategorizedSearchStartersPkg(submitterId, country, ifModifiedSince);
                if (searchStartersPkgResponse != null)
                {
                    package = ConvertPackage(searchStartersPkgResponse.Package, contentService);
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                Log.LogErr("{0}: FaultException from RpContentService - ErrorCode = {1}, Message = {2}", methodLogStr, ex.Detail.ErrCode, ex.Detail.Message);
                // The submitterId is passed as the identifier used when translating the remote
                // fault.
                ThrowAsContentFault(ex, null, submitterId);
                // ThrowAsContentFault always throws, so this return is never reached.
                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                // Faults already in the outward ContentFault form are rethrown untouched; without
                // this catch the general handler below would replace them with an Undefined fault.
                throw;
            }
            catch (System.Exception ex)
            {
                // Details go to the log only; the caller receives the generic "Unexpected
                // exception" message.
                Log.LogException(ex, "{0}: Unexpected exception, msg={1}", methodLogStr, ex.Message);
                ContentFault.Throw(ErrorClass.Undefined, ErrorCode.Undefined, "Unexpected exception");
            }
            finally
            {
                Close(contentService);
            }

            // Logged only on the success path; fault paths leave before reaching it.
            Log.LogDebug("Leaving {0}", methodLogStr);
            return package;
        }   // GetCategorizedContentSearchStartersPkg
        #endregion GetCategorizedContentSearchStartersPkg

        /// <summary>
        /// At least one of deviceId, storeId, retailerId or applicationId must be non-empty;
        /// country and lastUpdateToken are optional and forwarded as given.
        /// </summary>
        public CategorizedContentSearchStartersPkg GetCategorizedContentSearchStartersPkg2(string deviceId, string storeId, string retailerId, string applicationId, string country, string lastUpdateToken)
        {
            // Null arguments are logged as the text "null" so the message still shows which
            // identifiers were supplied.
            string methodLogStr = string.Format("GetCategorizedContentSearchStartersPkg(deviceId={0}, storeId={1}, retailerId={2}, appId ={3}, country={4}, lastUpdateToken={5})",
                deviceId == null ? "null" : deviceId, storeId == null ? "null" : storeId, retailerId == null ? "null" : retailerId, applicationId == null ? "null" : applicationId, country == null ? "null" : country, lastUpdateToken == null ? "null" : lastUpdateToken);

            Log.LogDebug("Entering {0}.", methodLogStr);
            CategorizedContentSearchStartersPkg package = new CategorizedContentSearchStartersPkg();
            ServiceRef.ContentServiceClient contentService = new ServiceRef.ContentServiceClient();
            try
            {
                if (string.IsNullOrEmpty(deviceId) && string.IsNullOrEmpty(storeId) && string.IsNullOrEmpty(retailerId) && string.IsNullOrEmpty(applicationId))
                {
                    Log.LogConcern("{0}: Null or empty parameter list.", methodLogStr);
                    ContentFault.Throw(ErrorClass.InvalidRequest, ErrorCode.RequiredParameterMissing, "{0}: Null or empty parameter list", methodLogStr);
                }
                ServiceRef.GetCategorizedSearchStartersPkgResponse searchStartersPkgResponse = contentService.GetCategorizedSearchStartersPkg2(deviceId, storeId, retailerId, applicationId, country, lastUpdateToken);
                if (searchStartersPkgResponse != null)
                {
                    package = ConvertPackage(searchStartersPkgResponse.Package, contentService);
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                Log.LogErr("{0}: FaultException from RpContentService - ErrorCode = {1}, Message = {2}", methodLogStr, ex.Detail.ErrCode, ex.Detail.Message);
                // Unlike GetCategorizedContentSearchStartersPkg, the applicationId is the
                // identifier passed for fault translation.
                ThrowAsContentFault(ex, null, applicationId);
                // ThrowAsContentFault always throws, so this return is never reached.
                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                Log.LogException(ex, "{0}: Unexpected exception, msg={1}", methodLogStr, ex.Message);
                ContentFault.Throw(ErrorClass.Undefined, ErrorCode.Undefined, "Unexpected exception");
            }
            finally
            {
                Close(contentService);
            }

            Log.LogDebug("Leaving {0}", methodLogStr);
            return package;
        }   // GetCategorizedContentSearchStartersPkg2


        /// <summary>
        /// Copies a remote package into the web-facing package. When NotModified is true only
        /// NotModified and VersionToken are copied and the collections keep the new package's
        /// defaults.
        /// </summary>
        private CategorizedContentSearchStartersPkg ConvertPackage(ServiceRef.CategorizedContentSearchStartersPkg categorizedContentSearchStartersPkg, ServiceRef.ContentServiceClient csc)
        {
            CategorizedContentSearchStartersPkg package = new CategorizedContentSearchStartersPkg();
            package.NotModified = categorizedContentSearchStartersPkg.NotModified;
            package.VersionToken = categorizedContentSearchStartersPkg.VersionToken;

            if (!package.NotModified)
            {
                package.ContentCategories = new ContentSearchStarterCategories();
                foreach (ServiceRef.ContentCategorySearchStarterInfo categoryInfo in categorizedContentSearchStartersPkg.ContentCategories)
                {
                    ContentSearchStarterCategory webSearchCategory = new ContentSearchStarterCategory();
                    // Numeric remote ids become strings in the web types; the reverse
                    // ConvertPackage parses them back with Convert.ToInt32.
                    webSearchCategory.Id = categoryInfo.ContentCategoryId.ToString();
                    webSearchCategory.Name = categoryInfo.ContentCategoryName;
                    webSearchCategory.Description = categoryInfo.Description;
                    webSearchCategory.DisplayName = categoryInfo.DisplayName;
                    package.ContentCategories.Add(webSearchCategory);
                }
                package.SearchStarters = new ContentSearchStarterCollection();
                foreach (ServiceRef.ContentSearchStarterInfo searchStarterInfo in categorizedContentSearchStartersPkg.SearchStarters)
                {
                    ContentSearchStarter webSearchStarter = new ContentSearchStarter();
                    webSearchStarter.Filters = searchStarterInfo.SearchFilterString;
                    webSearchStarter.GlyphURL = searchStarterInfo.GlyphURL;
                    webSearchStarter.Id = searchStarterInfo.Id.ToString();
                    // A null flag becomes "false"; a set flag uses bool.ToString, giving "True" or
                    // "False", which the reverse conversion still reads correctly because it
                    // compares ignoring case.
                    webSearchStarter.IsEnabled = searchStarterInfo.isEnabled.HasValue ? searchStarterInfo.isEnabled.Value.ToString() : "false";
                    webSearchStarter.Language = searchStarterInfo.Language.ToString();
                    webSearchStarter.LongDescTextFile = searchStarterInfo.LongDescTextFile;
                    webSearchStarter.Name = searchStarterInfo.Name;
                    webSearchStarter.ShortDescTextFile = searchStarterInfo.ShortDescTextFile;
                    webSearchStarter.RollOnDayOfYear = searchStarterInfo.RollOnDayOfYear.ToString();
                    webSearchStarter.RollOffDayOfYear = searchStarterInfo.RollOffDayOfYear.ToString(); 
                    webSearchStarter.Description = searchStarterInfo.Description;
                    webSearchStarter.DisplayName = searchStarterInfo.DisplayName;
                    package.SearchStarters.Add(webSearchStarter);
                }
                package.CategoryToSearchStarterXrefs = new ContentCategoryToSearchStarterMap();
                foreach (ServiceRef.CategoryToSSXref searchStarterXref in categorizedContentSearchStartersPkg.CategoryToSSMap)
                {
                    ContentCategoryToSearchStarterMapping webXref = new ContentCategoryToSearchStarterMapping();
                    webXref.CategoryId = searchStarterXref.CategoryId.ToString();
                    // Nullable remote flags default to false when unset, here and for
                    // IsEnabledAfterRollOff.
                    webXref.IsEnabled = searchStarterXref.IsEnabled.HasValue? searchStarterXref.IsEnabled.Value : false;
                    webXref.IsEnabledAfterRollOff = searchStarterXref.IsEnabledAfterRolloff.HasValue ? searchStarterXref.IsEnabledAfterRolloff.Value : false;
                    webXref.SearchStarterId = searchStarterXref.StarterId.ToString();
                    webXref.SortOrder = searchStarterXref.SortOrder;
                    package.CategoryToSearchStarterXrefs.Add(webXref);
                }

                package.SubmitterToContentCategoryXrefs = new ContentCategoryMap();
                foreach (ServiceRef.SubmitterToCategoryXRef submitterXref in categorizedContentSearchStartersPkg.SubmitterToCategoryMap)
                {
                    ContentCategoryMapping webXref = new ContentCategoryMapping();
                    webXref.CategoryId = submitterXref.CategoryId.ToString();
                    webXref.IsEnabled = submitterXref.IsEnabled;
                    webXref.SortOrder = submitterXref.SortOrder;
                    webXref.SubmitterId = submitterXref.SubmitterId;
                    package.SubmitterToContentCategoryXrefs.Add(webXref);
                }

                package.SubmitterToSearchStarterXrefs = new ContentSearchStarterMap();

                package.TranslatedStrings = new Translations();
                // Flattens the nested language to key to text dictionary into one Translation per
                // pair, e.g. language 1 with keys "a" and "b" yields two entries both carrying
                // Language 1.
                foreach (int lang in categorizedContentSearchStartersPkg.TranslatedStrings.Keys)
                {
                    foreach (string key in categorizedContentSearchStartersPkg.TranslatedStrings[lang].Keys)
                    {
                        Translation transString = new Translation();
                        transString.Language = lang;
                        transString.LookupKey = key;
                        transString.Text = categorizedContentSearchStartersPkg.TranslatedStrings[lang][key];
                        package.TranslatedStrings.Add(transString);
                    }
                }
            }
            return package;
        }

        /// <summary>
        /// Reverse of the conversion above, building a remote package from a web package. String
        /// ids are parsed with Convert.ToInt32, so a null id becomes 0 and a non-numeric id throws
        /// FormatException.
        /// </summary>
        private ServiceRef.CategorizedContentSearchStartersPkg ConvertPackage(CategorizedContentSearchStartersPkg package)
        {
            ServiceRef.CategorizedContentSearchStartersPkg categorizedContentSearchStartersPkg = new ServiceRef.CategorizedContentSearchStartersPkg();

            List<ServiceRef.ContentCategorySearchStarterInfo> contentCategories = new List<ServiceRef.ContentCategorySearchStarterInfo>();
            foreach (ContentSearchStarterCategory webSearchCategory in package.ContentCategories)
            {
                ServiceRef.ContentCategorySearchStarterInfo categoryInfo = new ServiceRef.ContentCategorySearchStarterInfo();
                categoryInfo.ContentCategoryId = Convert.ToInt32(webSearchCategory.Id);
                categoryInfo.ContentCategoryName = webSearchCategory.Name;
                categoryInfo.Description = webSearchCategory.Description;
                categoryInfo.DisplayName = webSearchCategory.DisplayName;
                contentCategories.Add(categoryInfo);
            }
            categorizedContentSearchStartersPkg.ContentCategories = contentCategories.ToArray();

            List<ServiceRef.ContentSearchStarterInfo> contentSearchStarters = new List<ServiceRef.ContentSearchStarterInfo>();
            foreach (ContentSearchStarter webSearchStarter in package.SearchStarters)
            {
                ServiceRef.ContentSearchStarterInfo searchStarterInfo = new ServiceRef.ContentSearchStarterInfo();
                searchStarterInfo.GlyphURL = webSearchStarter.GlyphURL;
                searchStarterInfo.Id = Convert.ToInt32(webSearchStarter.Id);
                // Any text other than "true" in any letter case, including null, becomes false, so
                // "True" written by the forward conversion round-trips to true.
                searchStarterInfo.isEnabled = string.Equals(webSearchStarter.IsEnabled, "true", StringComparison.OrdinalIgnoreCase) ? true : false;
                searchStarterInfo.LongDescTextFile = webSearchStarter.LongDescTextFile;
                searchStarterInfo.Name = webSearchStarter.Name;
                searchStarterInfo.ShortDescTextFile = webSearchStarter.ShortDescTextFile;
                searchStarterInfo.SearchFilterString = webSearchStarter.Filters;
                searchStarterInfo.RollOnDayOfYear = Convert.ToInt32(webSearchStarter.RollOnDayOfYear);
                searchStarterInfo.RollOffDayOfYear = Convert.ToInt32(webSearchStarter.RollOffDayOfYear);
                searchStarterInfo.Description = webSearchStarter.Description;
                searchStarterInfo.DisplayName = webSearchStarter.DisplayName;
                contentSearchStarters.Add(searchStarterInfo);
            }
            categorizedContentSearchStartersPkg.SearchStarters = contentSearchStarters.ToArray();

            List<ServiceRef.CategoryToSSXref> catToSstarterXrefs = new List<ServiceRef.CategoryToSSXref>();
            foreach (ContentCategoryToSearchStarterMapping webXref in package.CategoryToSearchStarterXrefs)
            {
                ServiceRef.CategoryToSSXref searchStarterXref = new ServiceRef.CategoryToSSXref();
                searchStarterXref.CategoryId = Convert.ToInt32(webXref.CategoryId);
                searchStarterXref.IsEnabled = webXref.IsEnabled;
                searchStarterXref.IsEnabledAfterRolloff = webXref.IsEnabledAfterRollOff;
                searchStarterXref.SortOrder = webXref.SortOrder;
                searchStarterXref.StarterId = Convert.ToInt32(webXref.SearchStarterId);
                catToSstarterXrefs.Add(searchStarterXref);
            }
            categorizedContentSearchStartersPkg.CategoryToSSMap = catToSstarterXrefs.ToArray();

            List<ServiceRef.SubmitterToCategoryXRef> subToCatXrefs = new List<ServiceRef.SubmitterToCategoryXRef>();
            foreach (ContentCategoryMapping webXref in package.SubmitterToContentCategoryXrefs)
            {
                ServiceRef.SubmitterToCategoryXRef submitterXref = new ServiceRef.SubmitterToCategoryXRef();
                submitterXref.CategoryId = Convert.ToInt32(webXref.CategoryId);
                submitterXref.IsEnabled = webXref.IsEnabled;
                submitterXref.SortOrder = webXref.SortOrder;
                submitterXref.SubmitterId = webXref.SubmitterId;
                subToCatXrefs.Add(submitterXref);
            }
            categorizedContentSearchStartersPkg.SubmitterToCategoryMap = subToCatXrefs.ToArray();
            // Always an empty array, matching the forward conversion, which leaves
            // SubmitterToSearchStarterXrefs empty.
            categorizedContentSearchStartersPkg.SubmitterToSSMap = (new List<ServiceRef.SubmitterToSSXRef>()).ToArray();
            categorizedContentSearchStartersPkg.TranslatedStrings = new Dictionary<int, Dictionary<string, string>>();
            foreach (Translation translation in package.TranslatedStrings)
            {
                // Rebuilds the nested dictionary, creating each language's inner dictionary on its
                // first translation; a repeated language and key pair keeps the text of the last
                // one seen.
                if (!categorizedContentSearchStartersPkg.TranslatedStrings.ContainsKey(translation.Language))
                {
                    categorizedContentSearchStartersPkg.TranslatedStrings[translation.Language] = new Dictionary<string, string>();
                }
                categorizedContentSearchStartersPkg.TranslatedStrings[translation.Language][translation.LookupKey] = translation.Text;
            }

            return categorizedContentSearchStartersPkg;
        }


        #region GetContent
        /// <summary>
        /// Get content based on filters and language, for submitter.
        /// </summary>
        /// <returns></returns>
        public ContentResults GetContent(string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet)
        {
            // Converts the language, defaults an empty submitterId, turns the filter string into
            // filter objects, runs the search through the client overload, and formats the
            // response; the offset and count are forwarded unchanged.
            Log.LogDebug("Entering GetContent() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", startingOffset={3}, maxNumberToGet={4}.",
                            submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceClient csc = null;

            try
            {
                // Regular langauge, not restricted
                ServiceRef.Language language = ConvertLanguage(languageStr, false);

                // Default the submitterId if needed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    // Both null and empty ids fall back to the default, so the log on leaving
                    // shows the substituted id rather than the one passed in.
                    submitterId = this.DefaultSubmitterId;
                }

                // Assigned only after language conversion succeeds, so if ConvertLanguage throws,
                // the finally block passes a null client to Close.
                csc = new ServiceRef.ContentServiceClient();

                // Filter parsing uses the same client and language as the search itself, so one
                // connection serves both remote steps.
                List<ServiceRef.Filter> filterList = CreateFilterList(filters, language, csc);
                ServiceRef.GetContentResponse response = GetContent(csc, submitterId, language, filterList, startingOffset, maxNumberToGet);

                return FormatContentResults(response);
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                Log.LogErr("GetContent: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                // Distinguish INVALID_FILTERSTRING, to make messages more specific.
                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.INVALID_FILTERSTRING)
                {
                    ContentFault.Throw(ErrorClass.InvalidRequest, ErrorCode.InvalidFilterString, "Invalid filter string \"{0}\"", filters);
                }
                else ThrowAsContentFault(ex, null, submitterId);
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                Log.LogException(ex, "GetContent: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Undefined, ErrorCode.Undefined, "Unexpected exception");
            }
            finally
            {
                Close(csc);
                // Placed in finally, so it is logged on fault paths as well as on success, unlike
                // the leaving messages in the search starter methods.
                Log.LogDebug("Leaving GetContent() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", startingOffset={3}, maxNumberToGet={4}.",
                                submitterId, languageStr, filters, startingOffset, maxNumberToGet);
            }
            return null; // This will not be reached.
        }   // GetContent
        #endregion GetContent
    }
}
