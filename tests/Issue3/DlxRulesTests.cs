using System;
using System.Linq;
using RpContentServiceImpl;
using Velneto.RetailPlatform.BusinessObjects;
using Xunit;

namespace Tests.Issue3
{
    [Collection("Service")]
    public class DlxRulesTests
    {
        static int[] AddCategories(params string[] names)
        {
            using (var db = new DLXEntities())
            {
                var added = names.Select(n => new ContentCategory { CategoryName = n, Description = "d" }).ToArray();
                foreach (var category in added)
                {
                    db.ContentCategories.AddObject(category);
                }
                db.SaveChanges();
                return added.Select(c => c.Id).ToArray();
            }
        }

        static string NameOf(int id)
        {
            using (var db = new DLXEntities())
            {
                return db.ContentCategories.Where(c => c.Id == id).Select(c => c.CategoryName).SingleOrDefault();
            }
        }

        [Fact]
        public void ADeletedRowIsGone()
        {
            int[] ids = AddCategories("Doomed", "Spared");
            using (var db = new DLXEntities())
            {
                var doomed = db.ContentCategories.Where(c => c.Id == ids[0]).Single();
                var starter = new Velneto.RetailPlatform.BusinessObjects.ContentSearchStarter { Name = "Unsaved" };
                db.ContentSearchStarters.AddObject(starter);
                db.DeleteObject(starter);
                db.DeleteObject(doomed);
                db.SaveChanges();
                Assert.Empty(db.ContentCategories.Where(c => c.Id == ids[0]));
                Assert.Equal(0, starter.Id);
            }
            Assert.Null(NameOf(ids[0]));
            Assert.Equal("Spared", NameOf(ids[1]));
        }

        [Fact]
        public void ApplyCurrentValuesChangesOnlyTheTrackedRow()
        {
            int[] ids = AddCategories("First", "Second");
            using (var db = new DLXEntities())
            {
                var tracked = db.ContentCategories.Where(c => c.Id == ids[0] || c.Id == ids[1]).ToList();
                var applied = db.ApplyCurrentValues("ContentCategories", new ContentCategory { Id = ids[0], CategoryName = "Renamed" });
                Assert.Same(tracked[0], applied);
                Assert.Null(applied.Description);
                Assert.Throws<InvalidOperationException>(() => db.ApplyCurrentValues("ContentCategories", new ContentCategory { Id = -1 }));
                db.SaveChanges();
            }
            Assert.Equal("Renamed", NameOf(ids[0]));
            Assert.Equal("Second", NameOf(ids[1]));
        }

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
            Assert.Equal("Votre texte ici.", LocalizationHelper.LocalizeYourTextHere("fr-CA", "CA"));
            Assert.Equal("Su texto aquí.", LocalizationHelper.LocalizeYourTextHere("es-MX", "MX"));
            Assert.Equal("Your Text Here.", LocalizationHelper.LocalizeYourTextHere("de-DE", "DE"));
            Assert.Throws<NullReferenceException>(() => LocalizationHelper.LocalizeYourTextHere("ja-JP", "JP"));
        }
    }
}
