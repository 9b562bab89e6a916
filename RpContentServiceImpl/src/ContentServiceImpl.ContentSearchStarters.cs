/*
 * Manages content search starters, which are named, filterable search entry points that carry
 * country and day-of-year settings. Reads that go through the remote content service check a
 * result cache before calling the service and save non-null results afterwards. Create, update,
 * activate and delete work directly on the DLXEntities data context, and each stored row is turned
 * into the schema object by GetEntireContentSearchStarter. Other members build content cache keys,
 * list languages and submitter ids, create search options through the service, and write a
 * database script and email it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;

using VelnetoRSSWebServicesSchema;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Instrumentation;

using ContentSearchStarter = VelnetoRSSWebServicesSchema.ContentSearchStarter;

namespace RpContentServiceImpl
{
	public partial class ContentServiceImpl : IContentServiceImpl
	{
		/// <summary>
		/// Builds a dot-separated key from the arguments. For submitter "S1", English, offset 0 and
		/// max 10 with no filters, the key is "S1.English.0.10".
		/// </summary>
		private string GetContentCollectionCacheKey(string submitterId, Language language, List<Filter> filterList, int startingOffset, int maxNumberToGet)
		{
			if (filterList == null || filterList.Count == 0)
			{
				return string.Join(".", submitterId, language.ToString(), startingOffset, maxNumberToGet);
			}

			// Filter strings are trimmed, sorted and de-duplicated. Filters given as "G.2", "G.1",
			// "G.1" therefore add "G.1.G.2", so neither filter order nor repeats change the key.
			var filtersCacheKey = ConvertFiltersToStrings(filterList).Where(x => x != null).Select(x => x.Trim()).OrderBy(x => x).Distinct();

			return string.Join(".", submitterId, language.ToString(), startingOffset, maxNumberToGet, string.Join(".", filtersCacheKey));
		}

		/// <summary>
		/// Turns each filter into "&lt;Grouping&gt;.&lt;Id&gt;". A null list or a null element
		/// throws here, which is why the key builder checks for a null or empty list first.
		/// </summary>
		private List<string> ConvertFiltersToStrings(List<Filter> filterList)
		{
			List<string> retList = new List<string>();

			foreach (var filter in filterList)
			{
				retList.Add(filter.Grouping.ToString() + "." + filter.Id);
			}

			return retList;
		}

		/// <summary>
		/// The "CONTENT." prefix keeps this key apart from the "CONTENTEX2." key that the same
		/// arguments would otherwise share.
		/// </summary>
		private string GetContentCacheKey(string submitterId, Language language, List<Filter> filterList, int startingOffset, int maxNumberToGet)
		{
			var collecCacheKey = GetContentCollectionCacheKey(submitterId, language, filterList, startingOffset, maxNumberToGet);

			return $"CONTENT.{collecCacheKey}";
		}

		private string GetContentEx2CacheKey(string submitterId, Language language, List<Filter> filterList, int startingOffset, int maxNumberToGet)
		{
			var collecCacheKey = GetContentCollectionCacheKey(submitterId, language, filterList, startingOffset, maxNumberToGet);

			return $"CONTENTEX2.{collecCacheKey}";
		}

		/// <summary>
		/// Copies service-side starter info into schema objects one field at a time. A null input
		/// gives an empty collection rather than null.
		/// </summary>
		public ContentSearchStarterCollection NewContentSearchStarterCollection(IEnumerable<ContentSearchStarterInfo> searchStarters)
		{
			var retCollec = new ContentSearchStarterCollection();

			if (searchStarters != null)
			{
				foreach (var searchStarter in searchStarters)
				{
					var s = new ContentSearchStarter();

					s.Name = searchStarter.Name;
					s.GlyphURL = searchStarter.GlyphURL;
					s.ShortDescTextFile = searchStarter.ShortDescTextFile;
					s.LongDescTextFile = searchStarter.LongDescTextFile;
					s.Language = searchStarter.Language.ToString();
					s.Filters = searchStarter.SearchFilterString;
					s.RollOnDayOfYear = searchStarter.RollOnDayOfYear.ToString();
					s.RollOffDayOfYear = searchStarter.RollOffDayOfYear.ToString();
					s.Description = searchStarter.Description;
					s.DisplayName = searchStarter.DisplayName;

					retCollec.Add(s);
				}
			}

			return retCollec;
		}

		/// <summary>
		/// On a cache hit the result is returned without creating a service client. Faults already
		/// of type ContentFault are rethrown unchanged, service faults are logged and converted,
		/// and any other exception becomes a generic internal error.
		/// </summary>
		public ContentSearchStarterCategories GetContentSearchStartersByCategory(string submitterId, string languageStr, string countryCode, string[] productDescIds)
		{
			var call = string.Format(
				"GetContentSearchStartersByCategory(\"{0}\",\"{1}\",\"{2}\",{3})",
				submitterId,
				languageStr,
				countryCode,
				productDescIds != null ? $"string[{productDescIds.Length}]" : "null"
			);
			Log.LogDebug("Entering {0}", call);
			ContentServiceClient csClient = null;

			try
			{
				#region Arg Check
				if (string.IsNullOrEmpty(submitterId))
				{
					Log.LogConcern("{0}: null or empty submitterId", call);
					ContentFault.Throw(ErrorClass.Concern, ErrorCode.CLIENT_ARG_ERROR, "null or empty submitterId");
				}
				#endregion

				Language convertedLang;

				// The language parsed while building the key comes back through the out parameter,
				// so the cache key and the service call always use the same language value.
				var cacheKey = GetContentSearchStarterByCategoryCacheKey(submitterId, languageStr, countryCode, productDescIds, out convertedLang);

				var retObj = GetFromCache(ContentSearchStarterCollectionCache, cacheKey, "GetContentSearchStartersByCategory") as ContentSearchStarterCategories;

				if (retObj != null)
				{
					return retObj;
				}

				csClient = new ContentServiceClient();

				retObj = GetContentSearchStartersByCategory_impl(call, submitterId, convertedLang, countryCode, productDescIds, csClient);

				// Only a non-null result is saved, and an empty category list counts as non-null,
				// so an empty answer is cached as well.
				if (retObj != null)
				{
					Log.LogDebug("Adding ContentSearchStarterCategories to cache under key: {0}", cacheKey);
					ContentSearchStarterCollectionCache.Save(cacheKey, retObj);
				}

				return retObj;
			}
			catch (FaultException<ContentFault> e)
			{
				throw;
			}
			catch (FaultException<ContentServiceFault> e)
			{
				Log.LogErr("FaultException from RP Content Service in {0} (errcode = {1}): {2}", call, e.Detail.ErrCode, e.Detail.Message);

				ThrowAsContentFault(e, null, submitterId);
			}
			catch (Exception e)
			{
				Log.LogException(e, "Exception in {0}", call);
				ContentFault.Throw(ErrorClass.Error, ErrorCode.INTERNAL_ERROR, "internal error");
			}
			finally
			{
				Close(csClient);

				Log.LogDebug("Leaving {0}", call);
			}

			// This line is reached only if none of the catch paths above leaves the method by
			// throwing.
			return null;
		}

		/// <summary>
		/// Builds one category per entry in the service response, each with its nested starters. A
		/// null response or an empty array yields an empty collection. The client is closed in this
		/// finally, and the caller closes it again in its own finally.
		/// </summary>
		private ContentSearchStarterCategories GetContentSearchStartersByCategory_impl(string call, string submitterId, Language convertedLang, string countryCode, string[] productDescIds, ContentServiceClient csClient)
		{
			ContentSearchStarterCategories retObj = null;

			try
			{
				retObj = new ContentSearchStarterCategories();

				var response = csClient.GetContentCategorySearchStarters(submitterId, convertedLang, countryCode, productDescIds);

				if (response != null)
				{
					if ((response.ContentCategorySearchStarterInfos != null) && (response.ContentCategorySearchStarterInfos.Length > 0))
					{
						foreach (var ccs in response.ContentCategorySearchStarterInfos)
						{
							var ccssc = new ContentSearchStarterCategory();
							ccssc.Name = ccs.ContentCategoryName;
							ccssc.Description = ccs.Description;
							ccssc.DisplayName = ccs.DisplayName;
							// A category whose starter list is null still gets an empty
							// collection, because NewContentSearchStarterCollection handles null.
							ccssc.SearchStarters = NewContentSearchStarterCollection(ccs.ContentSearchStarterInfos);

							retObj.Add(ccssc);
						}
					}
				}
			}
			finally
			{
				Close(csClient);
			}

			return retObj;
		}

		/// <summary>
		/// Returns every stored starter, enabled or not, mapped to the schema type. Service faults
		/// are converted and other exceptions become FAULTED.
		/// </summary>
		public ContentSearchStarterCollection GetRawContentSearchStarters()
		{
			Log.LogDebug("Entering GetRawContentSearchStarters()");

			ContentSearchStarterCollection retObj = null;

			try
			{
				using (var dlxCtx = new DLXEntities())
				{
					// Include loads each starter's country rows in the same query, so the mapping
					// step can read them without further loads.
					var result = from queryResult in
									 dlxCtx.ContentSearchStarters.Include(
										 "ContentSearchStarterCountries")
								 select queryResult;

					retObj = new ContentSearchStarterCollection();

					foreach (var x in result)
					{
						retObj.Add(GetEntireContentSearchStarter(x));
					}
				}
			}
			catch (FaultException<ContentServiceFault> csFault)
			{
				Log.LogErr(
					"GetRawContentSearchStarters: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
					csFault.Detail.ErrCode, csFault.Detail.Message);
				ThrowAsContentFault(csFault, null, null);
				return null;
			}
			catch (FaultException<ContentFault> e)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.LogException(e, "GetRawContentSearchStarters: Unexpected exception, msg={0}", e.Message);
				ContentFault.Throw(ErrorClass.Error, ErrorCode.FAULTED, "Unexpected exception");
			}

			Log.LogDebug("Leaving GetRawContentSearchStarters().");

			return retObj;
		}

		/// <summary>
		/// The call string puts a placeholder in place of each null or empty argument so the log
		/// stays readable. Nothing in this method catches exceptions, so parse or database errors
		/// reach the caller directly.
		/// </summary>
		public ContentSearchStarter CreateContentSearchStarter(string name, string filters, string languageStr,
			string glyphUrl, string ShortDescUrl, string LongDescUrl, string countries, string rollOnDayOfYear, string rollOffDayOfYear, string displayName, string description)
		{
			var call = string.Format(
				"CreateContentSearchStarter(\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\",\"{8}\",\"{9}\",\"{10}\")",
				(string.IsNullOrEmpty(name) ? "null or empty name" : name),
				(string.IsNullOrEmpty(filters) ? "null or empty filters" : filters),
				(string.IsNullOrEmpty(languageStr) ? "null or empty languageStr" : languageStr),
				(string.IsNullOrEmpty(glyphUrl) ? "null or empty glyphUrl" : glyphUrl),
				(string.IsNullOrEmpty(ShortDescUrl) ? "null or empty ShortDescUrl" : ShortDescUrl),
				(string.IsNullOrEmpty(LongDescUrl) ? "null or empty LongDescUrl" : LongDescUrl),
				(string.IsNullOrEmpty(countries) ? "null or empty countries" : countries),
				(string.IsNullOrEmpty(rollOnDayOfYear) ? "null or empty rollOnDayOfYear" : rollOnDayOfYear),
				(string.IsNullOrEmpty(rollOffDayOfYear) ? "null or empty rollOffDayOfYear" : rollOffDayOfYear),
				(string.IsNullOrEmpty(displayName) ? "null or empty displayName" : displayName),
				(string.IsNullOrEmpty(description) ? "null or empty description" : description)
				);
			Log.LogDebug("Entering {0}", call);

			ContentSearchStarter newObject = null;

			using (var dlxCtx = new DLXEntities())
			{
				var newSearchStarter = new Velneto.RetailPlatform.BusinessObjects.ContentSearchStarter();
				newSearchStarter.Filters = filters;
				newSearchStarter.Name = name;

				// An empty string stores null. A null string passes to Convert.ToInt32, which
				// returns 0 for null, and text that is not a number throws FormatException.
				if (rollOnDayOfYear == "")
				{
					newSearchStarter.RollOnDayOfYear = null;
				}
				else
				{
					newSearchStarter.RollOnDayOfYear = Convert.ToInt32(rollOnDayOfYear);
				}

				if (rollOffDayOfYear == "")
				{
					newSearchStarter.RollOffDayOfYear = null;
				}
				else
				{
					newSearchStarter.RollOffDayOfYear = Convert.ToInt32(rollOffDayOfYear);
				}

				// replace any spaces with %20
				newSearchStarter.GlyphURL = glyphUrl?.Replace(" ", "%20");
				newSearchStarter.IsEnabled = true;
				newSearchStarter.Description = description;
				newSearchStarter.DisplayName = displayName;

				// Every new starter therefore gets at least one country row, "ALL" when no
				// countries are given.
				if (string.IsNullOrEmpty(countries))
				{
					countries = "ALL";
				}

				// Splits on commas and spaces, so "US, CA" gives two rows, "US" and "CA".
				// Duplicates are kept, and input made only of separators gives no rows.
				var countryList = countries.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

				foreach (var country in countryList)
				{
					newSearchStarter.ContentSearchStarterCountries.Add(new ContentSearchStarterCountry()
					{
						CountryCode = country
					});
				}

				dlxCtx.ContentSearchStarters.AddObject(newSearchStarter);
				// The save happens before mapping, so the returned object reflects the entity as
				// it stands after the save, including its key.
				dlxCtx.SaveChanges();

				newObject = GetEntireContentSearchStarter(newSearchStarter);
			}

			Log.LogDebug("Leaving {0}", call);

			return newObject;
		}

		/// <summary>
		/// A null id converts to 0. A non-numeric id throws. When no row has the id, First throws
		/// InvalidOperationException, and nothing here catches it.
		/// </summary>
		public void SetContentSearchStarterActivationState(string contentSearchStarterId, bool activate)
		{
			var id = Convert.ToInt32(contentSearchStarterId);

			using (var dlxCtx = new DLXEntities())
			{
				var starterToUpdate = dlxCtx.ContentSearchStarters.Where(z => z.Id == id).First();
				starterToUpdate.IsEnabled = activate;

				dlxCtx.SaveChanges();
			}
		}

		/// <summary>
		/// Joins the submitter ids from both cross-reference tables and removes duplicates, so an
		/// id that appears in both tables is returned once.
		/// </summary>
		public string[] GetCurrentlyDefinedSubmitterIds()
		{
			using (var dlxCtx = new DLXEntities())
			{
				return dlxCtx.RetailSiteSubmitterIdXRefs.Select(z => z.SubmitterId).Concat(dlxCtx.ContentCategorySubmitterIdXRefs.Select(a => a.SubmitterId)).Distinct()
					.ToArray();
			}
		}

		public string[] GetLanguages()
		{
			var call = string.Format("Entering GetLanguages()");
			Log.LogDebug("Entering {0}", call);

			var retList = new List<string>();

			// Enum.GetValues returns the members ordered by their underlying value, so the names
			// come back in that order.
			foreach (Language lang in Enum.GetValues(typeof(Language)))
			{
				retList.Add(lang.ToString());
			}

			Log.LogDebug("Leaving GetLanguages().");

			return retList.ToArray();
		}

		/// <summary>
		/// Language is always set to English, whatever the entity holds. A null roll-on or roll-off
		/// day becomes "" through Nullable ToString, which is the same value Create and Update read
		/// back as null. IsEnabled becomes "True" or "False", which Update compares
		/// case-insensitively.
		/// </summary>
		private ContentSearchStarter GetEntireContentSearchStarter(Velneto.RetailPlatform.BusinessObjects.ContentSearchStarter cs)
		{
			try
			{
				var retObj = new ContentSearchStarter();

				using (var dlxCtx = new DLXEntities())
				{
					retObj.Name = cs.Name;
					retObj.GlyphURL = cs.GlyphURL;
					retObj.ShortDescTextFile = cs.ShortDescTextFile;
					retObj.LongDescTextFile = cs.LongDescTextFile;
					retObj.Filters = cs.Filters;
					retObj.Language = Language.English.ToString();
					retObj.Id = cs.Id.ToString();
					retObj.IsEnabled = cs.IsEnabled.ToString();
					retObj.RollOnDayOfYear = cs.RollOnDayOfYear.ToString();
					retObj.RollOffDayOfYear = cs.RollOffDayOfYear.ToString();
					retObj.DisplayName = cs.DisplayName;
					retObj.Description = cs.Description;

					// Countries is assigned only when country rows exist. Otherwise this method
					// leaves it untouched.
					if (cs.ContentSearchStarterCountries != null && cs.ContentSearchStarterCountries.Count > 0)
					{
						retObj.Countries = new Countries();

						foreach (var country in cs.ContentSearchStarterCountries)
						{
							retObj.Countries.Add(new Country() { CountryCode = country.CountryCode });
						}
					}
				}

				return retObj;
			}
			catch (FaultException<ContentServiceFault> csFault)
			{
				Log.LogErr("GetContentSearchStarterWithSubmittersXref: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", csFault.Detail.ErrCode, csFault.Detail.Message);
				ThrowAsContentFault(csFault, null, null);
				return null;
			}
			catch (FaultException<ContentFault> e)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.LogException(e, "GetContentSearchStarterWithSubmittersXref: Unexpected exception, msg={0}", e.Message);
				ContentFault.Throw(ErrorClass.Error, ErrorCode.FAULTED, "Unexpected exception");
			}
			return null;
		}

		public void DeleteContentSearchStarter(string contentsearchstarterId)
		{
			var id = Convert.ToInt32(contentsearchstarterId);

			using (var dlxCtx = new DLXEntities())
			{
				var starterToDelete = dlxCtx.ContentSearchStarters.Include(
					  "ContentSearchStarterCountries")
					.Where(z => z.Id == id).First();

				// The country rows are copied to an array first, because DeleteObject changes the
				// navigation collection and enumerating that collection while it changes would
				// throw.
				var countries = starterToDelete.ContentSearchStarterCountries.ToArray();

				foreach (var country in countries)
				{
					dlxCtx.DeleteObject(country);
				}

				// Countries and starter are removed in one SaveChanges, so the child rows are
				// deleted together with their parent.
				dlxCtx.DeleteObject(starterToDelete);
				dlxCtx.SaveChanges();
			}
		}

		/// <summary>
		/// A null starter is logged and returns null. Any exception, including a missing row or a
		/// null IsEnabled, is logged and turned into a FAULTED content fault.
		/// </summary>
		public ContentSearchStarter UpdateContentSearchStarter(ContentSearchStarter starter)
		{
			ContentSearchStarter retObj = null;

			if (starter == null)
			{
				Log.LogConcern("UpdateContentSearchStarter was passed a null content search starter!");
				return retObj;
			}

			var call = string.Format("Entering UpdateContentSearchStarter(\"{0}\")",
				(string.IsNullOrEmpty(starter.Id) ? "null or empty contentsearchstarterId" : starter.Id));
			Log.LogDebug("Entering {0}", call);

			try
			{
				var contentsearchstarterId = Convert.ToInt32(starter.Id);

				using (DLXEntities dlxCtx = new DLXEntities())
				{
					// The tracked row is loaded with its countries. Scalar changes reach it
					// through ApplyCurrentValues, and the country rows are edited on it directly.
					var dbcss = dlxCtx.ContentSearchStarters.Include(
					  "ContentSearchStarterCountries")
					.Where(css => css.Id == contentsearchstarterId).First();

					// This detached entity only carries new values. ApplyCurrentValues copies its
					// scalar fields onto the tracked entity that has the same key.
					var updateContentSearchStarter = new Velneto.RetailPlatform.BusinessObjects.ContentSearchStarter();

					updateContentSearchStarter.Id = contentsearchstarterId;
					updateContentSearchStarter.Filters = starter.Filters;
					updateContentSearchStarter.GlyphURL = starter.GlyphURL;
					updateContentSearchStarter.IsEnabled = (starter.IsEnabled.ToLower() == "true");
					updateContentSearchStarter.Name = starter.Name;
					updateContentSearchStarter.DisplayName = starter.DisplayName;
					updateContentSearchStarter.Description = starter.Description;

					if (starter.RollOnDayOfYear == "")
					{
						updateContentSearchStarter.RollOnDayOfYear = null;
					}
					else
					{
						updateContentSearchStarter.RollOnDayOfYear = Convert.ToInt32(starter.RollOnDayOfYear);
					}

					if (starter.RollOffDayOfYear == "")
					{
						updateContentSearchStarter.RollOffDayOfYear = null;
					}
					else
					{
						updateContentSearchStarter.RollOffDayOfYear = Convert.ToInt32(starter.RollOffDayOfYear);
					}

					// Both description files are set to null, so applying the values clears them
					// on the stored row.
					updateContentSearchStarter.ShortDescTextFile = null;
					updateContentSearchStarter.LongDescTextFile = null;

					dlxCtx.ApplyCurrentValues("ContentSearchStarters", updateContentSearchStarter);

					// A missing or empty country list becomes "ALL", the same default that Create
					// uses.
					if (starter.Countries == null)
					{
						starter.Countries = new Countries();
					}

					if (starter.Countries.Count == 0)
					{
						starter.Countries.Add(new Country() { CountryCode = "ALL" });
					}

					// The comparison below treats both lists as sets. Current [US, CA] and new
					// [CA, US] count as equal and leave the rows alone. A new list of [US] finds
					// CA only in the current list, so all rows are replaced.
					List<string> currentCountries = dbcss.ContentSearchStarterCountries.Select(x => x.CountryCode).ToList();
					List<string> newCountries = starter.Countries.Select(x => x.CountryCode).ToList();

					// If collections are different... (some Linq-To-Object Jedi wizardry)
					if (currentCountries.Except(newCountries).Union(newCountries.Except(currentCountries)).Any())
					{
						// Delete all countries entries
						foreach (var country in dbcss.ContentSearchStarterCountries.ToList())
						{
							// All existing rows are deleted and rebuilt from newCountries rather
							// than merged, so the stored list ends up exactly as given, including
							// any repeats.
							dlxCtx.DeleteObject(country);
						}

						foreach (var newCountry in newCountries)
						{
							dbcss.ContentSearchStarterCountries.Add(new ContentSearchStarterCountry()
							{
								CountryCode = newCountry
							});
						}
					}

					dlxCtx.SaveChanges();

					// Mapping after SaveChanges returns the row with both the applied values and
					// the rebuilt countries.
					retObj = GetEntireContentSearchStarter(dbcss);
				}
			}
			catch (Exception e)
			{
				Log.LogException(e, "UpdateContentSearchStarter: Unexpected exception, msg={0}", e.Message);
				ContentFault.Throw(ErrorClass.Error, ErrorCode.FAULTED, "Unexpected exception");
			}

			Log.LogDebug("Leaving {0}.", call);

			return retObj;
		}

		/// <summary>
		/// Returns false for a null address, and also when any step throws, because the exception
		/// is logged and not rethrown. Otherwise it returns the result of SendEmail.
		/// </summary>
		public bool GenerateContentSearchStartersDatabaseScript(string emailAddress, string submittersScript)
		{
			var retObj = false;
			StreamWriter dbscriptFile = null;

			if (emailAddress == null)
			{
				Log.LogConcern("GenerateContentSearchStartersDatabaseScript was passed a null email address!");
				return retObj;
			}

			var call = string.Format("GenerateContentSearchStartersDatabaseScript(\"{0}\", \"{1}\")",
				(string.IsNullOrEmpty(emailAddress) ? "null or empty emailAddress" : emailAddress),
				(string.IsNullOrEmpty(submittersScript) ? "null or empty submitters" : submittersScript));
			Log.LogDebug("Entering {0}", call);

			try
			{
				var scriptDb = ScriptDatabase(submittersScript);

				// The writer below opens the file in append mode, so an existing file is deleted
				// first to stop the new script from landing after old content.
				if (File.Exists(DbScriptFilePath))
				{
					File.Delete(DbScriptFilePath);
				}

				// Passing true makes the encoding write a UTF-8 byte order mark at the start of
				// the file.
				UTF8Encoding utf8Encoding = new UTF8Encoding(true);
				dbscriptFile = new StreamWriter(DbScriptFilePath, true, utf8Encoding);
				dbscriptFile.Write(scriptDb.ToString());
				dbscriptFile.Close();

				// send email
				retObj = SendEmail(emailAddress, DbScriptFilePath);
			}
			catch (Exception ex)
			{
				Log.LogException(ex);
			}
			finally
			{
				// This covers the case where an exception stopped the write before the explicit
				// Close. Closing a StreamWriter that is already closed has no further effect.
				if (dbscriptFile != null)
				{
					dbscriptFile.Close();
				}
			}

			return retObj;
		}

		/// <summary>
		/// Passes the search starter through as a string and lets the content service build the
		/// options. Service faults are converted, other exceptions become FAULTED, and the leaving
		/// log is written only on the success path.
		/// </summary>
		public SearchOptions CreateSearchOptions(string submitterId, string languageStr, string searchStarter, string refinementGroupsToReturn)
		{
			var call = string.Format("CreateSearchOptions() with submitterId=\"{0}\", language=\"{1}\", searchStarter=\"{2}\", refinementGroupsToReturn={3}.",
				QuotedStringOrNull(submitterId), QuotedStringOrNull(languageStr), QuotedStringOrNull(searchStarter), QuotedStringOrNull(refinementGroupsToReturn));
			Log.LogDebug("Entering {0}", call);

			SearchOptions retObj = null;
			ContentServiceClient csClient = null;

			try
			{
				// The searchStarter is sent over as a string, and the Content service takes care of the rest.
				if (submitterId == null || submitterId.Length == 0)
				{
					// A null or empty submitter id falls back to DefaultSubmitterId, so the
					// service always receives one.
					submitterId = DefaultSubmitterId;
				}

				csClient = new ContentServiceClient();
				Language convertedLang = ConvertLanguage(languageStr, false);

				retObj = csClient.CreateSearchOptions(submitterId, convertedLang, false, searchStarter, refinementGroupsToReturn);
			}
			catch (FaultException<ContentServiceFault> csFault)
			{
				Log.LogErr("CreateSearchOptions: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
					csFault.Detail.ErrCode, csFault.Detail.Message);
				ThrowAsContentFault(csFault, null, submitterId);
				return null;
			}
			catch (FaultException<ContentFault> e)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.LogException(e, "CreateSearchOptions: Unexpected exception, msg={0}", e.Message);
				ContentFault.Throw(ErrorClass.Error, ErrorCode.FAULTED, "Unexpected exception");
			}
			finally
			{
				Close(csClient);
			}

			Log.LogDebug("Leaving {0}", call);
			return retObj;
		}
	}
}
