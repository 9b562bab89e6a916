/*
 * Runs the content service's design operations against the cards that DesignSeed writes, and
 * checks the returned ids, the rows read back through DLXEntities and the glyph files on disk.
 * Tests that create designs use their own ids (S6-CD, S6-AD, S6-UD, S6-FV1 and so on). FaultOf
 * turns an expected ContentFault into its error code, and Members lists a design's member cards.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.ContentService;
using VelnetoRSSWebServicesSchema;
using Xunit;
using static Tests.DesignSeed;

namespace Tests
{
    /// <summary>
    /// The design jobs over DesignSeed's cards, with glyphs fetched from the content files stand-in.
    /// </summary>
    [Collection("Service")]
    public class DesignTests
    {
        readonly IContentServiceImpl mClient;

        public DesignTests(ServiceFixture service)
        {
            mClient = service.Client;
            // xUnit builds this class again for every test, so DesignSeed.Ensure runs before each
            // one; the client comes from the fixture shared through the "Service" collection.
            DesignSeed.Ensure();
        }

        /// <summary>
        /// Assert.Throws matches the exact type, so the test fails if the call returns normally or
        /// throws any other exception; only the fault's ErrCode is returned.
        /// </summary>
        static ErrorCode FaultOf(Action call)
        {
            return Assert.Throws<FaultException<ContentFault>>(call).Detail.ErrCode;
        }

        /// <summary>
        /// Reads members straight from the cross-reference table by design Identifier and sorts
        /// them, so the asserts do not depend on linking order; an unknown design gives an empty
        /// array.
        /// </summary>
        static string[] Members(string designId)
        {
            using (var db = new DLXEntities())
            {
                return db.DesignContentXRefs.Where(x => x.Design.Identifier == designId).Select(x => x.ContentInfo.Identifier).OrderBy(i => i).ToArray();
            }
        }

        static Ids Ids(params string[] ids)
        {
            var result = new Ids();
            result.AddRange(ids);
            return result;
        }

        #region Operations

        [Fact]
        public void CreateDesignWritesTheDesignAndFetchesItsGlyph()
        {
            // Filters are Name.Value pairs separated by commas: Designer, Vendor, Width and
            // Language land on the design's description, while Group6 and MarketingProductCategory
            // become the GROUP6 and GROUP9 classifications checked below.
            const string filters = "Designer.S6-Designer2,Vendor.S6-Vendor2,Group6.S6-Spring,Language.fr_FR,Width.5,Height.7,MarketingProductCategory.S6-MPC";
            Assert.Equal("S6-CD", mClient.CreateDesign("DesignPortal", "S6-CD", "name", filters, GlyphUrl(Q1)));
            // Reusing an id does not fault: the service returns the id with (1) appended.
            Assert.Equal("S6-CD(1)", mClient.CreateDesign("DesignPortal", "S6-CD", "name", null, GlyphUrl(Q1)));

            ContentDescription design = mClient.GetContentInfo("S6-CD", "en_US").Contents.Single();
            Assert.Equal(new[] { "DesignPortal", "S6-Designer2", "S6-Vendor2", "5", "fr_FR" },
                new[] { design.Usage, design.Designer, design.Vendor, design.Width.ToString(), design.SupportedLanguages.Single() });
            Data groups = mClient.GetContentClassifications("S6-CD", "en_US").Contents[0].ContentClassifications;
            Assert.Equal(new[] { "GROUP6:S6-Spring", "GROUP9:S6-MPC" }, groups.Select(d => d.Name + ":" + d.StringVal.Value).OrderBy(s => s).ToArray());
            Assert.Equal(File.ReadAllBytes(GlyphPath(Q1)), File.ReadAllBytes(GlyphPath("S6-CD")));

            // An unknown usage faults with System_Validation here, while CreateDesign2 reports
            // CANNOT_CREATE_DESIGN for the same usage.
            Assert.Equal(ErrorCode.System_Validation, FaultOf(() => mClient.CreateDesign("Nope", "S6-CDX", null, null, GlyphUrl(Q1))));
        }

        [Fact]
        public void CreateDesign2NamesTheDesignAfterThePreferredCard()
        {
            string id = mClient.CreateDesign2("Transaction", Ids(L1, P3, P2));
            // The id is generated. It ends in AMG, the vendor code that ExtractVendorCode gives
            // for P2, which is the card GetPreferredContent picks from these three.
            Assert.Equal("Des60000001AMG", id);
            ContentDescription design = mClient.GetContentInfo(id, "en_US").Contents.Single();
            Assert.Equal(new[] { "Transaction", "S6-Designer", "S6-Vendor", Class }, new[] { design.Usage, design.Designer, design.Vendor, design.Class });
            Assert.Equal(new[] { L1, P2, P3 }, Members(id));
            // The designer's DesignGlyph.jpg of P2, as PNG, for the design and each of P2's languages.
            foreach (string language in new[] { null, "en_US", "fr_FR" })
            {
                Assert.Equal(DesignerGlyph, SizeOf(GlyphPath(id, language), ImageFormat.Png));
            }

            Assert.Equal(ErrorCode.CANNOT_CREATE_DESIGN, FaultOf(() => mClient.CreateDesign2("Nope", Ids(P2))));
            // An id that matches no card faults with INVALID_ARGUMENT, whereas GetPreferredContent
            // quietly drops unknown ids.
            Assert.Equal(ErrorCode.INVALID_ARGUMENT, FaultOf(() => mClient.CreateDesign2("Transaction", Ids("S6-None"))));
        }

        [Fact]
        public void AssignContentToDesignAddsAndRemoves()
        {
            mClient.CreateDesign("DesignPortal", "S6-AD", null, null, GlyphUrl(Q1));
            mClient.AssignContentToDesign("S6-AD", Ids(P2, Q1));
            Assert.Equal(new[] { P2, Q1 }, Members("S6-AD"));
            Assert.True(File.Exists(GlyphPath("S6-AD", "fr_FR")));
            // A leading ^ marks an id for removal, so the same call that adds cards also unlinks
            // P2.
            mClient.AssignContentToDesign("S6-AD", Ids("^" + P2));
            Assert.Equal(new[] { Q1 }, Members("S6-AD"));

            // An empty id and a null id fault with different codes.
            Assert.Equal(ErrorCode.CONTENT_ID_NOT_RECOGNIZED, FaultOf(() => mClient.AssignContentToDesign("", Ids(P2))));
            Assert.Equal(ErrorCode.Data_NotFound, FaultOf(() => mClient.AssignContentToDesign(null, Ids(P2))));
        }

        [Fact]
        public void ProposeDesignsGroupsBySkuInTheCallersLanguage()
        {
            mClient.CreateDesign("CreativeDesign", "S6-CD60000001", null, null, GlyphUrl(Q1));
            ProposedDesignGroupings proposals = mClient.ProposeDesigns(null, "CreativeDesign", "fr_FR", "Designer=S6-Designer,Usage=Cards");
            // L1, P2 and P3 share one group with the existing design, and Q1 stands alone; a group
            // with no existing design has null rather than an empty list.
            Assert.Equal(2, proposals.Count);
            Assert.Equal(new[] { L1, P2, P3 }, proposals[0].UnassignedItems.Select(g => g.Id).ToArray());
            Assert.Equal("S6-CD60000001", proposals[0].ExistingDesigns.Single().Id);
            Assert.Equal(Q1, proposals[1].UnassignedItems.Single().Id);
            Assert.Null(proposals[1].ExistingDesigns);
            // With no language filter the caller's language stays: P2's French glyph.
            Assert.EndsWith("/glyph.fr_FR.png", proposals[0].UnassignedItems[1].URL);
            Assert.EndsWith("/glyph.fr_FR.png", mClient.GetContentSummaries(null, "fr_FR", "Designer=S6-Designer,Usage=Cards", 1, 1, null).Contents[0].GlyphURL);

            Assert.Equal(ErrorCode.System_Validation, FaultOf(() => mClient.ProposeDesigns(null, "LAYOUT", "en_US", null)));
        }

        [Fact]
        public void UpdateDesignGlyphTakesTheDesignersGlyphOfThePreferredCard()
        {
            mClient.CreateDesign("DesignPortal", "S6-UD", null, null, GlyphUrl(Q1));
            mClient.AssignContentToDesign("S6-UD", Ids(Q1, P3, P2));
            // True means a glyph was written; it is checked by format and size, not by its bytes.
            Assert.True(mClient.UpdateDesignGlyph("S6-UD"));
            Assert.Equal(DesignerGlyph, SizeOf(GlyphPath("S6-UD"), ImageFormat.Png));

            // Q1 (preferred as the only card) has no designer's glyph.
            mClient.CreateDesign("DesignPortal", "S6-UD2", null, null, GlyphUrl(Q1));
            mClient.AssignContentToDesign("S6-UD2", Ids(Q1));
            // Returns false instead of faulting, both when there is no designer's glyph and when
            // the design id is empty.
            Assert.False(mClient.UpdateDesignGlyph("S6-UD2"));
            Assert.False(mClient.UpdateDesignGlyph(""));
        }

        [Fact]
        public void GetPreferredContentTakesTheFirstPreferenceThenTheLowestSequence()
        {
            // P2 wins wherever it sits in the list, and L1 wins over Q1, so the list order does
            // not decide the choice.
            Assert.Equal(P2, mClient.GetPreferredContent(Ids(L1, P3, P2)).Id);
            Assert.Equal(L1, mClient.GetPreferredContent(Ids(Q1, L1)).Id);
            // No preference matches: the first card found; unknown ids are dropped.
            Assert.Equal(Q1, mClient.GetPreferredContent(Ids("S6-None", Q1)).Id);
            Assert.Null(mClient.GetPreferredContent(Ids("S6-None")));
            // A preferred card without a SKU in its id faults the choice.
            Assert.Equal(ErrorCode.INVALID_ARGUMENT, FaultOf(() => mClient.GetPreferredContent(Ids(P3, Bad))));
        }

        [Fact]
        public void ExtractSkuTakesEightCharactersAfterTheOrientation()
        {
            // Every accepted input has fifteen characters, and the eight digits follow a prefix of
            // two, three or four characters (XL, XYs, XYZW); the fourteen-character input gives
            // null instead of a fault.
            Assert.Null(mClient.ExtractSKU("XL12345678ABCD"));
            Assert.Equal("12345678", mClient.ExtractSKU("XL12345678ABCDE"));
            Assert.Equal("12345678", mClient.ExtractSKU("XYs12345678ABCD"));
            Assert.Equal("12345678", mClient.ExtractSKU("XYZW12345678ABC"));
        }

        [Fact]
        public void ExtractVendorCodeTakesTheLastThreeCharacters()
        {
            Assert.Equal("AMG", mClient.ExtractVendorCode(P2));
        }

        [Fact]
        public void GetFilterValuesLocalizesNamesAndValues()
        {
            mClient.CreateDesign("DesignPortal", "S6-FV1", null, "Group6.S6-Spring", GlyphUrl(Q1));
            mClient.CreateDesign("DesignPortal", "S6-FV2", null, "Group6.S6-Autumn", GlyphUrl(Q1));
            FilterInfos filters = mClient.GetFilterValues("fr_FR", "CONTENT_GENDER,VENDOR_NAME,NOPE");
            Assert.Equal(new[] { "CONTENT_GENDER", "VENDOR_NAME", "NOPE" }, filters.Select(f => f.Id).ToArray());
            Assert.Equal("S6-Genre", filters[0].Name);
            // Only values translated into French are given: S6-Autumn is not.
            Assert.Equal(new[] { "S6-Spring:S6-Printemps" }, filters[0].Values.Where(v => v.Id.StartsWith("S6-")).Select(v => v.Id + ":" + v.Name).ToArray());
            // Only values with the S6- prefix are compared, so other values in the shared database
            // do not change the result.
            Assert.Equal(new[] { "S6-Vendor:S6-Fournisseur" }, filters[1].Values.Where(v => v.Id.StartsWith("S6-")).Select(v => v.Id + ":" + v.Name).ToArray());
            // An unknown filter id still gets an entry, with a null name and an empty value list.
            Assert.Null(filters[2].Name);
            Assert.Empty(filters[2].Values);
        }

        #endregion
    }
}
