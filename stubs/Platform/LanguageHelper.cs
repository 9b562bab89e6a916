// Stand-in for the platform's language helpers (Velneto.RetailPlatform.SOA.Common, .CommonDefs): turn language tags into LCNs (en_US) and pick translatable ones.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velneto.RetailPlatform.CommonDefs
{
    /// <summary>
    /// Language conversions handed to code that must not depend on the static LanguageHelper.
    /// </summary>
    public interface ILanguageHelper
    {
        string ConvertToValidLCN(string language, bool permitAll);
    }
}

namespace Velneto.RetailPlatform.SOA.Common
{
    using Velneto.RetailPlatform.CommonDefs;
    using Velneto.RetailPlatform.Config;

    /// <summary>
    /// An LCN is a culture name written with an underscore, e.g. "en_US". The translatable LCNs are the
    /// default one plus those listed (separated by ';' or ',') in the Cfg value SOAPrivate\TranslatableLCNs.
    /// </summary>
    public static class LanguageHelper
    {
        public const string DefaultLanguageCode = "en-US";
        public const string DefaultLCN = "en_US";

        /// <summary>
        /// Turns a tag or an Accept-Language list ("fr-CA", "en-US;q=0.1", "de", "*") into an LCN: the entry
        /// with the highest q is taken, a bare language gets its specific culture ("de" gives "de_DE"), and
        /// "*" gives "all" (or the default LCN unless permitAll). Anything that is not a culture name comes
        /// back unchanged.
        /// </summary>
        public static string ConvertToValidLCN(string language, bool permitAll)
        {
            string best = null;
            double bestQ = -1;
            foreach (string entry in (language ?? "").Split(','))
            {
                string[] parts = entry.Split(';');
                double q = 1.0;
                foreach (string parameter in parts.Skip(1).Select(p => p.Trim()))
                {
                    if (parameter.StartsWith("q=", StringComparison.OrdinalIgnoreCase))
                    {
                        double.TryParse(parameter.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out q);
                    }
                }
                if (parts[0].Trim().Length > 0 && q > bestQ)
                {
                    best = parts[0].Trim();
                    bestQ = q;
                }
            }
            if (best == null)
            {
                return language;
            }
            if (best == "*")
            {
                return permitAll ? "all" : DefaultLCN;
            }
            try
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(best.Replace('_', '-'));
                if (culture.IsNeutralCulture)
                {
                    culture = CultureInfo.CreateSpecificCulture(culture.Name);
                }
                return culture.Name.Length == 0 ? language : culture.Name.Replace('-', '_');
            }
            catch (CultureNotFoundException)
            {
                return language;
            }
        }

        /// <summary>
        /// The translatable LCN for the language: the same LCN, else one of the same language
        /// ("fr_BE" gives "fr_FR" when only that is listed); when neither exists, the default LCN
        /// if useDefault, else the language's own LCN.
        /// </summary>
        public static string ConvertToExtendedTranslatableLCN(string language, bool useDefault)
        {
            List<string> translatable = new List<string> { DefaultLCN };
            if (Cfg.ValueExists("SOAPrivate", "TranslatableLCNs"))
            {
                translatable.AddRange(Cfg.GetString("SOAPrivate", "TranslatableLCNs").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return ConvertToTranslatableLCN(language, translatable, useDefault ? DefaultLCN : ConvertToValidLCN(language, false));
        }

        /// <summary>
        /// The candidate (as an LCN) that matches the language's LCN, else the first candidate of the
        /// same language, else fallback.
        /// </summary>
        public static string ConvertToTranslatableLCN(string language, List<string> candidates, string fallback)
        {
            string lcn = ConvertToValidLCN(language, false) ?? "";
            List<string> lcns = candidates.Select(c => ConvertToValidLCN(c.Trim(), false)).ToList();
            string match = lcns.FirstOrDefault(c => string.Equals(c, lcn, StringComparison.OrdinalIgnoreCase))
                ?? lcns.FirstOrDefault(c => string.Equals(c.Split('_')[0], lcn.Split('_')[0], StringComparison.OrdinalIgnoreCase));
            return match ?? fallback;
        }
    }

    /// <summary>
    /// ILanguageHelper over the static LanguageHelper.
    /// </summary>
    public class LanguageHelperWrapper : ILanguageHelper
    {
        public string ConvertToValidLCN(string language, bool permitAll)
        {
            return LanguageHelper.ConvertToValidLCN(language, permitAll);
        }
    }
}
