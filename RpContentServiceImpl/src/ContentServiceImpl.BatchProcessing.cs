/*
 * Runs batch classification edits against the content service on a background thread, in three
 * forms: adding classification values to many contents, removing them, and adding a linked parent
 * and sub classification pair. Each public method checks its arguments on the calling thread,
 * converts the language and calls PrepareForContentJob. It then starts a worker thread and returns
 * the current ContentJobStatus() snapshot at once. The worker sends one service call for each pair
 * of content id and value through a single ContentServiceClient, publishing progress in the status
 * fields guarded by mContentJobStatusLockObject. Every worker exit, whether success, service fault
 * or unexpected exception, goes through CleanupContentJob and then closes the client.
 */
using System;
using System.Linq;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Instrumentation;
using VelnetoRSSWebServicesSchema;
using SrvRef = Velneto.RetailPlatform.ContentService.ServiceRef;
using System.Threading;
using System.ServiceModel;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>Adds contents to a classification grouping (used by Director)
        /// Job Completion status should be obtained from calls to ContentJobStatus()</summary>
        /// <param name="languageStr">The Language of the content to add. The default language from the config file will be used if this parameter is set to null.</param>
        /// <param name="contentIds">The Ids of the contents to add.</param>
        /// <param name="classificationType">The classification grouping type to add</param>
        /// <param name="classificationValues">The ids of the classification grouping to add</param>
        /// <returns>The job status</returns>
        public Data BatchAddContentClassification(string languageStr, string[] contentIds, string classificationType, string[] classificationValues)
        {
            // Logs counts rather than the full id list; the null guards on both arrays stop the
            // log line itself from failing before validation has run.
            Log.LogDebug("Entering BatchAddContentClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValues = \"{3}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValues != null ? string.Join(",", classificationValues) : null);

            // Validation runs on the calling thread, so a bad request comes back to the caller as
            // a fault instead of only appearing later in the job status. No job has been prepared
            // yet, so these paths have nothing to clean up.
            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchAddContentClassification: no content ids were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no content ids were provided");
            }

            // Empty strings are counted as well as nulls, so ["a", null, ""] gives nullIds = 2 and
            // the message "2 provided content ids were null", while one bad id gives "1 provided
            // content id was null".
            int nullIds = contentIds.Count(id => string.IsNullOrEmpty(id));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchAddContentClassification: {0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "{0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
            }

            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("BatchAddContentClassification: empty classification type");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "empty classification type");
            }

            // Both arrays must be non-empty, which also keeps totalContents in the worker at 1 or
            // more, so the percentage division there never divides by zero.
            if (classificationValues == null || classificationValues.Length == 0)
            {
                Log.LogConcern("BatchAddContentClassification: no classification values were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no classification values were provided");
            }

            // Converted once, before the thread exists; the worker lambda captures this value and
            // reuses it for every service call.
            SrvRef.Language language = ConvertLanguage(languageStr, true);

            // The same job type string is given to PrepareForContentJob and to every
            // CleanupContentJob call on this job.
            string jobType = "Batch Add Content Attribute";
            // Called before the thread is created, so whatever it sets up is in place before the
            // worker's first status update or CleanupContentJob call.
            PrepareForContentJob(jobType);
            //instanciate worker thread and go.
            try
            {
                // The lambda captures contentIds, classificationValues, classificationType and
                // language, so the worker reads the caller's arrays after this method has
                // returned. Exceptions thrown on the worker never reach the catch around this
                // block, which is why the lambda has its own handlers.
                System.Threading.Thread jobThread = new System.Threading.Thread(() =>
                {
                    // Declared outside the try so that the finally can close it; if the
                    // constructor throws it is still null when Close is called.
                    ContentServiceClient client = null;
                    try
                    {
                        // Total number of service calls, one for each content id and value pair: 4
                        // ids and 3 values give 12. It is held as a double so the percentage below
                        // is not integer division.
                        double totalContents = contentIds.Length * classificationValues.Length;
                        double totalProcessedContents = 0;
                        Log.LogInfo("Starting BatchAddContentClassification");
                        lock (mContentJobStatusLockObject)
                        {
                            // Set under the lock because ContentJobStatus() can read these fields
                            // from another thread at any moment.
                            mContentJobStatusMessage = "Batch Add Content Attribute started";
                        }
                        // Read once and reused for every call in this job, and a single client is
                        // shared by all of them until the finally closes it.
                        string superSubmitterId = SuperSubmitterId;
                        client = new ContentServiceClient();
                        foreach (string contentId in contentIds)
                        {
                            foreach (string classificationValue in classificationValues)
                            {
                                // A new classification is built for each pair, combining the fixed
                                // grouping type with the current value.
                                SrvRef.Classification classification = new SrvRef.Classification()
                                {
                                    GroupingType = classificationType,
                                    Id = classificationValue
                                };
                                // Progress is published before the call, so it counts only pairs
                                // already done: with 12 in total and 6 done, the status reads 50%
                                // while the seventh pair is sent. Inside the loop it never reaches
                                // 100.
                                lock (mContentJobStatusLockObject)
                                {
                                    mContentJobStatusMessage2 = "Adding " + classificationType + " - " + classificationValue + " to " + contentId;
                                    mContentJobStatusPercentage = (totalProcessedContents / totalContents) * 100;
                                }
                                // The counter advances only after a successful call. Any fault
                                // below ends the whole job and leaves the percentage at its last
                                // published value.
                                try
                                {
                                    client.AddContentInfoClassification(superSubmitterId, language, contentId, classification);
                                    totalProcessedContents++;
                                }
                                catch (FaultException<ContentServiceFault> ex)
                                {
                                    // Known service error codes become a readable message.
                                    // UnrecognizedGroupName names the classification value rather
                                    // than the type; codes not listed pass the exception itself to
                                    // CleanupContentJob.
                                    if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                                    {
                                        CleanupContentJob(jobType, "Unrecognized Group: " + classificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                                    {
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " - " + classificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.SQLBadParam)
                                    {
                                        // SQLBadParam is reported with the same message as
                                        // UnrecognizedClassification.
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " - " + classificationValue);
                                    }
                                    else
                                    {
                                        CleanupContentJob(jobType, null, null, ex);
                                    }
                                    // Logged after the cleanup call, so the job status already
                                    // carries the reason when this entry is written.
                                    Log.LogErr("BatchAddContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    // This return leaves only the thread lambda, not the public
                                    // method. The remaining pairs are never sent, and the finally
                                    // still closes the client.
                                    return;
                                }
                                catch (FaultException<ContentFault> ex)
                                {
                                    // A ContentFault is folded into a message that carries its
                                    // code and text, rather than passing the exception object.
                                    CleanupContentJob(jobType, "FaultException from Content Service - ErrorCode = " + ex.Detail.ErrCode + ", Message = " + ex.Detail.Message);
                                    Log.LogErr("BatchAddContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    return;
                                }
                            }
                        }
                        lock (mContentJobStatusLockObject)
                        {
                            // Reached only when every pair has succeeded; it is set explicitly
                            // because the value published inside the loop stops one step short of
                            // 100.
                            mContentJobStatusPercentage = 100;
                        }
                        // The success path calls CleanupContentJob with the job type alone, giving
                        // no message or exception.
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchAddContentClassification");
                    }
                    catch (Exception ex)
                    {
                        // Catches anything else on the worker, including a failure to create the
                        // client or a throw from the success path's CleanupContentJob call, and
                        // reports it through the exception overload.
                        CleanupContentJob(jobType, null, null, ex);
                        Log.LogException(ex, "BatchAddContentClassification: Unexpected exception, msg={0}", ex.Message);
                    }
                    finally
                    {
                        // Runs on every exit from the worker, including the early returns inside
                        // the fault handlers.
                        Close(client);
                    }
                });
                // Nothing waits for the thread, so the method goes on and returns while the job
                // runs.
                jobThread.Start();
            }
            catch (Exception ex)
            {
                // Only failures while creating or starting the thread land here, because worker
                // exceptions stay on the worker. The prepared job is cleaned up and the caller
                // gets a generic fault.
                CleanupContentJob(jobType, null, null, ex);
                Log.LogException(ex, "BatchAddContentClassification: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.UnknownError, "Unexpected exception");
            }
            // Written once the thread has started; by this point the job may still be running or
            // may already have finished.
            Log.LogDebug("Exiting BatchAddContentClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValues = \"{3}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValues != null ? string.Join(",", classificationValues) : null);
            // Returns the status as it stands now, which may show the job just starting. Callers
            // poll ContentJobStatus() to see progress and completion.
            return ContentJobStatus();
        }

        /// <summary>Removes contents from a classification grouping (used by Director)
        /// Job Completion status should be obtained from calls to ContentJobStatus()</summary>
        /// <param name="languageStr">The Language of the content to remove. The default language from the config file will be used if this parameter is set to null.</param>
        /// <param name="contentIds">The Ids of the contents to remove.</param>
        /// <param name="classificationType">The classification grouping type to remove</param>
        /// <param name="classificationValues">The ids of the classification grouping to remove</param>
        /// <returns>The job status</returns>
        public Data BatchRemoveContentClassification(string languageStr, string[] contentIds, string classificationType, string[] classificationValues)
        {
            // Mirrors the add method: same checks and job lifecycle, differing only in the service
            // call and the status texts.
            Log.LogDebug("Entering BatchRemoveContentClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValues = \"{3}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValues != null ? string.Join(",", classificationValues) : null);

            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchRemoveContentClassification: no content ids were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no content ids were provided");
            }

            // Empty strings count here too, so a list with one null and one empty id is rejected
            // with a count of 2.
            int nullIds = contentIds.Count(id => string.IsNullOrEmpty(id));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchRemoveContentClassification: {0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "{0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
            }

            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("BatchRemoveContentClassification: empty classification type");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "empty classification type");
            }

            // A non-empty value list also keeps the worker's totalContents at 1 or more, so the
            // percentage division is never by zero.
            if (classificationValues == null || classificationValues.Length == 0)
            {
                Log.LogConcern("BatchRemoveContentClassification: no classification values were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no classification values were provided");
            }

            // Converted on the calling thread and captured by the worker, which uses it for every
            // removal call.
            SrvRef.Language language = ConvertLanguage(languageStr, true);

            string jobType = "Batch Remove Content Attribute";
            // Runs before the thread is created, so the worker's first status write and its
            // CleanupContentJob calls always come after it.
            PrepareForContentJob(jobType);
            //instanciate worker thread and go.
            try
            {
                // Worker exceptions cannot reach the catch around this block, so the lambda
                // catches its own.
                System.Threading.Thread jobThread = new System.Threading.Thread(() =>
                {
                    ContentServiceClient client = null;
                    try
                    {
                        // One call for each content id and value pair; for example 3 ids and 2
                        // values give 6 removals.
                        double totalContents = contentIds.Length * classificationValues.Length;
                        double totalProcessedContents = 0;

                        // Unlike the add method, the client is created before the started message
                        // is published, so a constructor failure goes straight to the general
                        // catch without that message being set.
                        client = new ContentServiceClient();
                        lock (mContentJobStatusLockObject)
                        {
                            mContentJobStatusMessage = "Batch Remove Content Attribute started";
                        }
                        Log.LogInfo("Starting BatchRemoveContentClassification");
                        foreach (string contentId in contentIds)
                        {
                            foreach (string classificationValue in classificationValues)
                            {
                                SrvRef.Classification classification = new SrvRef.Classification()
                                {
                                    GroupingType = classificationType,
                                    Id = classificationValue
                                };
                                // Read again for every pair here, whereas the add method reads it
                                // once before the loops.
                                string superSubmitterId = SuperSubmitterId;
                                lock (mContentJobStatusLockObject)
                                {
                                    mContentJobStatusMessage2 = "Removing " + classificationType + " - " + classificationValue + " from " + contentId; ;
                                    // Published before the call, so it shows completed pairs only:
                                    // with 6 in total and 3 done it reads 50% while the fourth
                                    // removal is sent.
                                    mContentJobStatusPercentage = (totalProcessedContents / totalContents) * 100;
                                }
                                try
                                {
                                    client.RemoveContentInfoClassification(superSubmitterId, language, contentId, classification);
                                    // Counted only on success, because each fault handler below
                                    // returns and ends the job.
                                    totalProcessedContents++;
                                }
                                catch (FaultException<ContentServiceFault> ex)
                                {
                                    // Same error-code mapping as the add method;
                                    // UnrecognizedGroupName names the value, and codes not listed
                                    // pass the exception on.
                                    if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                                    {
                                        CleanupContentJob(jobType, "Unrecognized Group: " + classificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                                    {
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " - " + classificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.SQLBadParam)
                                    {
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " - " + classificationValue);
                                    }
                                    else
                                    {
                                        CleanupContentJob(jobType, null, null, ex);
                                    }
                                    Log.LogErr("BatchRemoveContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    // Exits the worker lambda only; the remaining removals are
                                    // skipped and the finally still closes the client.
                                    return;
                                }
                                catch (FaultException<ContentFault> ex)
                                {
                                    // Turns a ContentFault into a message holding its code and
                                    // text.
                                    CleanupContentJob(jobType, "FaultException from Content Service - ErrorCode = " + ex.Detail.ErrCode + ", Message = " + ex.Detail.Message);
                                    Log.LogErr("BatchRemoveContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    return;
                                }
                            }
                        }
                        lock (mContentJobStatusLockObject)
                        {
                            // Set only after every removal succeeded, since the in-loop value
                            // never reaches 100.
                            mContentJobStatusPercentage = 100;
                        }
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchRemoveContentClassification");
                    }
                    catch (Exception ex)
                    {
                        // Covers failures outside the per-call handlers, such as creating the
                        // client, and reports the exception through CleanupContentJob.
                        CleanupContentJob(jobType, null, null, ex);
                        Log.LogException(ex, "BatchRemoveContentClassification: Unexpected exception, msg={0}", ex.Message);
                    }
                    finally
                    {
                        // Runs on every worker exit, including the early returns from the fault
                        // handlers.
                        Close(client);
                    }
                });
                jobThread.Start();
            }
            catch (Exception ex)
            {
                // Reached only if creating or starting the thread fails; the prepared job is
                // cleaned up and the caller gets a generic fault.
                CleanupContentJob(jobType, null, null, ex);
                Log.LogException(ex, "BatchRemoveContentClassification: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.UnknownError, "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchRemoveContentClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValues = \"{3}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValues != null ? string.Join(",", classificationValues) : null);
            // An early snapshot of the running job; completion is seen through later
            // ContentJobStatus() calls.
            return ContentJobStatus();
        }

        /// <summary>
        /// Adds a linked classification: one fixed parent classification, a type with a single
        /// value, is paired with each sub classification value on every content id. Like the other
        /// batch methods it does the work on a worker thread and returns a job status at once.
        /// </summary>
        public Data BatchAddContentLinkedClassification(string languageStr, string[] contentIds, string classificationType,
            string classificationValue, string subClassificationType, string[] subClassificationValues)
        {
            Log.LogDebug("Entering BatchAddContentLinkedClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subClassificationValues = \"{5}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValues != null ? string.Join(",", subClassificationValues) : null);

            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchAddContentLinkedClassification: no content ids were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no content ids were provided");
            }

            // Empty and null ids are both counted, so two blank ids give "2 provided content ids
            // were null".
            int nullIds = contentIds.Count(id => string.IsNullOrEmpty(id));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchAddContentLinkedClassification: {0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "{0} provided content id{1} {2} null", nullIds, nullIds > 1 ? "s" : "", nullIds > 1 ? "were" : "was");
            }

            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("BatchAddContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "empty classification type");
            }
            // The parent side takes exactly one value, so its type and value and the sub type must
            // each be non-empty.
            if (string.IsNullOrEmpty(classificationValue))
            {
                Log.LogConcern("BatchAddContentLinkedClassification: empty classification value");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "empty classification value");
            }
            if (string.IsNullOrEmpty(subClassificationType))
            {
                Log.LogConcern("BatchAddContentLinkedClassification: empty sub classification type");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "empty sub classification type");
            }

            // A non-empty sub value list keeps totalContents at 1 or more for the percentage
            // division.
            if (subClassificationValues == null || subClassificationValues.Length == 0)
            {
                Log.LogConcern("BatchAddContentLinkedClassification: no sub classification values were provided");
                ContentFault.Throw(ErrorClass.InvalidParameter, ErrorCode.ParameterIsNull, "no sub classification values were provided");
            }

            SrvRef.Language language = ConvertLanguage(languageStr, true);

            string jobType = "Batch Add Content Linked Attribute";
            // Called on the calling thread before the worker starts, ahead of any status update or
            // cleanup.
            PrepareForContentJob(jobType);
            //instanciate worker thread and go.
            try
            {
                System.Threading.Thread jobThread = new System.Threading.Thread(() =>
                {
                    ContentServiceClient client = null;
                    try
                    {
                        // Only content ids and sub values are multiplied, because the parent value
                        // is fixed: 5 ids and 2 sub values give 10 calls.
                        double totalContents = contentIds.Length * subClassificationValues.Length;
                        double totalProcessedContents = 0;

                        Log.LogInfo("Starting BatchAddContentLinkedClassification");
                        client = new ContentServiceClient();
                        lock (mContentJobStatusLockObject)
                        {
                            mContentJobStatusMessage = "Batch Add Content Linked Attribute started";
                        }
                        // Built once outside both loops and reused in every array, since the
                        // parent never changes within the job.
                        SrvRef.Classification classification = new SrvRef.Classification()
                        {
                            GroupingType = classificationType,
                            Id = classificationValue
                        };
                        foreach (string contentId in contentIds)
                        {
                            foreach (string subClassificationValue in subClassificationValues)
                            {
                                SrvRef.Classification subClassification = new SrvRef.Classification()
                                {
                                    GroupingType = subClassificationType,
                                    Id = subClassificationValue
                                };
                                // Each call sends a two-element array, the parent at index 0 and
                                // the current sub classification at index 1.
                                SrvRef.Classification[] classificationArray = new SrvRef.Classification[] { classification, subClassification };
                                string superSubmitterId = SuperSubmitterId;
                                lock (mContentJobStatusLockObject)
                                {
                                    mContentJobStatusMessage2 = "Adding " + classificationType + " / " + subClassificationType + " - " + classificationValue + " / " + subClassificationValue + " from " + contentId;
                                    // Published before the call, so with 10 in total and 4 done it
                                    // reads 40% while the fifth pair is sent.
                                    mContentJobStatusPercentage = (totalProcessedContents / totalContents) * 100;
                                }
                                try
                                {
                                    client.AddContentInfoLinkedClassification(superSubmitterId, language, contentId, classificationArray);
                                }
                                catch (FaultException<ContentServiceFault> ex)
                                {
                                    // Group errors name the parent value for UnrecognizedGroupName
                                    // and the sub value for UnrecognizedSubGroupNameForGroupName,
                                    // while both classification errors report the full type and
                                    // value pair.
                                    if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                                    {
                                        CleanupContentJob(jobType, "Unrecognized Group: " + classificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                                    {
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " / " + subClassificationType + " - " + classificationValue + " / " + subClassificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.SQLBadParam)
                                    {
                                        CleanupContentJob(jobType, "Invalid classification: " + classificationType + " / " + subClassificationType + " - " + classificationValue + " / " + subClassificationValue);
                                    }
                                    else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedSubGroupNameForGroupName)
                                    {
                                        CleanupContentJob(jobType, "Unrecognized Group: " + subClassificationValue);
                                    }
                                    else
                                    {
                                        CleanupContentJob(jobType, null, null, ex);
                                    }
                                    Log.LogErr("BatchAddContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    // Ends the worker lambda; the pairs not yet sent are skipped,
                                    // and the finally still closes the client.
                                    return;
                                }
                                catch (FaultException<ContentFault> ex)
                                {
                                    // Unlike the other two methods, a ContentFault here passes the
                                    // exception object to CleanupContentJob instead of a formatted
                                    // message.
                                    CleanupContentJob(jobType, null, null, ex);
                                    Log.LogErr("BatchAddContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message);
                                    return;
                                }

                                // Advanced after the try rather than inside it; this gives the
                                // same count because every catch above returns.
                                totalProcessedContents++;
                            }
                        }

                        lock (mContentJobStatusLockObject)
                        {
                            // Reached only when every pair succeeded; it is set explicitly because
                            // the loop stops one step short of 100.
                            mContentJobStatusPercentage = 100;
                        }
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchAddContentLinkedClassification");
                    }
                    catch (Exception ex)
                    {
                        // Handles failures outside the per-call handlers, including client
                        // creation and the success path's CleanupContentJob call.
                        CleanupContentJob(jobType, null, null, ex);
                        Log.LogException(ex, "BatchAddContentLinkedClassification: Unexpected exception, msg={0}", ex.Message);
                    }
                    finally
                    {
                        // Runs on every worker exit, so the shared client is closed whether the
                        // job finished or stopped early.
                        Close(client);
                    }
                });
                jobThread.Start();
            }
            catch (Exception ex)
            {
                // Only thread creation or start failures arrive here; the job is cleaned up and
                // the caller receives a generic fault.
                CleanupContentJob(jobType, null, null, ex);
                Log.LogException(ex, "BatchAddContentLinkedClassification: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.UnknownError, "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchAddContentLinkedClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subClassificationValues = \"{5}\".",
                contentIds != null ? contentIds.Length : 0, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValues != null ? string.Join(",", subClassificationValues) : null);
            // Returns at once with the status as it stands, while the worker may still be running.
            return ContentJobStatus();
        }

    }
}
