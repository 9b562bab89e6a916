using VelnetoRSSWebServices.Caching;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using VelnetoRSSWebServicesStorage;
using RPCommonDefs;
using Velneto.RetailPlatform.Instrumentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json;
using VelnetoRSSWebServicesSchema;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.BusinessObjects;
using System.Drawing;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using Velneto.RetailPlatform.ContentService;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        private Velneto.RetailPlatform.CommonDefs.ILanguageHelper LanguageHelperWrapper = new Velneto.RetailPlatform.SOA.Common.LanguageHelperWrapper();

        /// <summary>
        /// Get document with the passed searchId/searchPk from DocumentDB. 
        /// Throws ContentFault on failure (including non-existence of document) 
        /// unless bThrowExceptionIfNotFound == false, in which case it returns null.
        /// </summary>
        /// <param name="searchId">(id) searchId of search document to get</param>
        /// <param name="searchPk">(partition key) searchPk of search document to get</param>
        /// <param name="call">name of calling function (for logging)</param>
        /// <param name="singularDocType">singular description of document type (for logging, e.g., "Content search", "Image search"</param>
        /// <param name="bThrowExceptionIfNotFound">Throw exception if document not found</param>
        /// <returns>Returns the KASerializableDocument on success</returns>
        private KASerializableDocument GetJSONDocumentFromDocumentDB(string searchId, string searchPk, string call, string singularDocType, bool bThrowExceptionIfNotFound = true)
        {
            // Client missing some request elements
            if (String.IsNullOrEmpty(searchId))
            {
                Log.LogConcern("Null or empty search id passed to {0}", call);
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchId");
            }
            if (String.IsNullOrEmpty(searchPk))
            {
                Log.LogConcern("Null or empty search partition key (pk) passed to {0}", call);
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchPk");
            }

            // Get the document (refresh from DB if necessary).
            IKADocumentDBClient docDb = null;

            try
            {
                // Reading the property can throw; any exception other than a ContentFault is
                // logged and turned into an InternalSystemError fault.
                docDb = DocumentDB;
            }
            catch (FaultException<ContentFault>)
            {
                // Rethrown untouched so a fault already built by the DocumentDB getter keeps its
                // own class and code instead of being wrapped as a generic internal error.
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Getting instance of KADocumentDBClient");
                // Unexpected Internal Server Error
                ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Unexpected exception");
            }


            // This read goes through the cache when UseCache is set, so the status checked below
            // may come from a cached entry rather than a fresh database read.
            var kaSerializableDocument = docDb.GetSerializableDocumentFromCache(searchId, searchPk, "RpContentServiceImpl-GetJSONDocumentFromDocumentDB", UseCache);

            // A null result and a NotExists status are treated the same: both count as "not found"
            // and are the only case where bThrowExceptionIfNotFound changes the outcome.
            if (kaSerializableDocument == null || kaSerializableDocument.Status == KADocumentDBClientStatus.NotExists)
            {
                if (bThrowExceptionIfNotFound)
                {
                    Log.LogConcern($"No {singularDocType} with searchId = \"{searchId}\" and searchPk = \"{searchPk}\" not found");
                    ContentFault.Throw(ErrorClass.Content, ErrorCode.InvalidRequest, $"No {singularDocType} with partition key of \"{searchPk}\" found for search id \"{searchId}\"");
                }
                else
                {
                    Log.LogInfo($"{singularDocType} with searchId = \"{searchId}\" and searchPk = \"{searchPk}\" not found. ");
                    // The only path that returns null; every other failure ends in a ContentFault.
                    return null;
                }
            }
            else if (kaSerializableDocument.Status != KADocumentDBClientStatus.Success)
            {
                // Any status other than Success or NotExists is reported as a system error rather
                // than a bad request, and the status is logged but not sent to the client.
                Log.LogErr($"IKADocumentDBClient.GetDocumentJson(\"{searchId}\", \"{searchPk}\") returned status {kaSerializableDocument.Status}");
                ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Error accessing search results");
            }

            // Reached only with a non-null document whose status is Success.
            return kaSerializableDocument;
        }

        /// <summary>
        /// Extracts the first language filter from the given list
        /// </summary>
        /// <param name="filterList">Filter List to get the language filter from</param>
        /// <returns>The first language filter found</returns>
        private Language GetFilterLanguage(List<Filter> filterList)
        {

            var language = Language.Unspecified;
            // "All" and "Unspecified" are dropped here, so a filter list holding only those yields
            // Unspecified rather than an error. Order in the list decides which language wins.
            var languageFilters = filterList.Where(f => f.Grouping == GroupingType.Language && f.Id != Language.All.ToString() && f.Id != Language.Unspecified.ToString()).ToList();

            if (languageFilters.Count() > 0)
            {
                var filterLanguage = languageFilters.First().Id;
                // permitAll is false, so ConvertLanguage refuses the language "all".
                language = ConvertLanguage(filterLanguage, false);
                if (languageFilters.Count() > 1)
                {
                    // With two language filters, say French then German, French is used and German
                    // is only reported in this warning.
                    Log.LogWarn("Multiple languages({0}) specified on filter. Using the first one found({1}).", languageFilters.Count(), filterLanguage);
                }
            }

            // Unspecified is returned when no usable language filter exists, including for an
            // empty list.
            return language;
        }

        /// <summary>
        /// This method is used clear cache from Redis Cache with the masterearch and search pk 
        /// given by the request payload 
        /// </summary>
        /// <param name="searchId">master search id to be cleared</param>
        /// <param name="searchPk">search pk</param>
        /// <returns></returns>
        public bool ClearRedisCache(string searchId, string searchPk)
        {
            // Client missing some request elements
            if (String.IsNullOrEmpty(searchId))
            {
                Log.LogConcern("Null or empty search id passed to {0}", searchId);
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchId");
            }
            if (String.IsNullOrEmpty(searchPk))
            {
                Log.LogConcern("Null or empty search partition key (pk) passed to {0}", searchPk);
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing searchPk");
            }

            IObjectCache cache = null;
            try
            {
                // Unlike GetJSONDocumentFromDocumentDB, this reads the static cache on
                // KADocumentDBClient directly and does not go through the DocumentDB property.
                cache = KADocumentDBClient.DocumentDBCache;
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Getting instance of KADocumentDBClient");
                // Unexpected Internal Server Error
                ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Unexpected exception");
            }

            // We are using scan patter to fetch the id from the cache,
            // So the format for the validation will be masterId_searchPk_[ anything]
            var scanPattern = searchId + "_" + searchPk + "*";

            // With searchId "abc" and searchPk "p1" the pattern is "abc_p1*", so every key
            // starting with that prefix is removed, including any whose id merely begins with
            // "abc_p1".
            Log.LogInfo("Scan pattern passed to the ObjectClms is {0}", scanPattern);
            bool returnVal = false;

            // A null cache is reported as an internal error rather than a bad request, since the
            // client supplied valid ids.
            if (cache != null)
            {
                // remove all cache matching the scanpattern
                returnVal = cache.RemoveAll(scanPattern);
                return returnVal;
            }
            else
            {
                Log.LogErr("Some Error Occured. Object Cache is not initialised");
                ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Unexpected exception");
            }

            // Only reachable if ContentFault.Throw returns, since both branches above either
            // return or throw.
            return returnVal;

        }

        public void ClearCache(string cacheName)
        {
            // Client missing some request elements
            if (String.IsNullOrEmpty(cacheName))
            {
                Log.LogConcern("Null or empty cacheName passed to ClearCache");
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Missing cacheName");
            }

            // Client requested cache that clearing is disallowed
            if (String.Compare(cacheName, "ObjectServices", ignoreCase: true) == 0)
            {
                // The ObjectServices name is refused regardless of letter case; the comparison
                // ignores case.
                Log.LogConcern("ClearCache cannot be used to clear the ObjectServices cache");
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Invalid cacheName");
            }

            // Client requested unrecognized cache
            if (!Velneto.RetailPlatform.Config.Cfg.KeyExists(@"ObjectServices\CacheSettings\" + cacheName))
            {
                Log.LogConcern("Unrecognized cacheName, '" + cacheName + "', passed to ClearCache");
                ContentFault.Throw(ErrorClass.Request, ErrorCode.InvalidRequest, "Unrecognized cacheName");
            }

            try
            {
                ObjectCacheCmls cache = new ObjectCacheCmls(cacheName);
                // RemoveAll is called through the IObjectCache interface; a false result is turned
                // into a fault here.
                if (!((RPCommonDefs.IObjectCache)cache).RemoveAll())
                {
                    Log.LogErr("ObjectCacheCmls(" + cacheName + ").RemoveAll returned false");
                    ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Failed to clear cache");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Exception in ClearCache(" + cacheName + ")");
                // This catch also catches the fault thrown just above for a false RemoveAll, so
                // that case is logged twice and rethrown as the same "Failed to clear cache"
                // fault.
                ContentFault.Throw(ErrorClass.System, ErrorCode.InternalSystemError, "Failed to clear cache");
            }
        }

        public class ValueString
        {
            public string Val { get; set; }
        }

        private class ContentCriteria
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public string Usage { get; set; }
            public string Class { get; set; }
        }
    }
}
