/*
 * Turns requests against the remote content service into results for this service's consumers. It
 * checks paging arguments, queries the service through a ContentServiceClient, and converts any
 * service fault into a ContentFault. GetContent caches responses by query and GetContentEx2 always
 * goes to the service. The Populate* methods build calendar, card, theme, content and group
 * descriptions from ContentInfo or GroupInfo records; the calendar, card and theme builders also
 * fetch asset lists and pick out background and music assets. Helpers for app settings, omission
 * lists and configured popularity values complete the file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.ContentServiceSchema;
using Velneto.RetailPlatform.Imaging;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.SOA.Common;
using VelnetoRSSWebServices.Caching;

using VelnetoRSSWebServicesSchema;
using RPCommonDefs = Velneto.RetailPlatform.CommonDefs;



namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
		#region Private data

        /// <summary>
        /// Reads the app setting "DefaultSubmitterId" on every access; if the key is missing or
        /// reading configuration throws, the result is "Default" and the exception is only logged.
        /// </summary>
        string DefaultSubmitterId
        {
            get
            {
                string ret = "Default";
                try
                {
                    // AppSettings gives null for an absent key, so the null-coalesce keeps the
                    // built-in fallback.
                    ret = ConfigurationManager.AppSettings["DefaultSubmitterId"] ?? ret;
                }
                catch (Exception ex)
                {
                    Log.LogWarn("Exception getting app setting \"DefaultSubmitterId\": {0}", ex.Message);
                }
                return ret;
            }
        }

        /// <summary>
        /// Works like DefaultSubmitterId, with the key "SuperSubmitterId" and the fallback
        /// "Cumulus"; the setting is read again on each access, so a configuration change is picked
        /// up without caching.
        /// </summary>
        private string SuperSubmitterId
        {
            get
            {
                string ret = "Cumulus";
                try
                {
                    ret = ConfigurationManager.AppSettings["SuperSubmitterId"] ?? ret;
                }
                catch (Exception ex)
                {
                    Log.LogWarn("Excepiton getting app setting \"SuperSubmitterId\": {0}", ex.Message);
                }
                return ret;
            }
        }

	   #endregion	//	Private data 
		#region API

        /// <summary>
        /// Runs an uncached content query, rejecting negative paging values and forcing Groups,
        /// Details and Glyphs into the omissions before calling GetContentEx2 on the client.
        /// Service faults and unexpected exceptions come back to the caller as ContentFaults.
        /// </summary>
        private GetContentResponse GetContentEx2(
            ContentServiceClient csClient,
            string submitterId,
            Velneto.RetailPlatform.ContentService.ServiceRef.Language language,
            List<Filter> filterList,
            int startingOffset,
            int maxNumberToGet,
            Omit omissions)
        {
            GetContentResponse gcResponse = null;

            try
            {
                // always omit groups and details, that's how group setting optimization is implemented
                omissions |= Omit.Groups | Omit.Details | Omit.Glyphs;

                // The offset counts from zero, so 0 is valid and only negative values are
                // rejected.
                if (startingOffset < 0)
                {
                    Log.LogConcern("GetContent: invalid startingOffset {0}", startingOffset);
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.INVALID_STARTING_INDEX_FOR_RETURNING_RESULTS,
                        "Invalid startingOffset {0}", startingOffset);
                }

                if (maxNumberToGet < 0)
                {
                    Log.LogConcern("GetContent: invalid maxNumberToGet {0}", maxNumberToGet);
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.INVALID_VALUE_FOR_NUMBER_OF_RESULTS,
                        "Invalid count {0}", maxNumberToGet);
                }

                // A count of zero means "no limit" and becomes Int32.MaxValue before the call; for
                // example, (offset 10, count 0) asks for every result from the eleventh on.
                if (maxNumberToGet == 0)
                {
                    maxNumberToGet = Int32.MaxValue;
                }

                // No sort order is requested, and unlike GetContent the response is neither looked
                // up in nor saved to the cache.
                gcResponse = csClient.GetContentEx2(submitterId, language, filterList.ToArray(), startingOffset, maxNumberToGet, SortType.Unspecified, omissions);
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("GetContent: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    fex.Detail.ErrCode, fex.Detail.Message);

                // UnsupportedQuery is mapped here to BAD_FILTER_SPECIFICATION with the filters
                // listed. ThrowAsContentFault would map the same code to a generic INTERNAL fault,
                // so this check must stay ahead of that call.
                if (fex.Detail.ErrCode == ContentServiceError.UnsupportedQuery)
                {
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.BAD_FILTER_SPECIFICATION,
                        "Invalid filter list \"{0}\"", DebugFilterString(filterList));
                }
                else
                {
                    ThrowAsContentFault(fex, null, submitterId);
                }
            }
            catch (FaultException<ContentFault>)
            {
                // A fault already in the consumer's ContentFault form is rethrown as is, so the
                // general handler below does not replace it with an INTERNAL "Unexpected
                // exception".
                throw;
            }
            catch (Exception ex)
            {
                // Anything else is logged with its details, but the consumer receives only a
                // generic INTERNAL fault with no message from the original exception.
                Log.LogException(ex, "GetContentEx2: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.INTERNAL, ErrorCode.UNSPECIFIED,
                    "Unexpected exception");
            }

            return gcResponse;
        }

        /// <summary>
        /// Same validation and fault mapping as GetContentEx2, but it calls the client's plain
        /// GetContent, passes no omissions or sort type, and keeps results in
        /// ContentSearchStarterCollectionCache.
        /// </summary>
        private GetContentResponse GetContent(
            ContentServiceClient csClient,
            string submitterId,
            Velneto.RetailPlatform.ContentService.ServiceRef.Language language,
            List<Filter> filterList,
            int startingOffset,
            int maxNumberToGet)
        {
            Log.LogDebug("Entering GetContent() with submitterId=\"{0}\", language=\"{1}\", startingOffset={2}, maxNumberToGet={3}.",
                new object[] { submitterId, language.ToString(), startingOffset, maxNumberToGet });
            Log.LogDebug("Filter list = \"{0}\".", new object[] { DebugFilterString(filterList) });

            GetContentResponse gcResponse = null;
            try
            {
                if (startingOffset < 0)
                {
                    Log.LogConcern("GetContent: invalid startingOffset {0}", startingOffset);
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.INVALID_STARTING_INDEX_FOR_RETURNING_RESULTS,
                        "Invalid startingOffset {0}", startingOffset);
                }

                if (maxNumberToGet < 0)
                {
                    Log.LogConcern("GetContent: invalid maxNumberToGet {0}", maxNumberToGet);
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.INVALID_VALUE_FOR_NUMBER_OF_RESULTS,
                        "Invalid count {0}", maxNumberToGet);
                }

                // The count is normalised before the cache key is built, so calls with count 0 and
                // with Int32.MaxValue share one cache entry.
                if (maxNumberToGet == 0)
                {
                    maxNumberToGet = Int32.MaxValue;
                }

                // Create cache key and try retrieving value from cache.
                String cacheKey = GetContentCacheKey(submitterId, language, filterList, startingOffset, maxNumberToGet);
                // The "as" cast makes a missing entry and an entry of another type both come back
                // as null, and either case is treated as a cache miss.
                GetContentResponse gcr = GetFromCache(ContentSearchStarterCollectionCache, cacheKey, "GetContent") as GetContentResponse;
                if (gcr == null)
                {
                    gcResponse = csClient.GetContent(submitterId, language, filterList.ToArray(), startingOffset, maxNumberToGet);
                    // Only responses fetched from the service are saved; a cache hit is returned
                    // without being written back.
                    ContentSearchStarterCollectionCache.Save(cacheKey, gcResponse);
                }
                else
                {
                    gcResponse = gcr;
                }
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("GetContent: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", fex.Detail.ErrCode, fex.Detail.Message);

                // As in GetContentEx2, UnsupportedQuery is turned into a bad-filter error here
                // because ThrowAsContentFault would report it as an internal error.
                if (fex.Detail.ErrCode == Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceError.UnsupportedQuery)
                {
                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.BAD_FILTER_SPECIFICATION,
                        "Invalid filter list \"{0}\"", DebugFilterString(filterList));
                }
                else
                {
                    ThrowAsContentFault(fex, null, submitterId);
                }
            }
            catch (FaultException<ContentFault>)
            {
                // Keeps existing ContentFaults intact instead of letting the general handler below
                // rewrap them.
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetMultiples: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.INTERNAL, ErrorCode.UNSPECIFIED,
                    "Unexpected exception");
            }

            Log.LogDebug("Leaving GetContent() with submitterId=\"{0}\", language=\"{1}\", startingOffset={2}, maxNumberToGet={3}.",
                new object[] { submitterId, language.ToString(), startingOffset, maxNumberToGet });

            return gcResponse;
        }

        /// <summary>
        /// Creates the shared "CS" logging helper on first use and then returns that same instance
        /// from every static and instance member of the class.
        /// </summary>
        private static ITraceLoggingHelper Log
        {
            get
            {
                if (mLog == null)
                {
                    mLog = new SimpleTraceLoggingHelper("CS");
                }
                return mLog;
            }
        }

        /// <summary>
        /// Creates one HttpClient on first access and hands out that instance afterwards, instead
        /// of a new client per call.
        /// </summary>
        private static HttpClient HttpClient
        {
            get
            {
                if (mHttpClient == null)
                {
                    mHttpClient = new HttpClient();
                }
                return mHttpClient;
            }
        }

        /// <summary>
        /// Builds a filter description for log and fault messages by joining "Grouping=Id" pairs
        /// with commas. For example, two filters give "G1=a,G2=b", where G1 and G2 are the grouping
        /// enum names. A null or empty list gives "".
        /// </summary>
        private static string DebugFilterString(List<Filter> filterList)
        {
            string ret = "";

            if (filterList != null)
            {
                for (int i = 0; i < filterList.Count; i++)
                {
                    if (ret.Length > 0)
                    {
                        ret += ",";
                    }
                    // Grouping is written with its enum name, and Id is added to the string as it
                    // is.
                    ret += filterList[i].Grouping.ToString() + "=" + filterList[i].Id;
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds a calendar description, first from a generated JSON file when
        /// UseGeneratedCalendarContentResponses is set, and otherwise from the item's
        /// low-resolution assets.
        /// </summary>
        private static CalendarDescription PopulateCalendarResult(
            ContentInfo contentInfo,
            ContentServiceClient csClient,
            string submitterId,
            Velneto.RetailPlatform.ContentService.ServiceRef.Language language)
        {
            CalendarDescription cr = null;

            // A null result from the file reader, for a missing setting, missing file or
            // unreadable JSON, falls through to the asset-based build below.
            if (UseGeneratedCalendarContentResponses)
            {
                cr = GetCalendarDescriptionFromJSONFile(contentInfo, language);
                if (cr != null)
                {
                    return cr;
                }
            }

            // Fallback path: ID, localized name and path-encoded glyph URL come from the content
            // info, and backgrounds are gathered from GetAssets.
            cr = new CalendarDescription();

            cr.Id = contentInfo.Id;
            cr.Name = contentInfo.LocalizedName;
            cr.GlyphURL = HttpUtility.UrlPathEncode(contentInfo.GlyphURL);

            // Calendar backgrounds are always requested at low resolution.
            Velneto.RetailPlatform.ContentService.ServiceRef.Resolution resolution = Velneto.RetailPlatform.ContentService.ServiceRef.Resolution.LowResolution;
            Log.LogDebug("Calling into GetAssets() with submitterId=\"{0}\", language=\"{1}\", contentId={2}, res={3}.",
            	new object[] { submitterId, language.ToString(), cr.Id, resolution.ToString() });
            GetAssetsResponse assetsResponse = csClient.GetAssets(submitterId, language, cr.Id, resolution);
            Log.LogDebug("Returned from GetAssets() with submitterId=\"{0}\", language=\"{1}\", contentId={2}, res={3}.",
            	new object[] { submitterId, language.ToString(), cr.Id, resolution.ToString() });

            cr.Backgrounds = new VelnetoRSSWebServicesSchema.Backgrounds();

            for (int i = 0; i < assetsResponse.Assets.Length; i++)
            {
                for (int j = 0; j < assetsResponse.Assets[i].AssetInfos.Length; j++)
                {
                    // An asset info counts as a background when its description ends in
                    // "background", ignoring case; every matching info in every asset is kept.
                    if (assetsResponse.Assets[i].AssetInfos[j].Description.ToLower().EndsWith("background"))
                    {
                        VelnetoRSSWebServicesSchema.Background newBackground = new VelnetoRSSWebServicesSchema.Background();

                        // The background ID is the local file name without directory or extension,
                        // so "dir/bkg_normal.png" gives "bkg_normal".
                        newBackground.Id = Path.GetFileNameWithoutExtension(assetsResponse.Assets[i].AssetInfos[j].LocalFilename);

                        // Add suffix so that researchable unique id for background will be contentId.bkg_normal.background etc..
                        newBackground.Name = assetsResponse.Assets[i].AssetInfos[j].Description + "." + j;
                        // The name above adds the info's index within its asset, so description
                        // "bkg_normal.background" at index 2 becomes "bkg_normal.background.2".
                        // The same encoded URL is used here for both glyph and full image.
                        newBackground.GlyphURL = HttpUtility.UrlPathEncode(assetsResponse.Assets[i].AssetInfos[j].URL);
                        newBackground.ImageURL = newBackground.GlyphURL;

                        cr.Backgrounds.Add(newBackground);
                    }
                }
            }

            return cr;
        }

        /// <summary>
        /// Downloads a calendar description over HTTP and deserializes it from JSON, returning null
        /// if anything fails. The URL comes from CalendarContentResponseFormat, with {0} the glyph
        /// URL's directory, {1} the content ID and {2} the language name.
        /// </summary>
        private static CalendarDescription GetCalendarDescriptionFromJsonUrl(ContentInfo contentInfo, Velneto.RetailPlatform.ContentService.ServiceRef.Language language)
        {
            string key = string.Format("GetCalendarDescsriptionFromJSON(contentId=\"{0}\", language=\"{1}\"",
                                       contentInfo.Id, language);
            
            // Without the format setting no URL can be built, so null is returned at once.
            if (CalendarContentResponseFormat == null)
            {
                Log.LogDebug("{0} => unable to retrieve app setting for CalendarContentResponseFormat.",
                    CalendarContentResponseFormat);
                return null;
            }

            CalendarDescription cr = null;

            // The base URL is taken from the glyph URL, so the download is skipped when there is
            // none.
            if (contentInfo.GlyphURL == null)
            {
                Log.LogDebug("{0} => contentInfo.GlyphURL is null.");
                return cr;
            }
            
            try
            {
                string baseUrl = contentInfo.GlyphURL.Substring(0, contentInfo.GlyphURL.LastIndexOf('/'));
                string uri = string.Format(CalendarContentResponseFormat,
                                                baseUrl,
                                                contentInfo.Id, language.ToString());
                string jsonString = null;
                
				// A download error is logged at debug level and leaves jsonString null, so the
				// method returns null instead of throwing.
				try
                {
                   using (WebClient webClient = new System.Net.WebClient())
			       {
                       webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                       webClient.Encoding = Encoding.UTF8;
                       jsonString = webClient.DownloadString(uri);
			       }
                }
                catch (Exception ex)
                {
	                string errorMessage = string.Format("Error during WebClient.DownloadData(\"{0}\") => {1}", uri, ex.ToString());
	                Log.LogDebug("{0} => {1}", key, errorMessage);
                    jsonString = null;
                }

                // The downloaded text is re-encoded as UTF-8 bytes so that
                // DataContractJsonSerializer can read it from a stream; a JSON shape that does not
                // match CalendarDescription throws and is caught below.
                if (jsonString != null)
                {
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CalendarDescription));
                        cr = (CalendarDescription)ser.ReadObject(ms);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from URL building or deserialization are only logged at debug level, and
                // callers see null.
                Log.LogDebug("{0} => {1}", key, ex.ToString());
                cr = null;
            }

            return cr;
        }

        /// <summary>
        /// Reads a pre-generated calendar description from disk and deserializes it from JSON,
        /// returning null on any missing setting, missing input, missing file or error.
        /// PopulateCalendarResult depends on that null to fall back to the asset-based build.
        /// </summary>
        private static CalendarDescription GetCalendarDescriptionFromJSONFile(ContentInfo contentInfo, Velneto.RetailPlatform.ContentService.ServiceRef.Language language)
        {
            string key = string.Format("GetCalendarDescsriptionFromJSON(contentId=\"{0}\", language=\"{1}\"",
                                       contentInfo.Id, language);

            // The root folder for generated calendar files must be configured; otherwise there is
            // nothing to look up.
            if (CalendarContentPath == null)
            {
                Log.LogDebug("{0} => unable to retrieve app setting for CalendarContentPath.",
                    key);
                return null;
            }

            CalendarDescription cr = null;

            if (contentInfo.GlyphURL == null)
            {
                Log.LogDebug("{0} => contentInfo.GlyphURL is null.");
                return null;
            }

            // Class is part of the folder path below, so an item without a class cannot be
            // located.
            if (contentInfo.Class == null)
            {
                Log.LogDebug("{0} => contentInfo.Class is null.");
                return null;
            }

            try
            {
                // The folder is root/Class/Id; for example, root "C:\cal", class "Calendar" and ID
                // "123" give "C:\cal\Calendar\123".
                string baseDir = Path.Combine(CalendarContentPath, contentInfo.Class, contentInfo.Id);
                // The file name comes from the same format setting used for URLs, with the folder
                // as {0}, the ID as {1} and the language as {2}. If that setting is null,
                // string.Format throws and the catch below returns null.
                string fileName = string.Format(CalendarContentResponseFormat,
                                                baseDir,
                                                contentInfo.Id, language.ToString());

                // A missing file is an expected case and is only logged at debug level, which lets
                // the caller build the description from assets.
                if (!File.Exists(fileName))
                {
                    Log.LogDebug("{0} => CalendarContentResponse file, \"{1}\", does not exist.", key, fileName);
                    return null;
                }

                string jsonString = File.ReadAllText(fileName, Encoding.UTF8);

                if (jsonString != null)
                {
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CalendarDescription));
                        cr = (CalendarDescription)ser.ReadObject(ms);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug("{0} => {1}", key, ex.ToString());
                cr = null;
            }

            return cr;
        }

        /// <summary>
        /// Builds a greeting-card description whose faces come from the item's low-resolution
        /// assets, with at most one face per asset.
        /// </summary>
        private static CardDescription PopulateCardResult(ContentInfo contentInfo,
            ContentServiceClient csClient,
            string submitterId,
            Velneto.RetailPlatform.ContentService.ServiceRef.Language language)
        {
            CardDescription cr = new CardDescription();

            cr.Id = contentInfo.Id;
            cr.Name = contentInfo.LocalizedName;
            cr.GlyphURL = HttpUtility.UrlPathEncode(contentInfo.GlyphURL);

            cr.Faces = new FaceDescriptions();
            Velneto.RetailPlatform.ContentService.ServiceRef.Resolution resolution = Velneto.RetailPlatform.ContentService.ServiceRef.Resolution.LowResolution;

            GetAssetsResponse assetsResponse = csClient.GetAssets(submitterId, language, cr.Id, resolution);

            for (int i = 0; i < assetsResponse.Assets.Length; i++)
            {
                for (int j = 0; j < assetsResponse.Assets[i].AssetInfos.Length; j++)
                {
                    // The first info in an asset whose description ends in "background", ignoring
                    // case, becomes that asset's face.
                    if (assetsResponse.Assets[i].AssetInfos[j].Description.ToLower().EndsWith("background"))
                    {
                        VelnetoRSSWebServicesSchema.FaceDescription newFace = new VelnetoRSSWebServicesSchema.FaceDescription();
                        // The face ID is the local file name without extension; the name below
                        // prefixes the card ID, so card "C1" with description "front.background"
                        // gives "C1.front.background".
                        newFace.Id = Path.GetFileNameWithoutExtension(assetsResponse.Assets[i].AssetInfos[j].LocalFilename);
                        newFace.Name = cr.Id + "." + assetsResponse.Assets[i].AssetInfos[j].Description;
                        newFace.GlyphURL = HttpUtility.UrlPathEncode(assetsResponse.Assets[i].AssetInfos[j].URL);

                        cr.Faces.Add(newFace);
                        // The break leaves only the inner loop, so the next asset can still add
                        // its own face.
                        break;  // For greeting cards, asset descriptions indicate Face always contains Background
                    }
                }
            }

            return cr;
        }

        /// <summary>
        /// Copies a content record into the consumer's ContentDescription without any service
        /// calls. Collections are copied element by element, and the item's matching
        /// contained-content count becomes ContentCount.
        /// </summary>
        private static ContentDescription PopulateContentResult(ContentInfo contentInfo)
        {
            ContentDescription cr = new ContentDescription();

            cr.Id = contentInfo.Id;
            cr.LocalizedName = contentInfo.LocalizedName;
            cr.GlyphURL = HttpUtility.UrlPathEncode(contentInfo.GlyphURL);
            cr.NumAssetGroups = contentInfo.NumAssetGroups;
            cr.BearsRoyalty = contentInfo.BearsRoyalty;
            cr.Usage = contentInfo.Usage;
            cr.Vendor = contentInfo.Vendor;
            cr.Class = contentInfo.Class;
            cr.Designer = contentInfo.Designer;
            cr.Popularity = contentInfo.Popularity;
            cr.Width = contentInfo.Width;
            cr.Height = contentInfo.Height;
            cr.ImageHoleCount = contentInfo.ImageHoleCount;
            cr.ContentCount = contentInfo.MatchingContainedContentCount;

            // ProductIdentifiers is set to null explicitly, so a null or empty source array gives
            // a null list, never an empty one.
            cr.ProductIdentifiers = null;
            if (contentInfo.ProductIdentifiers != null && contentInfo.ProductIdentifiers.Length > 0)
            {
                cr.ProductIdentifiers = new Ids();
                for (int i = 0; i < contentInfo.ProductIdentifiers.Length; i++)
                {
                    cr.ProductIdentifiers.Add(contentInfo.ProductIdentifiers[i]);
                }
            }

            // Supported languages and classifications are left unset when the source is null or
            // empty.
            if (contentInfo.SupportedLanguages != null && contentInfo.SupportedLanguages.Length > 0)
            {
                cr.SupportedLanguages = new Ids();
                for (int i = 0; i < contentInfo.SupportedLanguages.Length; i++)
                {
                    cr.SupportedLanguages.Add(contentInfo.SupportedLanguages[i]);
                }
            }

            // Each classification becomes a string datum named by its grouping type, with the
            // classification ID as its value.
            if (contentInfo.Classifications != null && contentInfo.Classifications.Length > 0)
            {
                cr.ContentClassifications = new VelnetoRSSWebServicesSchema.Data();
                for (int i = 0; i < contentInfo.Classifications.Length; i++)
                {
                    cr.ContentClassifications.Add(new VelnetoRSSWebServicesSchema.Datum()
                    {
                        Type = VelnetoRSSWebServicesSchema.DatumType.StringVal,
                        Name = contentInfo.Classifications[i].GroupingType.ToString(),
                        StringVal = new VelnetoRSSWebServicesSchema.StringVal() { Value = contentInfo.Classifications[i].Id }
                    });
                }
            }

            // Each inner array of linked classifications becomes one Data group, in source order.
            // The outer list is created whenever the source has entries, so it can stay empty if
            // every inner array is null or empty.
            if (contentInfo.LinkedClassifications != null && contentInfo.LinkedClassifications.Length > 0)
            {
                cr.ContentLinkedClassifications = new VelnetoRSSWebServicesSchema.DataList();

                for (int i = 0; i < contentInfo.LinkedClassifications.Length; i++)
                {
                    VelnetoRSSWebServicesSchema.Data pairData = new VelnetoRSSWebServicesSchema.Data();
                    if (contentInfo.LinkedClassifications[i] != null && contentInfo.LinkedClassifications[i].Length > 0)
                    {
                        for (int j = 0; j < contentInfo.LinkedClassifications[i].Length; j++)
                        {
                            pairData.Add(new VelnetoRSSWebServicesSchema.Datum()
                            {
                                Type = VelnetoRSSWebServicesSchema.DatumType.StringVal,
                                Name = contentInfo.LinkedClassifications[i][j].GroupingType.ToString(),
                                StringVal = new VelnetoRSSWebServicesSchema.StringVal() { Value = contentInfo.LinkedClassifications[i][j].Id }
                            });
                        }
                    }

                    // Add pair to list, only if pair is not empty
                    if (pairData.Count > 0)
                    {
                        // Null or empty inner arrays give empty groups, which are dropped here.
                        cr.ContentLinkedClassifications.Add(pairData);
                    }
                }
            }

            // The nullable timestamps are copied only when they have a value; otherwise the fields
            // stay unset.
            if (contentInfo.UpdatedAt != null)
            {
                cr.UpdatedAt = new DateVal() { Value = (DateTime)contentInfo.UpdatedAt };
            }

            if (contentInfo.ExpiresAt != null)
            {
                cr.ExpiresAt = new DateVal() { Value = (DateTime)contentInfo.ExpiresAt };
            }

            cr.BulkAvailable = contentInfo.BulkAvailable;

            // Retail sites and country codes are only null-checked, so an empty source array gives
            // an empty list rather than an unset one.
            if (contentInfo.RetailSites != null)
            {
                cr.RetailSites = new Ids();
                foreach (string retailSite in contentInfo.RetailSites)
                {
                    cr.RetailSites.Add(retailSite);
                }
            }

            if (contentInfo.CountryCodes != null)
            {
                cr.Countries = new Ids();
                foreach (string countryCode in contentInfo.CountryCodes)
                {
                    cr.Countries.Add(countryCode);
                }
            }

            return cr;
        }

        /// <summary>
        /// Maps a group record to GroupDescription, path-encoding its glyph URL and writing its
        /// grouping as the enum name.
        /// </summary>
        private static GroupDescription PopulateGroupResult(GroupInfo groupInfo)
        {
            GroupDescription cr = new GroupDescription();

            cr.Id = groupInfo.Id;
            cr.LocalizedName = groupInfo.LocalizedName;
            cr.ContentCount = groupInfo.ContentCount;
            cr.GlyphURL = HttpUtility.UrlPathEncode(groupInfo.GlyphURL);
            cr.Grouping = groupInfo.Grouping.ToString();

            return cr;
        }

        /// <summary>
        /// Builds a theme with backgrounds and music from the first asset of the item's
        /// medium-resolution asset list, and falls back to the default music URL when no MP3 is
        /// found.
        /// </summary>
        private static VelnetoRSSWebServicesSchema.Theme PopulateThemeResult(ContentInfo contentInfo,
            ContentServiceClient csClient,
            string submitterId,
            Velneto.RetailPlatform.ContentService.ServiceRef.Language language)
        {
            VelnetoRSSWebServicesSchema.Theme cr = new VelnetoRSSWebServicesSchema.Theme();

            cr.Id = contentInfo.Id;
            cr.Name = contentInfo.LocalizedName;
            cr.Glyph = HttpUtility.UrlPathEncode(contentInfo.GlyphURL);

            cr.Backgrounds = new VelnetoRSSWebServicesSchema.Backgrounds();
            Velneto.RetailPlatform.ContentService.ServiceRef.Resolution resolution = Velneto.RetailPlatform.ContentService.ServiceRef.Resolution.MediumResolution;

            GetAssetsResponse assetsResponse = csClient.GetAssets(submitterId, language, cr.Id, resolution);
            // Only Assets[0] is examined; an empty asset list leaves no backgrounds and results in
            // the default music.
            if (assetsResponse.Assets.Length > 0)
            {
                for (int i = 0; i < assetsResponse.Assets[0].AssetInfos.Length; i++)
                {
                    // Background detection comes first, so an info whose description ends in
                    // "background" is never taken as music, even if its type is MP3.
                    if (assetsResponse.Assets[0].AssetInfos[i].Description.ToLower().EndsWith("background"))
                    {
                        VelnetoRSSWebServicesSchema.Background resBackground = new VelnetoRSSWebServicesSchema.Background();

                        resBackground.Id = Path.GetFileNameWithoutExtension(assetsResponse.Assets[0].AssetInfos[i].LocalFilename);
                        if (resolution == Velneto.RetailPlatform.ContentService.ServiceRef.Resolution.LowResolution)
                        {
                            // Asset id of background shouldn't contain _scr
                            resBackground.Id = Regex.Replace(resBackground.Id, "_scr", "");
                        }
                        // The suffix is the info's index among all infos in the asset, so
                        // backgrounds at positions 0 and 2 of theme "T" are named "T.0" and "T.2".
                        resBackground.Name = cr.Id + "." + i;
                        resBackground.GlyphURL = HttpUtility.UrlPathEncode(assetsResponse.Assets[0].AssetInfos[i].URL);
                        // Inserts "_scr" before the last four characters of the encoded glyph URL,
                        // so ".../bg1.jpg" becomes ".../bg1_scr.jpg" for the full-size image.
                        resBackground.ImageURL = resBackground.GlyphURL.Substring(0, resBackground.GlyphURL.Length - 4) + "_scr" + resBackground.GlyphURL.Substring(resBackground.GlyphURL.Length - 4);

                        cr.Backgrounds.Add(resBackground);
                    }
                    else if (assetsResponse.Assets[0].AssetInfos[i].Type == AssetType.MP3)
                    {
                        // With more than one MP3 info, the one at the highest index is kept,
                        // because each match overwrites the last.
                        cr.Music = HttpUtility.UrlPathEncode(assetsResponse.Assets[0].AssetInfos[i].URL);
                    }
                }
            }

            // If music is not specified for a given theme, return the uber theme audio asset
            if (String.IsNullOrEmpty(cr.Music))
            {
                // Music stays empty only when no MP3 was found, and then the configured default
                // URL, path-encoded, is used.
                cr.Music = HttpUtility.UrlPathEncode(DefaultMusicURL);
            }

            return cr;
        }

        /// <summary>
        /// Formats a value for messages: null becomes the bare word null, and anything else is
        /// quoted, so abc becomes "abc".
        /// </summary>
        private static string QuotedStringOrNull(string s)
        {
            return s == null ? "null" : "\"" + s + "\"";
        }

        /// <summary>
        /// Formats a nullable date for messages as the word null or the DateTime's default string
        /// form.
        /// </summary>
        private static string DateTimeOrNull(DateTime? dt)
        {
            return dt == null ? "null" : "" + dt;
        }

        // Summary:
        //		Translates the ContentService FaultException into a ContentFault that can be returned
        //		to this service's consumer.
        //
        //		This method always throws, but doesn't specify return values to its callers so that
        //		the compilers won't report that calls to this method are missing return statements.
        //		Calling code must always be structured such that calls to this method are always made
        //		within a try/catch handler on FaultException<ContentServiceFault>.
        //
        // Parameters:
        //		fex - the exception object provided by the FaultException<ContentServiceFault> catch handler.
        //		contentId - The content id being accessed that may not be in ContentService.  Can be null
        //					if the attempted operation was not related to a particular content.
        //		submitterId - The submitter id used to access retailer's content in ContentService.  Can
        //					be null if the attempted operation was not related to a submitter.
        // Exceptions thrown:
        //      Throws ContentFault.
        private void ThrowAsContentFault(FaultException<ContentServiceFault> fex, string contentId = null, string submitterId = null)
        {
            // The ContentService error code decides the consumer error; only unknown submitters,
            // unknown content IDs and unknown design types are reported as invalid arguments.
            switch (fex.Detail.ErrCode)
            {
                // Missing content is reported with the ID given by the caller; GetContent passes
                // null, so the message reads "Unrecognized content id: null".
                case ContentServiceError.NotFound:
                case ContentServiceError.InvalidContentIDInRequest:

                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.CONTENT_ID_NOT_RECOGNIZED,
                        "Unrecognized content id: {0}", QuotedStringOrNull(contentId));
                    break;

                // Session and username errors are reported as an unknown submitter, quoting the
                // submitter ID passed in.
                case ContentServiceError.InvalidSessionID:
                case ContentServiceError.UsernameNull:

                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.SUBMITTER_ID_NOT_RECOGNIZED,
                        "Unrecognized submitter id: {0}", QuotedStringOrNull(submitterId));
                    break;

                case ContentServiceError.ContentTypeUnrecognized:

                    ContentFault.Throw(ErrorClass.INVALID_ARGUMENT, ErrorCode.DESIGN_TYPE_NOT_RECOGNIZED,
                        "Unrecognized, null or empty design type");
                    break;

                // These codes reveal no detail to the consumer and become a generic INTERNAL
                // error. GetContent and GetContentEx2 catch UnsupportedQuery before calling here.
                case ContentServiceError.SQLException:
                case ContentServiceError.SessionExpired:
                case ContentServiceError.RequestExceptionServiceOverloaded:
                case ContentServiceError.UnsupportedQuery:
                case ContentServiceError.PasswordNull:
                case ContentServiceError.ThumbnailNotRegistered:
                case ContentServiceError.DataStoreNotSpecified:
                case ContentServiceError.InvalidValueLengthLimit:

                    ContentFault.Throw(ErrorClass.INTERNAL, ErrorCode.UNSPECIFIED,
                        "Internal error accessing content.");
                    break;

                // Codes missing from the list above are logged as a warning so they can be
                // noticed, then reported like the internal cases.
                default:
                    Log.LogWarn("Unrecognized error code {0} from ContentService", fex.Detail.ErrCode);
                    ContentFault.Throw(ErrorClass.INTERNAL, ErrorCode.UNSPECIFIED,
                        "Internal error accessing content.");
                    break;
            }
        }

        /// <summary>
        /// Looks up the default theme name for a usage, returning null when the setting is missing
        /// or configuration cannot be read.
        /// </summary>
        private static string DefaultThemeName(string usage)
        {
            // The key is the usage followed by ".DefaultTheme", so usage "Calendar" reads
            // "Calendar.DefaultTheme".
            string key = usage + ".DefaultTheme";
            string ret = null;

            try
            {
                ret = ConfigurationManager.AppSettings[key];
                Log.LogDebug("{0}: DefaultThemeName = \"{1}\" (from look-up)", usage, ret == null ? "null" : ret);
            }
            catch (Exception ex)
            {
                Log.LogWarn("Exception when looking up app setting \"{0}\": {1}", key, ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Parses a comma-separated list of Omit names into one combined flags value. A null or
        /// empty string gives no flags, and bad names are logged and skipped, so "Groups,Bogus"
        /// gives Omit.Groups with one warning.
        /// </summary>
        Omit ParseOmissionList(string omit)
        {
            Omit ret = (Omit)0;

            if (!string.IsNullOrEmpty(omit))
            {
                // Empty items, such as those from "Groups,,Details" or a trailing comma, are
                // skipped by the check below.
                string[] omitItems = omit.Split(new char[] { ',' });
                foreach (string omitItem in omitItems)
                {
                    if (!string.IsNullOrEmpty(omitItem))
                    {
                        try
                        {
                            // Enum.Parse is case-sensitive here, so "groups" is rejected and only
                            // warned about.
                            Omit omitEnum = (Omit)Enum.Parse(typeof(Omit), omitItem);
                            ret |= omitEnum;
                        }
                        catch
                        {
                            Log.LogWarn("Error parsing Omit value \"{0}\"", omitItem);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks up a configured popularity for a vendor, then for a class, under
        /// ContentService\VendorInstallPopularityValues, returning null when neither has a usable
        /// value.
        /// </summary>
        private int? DeterminePopularityFromCfg(string vendorName, string className)
        {
            string topKey = @"ContentService\VendorInstallPopularityValues";
            if (Cfg.KeyExists(topKey))
            {
                // The vendor is checked first, so a vendor value overrides a class value; for
                // example, vendor V=5 and class K=3 give 5 for an item from V in class K.
                string key = string.Format(@"{0}\{1}", topKey, "Vendors");
                if (vendorName != null && Cfg.KeyExists(key))
                {
                    string[] valueNames = Cfg.GetValueNames(key);
                    foreach (string valueName in valueNames)
                    {
                        if (valueName == vendorName)
                        {
                            // A stored value of -1, the same value GetInt returns as its fallback
                            // here, counts as "not set", and the search goes on to the class key.
                            int val = Cfg.GetInt(key, valueName, -1);
                            if (val != -1)
                            {
                                return val;
                            }
                        }
                    }
                }

                // The class lookup runs when the vendor is null, has no entry, or has the value
                // -1.
                key = string.Format(@"{0}\{1}", topKey, "Classes");
                if (Cfg.KeyExists(key))
                {
                    string[] valueNames = Cfg.GetValueNames(key);
                    foreach (string valueName in valueNames)
                    {
                        if (valueName == className)
                        {
                            int val = Cfg.GetInt(key, valueName, -1);
                            if (val != -1)
                            {
                                return val;
                            }
                        }
                    }
                }
            }

            // No usable vendor or class value, or no top-level key, gives null so callers can
            // treat the popularity as unknown.
            return null;
        }
        #endregion
    }
}
