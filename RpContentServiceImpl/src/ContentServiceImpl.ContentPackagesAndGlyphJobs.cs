/*
 * Runs content export and delete jobs on worker threads, checks job data for images, and lists the
 * card and design jobs configured for the ContentGlyphinator. ExportContent and DeleteContent
 * check their input on the caller's thread, call PrepareForContentJob, start a thread that does
 * the work through LocalContentManager, and return ContentJobStatus() straight away. Each worker
 * thread reports progress through UpdateJobStatus and ends by calling CleanupContentJob, passing
 * the exception when it fails. ContentGlyphinatorJobs reads card and design entries from an XML
 * config file into Data records with Image{n} entries, and EvaulateGlyphinateContentJobs checks
 * job records by sorting their images into landscape, portrait and square lists.
 */
namespace RpContentServiceImpl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using Velneto.RetailPlatform.CommonDefs;
    using Velneto.RetailPlatform.ContentGlyphinator;
    using Velneto.RetailPlatform.ContentService;
    using Velneto.RetailPlatform.ContentService.ServiceRef;
    using Velneto.RetailPlatform.Instrumentation;
    using Velneto.RetailPlatform.LocalContentManager;
    using VelnetoRSSWebServices.Caching;
    using VelnetoRSSWebServicesSchema;
    using System.Configuration;
    using System.Xml.Linq;

    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>
        /// Exports content from the DLX database and asset store to the server's file system
        /// </summary>
        /// <param name="exportPath">Path to place exported data</param>
        /// <param name="includeDatabase">Whether or not to export database data</param>
        /// <param name="includeAssets">Whether or not to export asset data</param>
        /// <param name="contentIds">List of content IDs (GUIDs) to export</param>
        /// <param name="bordersText">Text for borders</param>
        /// <param name="includeSemaphoreFile">Whether PLD should copy the semaphore file into import mailbox</param>
        /// <param name="fullyFormedCollections">Whether or not to export collections resultion form the content ids</param>
        /// <returns>Data object describing job creation status</returns>
        public Data ExportContent(string exportPath, bool includeDatabase, bool includeAssets, string[] contentIds, string[] bordersText, bool includeSemaphoreFile, bool fullyFormedCollections)
        {
            // Used only when fullyFormedCollections is set, to send the ids to
            // GetFullyFormedCollection in batches of at most this many.
            int chunkSize = 3800;

            // Prepare
            Log.LogDebug("Entering ExportContent(\"{0}\",{1},{2},{3},{4})", exportPath, includeDatabase, includeAssets, contentIds != null ? contentIds.Length.ToString() : "", bordersText != null ? string.Join(", newlinecharacter,", bordersText) : "");
            // All argument, configuration and file system checks run here on the caller's thread,
            // before PrepareForContentJob, so a problem found here is reported through
            // ContentFault.Throw and no job is registered.
            if (string.IsNullOrEmpty(exportPath))
            {
                Log.LogConcern("ExportContent: exportPath is null");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "exportPath is null");
            }

            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("ExportContent: no content ids were provided");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "no content ids were provided");
            }

            // Empty strings are counted along with nulls, so an id of "" is rejected as well.
            var nullContentidsCount = contentIds.Count(x => string.IsNullOrEmpty(x));
            if (nullContentidsCount > 0)
            {
                Log.LogConcern("ExportContent: {0} provided content id{1} {2} null", nullContentidsCount, nullContentidsCount > 1 ? "s" : "", nullContentidsCount > 1 ? "were" : "was");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "{0} provided content id{1} {2} null", nullContentidsCount, nullContentidsCount > 1 ? "s" : "", nullContentidsCount > 1 ? "were" : "was");
            }

            // The thread's lambda captures this list, and the fully formed collection step may
            // replace it with the expanded id set before the backup runs.
            var contentIdsList = contentIds.ToList();

            string baseExportPath = null;
            string mdbFileName = null;
            try
            {
                // Both settings are read in one try, so a failure reading either one is logged
                // with the base path setting's name.
                baseExportPath = System.Configuration.ConfigurationManager.AppSettings["IEC_BaseExportPath"];
                mdbFileName = System.Configuration.ConfigurationManager.AppSettings["IEC_EmptyMDBFileName"];
            }
            catch (Exception ex)
            {
                Log.LogWarn("ExportContent: Failed to get app.config value \"IEC_BaseExportPath\": {0}", ex.Message);
                ContentFault.Throw(ErrorClass.ExternalServiceError, ErrorCode.Unexpected, "error getting config information");
            }

            // Path.Combine returns exportPath unchanged when it is rooted, for example "D:\x", so
            // the IsInsideBase check below is what keeps rooted or ".." paths out of the base
            // folder.
            string fullExportPath = Path.Combine(baseExportPath, exportPath);
            if (!IsInsideBase(baseExportPath, fullExportPath))
            {
                Log.LogConcern("ExportContent: export path \"{0}\" is not inside \"{1}\"", exportPath, baseExportPath);
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "export path \"{0}\" is not inside the export folder", exportPath);
            }

            // An existing folder is refused, so every export needs a new folder name under the
            // base path.
            if (Directory.Exists(fullExportPath))
            {
                Log.LogConcern("ExportContent: folder \"{0}\" already exists", fullExportPath);
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "folder \"{0}\" already exists", fullExportPath);
            }

            // The empty template database sits in the base export folder itself, not in the export
            // subfolder.
            string emptyMdbFilePath = Path.Combine(baseExportPath, mdbFileName);
            if (!File.Exists(emptyMdbFilePath))
            {
                Log.LogConcern("ExportContent: mdb file \"{0}\" does not exist in \"{1}\"", mdbFileName, baseExportPath);
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "mdb file \"{0}\" does not exist in \"{1}\"", mdbFileName, baseExportPath);
            }

            try
            {
                Directory.CreateDirectory(fullExportPath);
            }
            catch (Exception ex)
            {
                Log.LogConcern("ExportContent: failed to create directory \"{0}\" in \"{1}\": {2}", exportPath, baseExportPath, ex.Message);
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "failed to make export directory: {0}", ex.Message);
            }
            // The exported database keeps the template's file name, inside the new export folder.
            string exportMdbFilePath = Path.Combine(baseExportPath, exportPath, mdbFileName);
            string exportContentTempMdbFileFullPath = "";
            string exportContentTempFolder = System.Configuration.ConfigurationManager.AppSettings["ExportContentTempMdbFolder"];

            // A non-empty ExportContentTempMdbFolder setting makes the backup write to a local
            // temp copy first, which is then copied into the export folder once the backup
            // finishes.
            bool useLocalTempMDBFile = !string.IsNullOrEmpty(exportContentTempFolder);
            if (useLocalTempMDBFile)
            {
                // The file name is "TempExport_", then the current local time in
                // yyyy-MM-dd-HH-mm-ss form, then the template name, so the "TempExport_*" sweep
                // below matches it.
                string exportContentTempFileName = "TempExport_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + mdbFileName;
                exportContentTempMdbFileFullPath = Path.Combine(exportContentTempFolder, exportContentTempFileName);
                //Delete temp files not accessed in the last 7 days
                Directory.GetFiles(exportContentTempFolder, "TempExport_*")
                .Select(f => new FileInfo(f))
                .Where(f => f.LastAccessTime < DateTime.Now.AddDays(-7)) // Keep only files last accessed more than 7 days ago
                .ToList().ForEach(f => f.Delete());// Select file and delete them
            }

            try
            {
                // In temp mode only the temp file gets the template here, and the export folder
                // stays without an mdb until BackupData has finished.
                if (!useLocalTempMDBFile)
                {
                    File.Copy(emptyMdbFilePath, exportMdbFilePath);
                }
                else
                {
                    File.Copy(emptyMdbFilePath, exportContentTempMdbFileFullPath);
                }
                Log.LogInfo(" UseLocalTempMDBFile:{0}  Empty Content file copied from:{1} to:{2}", useLocalTempMDBFile, emptyMdbFilePath, useLocalTempMDBFile ? exportContentTempMdbFileFullPath : exportMdbFilePath);
            }
            catch (Exception ex)
            {
                Log.LogConcern("ExportContent: Failed to copy mdb file from \"{0}\" to \"{1}\"", emptyMdbFilePath, exportMdbFilePath);
                // The new export folder goes too, so a retry with the same path is not refused.
                Directory.Delete(fullExportPath, true);
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "failed to cpy mdb file into export directory");
            }

            // The same job type string is passed to PrepareForContentJob and to every
            // CleanupContentJob call, tying the start and end of this job together.
            string jobType = "Content Export";

            // The job is registered before the thread starts, and every exit from the thread body
            // calls CleanupContentJob: with only the job type on success, and with the exception
            // on failure.
            PrepareForContentJob(jobType);
            try
            {
                // Create a thread to run export itself
                var th = new Thread(new ThreadStart(() =>
                {
                    // Everything inside this lambda runs after ExportContent may already have
                    // returned, so failures here show up only through the job status and the log,
                    // not as a fault to the caller.
                    try
                    {
                        // Expands the given ids into the ids of their fully formed collections,
                        // and the export then uses that expanded set.
                        if (fullyFormedCollections)
                        {
                            ContentServiceClient client = null;
                            try
                            {
                                client = new ContentServiceClient();
                                var expandedIds = new List<string>();
                                // For example, 8000 ids are sent in three calls, for index 0, 3800
                                // and 7600, with 3800, 3800 and 400 ids.
                                for (int index = 0; index < contentIds.Length; index += chunkSize)
                                {
                                    var chunk = contentIds.Skip(index).Take(chunkSize).ToArray();
                                    GetContentResponse fullyFormedResponse = client.GetFullyFormedCollection(SuperSubmitterId, Language.Unknown, chunk);
                                    // A null response is turned into an exception so that it
                                    // follows the same catch path as a failed service call.
                                    if (fullyFormedResponse == null)
                                    {
                                        throw new Exception("Collection is null");
                                    }
                                    expandedIds.AddRange(fullyFormedResponse.Content.Select(c => c.Id));
                                }
                                // Distinct drops ids returned by more than one chunk, and the
                                // result replaces the captured list used by the backup steps.
                                contentIdsList = expandedIds.Distinct().ToList();
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "ExportContent: Error forming fully formed collection: {0}", ex);
                                // This failure path removes the export folder before it reports
                                // the error, so the same exportPath can be used again.
                                Directory.Delete(fullExportPath, true);
                                CleanupContentJob(jobType, null, null, ex);
                                return;
                            }
                            finally
                            {
                                // Any error from Close is swallowed so it cannot replace the
                                // outcome of the expansion step.
                                if (client != null)
                                {
                                    try
                                    {
                                        client.Close();
                                    }
                                    catch { }
                                }
                            }
                        }

                        // A new manager is made for each job, and its progress events are
                        // forwarded to UpdateJobStatus for this job.
                        LocalContentManager lcm = new LocalContentManager();
                        lcm.CurrentProgress += UpdateJobStatus;

                        // The count logged is the length of the ids the caller passed in, not of
                        // the expanded list.
                        Log.LogInfo("Starting ExportContent(\"{0}\",{1},{2},{3},{4})", exportPath, includeDatabase, includeAssets, contentIds != null ? contentIds.Length.ToString() : "", bordersText != null ? string.Join(", newlinecharacter,", bordersText) : "");

                        // The database and asset steps are independent, and if both flags are
                        // false the export folder holds only the optional text files.
                        if (includeDatabase)
                        {
                            if(!useLocalTempMDBFile)
                            {
                                lcm.BackupData(exportMdbFilePath, contentIdsList);
                            }
                            else
                            {
                                // File.Copy here does not overwrite, and in temp mode the export
                                // folder has no mdb yet, so the copy can succeed; the temp file
                                // stays behind until a later export's seven-day sweep deletes it.
                                lcm.BackupData(exportContentTempMdbFileFullPath, contentIdsList);
                                System.IO.File.Copy(exportContentTempMdbFileFullPath, exportMdbFilePath);
                                Log.LogInfo("Export content database is completed. The mdb file has been copied to the destination:{0}", exportMdbFilePath);
                            }
                        }

                        if (includeAssets)
                        {
                            // Assets are written straight into the export folder, next to the mdb
                            // file.
                            lcm.BackupAssets(fullExportPath, contentIdsList);
                        }

                        // The semaphore is an empty InstallUpdate.txt file in the export folder,
                        // and it is written after the database and asset steps.
                        if (includeSemaphoreFile)
                        {
                            try
                            {
                                File.WriteAllText(Path.Combine(fullExportPath, "InstallUpdate.txt"), "");
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "ExportContent: Exception creating semaphore file: {0}", ex);
                                CleanupContentJob(jobType, null, null, ex);
                                return;
                            }
                        }

                        // A null or empty bordersText produces no Borders.txt file.
                        if (bordersText != null && bordersText.Length > 0)
                        {
                            var borderfile = Path.Combine(fullExportPath, "Borders.txt");
                            try
                            {
                                using (StreamWriter sw = new StreamWriter(borderfile, false))
                                {
                                    // Every entry except the last is followed by a newline, so {
                                    // "A", "B" } gives "A", a line break, then "B", with no
                                    // newline at the end.
                                    for (int i = 0; i < bordersText.Length - 1; i++)
                                    {
                                        sw.WriteLine(bordersText[i]);
                                    }
                                    sw.Write(bordersText[bordersText.Length - 1]);
                                    sw.Flush();
                                    sw.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "ExportContent: Exception writing borders.txt file: {0}", ex);
                                CleanupContentJob(jobType, null, null, ex);
                                return;
                            }
                        }

                        // Reached only when every step above completed, and this is the success
                        // form of the cleanup call.
                        CleanupContentJob(jobType);

                        Log.LogInfo("Finished ExportContent(\"{0}\",{1},{2},{3},{4})", exportPath, includeDatabase, includeAssets, contentIds != null ? contentIds.Length.ToString() : "", bordersText != null ? string.Join(", newlinecharacter,", bordersText) : "");
                    }
                    catch (Exception ex)
                    {
                        // Catches anything the inner handlers do not, such as a failing
                        // BackupData, so the job is still closed with the exception.
                        Log.LogException(ex, "ExportContent: Unexpected exception during export, msg={0}", ex);
                        CleanupContentJob(jobType, null, null, ex);
                    }
                }));

                // A Thread built this way is a foreground thread by default, so the export can
                // keep the process alive until it finishes.
                th.Start();
            }
            catch (Exception ex)
            {
                // Handles a failure to create or start the thread, which closes the job registered
                // above.
                Log.LogException(ex, "ExportContent: Unexpected exception, msg={0}", ex);
                CleanupContentJob(jobType, null, null, ex);
            }

            Log.LogDebug("Exiting ExportContent(\"{0}\",{1},{2},{3},{4})", exportPath, includeDatabase, includeAssets, contentIds != null
                ? contentIds.Length.ToString()
                : "", bordersText != null
                    ? string.Join(", newlinecharacter,", bordersText)
                    : "");

            // Reports the job's state right after starting it; callers have to poll the job status
            // for the outcome of the export.
            return ContentJobStatus();
        }

        /// <summary>
        /// Returns true only when path resolves to a location strictly below basePath, comparing
        /// full paths without regard to case.
        /// </summary>
        private static bool IsInsideBase(string basePath, string path)
        {
            try
            {
                // An empty base is treated as the current directory, and the base always ends with
                // exactly one separator, so "C:\Exports" becomes "C:\Exports\" and
                // "C:\ExportsOld\x" does not match it.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The length test rejects the base folder itself, for example "C:\Exports\"
                // compared with "C:\Exports\", so an export must name a subfolder.
                return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath cannot resolve, for example ones with invalid characters,
                // are treated as outside the base.
                return false;
            }
        }

        /// <summary>
        /// Deletes content to the DLX database and asset store
        /// </summary>
        /// <param name="contentIds">List of content IDs (GUIDs) to delete</param>
        /// <returns>Data object describing job deletion status</returns>
        public Data DeleteContent(string[] contentIds)
        {
            Log.LogDebug("Entering DeleteContent()");
            Log.LogDebug("ContentIds: {0}", contentIds != null && contentIds.Length > 0 ? string.Join(",", contentIds) : "null");

            // Uses the same id checks as ExportContent, done on the caller's thread before the job
            // is registered.
            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("DeleteContent: no content ids were provided");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "no content ids were provided");
            }

            var nullContentidsCount = contentIds.Count(x => string.IsNullOrEmpty(x));
            if (nullContentidsCount > 0)
            {
                Log.LogConcern("DeleteContent: {0} provided content id{1} {2} null", nullContentidsCount, nullContentidsCount > 1 ? "s" : "", nullContentidsCount > 1 ? "were" : "was");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "{0} provided content id{1} {2} null", nullContentidsCount, nullContentidsCount > 1 ? "s" : "", nullContentidsCount > 1 ? "were" : "was");
            }

            string jobType = "Content Delete";

            // Follows the export pattern: register the job, do the work on a new thread, and
            // return the status right away.
            PrepareForContentJob(jobType);
            try
            {
                // Create a thread to run deletion itself
                var th = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        LocalContentManager lcm = new LocalContentManager();
                        lcm.CurrentProgress += UpdateJobStatus;

                        Log.LogInfo("Starting DeleteContent()");
                        // The cache keys are expired only after lcm.DeleteContent returns; if it
                        // throws, the catch below closes the job and no keys are expired.
                        lcm.DeleteContent(contentIds);

                        foreach (var id in contentIds)
                        {
                            // Each id is wrapped in dots, so id "abc" gives the pattern ".abc.",
                            // which matches keys where the id appears between dot separators.
                            var key = string.Format(".{0}.", id);
                            Log.LogInfo("Expiring cache items with keys that match: {0}", key);
                            ExpireCachedObjects(key);
                        }

                        CleanupContentJob(jobType);

                        Log.LogInfo("Finished DeleteContent()");
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex, "DeleteContent: Unexpected exception during export, msg={0}", ex);
                        CleanupContentJob(jobType, null, null, ex);
                    }
                }));

                th.Start();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "DeleteContent: Unexpected exception, msg={0}", ex);
                CleanupContentJob(jobType, null, null, ex);
            }

            Log.LogDebug("Exiting DeleteContent()");
            return ContentJobStatus();
        }

        /// <summary>
        /// Evaluates JobData to make sure that if a job completed, that it had some content to process and some images to process (Glyphniate jobs are the ones we are checking for images)
        /// </summary>
        /// <param name="jobs">List of job data to check</param>
        /// <returns>Data object describing evaluation status</returns>
        public Data[] EvaulateGlyphinateContentJobs(Data[] jobs)
        {
            // Returns one result record per input job, in input order, listing the flags for what
            // that job lacks.
            Log.LogDebug("Entering EvaulateGlyphinateContentJobs()");
            if (jobs == null || jobs.Length == 0)
            {
                Log.LogConcern("EvaulateGlyphinateContentJobs: no jobs were asked to be checked");
                ContentFault.Throw(ErrorClass.DeveloperError, ErrorCode.ArgumentValueProblem, "no jobs were asked to be checked");
            }
            var resultdatalist = new List<Data>();
            foreach (var job in jobs)
            {
                var resultdata = new Data();

                // The first entry named either "Name" or "Order" is copied, whichever of the two
                // comes first in the job, so the result can be matched back to the job.
                var jobName = job.FirstOrDefault(x => x.Name == "Name" || x.Name == "Order");
                if (jobName != null)
                {
                    resultdata.Add(jobName);
                }
                else
                {
                    resultdata.Add(new Datum { Name = "NoJobName", Type = DatumType.DTBool, BoolVal = new BoolVal { Value = true } });
                }

                // Only entries named exactly "Image" or "Image0" through "Image9" are checked, so
                // "Image10" and "Image0Type" are ignored, and each must carry a StringVal.
                var imagelist = job.Where(x => x.Name == "Image" || x.Name == "Image0" || x.Name == "Image1" || x.Name == "Image2" || x.Name == "Image3" || x.Name == "Image4" || x.Name == "Image5" || x.Name == "Image6" || x.Name == "Image7" || x.Name == "Image8" || x.Name == "Image9").Select(x => x.StringVal.Value).ToList();

                if (imagelist.Count > 0)
                {
                    List<string> landscapeImages;
                    List<string> portraitImages;
                    List<string> squareImages;

                    // Sorts the image values into landscape, portrait and square lists, and any
                    // list the call leaves null is replaced with an empty one below.
                    ContentGlyphinator.SiftImages2(imagelist, out landscapeImages, out portraitImages, out squareImages);

                    if (landscapeImages == null)
                    {
                        landscapeImages = new List<string>();
                    }
                    if (portraitImages == null)
                    {
                        portraitImages = new List<string>();
                    }
                    if (squareImages == null)
                    {
                        squareImages = new List<string>();
                    }
                    var sumcount = landscapeImages.Count + portraitImages.Count + squareImages.Count;

                    // When the three lists together hold fewer or more items than the input, the
                    // images found in none of them are reported; for example, if 3 images give 1
                    // landscape and 1 square, the third is reported as BadImage.
                    if (imagelist.Count != sumcount)
                    {
                        var unmatchedImages = imagelist.Where(i => (!landscapeImages.Contains(i) && !portraitImages.Contains(i) && !squareImages.Contains(i))).ToList();
                        // Empty image values are left out, so a blank Image entry is never
                        // reported as a bad image.
                        unmatchedImages = unmatchedImages.Where(v => !string.IsNullOrEmpty(v)).ToList();
                        if (unmatchedImages.Count > 0)
                        {
                            foreach (var unmatchedImage in unmatchedImages)
                            {
                                resultdata.Add(new Datum { Name = "BadImage", Type = DatumType.DTString, StringVal = new StringVal { Value = unmatchedImage } });
                            }
                        }
                    }

                    // Each orientation with no images adds its own flag, so a job with only
                    // landscape images gets both NoPortraitImages and NoSquareImages.
                    if (landscapeImages.Count == 0)
                    {
                        resultdata.Add(new Datum { Name = "NoLandscapeImages", Type = DatumType.DTBool, BoolVal = new BoolVal { Value = true } });
                    }
                    if (portraitImages.Count == 0)
                    {
                        resultdata.Add(new Datum { Name = "NoPortraitImages", Type = DatumType.DTBool, BoolVal = new BoolVal { Value = true } });
                    }
                    if (squareImages.Count == 0)
                    {
                        resultdata.Add(new Datum { Name = "NoSquareImages", Type = DatumType.DTBool, BoolVal = new BoolVal { Value = true } });
                    }
                }
                else
                {
                    // A job with no matching image entries gets only this flag, and none of the
                    // orientation flags.
                    resultdata.Add(new Datum { Name = "NoImages", Type = DatumType.DTBool, BoolVal = new BoolVal { Value = true } });
                }

                resultdatalist.Add(resultdata);
            }
            Log.LogDebug("Exiting EvaulateGlyphinateContentJobs()");
            return resultdatalist.ToArray();
        }

        /// <summary>
        /// Retrieves a list of ContentGlyphinator jobs that are set up
        /// </summary>
        /// <returns>List of jobs set up in the ContentGlyphinator config file</returns>
        public Data[] ContentGlyphinatorJobs()
        {
            // Reads the ContentGlyphinator config file named by CG_BasePath and CG_ConfigFile and
            // returns one Data record per card and per design, with all cards first.
            string configFilePath = null;
            try
            {
                // If either setting is missing, Path.Combine throws and the path stays null, so
                // the StreamReader below throws and the general catch reports it.
                configFilePath = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["CG_BasePath"], System.Configuration.ConfigurationManager.AppSettings["CG_ConfigFile"]);
            }
            catch (Exception ex)
            {
                Log.LogWarn("ContentGlyphinatorJobs: Failed to get app.config value \"CG_BasePath\" or \"CG_ConfigFile\": {0}", ex.Message);
            }

            TextReader tr = null;
            var results = new List<Data>();
            try
            {
                tr = new StreamReader(configFilePath);

                XDocument doc = XDocument.Load(tr);
                // The root element must contain a Cards and a Designs element; if either one or
                // any entry's Name, Order, Filters or Images element is missing, a null reference
                // is caught by the general handler.
                foreach (var card in doc.Root.Element("Cards").Elements().ToList())
                {
                    var cardresult = new Data();
                    cardresult.Add(new Datum { Name = "Name", Type = DatumType.DTString, StringVal = new StringVal { Value = card.Element("Name").Value } });
                    // Order must be an integer string, and a value such as "2a" makes int.Parse
                    // throw, which fails the whole listing.
                    cardresult.Add(new Datum { Name = "Order", Type = DatumType.DTInt, IntVal = new IntVal { Value = int.Parse(card.Element("Order").Value) } });
                    cardresult.Add(new Datum { Name = "Filters", Type = DatumType.DTString, StringVal = new StringVal { Value = card.Element("Filters").Value } });

                    var imgs = card.Element("Images").Elements().ToList();
                    for (int i = 0; i < imgs.Count; i++)
                    {
                        var img = imgs[i];
                        // Each child of Images gives two entries; for example, its first child
                        // <Wide>a.png</Wide> becomes Image0Type "Wide" and Image0 "a.png".
                        cardresult.Add(new Datum { Name = string.Format("Image{0}Type", i), Type = DatumType.DTString, StringVal = new StringVal { Value = img.Name.ToString() } });
                        cardresult.Add(new Datum { Name = string.Format("Image{0}", i), Type = DatumType.DTString, StringVal = new StringVal { Value = img.Value } });
                    }

                    cardresult.Add(new Datum { Name = "Type", Type = DatumType.DTString, StringVal = new StringVal { Value = "Card" } });

                    results.Add(cardresult);
                }

                // Designs are read in the same way as cards, and the only difference in the output
                // is the Type value "Design".
                foreach (var design in doc.Root.Element("Designs").Elements().ToList())
                {
                    var designresult = new Data();
                    designresult.Add(new Datum { Name = "Name", Type = DatumType.DTString, StringVal = new StringVal { Value = design.Element("Name").Value } });
                    designresult.Add(new Datum { Name = "Order", Type = DatumType.DTInt, IntVal = new IntVal { Value = int.Parse(design.Element("Order").Value) } });
                    designresult.Add(new Datum { Name = "Filters", Type = DatumType.DTString, StringVal = new StringVal { Value = design.Element("Filters").Value } });

                    var imgs = design.Element("Images").Elements().ToList();
                    for (int i = 0; i < imgs.Count; i++)
                    {
                        var img = imgs[i];
                        designresult.Add(new Datum { Name = string.Format("Image{0}Type", i), Type = DatumType.DTString, StringVal = new StringVal { Value = img.Name.ToString() } });
                        designresult.Add(new Datum { Name = string.Format("Image{0}", i), Type = DatumType.DTString, StringVal = new StringVal { Value = img.Value } });
                    }

                    designresult.Add(new Datum { Name = "Type", Type = DatumType.DTString, StringVal = new StringVal { Value = "Design" } });

                    results.Add(designresult);
                }

                return results.ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                // Each known file error is logged and passed to ContentFault.Throw with the config
                // file path in its message.
                Log.LogErr("ContentGlyphinatorJobs: The server cannot access file \"{0}\"", configFilePath);
                ContentFault.Throw(ErrorClass.IndeterminateError, ErrorCode.Unexpected, "Server cannot access file \"{0}\"", configFilePath);
            }
            catch (DirectoryNotFoundException)
            {
                Log.LogErr("ContentGlyphinatorJobs: The config file \"{0}\" was not found", configFilePath);
                ContentFault.Throw(ErrorClass.IndeterminateError, ErrorCode.Unexpected, "File \"{0}\" was not found", configFilePath);
            }
            catch (FileNotFoundException)
            {
                Log.LogErr("ContentGlyphinatorJobs: The config file \"{0}\" was not found", configFilePath);
                ContentFault.Throw(ErrorClass.IndeterminateError, ErrorCode.Unexpected, "File \"{0}\" was not found", configFilePath);
            }
            catch (Exception ex)
            {
                // Any other failure, including bad XML, a missing element or an unparsable Order,
                // is reported with its message only.
                Log.LogErr("ContentGlyphinatorJobs: Unexpected exception: {0}", ex.Message);
                ContentFault.Throw(ErrorClass.IndeterminateError, ErrorCode.Unexpected, "Unexpected exception: {0}", ex.Message);
            }
            finally
            {
                // The reader is closed on every path, and an error from Close is swallowed so it
                // cannot hide the fault being reported.
                if (tr != null)
                {
                    try
                    {
                        tr.Close();
                    }
                    catch { }
                }
            }
            // Reached only if a catch block above returns control without an exception.
            return null;
        }
    }
}
