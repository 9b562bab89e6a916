/*
 * Drives the content service's batch jobs through the shared client and checks three things: the
 * reply and ContentJobStatus while the job is held back, the final status, and each row as
 * GetContentInfo reports it. HoldDatabase takes the DLX write lock. Run keeps that lock only while
 * it checks the job's start, then hands over to Finished, which polls until InProgress turns
 * false. Because one job runs at a time, tests call Finished before they start a setup batch, so
 * that a job left by an earlier test has ended. They call it again after the setup batch, so the
 * job under test can take the slot.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using RpContentServiceImpl;
using Stubs.Dlx;
using Velneto.RetailPlatform.ContentService;
using VelnetoRSSWebServicesSchema;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The batch jobs, ContentJobStatus and the process-wide job slot over SOAP. A job is held
    /// running by holding the DLX database (an exclusive transaction): its thread waits for the
    /// database, as it would behind any other writer, until the test lets go.
    /// </summary>
    [Collection("Service")]
    public class BatchJobTests
    {
        /// <summary>
        /// Comes from the "Service" collection fixture, so every test in the class talks to the
        /// same service and the same job slot.
        /// </summary>
        readonly IContentServiceImpl mClient;

        public BatchJobTests(ServiceFixture service)
        {
            mClient = service.Client;
        }

        static SqliteConnection HoldDatabase()
        {
            // The caller owns the returned connection and ends the hold by disposing it; the
            // exclusive transaction is never committed.
            SqliteConnection connection = DlxDatabase.Open();
            // BEGIN EXCLUSIVE takes SQLite's write lock at once, so a job that writes waits here
            // instead of failing.
            using (var command = new SqliteCommand("BEGIN EXCLUSIVE", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// The status once the running job has ended (within 30 s).
        /// </summary>
        Data Finished()
        {
            var watch = Stopwatch.StartNew();
            Data status;
            // Single throws if the status has no InProgress entry or more than one, and
            // BoolVal.Value throws if it is null; the status returned is the one from the check
            // that found the job ended.
            while ((status = mClient.ContentJobStatus()).Single(d => d.Name == "InProgress").BoolVal.Value)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the job did not end");
                Thread.Sleep(50);
            }
            return status;
        }

        /// <summary>
        /// Starts the job while the database is held: the reply and ContentJobStatus show it in
        /// progress at 0 %; then lets it run and returns its final status.
        /// </summary>
        Data Run(string job, Func<Data> start)
        {
            // The hold must end before Finished is called: inside the using, the job could never
            // finish and the 30 s assert would fail.
            using (HoldDatabase())
            {
                Data started = start();
                Assert.Equal("True", EditSeed.Status(started, "InProgress"));
                Assert.StartsWith(job + " ", EditSeed.Status(started, "CurrentTask"));
                Data running = mClient.ContentJobStatus();
                // While the job waits for the database no step has been done, so Percentage reads
                // "0" and JobType is the plain job name, with no suffix.
                Assert.Equal(new[] { "True", "0", job }, new[] { "InProgress", "Percentage", "JobType" }.Select(n => EditSeed.Status(running, n)));
            }
            return Finished();
        }

        static void AssertDone(string job, Data status)
        {
            // A job that succeeds clears ExtraInfo to null, which Status returns as null here.
            Assert.Equal(new[] { job + " done", "100", null }, new[] { "CurrentTask", "Percentage", "ExtraInfo" }.Select(n => EditSeed.Status(status, n)));
        }

        static void AssertFailed(string job, string extraInfo, double percentage, Data status)
        {
            // The percentage is compared as text: 25 formats as "25" and 0 as "0", as Status
            // reports it.
            Assert.Equal(new[] { job + " failed", extraInfo, percentage.ToString() }, new[] { "CurrentTask", "ExtraInfo", "Percentage" }.Select(n => EditSeed.Status(status, n)));
        }

        /// <summary>
        /// What read gives for each of the rows, as GetContentInfo describes them.
        /// </summary>
        string[] Read(string[] ids, Func<ContentDescription, string[]> read)
        {
            // Joins what read returns with commas, so a row with no values compares as "".
            return ids.Select(id => string.Join(",", read(mClient.GetContentInfo(id, "en_US").Contents.Single()))).ToArray();
        }

        #region Operations

        [Fact]
        public void BatchAddContentClassificationAddsEveryValueToEveryId()
        {
            string[] ids = EditSeed.Content();
            // Only the first two ids are passed; the third is the control row and must stay empty.
            AssertDone("Batch Add Content Attribute", Run("Batch Add Content Attribute",
                () => mClient.BatchAddContentClassification("en_US", ids.Take(2).ToArray(), "GROUP6", new[] { "S5-Winter", "S5-Spring" })));
            Assert.Equal(new[] { "S5-Spring,S5-Winter", "S5-Spring,S5-Winter", "" }, Read(ids, EditSeed.Group6));
        }

        [Fact]
        public void BatchRemoveContentClassificationTakesTheValuesOff()
        {
            string[] ids = EditSeed.Content();
            // Waits out any earlier job so that the setup batch is not refused with
            // OperationInProgress.
            Finished();
            mClient.BatchAddContentClassification("en_US", ids, "GROUP6", EditSeed.Groups);
            Finished();
            // The language "all" is accepted for removal as well.
            AssertDone("Batch Remove Content Attribute", Run("Batch Remove Content Attribute",
                () => mClient.BatchRemoveContentClassification("all", ids.Take(2).ToArray(), "GROUP6", new[] { "S5-Winter", "S5-Spring" })));
            // EditSeed.Groups put three values on every row; taking Winter and Spring off the
            // first two leaves Summer, while the third row keeps all three.
            Assert.Equal(new[] { "S5-Summer", "S5-Summer", "S5-Spring,S5-Summer,S5-Winter" }, Read(ids, EditSeed.Group6));
        }

        [Fact]
        public void BatchAddContentLinkedClassificationAddsEveryPair()
        {
            string[] ids = EditSeed.Content();
            AssertDone("Batch Add Content Linked Attribute", Run("Batch Add Content Linked Attribute",
                () => mClient.BatchAddContentLinkedClassification("en_US", ids.Take(2).ToArray(), "GROUP1", "S5-Winter", "GROUP2", new[] { "S5-Summer", "S5-Spring" })));
            // Each linked pair reads as main group.value, then "/", then sub group.value; one main
            // value and two sub values give two pairs per row.
            string pairs = "GROUP1.S5-Winter/GROUP2.S5-Spring,GROUP1.S5-Winter/GROUP2.S5-Summer";
            Assert.Equal(new[] { pairs, pairs, "" }, Read(ids, EditSeed.Linked));
        }

        [Fact]
        public void BatchRemoveContentLinkedClassificationTakesThePairsOff()
        {
            string[] ids = EditSeed.Content();
            Finished();
            mClient.BatchAddContentLinkedClassification("en_US", ids, "GROUP1", "S5-Winter", "GROUP2", EditSeed.Groups);
            Finished();
            AssertDone("Batch Remove Content Linked Attribute", Run("Batch Remove Content Linked Attribute",
                () => mClient.BatchRemoveContentLinkedClassification("en_US", ids.Take(2).ToArray(), "GROUP1", "S5-Winter", "GROUP2", new[] { "S5-Summer", "S5-Spring" })));
            string all = "GROUP1.S5-Winter/GROUP2.S5-Spring,GROUP1.S5-Winter/GROUP2.S5-Summer,GROUP1.S5-Winter/GROUP2.S5-Winter";
            Assert.Equal(new[] { "GROUP1.S5-Winter/GROUP2.S5-Winter", "GROUP1.S5-Winter/GROUP2.S5-Winter", all }, Read(ids, EditSeed.Linked));
        }

        [Fact]
        public void BatchUpdateContentPopularitySetsItOnEveryId()
        {
            string[] ids = EditSeed.Content();
            AssertDone("Batch Update Content Popularity", Run("Batch Update Content Popularity", () => mClient.BatchUpdateContentPopularity("en_US", ids.Take(2).ToArray(), 9)));
            Assert.Equal(new[] { "9", "9", "0" }, Read(ids, c => new[] { c.Popularity.ToString() }));
        }

        [Fact]
        public void BatchUpdateContentGroup6LeavesOnlyTheValue()
        {
            string[] ids = EditSeed.Content();
            Finished();
            mClient.BatchAddContentClassification("en_US", ids, "GROUP6", new[] { "S5-Winter", "S5-Summer" });
            Finished();
            // BatchUpdateContentGroup6 reports itself as the Add Content Attribute job, yet it
            // replaces rather than adds: Winter and Summer go and only Spring stays on the first
            // two rows.
            AssertDone("Batch Add Content Attribute", Run("Batch Add Content Attribute", () => mClient.BatchUpdateContentGroup6("en_US", ids.Take(2).ToArray(), "S5-Spring")));
            Assert.Equal(new[] { "S5-Spring", "S5-Spring", "S5-Summer,S5-Winter" }, Read(ids, EditSeed.Group6));
        }

        [Fact]
        public void BatchUpdateContentExpirationDateSetsItOnEveryId()
        {
            string[] ids = EditSeed.Content();
            // A UTC date is used so that ExpiresAt can be compared with it exactly.
            var date = new DateTime(2032, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            AssertDone("Batch Update Content Expiration Date", Run("Batch Update Content Expiration Date",
                () => mClient.BatchUpdateContentExpirationDate("en_US", ids.Take(2).ToArray(), date)));
            Assert.Equal(new[] { "True", "True", "False" }, Read(ids, c => new[] { (c.ExpiresAt != null && c.ExpiresAt.Value == date).ToString() }));
        }

        #endregion

        #region Job slot and error paths

        [Fact]
        public void ARunningJobRefusesEveryOtherJob()
        {
            string[] ids = EditSeed.Content();
            Finished();
            using (HoldDatabase())
            {
                // Takes the slot and then blocks on the held database, so the two calls below meet
                // a running job.
                mClient.BatchUpdateContentPopularity("en_US", ids, 4);
                Assert.Equal(ErrorCode.OperationInProgress, EditSeed.FaultOf(() => mClient.BatchUpdateContentExpirationDate("en_US", ids, null)));
                // A single-item update is refused too, so it must share the slot with the batch
                // jobs.
                Assert.Equal(ErrorCode.OperationInProgress, EditSeed.FaultOf(() => mClient.UpdateContentPopularity("en_US", ids[0], 5)));
                Assert.Equal("Batch Update Content Popularity", EditSeed.Status(mClient.ContentJobStatus(), "JobType"));
            }
            AssertDone("Batch Update Content Popularity", Finished());
            // Once the batch has ended the slot is free again: the first row goes to 5 and the
            // other two keep the batch's 4.
            mClient.UpdateContentPopularity("en_US", ids[0], 5);
            Assert.Equal(new[] { "5", "4", "4" }, Read(ids, c => new[] { c.Popularity.ToString() }));
        }

        [Fact]
        public void BadBatchArgumentsAreRefusedBeforeAnyJob()
        {
            Finished();
            string[] ids = EditSeed.Content();
            // An empty id inside the array counts as a null parameter.
            Assert.Equal(ErrorCode.ParameterIsNull, EditSeed.FaultOf(() => mClient.BatchAddContentClassification("en_US", new[] { ids[0], "" }, "GROUP6", new[] { "S5-Winter" })));
            Assert.Equal(ErrorCode.ParameterIsNull, EditSeed.FaultOf(() => mClient.BatchAddContentLinkedClassification("en_US", ids, "GROUP1", "S5-Winter", "GROUP2", new string[0])));
            // An empty id array and, on the next line, a negative popularity both give
            // SummaryContentIdMissing.
            Assert.Equal(ErrorCode.SummaryContentIdMissing, EditSeed.FaultOf(() => mClient.BatchUpdateContentGroup6("en_US", new string[0], "S5-Winter")));
            Assert.Equal(ErrorCode.SummaryContentIdMissing, EditSeed.FaultOf(() => mClient.BatchUpdateContentPopularity("en_US", ids, -1)));
            Assert.Equal(ErrorCode.LanguageNotSupported, EditSeed.FaultOf(() => mClient.BatchUpdateContentExpirationDate("xx_XX", ids, null)));
            // None of the refused calls started a job, and no row was touched.
            Assert.Equal("False", EditSeed.Status(mClient.ContentJobStatus(), "InProgress"));
            Assert.Equal(new[] { "0", "0", "0" }, Read(ids, c => new[] { c.Popularity.ToString() }));
        }

        [Fact]
        public void BackEndFaultsEndTheBatchWithTheirMessage()
        {
            string[] ids = EditSeed.Content();
            string[] two = ids.Take(2).ToArray();
            Finished();
            // Two ids times two values makes four steps; Spring on the first id succeeds, then
            // S5-Nothing fails, so the job ends at 1 of 4, that is 25 %.
            mClient.BatchAddContentClassification("en_US", two, "GROUP6", new[] { "S5-Spring", "S5-Nothing" });
            AssertFailed("Batch Add Content Attribute", "Unrecognized Group: S5-Nothing", 25, Finished());
            // The step done before the fault is kept: only the first row has Spring.
            Assert.Equal(new[] { "S5-Spring", "", "" }, Read(ids, EditSeed.Group6));
            mClient.BatchRemoveContentClassification("en_US", two, "FLAVOR", new[] { "S5-Spring" });
            AssertFailed("Batch Remove Content Attribute", "Invalid classification: FLAVOR - S5-Spring", 0, Finished());
            mClient.BatchAddContentLinkedClassification("en_US", two, "GROUP1", "S5-Winter", "GROUP2", new[] { "S5-Nothing" });
            AssertFailed("Batch Add Content Linked Attribute", "Unrecognized Group: S5-Nothing", 0, Finished());
            mClient.BatchRemoveContentLinkedClassification("en_US", two, "GROUP1", "S5-Nothing", "GROUP2", new[] { "S5-Winter" });
            AssertFailed("Batch Remove Content Linked Attribute", "Unrecognized Group: S5-Nothing", 0, Finished());
            mClient.BatchUpdateContentGroup6("en_US", two, "S5-Nothing");
            AssertFailed("Batch Add Content Attribute", "Unrecognized Group: S5-Nothing", 0, Finished());
            // The real id comes first and succeeds, 1 of 2 steps giving 50 %, and the unknown id
            // then fails with the back end's NotFound text.
            mClient.BatchUpdateContentPopularity("en_US", new[] { ids[2], "S5-Nothing" }, 3);
            AssertFailed("Batch Update Content Popularity", "FaultException from Content Service - ErrorCode = NotFound, Message = Content \"S5-Nothing\" not found", 50, Finished());
            // Only ids[2] received the new popularity of 3.
            Assert.Equal(new[] { "0", "0", "3" }, Read(ids, c => new[] { c.Popularity.ToString() }));
        }

        #endregion
    }
}
