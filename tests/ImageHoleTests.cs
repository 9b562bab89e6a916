/*
 * Tests GetImageHoleInformation by writing a card's rows to the database and its CTS layout files
 * to the card's content folder, then calling the service. Each hole comes back as offset, size and
 * canvas size, and is compared as a formatted string.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using RpContentServiceImpl;
using Stubs.Dlx;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GetImageHoleInformation: the empty images of a card's front-face layout (a CTS asset file).
    /// </summary>
    [Collection("Service")]
    public class ImageHoleTests
    {
        readonly IContentServiceImpl mClient;

        public ImageHoleTests(ServiceFixture service)
        {
            mClient = service.Client;
        }

        /// <summary>A card with assets (one group); returns its folder, where the asset files go.</summary>
        static string SeedCard(string identifier, params (string Type, string Description, string File)[] assets)
        {
            using (SqliteConnection db = DlxDatabase.Open())
            {
                // Deleting first lets a rerun start clean; the asset rows go before the card they
                // point to.
                Execute(db, "DELETE FROM ContentAsset WHERE ContentInfoId IN (SELECT Id FROM ContentInfo WHERE Identifier = @i);"
                    + "DELETE FROM ContentInfo WHERE Identifier = @i", ("@i", identifier));
                var card = new ContentInfo { Identifier = identifier, Usage = "Card", Class = "GreetingCard", ContentDate = DateTime.UtcNow };
                using (var dlx = new DLXEntities())
                {
                    dlx.ContentInfos.AddObject(card);
                    // The card is saved before the asset inserts, because each asset row needs
                    // card.Id, which SaveChanges assigns.
                    dlx.SaveChanges();
                }
                foreach (var asset in assets)
                {
                    // All assets share AssetGroup 1, and the Description is what separates the
                    // front layout from the inside one, as the fault test below shows.
                    Execute(db, "INSERT INTO ContentAsset (AssetGroup, Type, Description, FileName, ContentInfoId) VALUES (1, @t, @d, @f, @c)",
                        ("@t", asset.Type), ("@d", asset.Description), ("@f", asset.File), ("@c", card.Id));
                }
            }
            // The path repeats the card's Usage and Class values, followed by its identifier.
            string folder = PathAccessor.Qualify(@"{content-root}\Card\GreetingCard\" + identifier);
            Directory.CreateDirectory(folder);
            return folder;
        }

        static void Execute(SqliteConnection db, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = new SqliteCommand(sql, db))
            {
                foreach (var p in parameters)
                {
                    command.Parameters.AddWithValue(p.Name, p.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Wraps the given image XML, which may be empty, in a layer with its position and size as
        /// attributes.
        /// </summary>
        static string Layer(double x, double y, double w, double h, string image) =>
            $"<Layer XOffset='{x}' YOffset='{y}' Width='{w}' Height='{h}'>{image}</Layer>";

        [Fact]
        public void GetImageHoleInformationListsTheFrontFacesEmptyImages()
        {
            const string hole = "<Image><ImageSource /></Image>";
            // Both layouts hold a hole, so the result shows that only the FRONT_FACE layout is
            // read.
            string folder = SeedCard("I8HOLES-000000001", ("Layout", "INSIDE_FACE layout", "inside.cts"), ("Layout", "FRONT_FACE layout", "front.cts"));
            File.WriteAllText(Path.Combine(folder, "inside.cts"), "<CTS><Canvas Width='10' Height='10'>" + Layer(1, 1, 5, 5, hole) + "</Canvas></CTS>");
            File.WriteAllText(Path.Combine(folder, "front.cts"), "<CTS><Canvas Width='1000' Height='1400'>"
                + Layer(50, 60, 400, 300, hole)
                + Layer(500, 60, 400, 300, "<Image><ImageSource><File>art.png</File></ImageSource></Image>")
                + Layer(0, 0, 1000, 40, "")
                + Layer(50.5, 700, 850, 600, hole) + "</Canvas></CTS>");

            var holes = mClient.GetImageHoleInformation("I8HOLES-000000001");

            // Only the layers with an empty ImageSource count: the art.png layer and the layer
            // with no image are left out, and the 50.5 offset comes back unchanged.
            Assert.Equal(new[] { "50,60 400x300 in 1000x1400", "50.5,700 850x600 in 1000x1400" },
                holes.Select(r => $"{r.X},{r.Y} {r.W}x{r.H} in {r.ContainerW}x{r.ContainerH}"));
        }

        [Fact]
        public void GetImageHoleInformationFaultsWithoutAFrontFaceLayout()
        {
            SeedCard("I8HOLES-000000002", ("Layout", "INSIDE_FACE layout", "inside.cts"));

            // With only an inside layout, the call faults with class Unexpected and code
            // InvalidContentId.
            Documents.AssertFault(ErrorClass.Unexpected, ErrorCode.InvalidContentId,
                "Could not find layout for front face. Is I8HOLES-000000002 the id of a greeting card?",
                () => mClient.GetImageHoleInformation("I8HOLES-000000002"));
        }
    }
}
