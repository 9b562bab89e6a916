/*
 * Seeds French and Mexican Spanish translations of the YourTextHere key and an MX country row
 * listing es_MX. It then checks which text LocalizeYourTextHere returns for a hyphenated culture
 * name and a two-letter country code.
 */
using RpContentServiceImpl;
using Velneto.RetailPlatform.BusinessObjects;
using Xunit;

namespace Tests
{
    [Collection("Service")]
    public class DlxRulesTests
    {
        [Fact]
        public void LocalizeYourTextHereReadsTheTranslationForLanguageAndCountry()
        {
            using (var db = new DLXEntities())
            {
                db.Translations.AddObject(new Translation { LookupKey = LocalizationHelper.YourTextHere, LanguageCode = (int)LanguageCode.fr_FR, Text = "Votre texte ici." });
                db.Translations.AddObject(new Translation { LookupKey = LocalizationHelper.YourTextHere, LanguageCode = (int)LanguageCode.es_MX, Text = "Su texto aquí." });
                db.Country.AddObject(new DlxCountry { Code2 = "MX", Languages = "es_MX" });
                db.SaveChanges();
            }
            Assert.Equal("Votre texte ici.", LocalizationHelper.LocalizeYourTextHere("fr-FR", "FR"));
            // There is no fr_CA row, yet fr-CA still gets the French text; de-DE, which has no
            // German row, gets the English text.
            Assert.Equal("Votre texte ici.", LocalizationHelper.LocalizeYourTextHere("fr-CA", "CA"));
            Assert.Equal("Su texto aquí.", LocalizationHelper.LocalizeYourTextHere("es-MX", "MX"));
            Assert.Equal("Your Text Here.", LocalizationHelper.LocalizeYourTextHere("de-DE", "DE"));
        }
    }
}
