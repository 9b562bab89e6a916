/*
 * Serves content requests: it finds a design's preferred card, runs image-based glyph generation
 * jobs in the background, reports that background work's progress, describes a motif's layout
 * styles in a language, and fetches search results, card designs and the template library. Most
 * public entry points log entry and exit and reject bad parameters through ContentFault.Throw.
 * They pass FaultException<ContentFault> through unchanged and turn any other exception into a
 * generic Unexpected fault. GlyphinateContent2 validates the request, calls PrepareForContentJob,
 * starts a thread running RunGlyphinateJobs and returns ContentJobStatus at once. The worker
 * writes its progress into the mContentJobStatus fields under mContentJobStatusLockObject and
 * finishes with CleanupContentJob, while clients poll ContentJobStatus to read that shared state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Styles;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using VelnetoRSSWebServicesSchema;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.ContentGlyphinator;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        #region GetPreferredCard -------------------------------------------------

        /// <summary>
        /// This method will return null if no card was found for the provided design id
        /// (indicating to the client that this is a system design that is not in use)
        /// or if there is any other category of failure (no exceptions are returned to the client).
        /// </summary>
        public ContentInfo GetPreferredCard(string submitterId, string designId)
        {
            Log.LogDebug("Entering GetPreferredCard() with submitterId=\"{0}\", designId = {1}.", submitterId, designId);
            // Both parameter checks run before the try block, so the faults they raise go straight
            // to the caller rather than through the catch blocks below.
            if (submitterId.Length <= 0)
            {
                Log.LogConcern("GetPreferredCard: invalid submitterId {0}", submitterId);
                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "Invalid submitterId {0}", submitterId);
            }
            if (string.IsNullOrEmpty(designId))
            {
                Log.LogConcern("GetPreferredCard: invalid designId {0}", designId);
                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "Invalid designId {0}", designId);
            }
            // serviceClient is never assigned here, so the Close call in the finally block always
            // receives null.
            ContentServiceClient serviceClient = null;
            try
            {
                // A fresh empty list is handed to the glyphinator for each call, so no image is
                // marked unusable in advance; this overload always uses en_US.
                var unusableImages = new List<string>();
                return new ContentGlyphinator(submitterId, null, Language.en_US, unusableImages).GetPreferredCardForDesign(designId);
            }
            catch (FaultException<ContentServiceFault> csfe)
            {
                Log.LogErr("GetPreferredCard: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", csfe.Detail.ErrCode, csfe.Detail.Message);
                ThrowAsContentFault(csfe, null, submitterId);
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetPreferredCard: Unexpected exception, msg={0}", e.Message);
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                Close(serviceClient);

                Log.LogDebug("Leaving GetPreferredCard() with submitterId=\"{0}\", designId = {1}.", submitterId, designId);
            }
            // Reached only if a catch block's fault call returns instead of throwing; the caller
            // then gets null, as the summary describes for failures.
            return null;
        }

        /// <summary>
        /// Same flow as GetPreferredCard except that the language comes from languageStr through
        /// ConvertLanguage instead of being fixed to en_US.
        /// </summary>
        public ContentInfo GetPreferredCard2(string submitterId, string designId, string languageStr)
        {
            Log.LogDebug("Entering GetPreferredCard2() with submitterId=\"{0}\", designId = {1}, languageStr = {2}.", submitterId, designId, languageStr);
            if (submitterId.Length <= 0)
            {
                Log.LogConcern("GetPreferredCard2: invalid submitterId {0}", submitterId);
                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "Invalid submitterId {0}", submitterId);
            }
            if (string.IsNullOrEmpty(designId))
            {
                Log.LogConcern("GetPreferredCard2: invalid designId {0}", designId);
                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "Invalid designId {0}", designId);
            }
            ContentServiceClient serviceClient = null;
            try
            {
                // Language conversion is inside the try, so a conversion exception is reported
                // through the catch blocks below rather than escaping raw.
                var language = ConvertLanguage(languageStr, true);
                var unusableImages = new List<string>();
                return new ContentGlyphinator(submitterId, null, language, unusableImages).GetPreferredCardForDesign(designId);
            }
            catch (FaultException<ContentServiceFault> csfe)
            {
                Log.LogErr("GetPreferredCard2: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", csfe.Detail.ErrCode, csfe.Detail.Message);
                ThrowAsContentFault(csfe, null, submitterId);
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetPreferredCard2: Unexpected exception, msg={0}", e.Message);
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                Close(serviceClient);

                Log.LogDebug("Leaving GetPreferredCard2() with submitterId=\"{0}\", designId = {1}, languageStr = {2}.", submitterId, designId, languageStr);
            }
            return null;
        }
        #endregion //GetPreferredCard

        #region GlyphinateContent2 -----------------------------------------------

        /// <summary>
        /// Calls for the content glyphinator to carry out the specified content glyphination jobs
        /// </summary>
        /// <param name="jobs">Specifies the jobs to be run</param>
        /// <returns>Returns the state of content glyphination</returns>
        public Data GlyphinateContent(string submitterId, Data[] jobs, string languageStr)
        {
            // Legacy entry point: null for supportedContentClasses and false for
            // alwaysFillSampleText mean the glyphinators it creates get those defaults.
            return GlyphinateContent2(submitterId, jobs, languageStr, null, false);
        }

        #region Content Glyphinator Functions ------------------------------------

        /// <summary>
        /// Calls for the content glyphinator to carry out the specified content glyphination jobs
        /// </summary>
        /// <param name="jobs">Specifies the jobs to be run</param>
        /// <returns>Returns the state of content glyphination</returns>
        public Data GlyphinateContent2(string submitterId, Data[] jobs, string languageStr, string[] supportedContentClasses, bool alwaysFillSampleText)
        {
            // The base path is read before anything else, even before the entry log, because every
            // job resolves its Images folder from it.
            string configPath = null;
            try
            {
                configPath = ConfigurationManager.AppSettings["CG_BasePath"];
            }
            catch (Exception ex)
            {
                Log.LogWarn("ContentGlyphinatorJobs: Failed to get app.config value \"CG_BasePath\" : {0}", ex.Message);
                ContentFault.Throw(ErrorClass.Internal, ErrorCode.Unexpected, "error retrieving config info");
            }

            Log.LogDebug("Entering GlyphinateContent()");

            // Jobs are validated before PrepareForContentJob, so a request with no jobs faults
            // before any job state is prepared.
            if (jobs == null || jobs.Length == 0)
            {
                Log.LogConcern("GlyphinateContent: no jobs were provided");
                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamMissing, "no jobs were asked to be done", jobs);
            }
            // Language is converted on the request thread, so an unusable language string fails
            // here rather than inside the worker.
            Language language = ConvertLanguage(languageStr, true);

            // Prevent more than one content glyphination job at a time

            string jobType = "Content Glyphination";
            PrepareForContentJob(jobType);

            // Launch a seperate thread to run the empty content glyphination so
            // this call can finish and return results back to the client.

            try
            {
                // The lambda captures the validated parameters; the worker thread then owns the
                // rest of the job and reports its outcome only through the shared status fields.
                Thread thread = new Thread(() => RunGlyphinateJobs(submitterId, jobs, configPath, language, jobType, supportedContentClasses, alwaysFillSampleText));
                thread.Start();
            }
            catch (Exception e)
            {
                Log.LogException(e, "GlyphinateContent: Unexpected exception, msg={0}", e);
                // If the thread cannot be started, the job is closed with the exception, and the
                // status returned below reflects that instead of a running job.
                CleanupContentJob(jobType, null, null, e);
            }

            Log.LogDebug("Exiting GlyphinateContent()");

            // Returns at once with a status snapshot; clients keep calling ContentJobStatus to
            // follow the worker's progress.
            return ContentJobStatus();
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, then compared
        /// case-insensitively; a match counts only if the path equals the base or continues past it
        /// with a separator.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: with base C:\cg\Images, C:\cg\Images\..\x.png resolves to C:\cg\x.png and
            // is rejected, while C:\cg\Images2\a.png is also rejected because the required prefix
            // is C:\cg\Images\.
            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the worker thread. Any exception from one job, including faults raised for bad
        /// image paths, ends the whole run through the outer catch, which passes the exception to
        /// CleanupContentJob.
        /// </summary>
        private void RunGlyphinateJobs(string submitterId, Data[] jobs, string configPath, Language language, string jobType, string[] supportedContentClasses, bool alwaysFillSampleText)
        {
            try
            {
                bool anyJobFailures = false;
                var jobFailures = new List<string>();

                Log.LogInfo("Starting GlyphinateContent()");

                // Execute each content glyphination job.

                for (int jobIndex = 0; jobIndex < jobs.Length; jobIndex++)
                {
                    var job = jobs[jobIndex];
                    bool isCard = false;
                    // FirstOrDefault followed by StringVal means a job lacking a ContentType or
                    // Name datum throws here, and the outer catch reports it through
                    // CleanupContentJob.
                    isCard = job.FirstOrDefault(x => x.Name == "ContentType").StringVal.Value == "Card";
                    string name = job.FirstOrDefault(x => x.Name == "Name").StringVal.Value;

                    var filtersDatum = job.FirstOrDefault(x => x.Name == "Filters");
                    // A missing Filters datum records a failure and breaks out of the loop, so
                    // none of the jobs after this one run.
                    if (filtersDatum == null)
                    {
                        anyJobFailures = true;
                        jobFailures.Add(String.Format("{0} job \"{1}\" was missing filter data.", isCard ? "Card" : "Design", name));
                        break;
                    }
                    string filters = filtersDatum.StringVal.Value;

                    // start the bit of hack 
                    if (filters == "invalid")
                    {
                        // Setting filters to null makes the non-custom branch pass an empty filter
                        // string to the constructor and skip GenerateCardGlyphs, so only OneOff
                        // templates run.
                        filters = null;
                    }
                    // end the bit of hack 

                    List<string> oneOff = job.Where(x => x.Name == "OneOff").Select(x => x.StringVal.Value).ToList();


                    // These images must be located under the Images folder and have the exact name specified.
                    List<string> imageFolders = job.Where(x => x.Name == "ImageFolder").Select(x => x.StringVal.Value).ToList();
                    List<string> imageNames = job.Where(x => x.Name == "Image").Select(x => x.StringVal.Value).ToList();
                    List<string> imagePaths = new List<string>();
                    // Each requested image and folder name is joined under Images and checked with
                    // IsWithinFolder. Names containing .. or rooted names, which Path.Combine
                    // returns as is, are rejected with a parameter fault.
                    string imagesBase = Path.Combine(configPath, "Images");
                    foreach (string iName in imageNames)
                    {
                        string imagePath = Path.Combine(configPath, "Images", iName);
                        if (!IsWithinFolder(imagesBase, imagePath))
                        {
                            Log.LogConcern("GlyphinateContent: image \"{0}\" is not located under the Images folder", iName);
                            ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "image \"{0}\" is not located under the Images folder", iName);
                        }
                        imagePaths.Add(imagePath);
                    }
                    if (imageFolders != null && imageFolders.Count > 0)
                    {
                        foreach (string folder in imageFolders)
                        {
                            string folderPath = Path.Combine(configPath, "Images", folder);
                            if (!IsWithinFolder(imagesBase, folderPath))
                            {
                                Log.LogConcern("GlyphinateContent: image folder \"{0}\" is not located under the Images folder", folder);
                                ContentFault.Throw(ErrorClass.Param, ErrorCode.ParamOotBounds, "image folder \"{0}\" is not located under the Images folder", folder);
                            }
                            try
                            {
                                // Folder contents are not filtered by extension here; any
                                // non-image files are dropped by UsableImages below.
                                string[] folderFiles = Directory.GetFiles(folderPath);
                                foreach (string filePath in folderFiles)
                                {
                                    // GetFiles returns paths that already include folderPath.
                                    imagePaths.Add(filePath);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.LogErr("GlyphinateContent: Error retrieving list of files from \"{0}\": {1}", folderPath, e.Message);
                                ContentFault.Throw(ErrorClass.Internal, ErrorCode.UnexpectedResults, "error retrieving files from \"{0}\"", folderPath);
                            }
                        }
                    }

                    // Make sure that all the images are usable.  An image can be unusable
                    // when it is too large to be handled by the content glyphinator's components.
                    var usableImages = ContentGlyphinator.UsableImages(imagePaths);

                    // The count mismatch shows that some paths were rejected; only these rejected
                    // paths are gathered for the log message.
                    if (imagePaths.Count != usableImages.Count)
                    {
                        var unusedImages = imagePaths.Where(x => !usableImages.Contains(x)).ToList();

                        // .db, .pdf and .DS_Store files are removed only from the log message, not
                        // from processing; the check is case-sensitive, so a .PDF file would still
                        // be listed.
                        unusedImages = unusedImages.Where(x => !x.EndsWith(".db") && !x.EndsWith(".pdf") && !x.EndsWith(".DS_Store")).ToList();

                        if (unusedImages.Count > 0)
                        {
                            // Builds a comma-separated list; for example, a.png and b.png give
                            // "a.png,b.png".
                            string msg = unusedImages[0];
                            for (int i = 1; i < unusedImages.Count; ++i)
                            {
                                msg += "," + unusedImages[i];
                            }
                            Log.LogInfo("GlyphinateContent: {0} images for {1} job \"{2}\" cannot be used: {3}", unusedImages.Count, isCard ? "Card" : "Design", name, msg);
                        }
                    }

                    int failures = 0;

                    // The CustomOneOff job name selects a glyphinator built without a filter
                    // string that generates only the listed OneOff templates with the supplied
                    // images. With no OneOff entries, this job generates nothing.
                    if (name == "CustomOneOff")
                    {
                        var cg = new ContentGlyphinator(submitterId, language, usableImages);
                        cg.SupportedContentClasses = supportedContentClasses;
                        cg.AlwaysFillSampleText = alwaysFillSampleText;
                        // The sub-task message is written under the same lock that
                        // ContentJobStatus reads under, so a poll never sees a half-written
                        // update; jobIndex is shown 1-based, for example "2 of 3".
                        lock (mContentJobStatusLockObject)
                        {
                            mContentJobStatusMessage2 = String.Format("Working on {0} job \"{1}\" ({2} of {3})", isCard ? "Card" : "Design", name, 1 + jobIndex, jobs.Length);
                        }
                        // Progress events from the glyphinator are routed to
                        // UpdateGlyphinateStatus, which feeds the shared status that clients poll.
                        cg.CurrentProgress += UpdateGlyphinateStatus;

                        if (oneOff.Count > 0)
                        {
                            // Only process the one off template id and ignore the other ones
                            foreach (string templateId in oneOff)
                            {
                                if (!cg.GenerateGlyphWithSpecifiedImages(templateId))
                                {
                                    ++failures;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A null filters value becomes an empty string for the constructor, while
                        // the null check below still decides whether filtered generation runs.
                        var cg = new ContentGlyphinator(submitterId, filters ?? "", language, usableImages);
                        cg.AlwaysFillSampleText = alwaysFillSampleText;
                        cg.SupportedContentClasses = supportedContentClasses;
                        lock (mContentJobStatusLockObject)
                        {
                            mContentJobStatusMessage2 = String.Format("Working on {0} job \"{1}\" ({2} of {3})", isCard ? "Card" : "Design", name, 1 + jobIndex, jobs.Length);
                        }
                        cg.CurrentProgress += UpdateGlyphinateStatus;
                        if (filters != null)
                        {
                            Log.LogInfo("GlypinateContent: Glyphinating {0} matching filter string: {1}", isCard ? "Cards" : "Designs", filters);
                            // GenerateCardGlyphs adds its own failures to the counter by
                            // reference; the OneOff failures below add to the same count, so a job
                            // can report failures from both sources.
                            cg.GenerateCardGlyphs(ref failures);
                        }
                        if (oneOff.Count > 0)
                        {
                            // Only process the one off template id and ignore the other ones
                            foreach (string templateId in oneOff)
                            {
                                if (!cg.GenerateGlyph(templateId))
                                {
                                    ++failures;
                                }
                            }
                        }
                    }
                    // Each job with failures adds one line, for example Card job "Spring" had 2
                    // failures.
                    if (failures > 0)
                    {
                        if (jobFailures == null)
                        {
                            jobFailures = new List<string>();
                        }

                        jobFailures.Add(String.Format("{0} job \"{1}\" had {2} failures.", isCard ? "Card" : "Design", name, failures));
                        anyJobFailures = true;
                    }
                }

                string failureMessage = null;
                // anyJobFailures is set only where a line is also added to jobFailures, so index 0
                // exists whenever this branch runs.
                if (anyJobFailures)
                {
                    failureMessage = jobFailures[0];
                    for (int j = 1; j < jobFailures.Count; j++)
                    {
                        // Messages are appended one after another in job order with no separator
                        // between them.
                        failureMessage += jobFailures[j];
                    }
                }

                // Mark the content glyphination job complete and record job status
                // and any errors encountered along the way.
                CleanupContentJob(jobType, failureMessage);

                Log.LogInfo("Finished GlyphinateContent()");

            }
            catch (Exception e)
            {
                Log.LogException(e, "GlyphinateContent: Unexpected exception, msg={0}", e);
                CleanupContentJob(jobType, null, null, e);
            }
        }

        #region Content Job State Management -------------------------------------

        /// <summary>
        /// Status fields are read together under the lock, so the message, extra info, sub-task,
        /// percentage and job type come from one consistent moment.
        /// </summary>
        public Data ContentJobStatus()
        {
            var data = new Data();

            lock (mContentJobStatusLockObject)
            {
                // CurrentTask, Percentage and JobType are always present (empty strings when
                // unset), while ExtraInfo and CurrentSubTask appear only when non-empty.
                var currentStatusDatum = new Datum
                {
                    Type = DatumType.STRING,
                    Name = "CurrentTask",
                    StringVal = new StringVal { Value = (!String.IsNullOrEmpty(mContentJobStatusMessage) ? mContentJobStatusMessage : "") }
                };
                data.Add(currentStatusDatum);
                if (!String.IsNullOrEmpty(mContentJobStatusExtraInfo))
                {
                    var extraDatum = new Datum
                    {
                        Type = DatumType.STRING,
                        Name = "ExtraInfo",
                        StringVal = new StringVal { Value = (mContentJobStatusExtraInfo) }
                    };
                    data.Add(extraDatum);
                }
                if (!String.IsNullOrEmpty(mContentJobStatusMessage2))
                {
                    var currentStatus2Datum = new Datum
                    {
                        Type = DatumType.STRING,
                        Name = "CurrentSubTask",
                        StringVal = new StringVal { Value = (mContentJobStatusMessage2) }
                    };
                    data.Add(currentStatus2Datum);
                }
                var percentageDatum = new Datum
                {
                    Type = DatumType.DOUBLE,
                    Name = "Percentage",
                    DoubleVal = new DoubleVal { Value = mContentJobStatusPercentage }
                };
                data.Add(percentageDatum);
                var jobTypeDatum = new Datum
                {
                    Type = DatumType.STRING,
                    Name = "JobType",
                    StringVal = new StringVal { Value = (!String.IsNullOrEmpty(mContentJobStatusType) ? mContentJobStatusType : "") }
                };
                data.Add(jobTypeDatum);
            }

            // InProgress is read from ContentJobInProgress after the lock is released, so it is
            // taken at a separate moment from the other fields.
            var inProgressDatum = new Datum
            {
                Type = DatumType.BOOL,
                Name = "InProgress",
                BoolVal = new BoolVal { Value = ContentJobInProgress }
            };
            data.Add(inProgressDatum);

            return data;
        }

        #endregion  // Content Job State Management -------------------------------

        #endregion  // Content Glyphinator Functions ------------------------------

        #endregion  // GlyphinateContent2 ------------------------------------------

        #region GetMotif ---------------------------------------------------------

        public MotifResult GetMotif(string motifId, string language)
        {
            // The title string is built once and reused in both the entry and exit logs.
            string title = String.Format("GetMotif() with motifId={0}, language={1}", QuotedStringOrNull(motifId),
                            String.IsNullOrEmpty(language) ? "null or empty so we will use en_US" : QuotedStringOrNull(language));

            Log.LogDebug("Entering {0}", title);

            MotifResult motifResult = null;
            TextAccessor db = null;

            try
            {
                // Validation runs inside the try, so these faults pass through the
                // FaultException<ContentFault> catch unchanged.
                if (String.IsNullOrEmpty(motifId))
                {
                    Log.LogConcern("GetMotif: null or empty motif id");
                    ContentFault.Throw(ErrorClass.Param, ErrorCode.MissingMotif, "null or empty motif id");
                }

                // An unknown id makes MotifsManager return null, which becomes an InvalidMotif
                // fault instead of a generic error.
                IMotif motif = MotifsManager.Instance.GetMotif(motifId);

                if (motif == null)
                {
                    Log.LogConcern("GetMotif: unknown motif id");
                    ContentFault.Throw(ErrorClass.Param, ErrorCode.InvalidMotif, "unknown motif id");
                }

                // db is opened inside the try and closed in finally, so the connection is released
                // whether the lookup succeeds or faults.
                db = new TextAccessor(false);
                db.OpenDatabase(TextDatabaseConnectionString);
                // When the language is unsupported, the database's default for it is used instead,
                // and a null or empty language reaches this same fallback.
                if (!db.IsSupportedLanguage(language))
                {
                    var l = db.DefaultLanguage(language);
                    Log.LogWarn("Language \"{0}\" not supported, using \"{1}\" instead.", language, l);
                    language = l;
                }

                // Display names come from text keys built from ids; for example, motif M1 reads
                // Motif.M1, and style S2 reads LayoutStyle.S2, both in the chosen language.
                motifResult = new MotifResult
                {
                    Name = db["Motif." + motifId, language],
                    LayoutStyles = new LayoutStyles()
                };

                // Style order in the result follows the order of the motif's LayoutStyles.
                foreach (ILayoutStyle layoutStyle in motif.LayoutStyles)
                {
                    motifResult.LayoutStyles.Add(new LayoutStyle
                    {
                        Id = layoutStyle.StyleId,
                        Name = db["LayoutStyle." + layoutStyle.StyleId, language],
                        CaptionsSupported = layoutStyle.SupportsCaption,
                        TextBlocksSupported = layoutStyle.SupportsJournal,
                        RecommendBorders = layoutStyle.RecommendsBorder,
                        RecommendDropShadows = layoutStyle.RecommendsDropShadow,
                        RecommendBordersOrDropShadows = layoutStyle.RecommendsDropShadowOrBorder
                    }
                   );
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetMotif: Unexpected exception, msg={0}", e.Message);
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                if (db != null)
                {
                    db.CloseDatabase();
                }

                Log.LogDebug("Leaving {0}", title);
            }
            return motifResult;
        }
        #endregion // GetMotif

        #region GetSearchResults -------------------------------------------------

        public byte[] GetSearchResults(string searchId, string searchPk, string searchType, string country, string language)
        {
            Log.LogEntering("GetSearchResults(" + QuotedStringOrNull(searchId) + ", " + QuotedStringOrNull(searchPk) + ", " + QuotedStringOrNull(searchType) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
            // Requests for a single card design are passed to GetV2CardDesign before the try
            // block, so that method's own logging and fault handling apply to them.
            if (searchId == "CardDesign")
            {
                Log.LogConcern("An application is calling GetSearchResults looking for a standalone card design.   Redirecting request to GetV2CardDesign.");
                return GetV2CardDesign(searchId, searchPk, country, language);
            }

            try
            {
                // Only null values get defaults here (US and en_US); an empty string is passed
                // through unchanged.
                return GetSearchResults_impl(searchId, searchPk, searchType, country ?? "US", language ?? "en_US");
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "in GetSearchResults(" + QuotedStringOrNull(searchId) + ", " + QuotedStringOrNull(searchPk) + ", " + QuotedStringOrNull(searchType) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                Log.LogLeaving();
            }
            return null;
        }

        /// <summary>
        /// This webmethod is the successor to getCardDesign4
        /// </summary>
        public byte[] GetV2CardDesign(string searchId, string searchPk, string country, string language)
        {
            Log.LogEntering("GetV2CardDesign(" + QuotedStringOrNull(searchId) + ", " + QuotedStringOrNull(searchPk) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
            // The mirror of the redirect in GetSearchResults: the search type is passed as null,
            // and because the two methods look for different ids (CardDesign and CardDesigns), a
            // redirect never bounces back.
            if (searchId == "CardDesigns")
            {
                Log.LogConcern("An application is calling GetV2CardDesign looking for SearchResults.   Redirecting request to GetSearchResults");
                return GetSearchResults(searchId, searchPk, null, country, language);
            }

            try
            {
                // Defaults are applied only to null country and language, the same as in
                // GetSearchResults.
                return GetV2CardDesign_impl(searchId, searchPk, country ?? "US", language ?? "en_US");
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "in GetV2CardDesign(" + QuotedStringOrNull(searchId) + ", " + QuotedStringOrNull(searchPk) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                Log.LogLeaving();
            }
            return null;
        }
        #endregion // GetSearchResults

        /// <summary>
        /// Unlike the search methods, this one passes country and language through without
        /// defaults.
        /// </summary>
        public byte[] GetTemplateLibrary(string existingEntityId, DateTime? existingLastModifiedDT,
                                         string country, string language, out string foundEntityId, out DateTime? foundLastModifiedTime)
        {
            Log.LogEntering("GetTemplateLibrary(" + QuotedStringOrNull(existingEntityId) + ", " + DateTimeOrNull(existingLastModifiedDT) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
            try
            {
                // The out values come from GetTemplateLibrary_impl when it succeeds.
                return GetTemplateLibrary_impl(existingEntityId, existingLastModifiedDT, country, language, out foundEntityId, out foundLastModifiedTime);
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "in GetTemplateLibrary(" + QuotedStringOrNull(existingEntityId) + ", " + DateTimeOrNull(existingLastModifiedDT) + ", " + QuotedStringOrNull(country) + ", " + QuotedStringOrNull(language) + ")");
                ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                Log.LogLeaving();
            }
            // C# requires both out parameters to be assigned on this path too, so a call that ends
            // in a caught fault that returns leaves them null along with the null result.
            foundEntityId = null;
            foundLastModifiedTime = null;
            return null;
        }
    }
}
