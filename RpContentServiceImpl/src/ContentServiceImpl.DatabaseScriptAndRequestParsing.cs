/*
 * Builds a SQL Server script that empties the DLX content search starter and category tables and
 * refills them from the current entity data, together with their matching translations and a
 * version stamp. It also holds the request-side helpers of the content service. Find-or-create
 * lookups for designers, vendors and groups save new rows at once. Translation lookups fall back
 * first to US English and then to the key itself. Configuration readers log failures instead of
 * throwing, except for the connection string. Parsers turn language, grouping and filter strings
 * into enums and filter lists, logging bad input and raising it through ContentFault.Throw with a
 * Request error class.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.ServiceModel;
using System.Configuration;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Web.Script.Serialization;

using VelnetoRSSWebServicesStorage;

using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.CommonDefs;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.SOA.Common;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.SpecialtyProduct;
using Velneto.RetailPlatform.LocalContentManager;

namespace RpContentServiceImpl
{
  public partial class ContentServiceImpl : IContentServiceImpl
  {
    #region Script Database
    /// <summary>
    /// Creates a script for Voyager database.
    /// </summary>
    /// <param name="submittersScript">Voyager authorized submitters list, separated with ','</param>
    /// <returns>Script in 'StringBuilder' format.</returns>
    private StringBuilder ScriptDatabase(string submittersScript)
    {
      // The script is built in three phases over one DLXEntities context: deletes, then inserts
      // for starters and categories with their child rows, then translations and the version row.
      // Every batch ends with GO, the SQL Server batch separator, so the script must be run by a
      // tool that splits batches on it.
      StringBuilder script = new StringBuilder();

      // Add USE statement to switch DB
      script.AppendLine("USE DLX");
      script.AppendLine("GO");

      // Cleanup old data, the rows that reference a starter or category first
      script.AppendLine("DELETE FROM ContentCategorySearchStarterSchedule");
      script.AppendLine("GO");
      script.AppendLine("DELETE FROM ContentSearchStarterCountry");
      script.AppendLine("GO");
      script.AppendLine("DELETE FROM ContentCategorySubmitterIdXRef");
      script.AppendLine("GO");
      script.AppendLine("DELETE FROM ContentCategorySearchStarterXRef");
      script.AppendLine("GO");
      script.AppendLine("DELETE FROM ContentSearchStarter");
      script.AppendLine("GO");
      script.AppendLine("DELETE FROM ContentCategory");
      script.AppendLine("GO");

      // Starters are written before categories because the category cross-reference and schedule
      // rows inserted later carry ContentSearchStarterId values.
      using (DLXEntities DLX = new DLXEntities())
      {
        // Include eager-loads each starter's country rows, so the inner loop reads them from the
        // loaded entity.
        foreach (var css in DLX.ContentSearchStarters.Include("ContentSearchStarterCountries").Select(z => z))
        {
          // IDENTITY_INSERT is switched on around the insert so the row keeps its current Id. The
          // cross-reference and country rows below refer to starters and categories by these Ids,
          // so newly generated values would leave them pointing at the wrong rows.
          script.AppendLine("SET IDENTITY_INSERT ContentSearchStarter ON");
          script.AppendLine("GO");

          string RollOnDayOfYear; 
         
          // A nullable day-of-year is written as the bare SQL keyword null when absent, and
          // unquoted otherwise, for example 45.
          if (css.RollOnDayOfYear == null)
          {
            RollOnDayOfYear = "null";
          }
          else
          {
            RollOnDayOfYear = css.RollOnDayOfYear.ToString();
          }
          
          string RollOffDayOfYear;

          if (css.RollOffDayOfYear == null)
          {
            RollOffDayOfYear = "null";
          }
          else
          {
            RollOffDayOfYear = css.RollOffDayOfYear.ToString();
          }

          // Text values are quoted with every single quote doubled, the SQL literal escape, so
          // O'Brien becomes 'O''Brien'. Optional text columns become null when null or empty,
          // while a null GlyphURL becomes the empty literal ''. Name and Filters are dereferenced
          // directly, so a null in either throws while the script is built.
          string cssSQL = String.Format("insert into ContentSearchStarter(Id,Name,GlyphURL,ShortDescTextFile,LongDescTextFile,Filters,IsEnabled, RollOnDayOfYear, RollOffDayOfYear,  DisplayName, Description ) Values({0},'{1}','{2}',{3},{4},'{5}',{6}, {7}, {8}, {9}, {10})",
              css.Id,
              css.Name.Replace("'", "''"),
              (css.GlyphURL ?? "").Replace("'", "''"),
              String.IsNullOrEmpty(css.ShortDescTextFile) ? "null" : String.Format("'{0}'", css.ShortDescTextFile.Replace("'", "''")),
              String.IsNullOrEmpty(css.LongDescTextFile) ? "null" : String.Format("'{0}'", css.LongDescTextFile.Replace("'", "''")),
              css.Filters.Replace("'", "''"),
              css.IsEnabled ? 1 : 0, RollOnDayOfYear, RollOffDayOfYear, String.IsNullOrEmpty(css.DisplayName) ? "null" : String.Format("'{0}'", css.DisplayName.Replace("'", "''")), String.IsNullOrEmpty(css.Description) ? "null" : String.Format("'{0}'", css.Description.Replace("'", "''")));

          script.AppendLine(cssSQL);
          script.AppendLine("GO");
          script.AppendLine("SET IDENTITY_INSERT ContentSearchStarter OFF");
          script.AppendLine("GO");

          // Country rows are emitted only for starters that have at least one, and all of one
          // starter's rows share a single batch closed by the GO after the loop.
          if (css.ContentSearchStarterCountries != null && css.ContentSearchStarterCountries.Count > 0)
          {
            script.AppendLine("SET IDENTITY_INSERT ContentSearchStarterCountry ON");
            script.AppendLine("GO");

            foreach (var cssc in css.ContentSearchStarterCountries)
            {
              // The starter id comes from the reference's entity key, so it is available without
              // loading the related starter object.
              string countrySql =
                        String.Format("insert into ContentSearchStarterCountry(Id,ContentSearchStarterId, CountryCode) Values({0},{1},'{2}')",
                            cssc.Id,
                            cssc.ContentSearchStarterReference.EntityKey.EntityKeyValues[0].Value.ToString(),
                            (cssc.CountryCode ?? "").Replace("'", "''"));

              script.AppendLine(countrySql);
            }
            script.AppendLine("GO");
            script.AppendLine("SET IDENTITY_INSERT ContentSearchStarterCountry OFF");
            script.AppendLine("GO");
          }
        }

        // The three Include calls load each category's submitter links, starter links and
        // schedules along with the category.
        foreach (var cc in DLX.ContentCategories.Include("ContentCategorySearchStarterXRefs").Include("ContentCategorySubmitterIdXRefs").Include("ContentCategorySearchStarterSchedules").Select(z => z))
        {
          script.AppendLine("SET IDENTITY_INSERT ContentCategory ON");
          script.AppendLine("GO");

          string ccSql = String.Format("insert into ContentCategory(Id,CategoryName,DisplayName,Description) Values({0},'{1}',{2},{3})",
              cc.Id,
              cc.CategoryName.Replace("'", "''"),
              String.IsNullOrEmpty(cc.DisplayName) ? "null" : String.Format("'{0}'", cc.DisplayName.Replace("'", "''")),
              String.IsNullOrEmpty(cc.Description) ? "null" : String.Format("'{0}'", cc.Description.Replace("'", "''")));
          
          script.AppendLine(ccSql);
          script.AppendLine("GO");
          script.AppendLine("SET IDENTITY_INSERT ContentCategory OFF");
          script.AppendLine("GO");

          // Unlike the two blocks below, this one checks only for null, so a category with an
          // empty submitter collection still emits the ON/OFF pair with no inserts between them.
          if (cc.ContentCategorySubmitterIdXRefs != null)
          {
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySubmitterIdXRef ON");
            script.AppendLine("GO");

            // The authorized list is split on commas, empty entries are dropped and each entry is
            // trimmed, so "A, B,,C" gives A, B and C. submittersScript must not be null. Only
            // links whose SubmitterId matches one of these exactly and case-sensitively are
            // written. The others are not reinserted, although the DELETE above has already
            // removed them.
            var submitterIDList = submittersScript.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            foreach (var x in cc.ContentCategorySubmitterIdXRefs)
            {
              if (submitterIDList.Contains(x.SubmitterId))
              {
                string submitterXRefSql = String.Format("insert into ContentCategorySubmitterIdXRef(Id, SortOrder, IsEnabled, SubmitterId, ContentCategoryId) Values({0},{1},{2},'{3}',{4})",
                    x.Id,
                    x.SortOrder,
                    (x.IsEnabled ? 1 : 0),
                    x.SubmitterId.Replace("'", "''"),
                    x.ContentCategoryReference.EntityKey.EntityKeyValues[0].Value.ToString());
                
                script.AppendLine(submitterXRefSql);
              }
            }
            script.AppendLine("GO");
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySubmitterIdXRef OFF");
            script.AppendLine("GO");
          }
          if (cc.ContentCategorySearchStarterXRefs != null && cc.ContentCategorySearchStarterXRefs.Count() > 0)
          {
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySearchStarterXRef ON");
            script.AppendLine("GO");

            foreach (var css in cc.ContentCategorySearchStarterXRefs)
            {
              // IsEnabledAfterRollOff is a nullable flag compared with true, so both null and
              // false are written as 0.
              string starterXRefSql = String.Format("insert into ContentCategorySearchStarterXRef(Id, SortOrder, IsEnabled, IsEnabledAfterRollOff, ContentCategoryId, ContentSearchStarterId) Values({0},{1},{2},{3},{4},{5})",
                  css.Id,
                  css.SortOrder,
                  (css.IsEnabled ? 1 : 0),
                  (css.IsEnabledAfterRollOff == true ? 1 : 0),
                  css.ContentCategoryReference.EntityKey.EntityKeyValues[0].Value.ToString(),
                  css.ContentSearchStarterReference.EntityKey.EntityKeyValues[0].Value.ToString());
              
              script.AppendLine(starterXRefSql);
            }
            script.AppendLine("GO");
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySearchStarterXRef OFF");
            script.AppendLine("GO");
          }
          if (cc.ContentCategorySearchStarterSchedules != null && cc.ContentCategorySearchStarterSchedules.Count() > 0)
          {
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySearchStarterSchedule ON");
            script.AppendLine("GO");
            foreach (var cssc in cc.ContentCategorySearchStarterSchedules)
             {
               // Schedule rows take their category and starter ids from plain properties rather
               // than entity keys. Every value is numeric and written unquoted.
               string scheduleSql = String.Format("insert into ContentCategorySearchStarterSchedule( RecordId, ContentCategoryId, ContentSearchStarterId, ActivationDayOfYear, DeactivationDayOfYear, SlotNumber) Values({0},{1},{2},{3},{4},{5})",
                 cssc.RecordId,
                 cssc.ContentCategoryId,
                 cssc.ContentSearchStarterId,
                 cssc.ActivationDayOfYear,
                 cssc.DeactivationDayOfYear,
                 cssc.SlotNumber);

               script.AppendLine(scheduleSql);
            }
            script.AppendLine("GO");
            script.AppendLine("SET IDENTITY_INSERT ContentCategorySearchStarterSchedule OFF");
            script.AppendLine("GO");
          }  
        }

        // Once the tables are refilled, translations whose LookupKey equals any starter name or
        // category name now present are deleted, which clears exactly the keys reinserted below.
        script.AppendLine("                   ");
        script.AppendLine("DELETE FROM Translation");
        script.AppendLine("WHERE LookupKey in (");
        script.AppendLine("SELECT name FROM ContentSearchStarter");
        script.AppendLine("UNION");
        script.AppendLine("SELECT categoryname FROM ContentCategory )");
        script.AppendLine("GO");
        script.AppendLine("                   ");
        script.AppendLine("SET IDENTITY_INSERT Translation OFF");
        script.AppendLine("GO");

        // The key set unions starter names and category names from the source context. It stays a
        // query, so the Contains in the loop's filter becomes part of the database query instead
        // of running in memory.
        var keys = DLX.ContentSearchStarters.Select(s => s.Name).Union(DLX.ContentCategories.Select(c => c.CategoryName));

        foreach (var translation in DLX.Translations.Where(z => keys.Contains(z.LookupKey)))
        {

          // The lookup key and text are written as N'...' Unicode literals so non-Latin text
          // survives. Filter and MetricText use plain quotes and become null when empty. No Id
          // column is listed.
          string translationSql = "insert into Translation([IsVelnetoInstalled],[Filter],[LookupKey],[LanguageCode],[Units],[Text],[MetricText])" +
                                  "Values({0},{1},N'{2}',{3},{4},N'{5}',{6})";

          int isVelnetoInstalled = translation.IsVelnetoInstalled == true ? 1 : 0;

          string filter = String.IsNullOrEmpty(translation.Filter) ? "null" : String.Format("'{0}'", translation.Filter.Replace("'", "''"));

          string lookupKey = translation.LookupKey.Replace("'", "''");

          string metricText = String.IsNullOrEmpty(translation.MetricText) ? "null" : String.Format("'{0}'", translation.MetricText.Replace("'", "''"));

          string units; 
          
          if (translation.Units == null)
          {
            units = "null";
          }
          else
          {
            units = translation.Units.ToString();
          }
          

          // Text and LookupKey are dereferenced without a null check, so a translation missing
          // either throws here.
          string text = translation.Text.Replace("'", "''");

          int language = translation.LanguageCode;
 
          string trSql = String.Format(translationSql, isVelnetoInstalled, filter, lookupKey, language, units, text, metricText);

          // All translation inserts form one batch, ended by the single GO below. With no matching
          // translations, that GO stands alone.
          script.AppendLine(trSql);

        }

        script.AppendLine("GO");

        script.AppendLine("               ");

        // Local time is formatted as year, abbreviated month name, day and 24-hour time with no
        // leading zero on the hour. The month name follows the current culture.
        string dateTime = DateTime.Now.ToString("yyyy-MMM-dd H:mm:ss");

        // The ContentSearchStartersVersion row is deleted and reinserted, so after the script runs
        // that object has one row holding the time the script was generated.
        script.AppendLine("DELETE FROM Version");
        script.AppendLine("WHERE object = 'ContentSearchStartersVersion'");
        script.AppendLine("GO");
        script.AppendLine("               ");
        script.AppendLine("INSERT INTO [Version] ([object], [version])");
        script.AppendLine("VALUES ('ContentSearchStartersVersion','" + dateTime + "')");
        script.AppendLine("GO");

      }
      // Nothing is executed here; the caller receives the text and runs it wherever it chooses.
      return script;
    }
    #endregion

    /// <summary>
    /// Looks a designer up by exact Name. If none exists, it adds one and saves at once, so a
    /// second call with the same name finds the stored row instead of creating another. SaveChanges
    /// also commits any other pending changes in the passed context.
    /// </summary>
    private Designer FindOrCreateDesigner(DLXEntities DLX, string name)
    {
      var result = (from d in DLX.Designers
                    where d.Name == name
                    select d).FirstOrDefault();
      if (result == null)
      {
        result = new Designer() { Name = name };
        DLX.Designers.AddObject(result);
        DLX.SaveChanges();
      }
      return result;
    }

    /// <summary>
    /// Same find-or-create pattern for vendors, matched by Name.
    /// </summary>
    private Vendor FindOrCreateVendor(DLXEntities DLX, string name)
    {
      var result = (from v in DLX.Vendors
                    where v.Name == name
                    select v).FirstOrDefault();
      if (result == null)
      {
        result = new Vendor() { Name = name };
        DLX.Vendors.AddObject(result);
        DLX.SaveChanges();
      }
      return result;
    }

    /// <summary>
    /// Groups are matched by Identifier. A new group starts Active, with CreatedAt set to the
    /// caller's now, so several calls can share one timestamp.
    /// </summary>
    private Group FindOrCreateGroup(DLXEntities DLX, string identifier, DateTime now)
    {
      var result = (from g in DLX.Groups
                    where g.Identifier == identifier
                    select g).FirstOrDefault();
      if (result == null)
      {
        result = new Group() { Identifier = identifier, Active = true, CreatedAt = now };
        DLX.Groups.AddObject(result);
        DLX.SaveChanges();
      }
      return result;
    }

    /// <summary>
    /// Appends localized filter values to info.Values in key order. Because values is an in-memory
    /// sequence, GroupJoin here is the LINQ to Objects operator and enumerates the whole
    /// Translations set.
    /// </summary>
    private static void LocalizeValues
      (
      DLXEntities DLX,
      VelnetoRSSWebServicesSchema.FilterInfo info,
      Language language,
      IEnumerable<string> values
      )
    {
      // GroupJoin pairs each value with every translation sharing its key. SelectMany flattens
      // those pairs, so a value with no translation drops out, and the Where keeps only the
      // requested language. A key with two texts in that language yields two entries. Example:
      // values B then A, each with an en_US text, give A then B, with Id set to the key and Name
      // to the text.
      var result =
        values.GroupJoin
        (
          DLX.Translations,
          valueLhs => valueLhs,
          translationRhs => translationRhs.LookupKey,
          (valueLhs, translations) => new Tuple<string, IEnumerable<Translation>>(valueLhs, translations)
        )
        .SelectMany
        (
          valueLhs_translations => valueLhs_translations.Item2,
          (valueLhs_translations, translationRhs) => new { valueLhs_translations, translationRhs}
        ).Where
        (
          pair => (pair.translationRhs.LanguageCode == (int)language)
        ).OrderBy
        (
          pair => pair.valueLhs_translations.Item1
        ).Select
        (
          pair => new { Id = pair.valueLhs_translations.Item1, Name = pair.translationRhs.Text }
        );

      foreach (var f in result)
      {
        info.Values.Add(new VelnetoRSSWebServicesSchema.FilterValue() { Id = f.Id, Name = f.Name });
      }
    }

    /// <summary>
    /// Overload for ValueString input; each item is projected to its Val and handled by the string
    /// version.
    /// </summary>
    private static void LocalizeValues(DLXEntities DLX, VelnetoRSSWebServicesSchema.FilterInfo info, Language language, IEnumerable<ValueString> values)
    {
      LocalizeValues(DLX, info, language, values.Select(v => v.Val));
    }

    /// <summary>
    /// Resolves a key in up to three steps, each its own query: the requested language, then en_US,
    /// then the key itself. A key with only a US text returns that text for any language, and an
    /// unknown key comes back unchanged.
    /// </summary>
    private string Translate(DLXEntities DLX, string key, Language language)
    {
      var trans = DLX.Translations.Where(x => x.LookupKey == key && x.LanguageCode == (int)language).FirstOrDefault();

      if (trans != null)
      {
        return trans.Text;
      }
      else
      {
        //  fallback, return the US (it is always present)

        trans = DLX.Translations.Where(x => x.LookupKey == key && x.LanguageCode == (int)Language.en_US).FirstOrDefault();

        if (trans != null)
        {
          return trans.Text;
        }
        else
        {
          // fallback, return the key
          return key;
        }
      }
    }

    /// <summary>
    /// If the entry is absent, the indexer yields null and reading ConnectionString throws; that
    /// exception is logged and rethrown to the caller.
    /// </summary>
    private string TextDatabaseConnectionString
    {
      get
      {
        try
        {
          return ConfigurationManager.ConnectionStrings["SoaLocalizationText.ConnectionString"].ConnectionString;
        }
        catch (Exception ex)
        {
          // this should only happen because the server is incorrectly configured
          Log.LogErr("Failed to get connection string value \"SoaLocalizationText.ConnectionString\": {0}", ex.Message);
          throw ex;
        }
      }
    } // TextDatabaseConnectionString

    /// <summary>
    /// Adds Product Description ID to filter list
    /// </summary>
    /// <param name="productDescId">Product Description Id</param>
    /// <param name="filterList">filter list to add to</param>
    /// <exception cref="FaultException{ContentServiceFault}"> Throws a ContentServiceFault if filterlist is not eligible</exception>
    private void AddProductFilters(string productDescId, ref List<Filter> filterList)
    {
      // Null and empty ids are checked separately so the log and the fault say which case
      // occurred.
      if (productDescId == null)
      {
        Log.LogConcern("AddProductFilters: null product description id");
        ContentFault.Throw(ErrorClass.Request, ErrorCode.ProductNotFound, "null product description id");
      }
      if (productDescId.Length == 0)
      {
        Log.LogConcern("AddProductFilters: empty product description id");
        ContentFault.Throw(ErrorClass.Request, ErrorCode.ProductNotFound, "empty product description id");
      }
      try
      {
        // Each id becomes one filter with Product grouping, appended to the caller's list without
        // replacing what is already there.
        Filter f = new Filter();
        f.Grouping = GroupingType.Product;
        f.Id = productDescId;
        filterList.Add(f);
      }
      catch (Exception ex)
      {
        Log.LogException(ex, "AddProductFilters: Unexpected exception, msg={0}", ex.Message);
        ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Success, "Unexpected exception while adding product filters");
      }
    }

    private static string AspectRatioString(VelnetoRSSWebServicesSchema.ProductDescription p)
    {
      // ideally, the aspect-ratio is stashed somewhere.  if so, the key
      // will be p.Id + ".ASPECT"
      // for the time being, we will look up the appsetting before computing

      string aspectKey = p.Id + ".ASPECT";
      // An app setting keyed by the product Id plus .ASPECT overrides the calculation and is
      // returned verbatim. An exception while reading settings is only logged and falls through to
      // the computed value.
      try
      {
        string lookup = ConfigurationManager.AppSettings[aspectKey];
        if (!string.IsNullOrEmpty(lookup))
        {
          Log.LogDebug("{0}: aspect-ratio = \"{1}\" (from look-up)", p.Id, lookup);
          return lookup;
        }
      }
      catch (Exception ex)
      {
        Log.LogWarn("Exception when looking up app setting \"{0}\": {1}", aspectKey, ex.Message);
      }

      // Missing page dimensions default to 1, and the larger side is always divided by the
      // smaller, so the result is at least 1 in either orientation. Width 11 and height 8.5 give
      // about 1.294, as do width 8.5 and height 11. If either side is 0, the ratio stays 0.
      float w = p.PageWidth.HasValue ? (float)p.PageWidth.Value : 1.0F;
      float h = p.PageHeight.HasValue ? (float)p.PageHeight.Value : 1.0F;
      double aspectRatio = 0;
      if (w != 0 && h != 0)
      {
        // calendar pages normally appear in horizontal aspect
        aspectRatio = (w > h) ? (w / h) : (h / w);
      }

      Log.LogDebug("{0}: aspect-ratio = \"{1}\" (calculated from w={2} and h={3})", p.Id, aspectRatio.ToString(), w, h);
      // double.ToString uses the current culture, so the decimal separator in the returned text
      // depends on it.
      return aspectRatio.ToString();
    }

    /// <summary>
    /// Returns the raw setting: null when the key is absent, and the empty string only when reading
    /// settings throws.
    /// </summary>
    private string CalendarUsageTypes
    {
      get
      {
        string tmp = "";
        try
        {
          tmp = ConfigurationManager.AppSettings["CalendarUsageTypes"];
        }
        catch (Exception ex)
        {
          Log.LogWarn("Exception getting app setting \"CalendarUsageTypes\": {0}", ex.Message);
        }
        return tmp;
      }
    }

    /// <summary>
    /// Same behaviour as CalendarUsageTypes for the CardUsageTypes setting.
    /// </summary>
    private string CardUsageTypes
    {
      get
      {
        string tmp = "";
        try
        {
          tmp = ConfigurationManager.AppSettings["CardUsageTypes"];
        }
        catch (Exception ex)
        {
          Log.LogWarn("Exception getting app setting \"CardUsageTypes\": {0}", ex.Message);
        }
        return tmp;
      }
    }

    /// <summary>
    /// Closes a non-null client and swallows any exception, so a failure while closing never
    /// reaches the caller.
    /// </summary>
    private void Close(ContentServiceClient client)
    {
      try
      {
        if (client != null)
        {
          client.Close();
        }
      }
      catch
      {
        // OK
      }
    } // Close(ContentServiceClient client)

    /// <summary>
    /// Parses a comma-separated list of group names into GroupingType values appended to the
    /// caller's list. Null or empty input leaves the list unchanged, and empty entries between
    /// commas are skipped.
    /// </summary>
    private void ConvertGroups(string groupsToGet, ref List<GroupingType> groupingTypeList)
    {
      char[] delimiters = new char[] { ',' };
      if (string.IsNullOrEmpty(groupsToGet))
      {
        return;
      }

      string[] groups = groupsToGet.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

      for (int i = 0; i < groups.Length; ++i)
      {
        try
        {
          // Each name is normalized by ContentServiceClient.ConvertGroupName before the
          // case-sensitive Enum.Parse. Names parsed before a bad one stay in the list when the
          // fault is raised.
          GroupingType groupingType = (GroupingType)Enum.Parse(typeof(GroupingType), ContentServiceClient.ConvertGroupName(groups[i]));
          groupingTypeList.Add(groupingType);
        }
        catch
        {
          Log.LogConcern("Group \"{0}\" not supported in groupsToGet string \"{1}\"", groups[i], groupsToGet);
          ContentFault.Throw(ErrorClass.Request, ErrorCode.GroupNotSupported, "Group \"{0}\" not supported in groupsToGet string \"{1}\"", groups[i], groupsToGet);
        }
      }
    }
    // ConvertGroups(string groupsToGet, ref List<GroupingType> groupingTypeList)

    private Language ConvertLanguage(string languageStr, bool permitAll = false)
    {
      Language lng;
      try
      {
        // Null or empty input is treated as en_US.
        if (string.IsNullOrEmpty(languageStr))
        {
          languageStr = "en_US";
        }
        lng = Language.Unspecified;

        // it is OK to have the language string map to something that is not an ICU 
        // locale, so long as there is an associated ICU locale.  Valid examples are 
        // "en-US" or "en-US;q=0.1" or "*".

        string langToTry = languageStr;
        // When ConvertToValidLCN returns a different string, that string is parsed instead, and
        // the substitution is logged.
        string lcnToTry = Velneto.RetailPlatform.SOA.Common.LanguageHelper.ConvertToValidLCN(languageStr, true);

        if (!string.Equals(lcnToTry, languageStr))
        {
          Log.LogWarn("Using lcn = \"{0}\" instead of language \"{1}\".", lcnToTry, languageStr);
          langToTry = lcnToTry;
        }

        // Language has a ToString() override, but no TryParse override
        try
        {
          lng = (Language)Enum.Parse(typeof(Language), langToTry);
        }
        catch
        {
          Log.LogConcern("Unrecognized language string \"{0}\"", langToTry);
          ContentFault.Throw(ErrorClass.Request, ErrorCode.LanguageNotSupported, "Unrecognized language \"{0}\"", langToTry);
        }
        // The wildcard value all is accepted only when permitAll is set, while unknown is rejected
        // in every case.
        if (lng == Language.all && !permitAll)
        {
          Log.LogConcern("Content service does not accept Language.ALL as a parameter");
          ContentFault.Throw(ErrorClass.Request, ErrorCode.LanguageNotSupported, "Unrecognized language \"{0}\"", langToTry);
        }
        if (lng == Language.unknown)
        {
          Log.LogConcern("Content service does not accept Language.unknown as a parameter");
          ContentFault.Throw(ErrorClass.Request, ErrorCode.LanguageNotSupported, "Unrecognized language \"{0}\"", langToTry);
        }
      }
      catch (FaultException<ContentFault>)
      {
        // A FaultException<ContentFault> raised above is rethrown as it is, so the generic handler
        // below does not replace its specific error code.
        throw;
      }
      catch (Exception ex)
      {
        // Any other exception is logged with the original input and reported as a fault of the
        // Unknown error class.
        Log.LogException(ex, "Exception converting \"{0}\" to Language enum value", languageStr);
        ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Success, "Unexpected error parsing language code \"{0}\"", languageStr);
        lng = Language.en_US;
      }
      return lng;
    } // Language ConvertLanguage(string languageStr)

    private List<Filter> CreateFilterList(string filters, Language language, ContentServiceClient csc)
    {

      Log.LogDebug("Entering CreateFilterList() with filters=\"{0}\", language=\"{1}\".", filters, language.ToString());

      try
      {
        // Parsing is delegated to the client together with this instance's LanguageHelperWrapper.
        // Any exception is logged in full and reported as a FilterListCompileFailed fault naming
        // the filter string.
        return csc.CreateFilterList(filters, language, this.LanguageHelperWrapper);
      }
      catch (Exception ex)
      {
        Log.LogErr("Creation to filter list from filter string \"{0}\" failed with an exception : {1}", filters, ex.ToString());
        ContentFault.Throw(ErrorClass.Request, ErrorCode.FilterListCompileFailed, "Invalid filter string \"{0}\"", filters);
      }
      return null;
    }

    private static string DefaultMusicURL
    {
      get
      {
        string tmp = "";
        try
        {
          // A non-empty setting is passed through PathAccessor.Qualify before it is returned. An
          // absent key returns null and a settings failure returns the empty string, both
          // unqualified.
          tmp = ConfigurationManager.AppSettings["DefaultMusicURL"];
          if (tmp != null && tmp.Length > 0)
          {
            return Velneto.RetailPlatform.Config.PathAccessor.Qualify(tmp, false);
          }
        }
        catch (Exception ex)
        {
          Log.LogWarn("Exception getting app setting \"DefaultMusicURL\": {0}", ex.Message);
        }
        return tmp;
      }
    }
  }
}
