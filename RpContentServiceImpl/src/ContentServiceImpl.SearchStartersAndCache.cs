/*
 * Implements the content service operations for unmapping a submitter from its retail-site records
 * and for fetching content search starters through a shared object cache. The two public
 * search-starter methods build a cache key from the submitter, converted language, country and
 * sorted product description ids, and return a cached collection when one is found. On a miss they
 * hand a delegate to a shared helper that calls the remote ContentService, converts the response,
 * and saves it under that key. Whether the cache is backed by AppFabric is decided once per
 * instance from the config database and app settings. Remote faults are logged and re-raised as
 * content faults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Configuration;

using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.CommonDefs;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.SpecialtyProduct;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using Velneto.RetailPlatform.Styles;

using RPCommonDefs;
using RpLinq2SqlDLX;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using System.Reflection.Emit;
using System.Linq.Expressions;
using VelnetoRSSWebServices.Caching;
using Velneto.RetailPlatform.ContentGlyphinator;
using System.Security.Cryptography.X509Certificates;

namespace RpContentServiceImpl
{
	public partial class ContentServiceImpl : IContentServiceImpl
	{
		public void UnMapSubmitterFromContentCollection(string submitterId, bool delOrphanedContentCollection)
		{
			string method = $"Entering UnMapSubmitterFromContentCollection(\"{(String.IsNullOrEmpty(submitterId) ? "null or empty submitterId" : submitterId)}\", {delOrphanedContentCollection})";
			Log.LogDebug("Entering {0}", method);
			try
			{
				// An empty submitterId is rejected before any database work is done.
				if (String.IsNullOrEmpty(submitterId))
				{
					Log.LogConcern("Null or empty submitterId passed to UnMapSubmitterFromContentCollection");
					ContentFault.Throw(ErrorClass.CALLER_ERROR, ErrorCode.INVALID_INFO, "Null or emtpy submitterId passed to UnMapSubmitterFromContentCollection");
				}
				using (var DLX = new DLXEntities())
				{
					// When orphan cleanup is requested, each row records whether its retail site
					// is linked to this submitter only: the count of cross-references for that
					// site equals 1. Otherwise the flag is always false, so only the
					// cross-references are removed.
					var q = (delOrphanedContentCollection
						? (from x in DLX.RetailSiteSubmitterIdXRefs
						   where x.SubmitterId == submitterId
						   select new
						   {
							   RtoSXRef = x,
							   RetailSite = x.RetailSite,
							   RetailSiteIsOrphaned =
							   1 == DLX.RetailSiteSubmitterIdXRefs.Where(y => y.RetailSite.Identifier == x.RetailSite.Identifier).Count()
						   })
						: (from x in DLX.RetailSiteSubmitterIdXRefs
						   where x.SubmitterId == submitterId
						   select new { RtoSXRef = x, RetailSite = x.RetailSite, RetailSiteIsOrphaned = false }));

					if (q.Count() > 0)
					{
						foreach (var xref in q)
						{
							if (xref.RetailSiteIsOrphaned)
							{
								// For an orphaned site, its content links are marked for deletion
								// along with the site itself, so none is left referring to a
								// removed site.
								foreach (var item in DLX.ContentInfoRetailSiteXRefs.Where(z => z.RetailSite.Identifier == xref.RetailSite.Identifier)) { DLX.DeleteObject(item); }
								DLX.DeleteObject(xref.RetailSite);
							}
							DLX.DeleteObject(xref.RtoSXRef);
						}
						// All deletions are committed together in a single SaveChanges after the
						// loop.
						DLX.SaveChanges();
					}
					else
					{
						Log.LogWarn("{0} - submitterId was not found in the RetailSiteSubmitterIdXRef table so nothing was done", method);
					}
				}
				return;
			}
			catch (FaultException<ContentFault>)
			{
				// Content faults raised inside the try are rethrown as they are, so the generic
				// handler below does not turn them into an "Internal Error" fault.
				throw;
			}
			catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
			{
				Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}", method, ex.Detail.ErrCode, ex.Detail.Message);
				ThrowAsContentFault(ex);
				return;
			}
			catch (Exception ex)
			{
				Log.LogException(ex, method);
				ContentFault.Throw(ErrorClass.UNKNOWN_CLASS, ErrorCode.UNKNOWN_CODE, "Internal Error");
				return;
			}
			finally
			{
				Log.LogDebug("Leaving {0}", method);
			}
		}

		public VelnetoRSSWebServicesSchema.ContentSearchStarterCollection GetContentSearchStarters(string submitterId, string languageStr)
		{
			string method = $"GetContentSearchStarters(\"{submitterId}\",\"{languageStr ?? "null"}\")";

			Language convertedLang;
			// GetContentSearchStarters passes no country and no product ids, so its key has the
			// form "S1.L.null". That is the same key GetContentSearchStarters2 builds for a null
			// country and empty ids, so both calls share that cache entry.
			string cacheKey = GetContentSearchStarterCollectionCacheKey(submitterId, languageStr, null, null, out convertedLang);
				
			VelnetoRSSWebServicesSchema.ContentSearchStarterCollection result = GetFromCache(ContentSearchStarterCollectionCache, cacheKey, "GetContentSearchStarters") as VelnetoRSSWebServicesSchema.ContentSearchStarterCollection;
			if (result != null)
			{
				// Found a cached item, so no need to make the ContentService call.
				return result;
			}

			// The lambda captures submitterId, and the helper supplies the converted language and
			// client.
			return GetContentSearchStarters_impl(method, cacheKey, submitterId, convertedLang, (lang, csClient) => csClient.GetContentSearchStarters(submitterId, lang));
		}

		public VelnetoRSSWebServicesSchema.ContentSearchStarterCollection GetContentSearchStarters2(string submitterId, string languageStr, string countryCode, string[] productDescIds)
		{
			string method = $"GetContentSearchStarters2(\"{submitterId}\",\"{languageStr ?? "null"}\",\"{countryCode ?? "null"}\",{(productDescIds != null ? "string[" + productDescIds.Length.ToString() + "]" : "null")})";

			Language convertedLang;
			// Product ids are normalised inside the key builder, so requests that list the same
			// ids in another order or with extra spaces hit the same entry.
			string cacheKey = GetContentSearchStarterCollectionCacheKey(submitterId, languageStr, countryCode, productDescIds, out convertedLang);

			VelnetoRSSWebServicesSchema.ContentSearchStarterCollection result = GetFromCache(ContentSearchStarterCollectionCache, cacheKey, "GetContentSearchStarters2") as VelnetoRSSWebServicesSchema.ContentSearchStarterCollection;
			if (result != null)
			{
				// Found a cached item, so no need to make the ContentService call.
				return result;
			}

			return GetContentSearchStarters_impl(method, cacheKey, submitterId, convertedLang, (lang, csClient) => csClient.GetContentSearchStarters2(submitterId, lang, countryCode, productDescIds));
		}

		/// <summary>
		/// The delegate lets both public methods share validation, client lifetime, fault
		/// translation and cache saving, while each one picks which remote operation to call.
		/// </summary>
		private VelnetoRSSWebServicesSchema.ContentSearchStarterCollection GetContentSearchStarters_impl(string call, string cacheKey, string submitterId, Language convertedLang, Func<Language, ContentServiceClient, GetContentSearchStartersResponse> f)
		{
			Log.LogDebug("Entering {0}", call);

			VelnetoRSSWebServicesSchema.ContentSearchStarterCollection result = null;
			ContentServiceClient csClient = null;
			try
			{
				if (String.IsNullOrEmpty(submitterId))
				{
					Log.LogConcern("{0}: Null or empty submitterId", call);
					ContentFault.Throw(ErrorClass.CALLER_ERROR, ErrorCode.INVALID_INFO, "{0}: Null or empty submitterId", call);
				}

				csClient = new Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceClient();
				// If the service returns a null response, result stays null.
				GetContentSearchStartersResponse gcssr = f(convertedLang, csClient);

				if (gcssr != null)
				{
					result = NewContentSearchStarterCollection(gcssr.ContentSearchStarterInfos);
				}
			}
			catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> fe)
			{
				Log.LogErr("{0}: FaultException from RpContentService - ErrorCode = {1}, Message = {2}", call, fe.Detail.ErrCode, fe.Detail.Message);
				// This handler returns null before the cache save below is reached, so a faulted
				// call does not write to the cache.
				ThrowAsContentFault(fe, null, submitterId);
				return null;
			}
			catch (FaultException<ContentFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.LogException(ex, "{0}: Unexpected exception, msg={1}", call, ex.Message);
				ContentFault.Throw(ErrorClass.UNKNOWN_CLASS, ErrorCode.UNKNOWN_CODE, "Unexpected exception");
			}
			finally
			{
				// Close runs on success and on every fault path, so the client is released either
				// way.
				this.Close(csClient);
			}

			Log.LogDebug("{0}: Saving results to the cache with cacheKey {1}", call, cacheKey);
			// The save is reached only after the try block completes.
			ContentSearchStarterCollectionCache.Save(cacheKey, result);

			Log.LogDebug("Leaving {0}", call);
			return result;
		}

		private string GetContentSearchStarterCollectionCacheKey(string submitterId, string languageStr, string countryCode, string[] productDescIds, out Language convertedLang)
		{
			convertedLang = this.ConvertLanguage(languageStr);
			
			if (productDescIds == null || productDescIds.Length == 0)
			{
				// With no product ids the key has three dot-separated parts. For example,
				// submitter "S1", language L and a null country give "S1.L.null".
				return String.Join(".", submitterId, convertedLang.ToString(), countryCode ?? "null");
			}

			// Null ids are dropped, the rest are trimmed, sorted and de-duplicated. For example,
			// [" b", "a", null, "a"] becomes "a", "b", which gives the key "S1.L.US.a.b" for
			// country "US".
			IEnumerable<string> prodDescIds =
				productDescIds
				.Where(x => x != null)
				.Select(x => x.Trim())
				.OrderBy(x => x)
				.Distinct();

			return String.Join(".", submitterId, convertedLang.ToString(), countryCode ?? "null", String.Join(".", prodDescIds));
		}

		private string GetContentSearchStarterByCategoryCacheKey(string submitterId, string languageStr, string countryCode, string[] productDescIds, out Language convertedLang)
		{
			// The "BYCAT." prefix keeps by-category entries apart from plain entries built from
			// the same arguments.
			return "BYCAT." + GetContentSearchStarterCollectionCacheKey(submitterId, languageStr, countryCode, productDescIds, out convertedLang);
		}

		private bool UseCache
		{
			get
			{
				// The result is computed once and kept in bUseCache, so later changes to either
				// config source do not affect this instance.
				if (!bUseCache.HasValue)
				{
					Nullable<bool> bUseCacheInConfigDB = null;
					Nullable<bool> bUseCacheInAppConfig = null;

					string Section = "SOAPrivate";
					string Name = "UseCache";
					try
					{
						// A failure reading the config database is only logged, and the value is
						// then treated as absent.
						if (Cfg.ValueExists(Section, Name))
						{
							bUseCacheInConfigDB = Cfg.GetBool(Section, Name);
						}
					}
					catch (Exception ex)
					{
						Log.LogWarn("Failed to get Cfg value {0}\\{1}: {2}", Section, Name, ex.Message);
					}
					if (!bUseCacheInConfigDB.HasValue)
					{
						// If the value doesn't exist in the database, assume true.
						bUseCacheInConfigDB = true;
					}

					try
					{
						string str = System.Configuration.ConfigurationManager.AppSettings["UseCache"];
						if (str != null)
						{
							// Any value other than "true", in any letter case, counts as false.
							// For example, "yes" or "1" disables the cache.
							bUseCacheInAppConfig = String.Compare(str, "true", ignoreCase: true) == 0;
						}
					}
					catch (Exception ex)
					{
						Log.LogWarn("Failed to get app.config value \"UseCache\": {0}", ex.Message);
					}
					if (!bUseCacheInAppConfig.HasValue)
					{
						// If the value doesn't exist in the config file, assume true.
						bUseCacheInAppConfig = true;
					}

					// Caching is on only when both sources allow it, so a false value in either
					// source turns it off.
					bUseCache = bUseCacheInConfigDB.Value && bUseCacheInAppConfig.Value;
					Log.LogDebug("UseCache: returning {0}, SOAPrivate.UseCache = {1} && ContentService App.Config UseCache = {2}", bUseCache.Value ? "true" : "false", bUseCacheInConfigDB.Value ? "true" : "false", bUseCacheInAppConfig.Value ? "true" : "false");
				}
				return bUseCache.Value;
			}
		}

		private IObjectCache ContentSearchStarterCollectionCache
		{
			get
			{
				// The cache object is created once, on first access, and its kind depends on
				// UseCache at that moment.
				if (mContentSearchStarterCollectionCache == null)
				{
					if (this.UseCache)
					{
						mContentSearchStarterCollectionCache = new ObjectCacheAppFabric(CumulusCacheNames.ContentSearchStarterCollections);
					}
					else
					{
						mContentSearchStarterCollectionCache = new NullObjectCache("NullObjectCache");
					}
				}
				return mContentSearchStarterCollectionCache;
			}
		}

		private object GetFromCache(IObjectCache cache, string key, string methodName)
		{
			// Callers treat a null return as a miss and then go to the ContentService.
			Log.LogDebug("{0} - checking cache name = \"{1}\" for item with key = \"{2}\".", methodName, cache.Name(), key);
			try
			{
				object cachedItem = cache.Get(key);
				if (cachedItem != null)
				{
					Log.LogDebug("{0} - cached item FOUND in cache name = \"{1}\" with key = \"{2}\".", methodName, cache.Name(), key);
				}
				return cachedItem;
			}
			catch (Exception ex)
			{
				// A cache failure is reported to the caller rather than falling back to the ContentService.
				Log.LogException(ex, "{0} - unexpected error while retrieving key = \"{1}\" from cache name = \"{2}\"", methodName, key, cache.Name());
				ContentFault.Throw(ErrorClass.UNKNOWN_CLASS, ErrorCode.UNKNOWN_CODE, "Unexpected error while retrieving from cache");
			}
			return null;
		}

		private void ExpireCachedObjects(string cacheKeySubstring)
		{
			// Only the search starter cache is scanned, and a null key list means there is nothing
			// to remove.
			List<string> keys = ContentSearchStarterCollectionCache.AllKeys();
			if (keys != null)
			{
				foreach (string key in keys)
				{
					// The match is by substring, so passing a submitterId removes its plain and
					// "BYCAT." entries for every language and country. It also removes any other
					// key that happens to contain the same text. The dot added to the key lets a
					// ".id." pattern match the key's last part too.
					if ((key + ".").Contains(cacheKeySubstring))
					{
						this.ContentSearchStarterCollectionCache.Remove(key);
					}
				}
			}
		}
	}
}
