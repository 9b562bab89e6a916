/*
 * Tests the collection jobs of the service, where a collection is a retail site row, over
 * DesignSeed's cards K1 and K2: creating collections, adding and removing cards, and mapping
 * submitters to collections. Collections lists the collections whose ids start with "S6-" as
 * sorted "id:name" strings. Seen lists each S6-Coll card a submitter sees together with its
 * collections. Every test asserts on those strings and on the ErrorCode of the faults that bad
 * input raises.
 */
using System;
using System.Linq;
using System.ServiceModel;
using RpContentServiceImpl;
using Velneto.RetailPlatform.ContentService;
using VelnetoRSSWebServicesSchema;
using Xunit;
using static Tests.DesignSeed;

namespace Tests
{
    /// <summary>
    /// The content collection jobs (a collection is a RetailSite row) over DesignSeed's cards K1
    /// and K2.
    /// </summary>
    [Collection("Service")]
    public class CollectionTests
    {
        /// <summary>
        /// Submitter id through which the assign test reads K1's collections; no test here maps it
        /// to a collection.
        /// </summary>
        const string Super = "Cumulus";
        readonly IContentServiceImpl mClient;

        public CollectionTests(ServiceFixture service)
        {
            mClient = service.Client;
            // xUnit builds a new instance for each test, so Ensure runs before every test.
            DesignSeed.Ensure();
        }

        static ErrorCode FaultOf(Action call)
        {
            return Assert.Throws<FaultException<ContentFault>>(call).Detail.ErrCode;
        }

        static Ids Ids(params string[] ids)
        {
            var result = new Ids();
            result.AddRange(ids);
            return result;
        }

        string[] Collections()
        {
            // Formats each collection as id, colon, name, e.g. "S6-Col1:S6-Col1" when the name
            // equals the id, as the create test expects; the sort makes the order stable.
            return mClient.GetContentCollections("en_US").Where(c => c.Id.StartsWith("S6-")).Select(c => c.Id + ":" + c.Name).OrderBy(c => c).ToArray();
        }

        /// <summary>The S6-Coll cards the submitter sees, each with its collections.</summary>
        string[] Seen(string submitterId)
        {
            // A card with null Collections prints as its id and a bare colon, e.g. K1 + ":", which
            // the assign test reads as belonging to no collection; several collections are joined
            // with "+".
            return mClient.GetContentSummaries(submitterId, "en_US", "Class=S6-Coll", 0, 0, null).Contents
                .Select(c => c.Id + ":" + string.Join("+", c.Collections ?? new Ids())).ToArray();
        }

        [Fact]
        public void CreateContentCollectionAddsOneOnceThatGetContentCollectionsLists()
        {
            mClient.CreateContentCollection("S6-Col1");
            mClient.CreateContentCollection("S6-Col2");
            Assert.Contains("S6-Col1:S6-Col1", Collections());
            Assert.Contains("S6-Col2:S6-Col2", Collections());
            Assert.Equal(ErrorCode.COLLECTION_ALREADY_EXISTS, FaultOf(() => mClient.CreateContentCollection("S6-Col1")));
            Assert.Equal(ErrorCode.INVALID_ARGUMENT, FaultOf(() => mClient.CreateContentCollection("")));
        }

        [Fact]
        public void AssignContentToContentCollectionAddsAndRemoves()
        {
            mClient.CreateContentCollection("S6-Col3");
            mClient.AssignContentToContentCollection("S6-Col3", Ids(K1));
            Assert.Contains(K1 + ":S6-Col3", Seen(Super));
            // An id with a leading "^" takes the card out of the collection; the lone "^" in the
            // same call must not make it fault.
            mClient.AssignContentToContentCollection("S6-Col3", Ids("^" + K1, "^"));
            Assert.Contains(K1 + ":", Seen(Super));

            Assert.Equal(ErrorCode.INVALID_ARGUMENT, FaultOf(() => mClient.AssignContentToContentCollection("S6-None", Ids(K1))));
        }

        [Fact]
        public void MapSubmitterToContentCollectionShowsItsContent()
        {
            mClient.CreateContentCollection("S6-Col4");
            mClient.AssignContentToContentCollection("S6-Col4", Ids(K2));
            Assert.DoesNotContain(K2 + ":S6-Col4", Seen("S6-Sub4"));
            mClient.MapSubmitterToContentCollection("S6-Sub4", "S6-Col4");
            Assert.Contains(K2 + ":S6-Col4", Seen("S6-Sub4"));
            // Mapped again, to a collection made on the way: K2 is hidden from it again.
            mClient.MapSubmitterToContentCollection("S6-Sub4", "S6-Col5");
            // Mapping to a collection that does not exist yet creates it.
            Assert.Contains("S6-Col5:S6-Col5", Collections());
            Assert.DoesNotContain(K2 + ":S6-Col4", Seen("S6-Sub4"));

            Assert.Equal(ErrorCode.GENERIC_INVALID_USER, FaultOf(() => mClient.MapSubmitterToContentCollection("", "S6-Col4")));
        }

        [Fact]
        public void UnMapSubmitterFromContentCollectionDeletesOrphanedCollections()
        {
            mClient.MapSubmitterToContentCollection("S6-Sub6", "S6-Col6");
            mClient.MapSubmitterToContentCollection("S6-Sub7", "S6-Col6");
            mClient.MapSubmitterToContentCollection("S6-Sub8", "S6-Col8");
            // Col6 survives Sub6 leaving with the flag set because Sub7 still maps to it. Col8
            // survives Sub8 leaving because the flag is false.
            mClient.UnMapSubmitterFromContentCollection("S6-Sub6", true);
            mClient.UnMapSubmitterFromContentCollection("S6-Sub8", false);
            Assert.Contains("S6-Col6:S6-Col6", Collections());
            Assert.Contains("S6-Col8:S6-Col8", Collections());
            mClient.UnMapSubmitterFromContentCollection("S6-Sub7", true);
            // Once the last submitter of Col6 leaves with the flag set, the collection is removed.
            Assert.DoesNotContain("S6-Col6:S6-Col6", Collections());

            Assert.Equal(ErrorCode.INVALID_INFO, FaultOf(() => mClient.UnMapSubmitterFromContentCollection("", true)));
        }
    }
}
