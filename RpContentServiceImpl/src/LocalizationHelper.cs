using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.SOA.Common;
using RpLinq2SqlRetailer;
using System.Collections.Generic;

namespace RpContentServiceImpl
{
    public static class LocalizationHelper
    {
        // The default card text
        public const string YourTextHere = "Your Text Here.";

        /// <summary>
        /// Translate "Your Text Here." into the given locale.
        /// </summary>
        /// <param name="language">The language, <b>en-US</b> for example</param>
        /// <param name="country">Country of the retailer</param>
        public static string LocalizeYourTextHere(string language, string country)
        {
            string translation = null;

            // Find the dictionary containing localized versions of "Your Text Here."
            string languageLCN;
            languageLCN = LanguageHelper.ConvertToExtendedTranslatableLCN(language, true);
            // Falls back to the country's languages only when the extended lookup changed a
            // non-default language into the default LCN, meaning no direct match was found.
            if (languageLCN != language && language != LanguageHelper.DefaultLanguageCode && languageLCN == LanguageHelper.DefaultLCN)
            {
                List<string> countryLanguages = GetLanguagesForCountry(country);
                // The first language of the country is used when none of its languages matches; an
                // empty list throws here.
                languageLCN = LanguageHelper.ConvertToTranslatableLCN(language, countryLanguages, countryLanguages[0]);
            }

            // The cache is checked and filled under separate locks, so two threads can both
            // translate the same language; the last write wins with an equal value.
            lock (YourTextHereTranslationsLock)
            {
                if (YourTextHereTranslations.TryGetValue(languageLCN, out translation))
                {
                    // We've already localized this value.
                    return translation;
                }
            }

            // If we don't have a given localization, we will "localize" to en-US
            translation = LocalizeText(YourTextHere, languageLCN);
            if (translation == null)
            {
                // The lookup failed, so nothing is cached and the next call tries again.
                return YourTextHere;
            }

            lock (YourTextHereTranslationsLock)
            {
                // The result is cached even when it is the untranslated fallback, so a missing
                // translation is not looked up again until the cache is flushed.
                YourTextHereTranslations[languageLCN] = translation;
            }

            return translation;
        }

        /// <summary>
        /// Clears the internal cache of translations of "Your Text Here."
        /// </summary>
        static void FlushYourTextHereCache()
        {
            lock (YourTextHereTranslationsLock)
            {
                YourTextHereTranslations.Clear();
            }
        }

        /// <param name="s">The string to translate</param>
        /// <param name="language">The language</param>
        /// <returns>The translated string</returns>
        static string LocalizeText(string s, string language)
        {
            string localizedString = s;

            // Any parse or database failure returns null; no translation found returns the input text.
            if (!string.IsNullOrEmpty(language))
            {
                try
                {
                    LanguageCode tLanguage = (LanguageCode)System.Enum.Parse(typeof(LanguageCode), language);

                    //Retrieve the appropriate translation from the DB.
                    IRow[] rows = ((IRowCollectionBase)Factory.GetBO("TranslationCollection")).GetRows(true, string.Format("LanguageCode = {0} AND LookupKey = '{1}'", ((int)tLanguage), s.Replace("'", "''")));
                    if ((rows != null) && (rows.Length > 0))
                    {
                        // When several rows match, only the first is used.
                        localizedString = ((string)rows[0]["Text"]);
                    }
                }
                catch { return null; }
            }

            return localizedString;
        }

        /// <summary>
        /// Factory
        /// </summary>
        static IBOFactory Factory
        {
            get
            {
                if (mFactory != null)
                {
                    return mFactory;
                }
                // When no factory has been set, a new BOFactory is made on every access and never
                // stored.
                return new BOFactory();
            }
        }

        /// <summary>
        /// Get the languages for the retailer's country
        /// </summary>
        static List<string> GetLanguagesForCountry(string country)
        {
            List<string> retval = null;
            lock (LanguagesByCountryLock)
            {
                // Lists are cached per country for the process lifetime, and a null result from
                // the lookup is cached too.
                if (!LanguagesByCountry.TryGetValue(country, out retval))
                {
                    List<string> langs = CountryProperty.GetLanguagesForCountry(country);
                    LanguagesByCountry.Add(country, langs);
                    retval = langs;
                }
            }
            return retval;
        }

        static Dictionary<string, string> YourTextHereTranslations = new Dictionary<string, string>();
        static object YourTextHereTranslationsLock = new object();

        // Keep a dictionary of language to languages list, keyed by country
        static Dictionary<string, List<string>> LanguagesByCountry = new Dictionary<string, List<string>>();
        static object LanguagesByCountryLock = new object();

        static IBOFactory mFactory = null;
    }
}
