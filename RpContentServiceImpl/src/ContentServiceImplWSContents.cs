/*
 * Runs four batch content jobs and one single-item classification lookup, all by calling the
 * remote content service through a ContentServiceClient. Each batch method checks its arguments on
 * the calling thread, sets up the job with PrepareForContentJob, runs the per-item service calls
 * on a new background thread, and returns ContentJobStatus() without waiting for that thread.
 * Worker threads report progress through static status fields (two messages and a percentage), and
 * every write to them here is made under mContentJobStatusLockObject. Each way out of a worker
 * ends in CleanupContentJob, given a message or an exception when the job stopped early. Any
 * exception from a service call ends the whole job at that item, and nothing already done is
 * reversed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using VelnetoRSSWebServices.Caching;


using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentGlyphinator;

using Velneto.RetailPlatform.Imaging.Common;
using System.ServiceModel.Channels;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using System.Threading;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Security.Policy;
using Velneto.RetailPlatform.Styles;
using static System.Collections.Specialized.BitVector32;
using System.Net.Http;
using System.Runtime;
using System.Data.Linq;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using RpContentService = Velneto.RetailPlatform.ContentService.ServiceRef;
using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>
        /// Removes a linked pair of classifications from every listed content item: the given
        /// classification plus one sub classification, once for each value in
        /// subClassificationValues. Validation happens here on the calling thread, and the removals
        /// run on a background job thread. The method returns the job status as it stands right
        /// after that thread starts.
        /// </summary>
        public Data BatchRemoveContentLinkedClassification(string languageStr, string[] contentIds, string classificationType, string classificationValue, string subClassificationType, string[] subClassificationValues)
        {
            // Counts and a comma-joined list are logged instead of the arrays, and the null guards
            // let this line run before the arguments are validated.
            Log.LogDebug("Entering BatchRemoveContentLinkedClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subClassificationValues = \"{5}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, classificationType, classificationValue, subClassificationType, (subClassificationValues != null) ? string.Join(",", subClassificationValues) : null);

            // Every argument check sits before PrepareForContentJob, so a rejection is reported
            // before any job state is set up. This empty check also keeps the progress divisor
            // origCount above zero.
            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: no content ids were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no content ids were provided");
            }

            // Empty strings are counted together with nulls, so an id of "" is rejected the same
            // way. Example: ["a", null, ""] gives nullIds = 2, and the message reads "2 provided
            // content ids were null".
            int nullIds = contentIds.Count(x => string.IsNullOrEmpty(x));

            // The ternaries only pick singular or plural wording; with nullIds = 1 the text reads
            // "1 provided content id was null".
            if (nullIds > 0)
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: {0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                "{0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
            }

            // This check and the three below all report the SummaryContentIdMissing code, so only
            // the message text tells the caller which argument was wrong.
            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "empty classification type");
            }

            if (string.IsNullOrEmpty(classificationValue))
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: empty classification value");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "empty classification value");
            }

            if (string.IsNullOrEmpty(subClassificationType))
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: empty sub classification type");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "empty sub classification type");
            }

            // An empty sub value list would leave nothing to do and make origCount zero, so it is
            // rejected like an empty id list.
            if (subClassificationValues == null || subClassificationValues.Length == 0)
            {
                Log.LogConcern("BatchRemoveContentLinkedClassification: no sub classification values were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no sub classification values were provided");
            }

            // Converted on the calling thread before the job starts, so anything ConvertLanguage
            // raises reaches the caller directly instead of the worker's handlers.
            RpContentService.Language language = ConvertLanguage(languageStr, true);
            const string jobType = "Batch Remove Content Linked Attribute";
            // From here on, each path out, whether in the worker or in the catch below, calls
            // CleanupContentJob with this same jobType. It passes a message or an exception when
            // the job stopped early.
            PrepareForContentJob(jobType);
            // This try guards only the creation and start of the thread. Once Start returns,
            // failures inside the job are handled by the worker's own catch blocks and never reach
            // this method's caller.
            try
            {
                // The lambda captures the validated arguments and the converted language. It may
                // still be running after this method has returned, so its progress is seen only
                // through the shared status fields and the log.
                Thread jobThread = new Thread(() =>
                {
                    // Declared outside the try so the finally block can close it; it stays null if
                    // anything fails before the client is built.
                    RpContentService.ContentServiceClient svc = null;
                    try
                    {
                        // Progress counts id and sub value pairs, not ids. Example: 3 content ids
                        // and 4 sub values give origCount = 12. Both counters are doubles, so the
                        // percentage division below is not integer division.
                        double origCount = (contentIds.Length * subClassificationValues.Length);
                        double modifiedCount = 0;
                        svc = new RpContentService.ContentServiceClient();

                        Log.LogInfo("Starting BatchRemoveContentLinkedClassification");
                        // Every status write in this file happens under
                        // mContentJobStatusLockObject, because the fields are static and are
                        // written from job threads.
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusMessage = "Batch Remove Content Linked Attribute started";
                        }
                        // The main classification is the same for every call, so it is built once
                        // and reused in each pair below.
                        var cls = new RpContentService.Classification()
                        {
                            GroupingType = classificationType,
                            Id = classificationValue
                        };
                        // Ids form the outer loop and sub values the inner one, so all sub values
                        // are removed from one item before the next item starts.
                        foreach (var contentId in contentIds)
                        {
                            foreach(var classVal in subClassificationValues)
                            {
                                var subCls = new RpContentService.Classification()
                                {
                                    GroupingType = subClassificationType,
                                    Id = classVal,
                                };
                                // Each call gets a two-element array: the main classification
                                // first and the current sub classification second.
                                RpContentService.Classification[] classificationArray = new RpContentService.Classification[] { cls, subCls };
                                string superSubmitterId = SuperSubmitterId;

                                // Message2 names the pair about to be removed, and the percentage
                                // is taken before the call, so it counts only the pairs already
                                // finished. Example: with origCount = 12 and modifiedCount = 3, it
                                // reads 25.
                                lock (mContentJobStatusLockObject)
                                {
                                    ContentServiceImpl.mContentJobStatusMessage2 = string.Format("Removing {0} / {1} - {2} / {3} from {4}", classificationType, subClassificationType, classificationValue, classVal, contentId);
                                    ContentServiceImpl.mContentJobStatusPercentage = (modifiedCount / origCount) * 100.0;
                                }
                                try
                                {
                                    svc.RemoveContentInfoLinkedClassification(superSubmitterId, language, contentId, classificationArray);
                                    // Counted only after the service call returns, so a pair whose
                                    // call throws is never included in the percentage.
                                    modifiedCount = modifiedCount + 1;
                                }
                                catch (System.ServiceModel.FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
                                {
                                    // A service fault ends the whole job at this pair. Later pairs
                                    // are not attempted, and no undo is attempted for pairs
                                    // already removed. The error code only chooses the text handed
                                    // to CleanupContentJob.
                                    if (ex.Detail.ErrCode == Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceError.UnrecognizedGroupName)
                                    {
                                        // For this code the report names classificationValue, the
                                        // main value. For UnrecognizedSubGroupNameForGroupName
                                        // below, it names classVal, the current sub value.
                                        CleanupContentJob(jobType, string.Format("Unrecognized Group: {0}", classificationValue));
                                    }
                                    else if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.UnrecognizedClassification)
                                    {
                                        // UnrecognizedClassification and ClassificationNotFound
                                        // produce the same text, naming both types and both values
                                        // of the failing pair.
                                        CleanupContentJob(jobType, string.Format("Invalid classification: {0} / {1} - {2} / {3}", classificationType, subClassificationType, classificationValue, classVal));
                                    }
                                    else if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.ClassificationNotFound)
                                    {
                                        CleanupContentJob(jobType, string.Format("Invalid classification: {0} / {1} - {2} / {3}", classificationType, subClassificationType, classificationValue, classVal));
                                    }
                                    else if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.UnrecognizedSubGroupNameForGroupName)
                                    {
                                        CleanupContentJob(jobType, string.Format("Unrecognized Group: {0}", classVal));
                                    }
                                    else
                                    {
                                        // Any other service error code is handed over as the
                                        // exception itself rather than as formatted text.
                                        CleanupContentJob(jobType, ex: ex);
                                    }
                                    Log.LogErr("BatchRemoveContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                               ex.Detail.ErrCode, ex.Detail.Message);
                                    // This return leaves the whole lambda, skipping the 100
                                    // percent update and the finished log; the finally block still
                                    // closes svc.
                                    return;
                                }
                                catch (System.ServiceModel.FaultException<ContentFault> ex)
                                {
                                    // A ContentFault-typed fault is passed on as the exception and
                                    // also ends the job at this pair.
                                    CleanupContentJob(jobType, ex: ex);
                                    Log.LogErr("BatchRemoveContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                               ex.Detail.ErrCode, ex.Detail.Message);
                                    return;
                                }
                            }
                            
                        }
                        // Reached only when every pair succeeded. The last in-loop update showed
                        // (n - 1) / n, so this sets the final 100.
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusPercentage = 100.0;
                        }
                        // Called with neither a message nor an exception, which marks the job as
                        // ending normally.
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchRemoveContentLinkedClassification");
                    }
                    catch (Exception ex)
                    {
                        // Catches anything the two fault handlers miss, including a failure
                        // building the client, so the job is still cleaned up. The exception is
                        // logged but not rethrown, since no caller waits on this thread.
                        CleanupContentJob(jobType, ex: ex);
                        Log.LogException(ex, "BatchRemoveContentLinkedClassification: Unexpected exception, msg={0}", ex.Message);
                    }
                    finally
                    {
                        // Runs on every path, including the returns in the fault handlers; svc may
                        // still be null here.
                        Close(svc);
                    }
                });
                // Start does not wait for the job; the method goes straight on to the exit log and
                // the status return.
                jobThread.Start();
            }
            catch (Exception ex)
            {
                // PrepareForContentJob has already run, so a failure creating or starting the
                // thread still needs this cleanup before the caller gets an Unknown fault.
                CleanupContentJob(jobType, ex: ex);
                Log.LogException(ex, "BatchRemoveContentLinkedClassification: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown,
                    "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchRemoveContentLinkedClassification() with content id count = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subClassificationValues = \"{5}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, classificationType, classificationValue, subClassificationType, (subClassificationValues != null) ? string.Join(",", subClassificationValues) : null);
            // The status is read right after Start, so it may show the job just begun or already
            // partly done, depending on how far the thread has got.
            return this.ContentJobStatus();
        }
        /// <summary>
        /// Sets one popularity value on every listed item with one service call per id. It follows
        /// the same pattern as the linked classification removal: validate, prepare, run on a
        /// background thread, return the status.
        /// </summary>
        public Data BatchUpdateContentPopularity(string languageStr, string[] contentIds, int updatedPopularity)
        {
            Log.LogDebug("Entering BatchUpdateContentPopularity() with content id count = \"{0}\", language = \"{1}\", updatedPopularity = \"{2}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, updatedPopularity);
            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchUpdateContentPopularity: no content ids were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no content ids were provided");
            }
            int nullIds = contentIds.Count(x => string.IsNullOrEmpty(x));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchUpdateContentPopularity: {0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                "{0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
            }
            // Zero is accepted; only negative values are rejected.
            if (updatedPopularity < 0)
            {
                Log.LogConcern("BatchUpdateContentPopularity: no classification values were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "the popularity value provided is invalid");
            }

            RpContentService.Language language = ConvertLanguage(languageStr, true);
            const string jobType = "Batch Update Content Popularity";
            PrepareForContentJob(jobType);
            try
            {
                Thread jobThread = new Thread(() =>
                {
                    RpContentService.ContentServiceClient svc = null;
                    try
                    {
                        // One unit of progress per id. Example: 4 ids give 0, 25, 50 and 75 before
                        // each call, then 100 after the loop.
                        double origCount = contentIds.Length;
                        double modifiedCount = 0;

                        Log.LogInfo("Starting BatchUpdateContentPopularity");
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusMessage = "Batch Update Content Popularity started";
                        }
                        svc = new RpContentService.ContentServiceClient();
                        // Read once and used for every call in this job.
                        string superSubmitterId = SuperSubmitterId;
                        foreach (var contentId in contentIds)
                        {
                            lock (mContentJobStatusLockObject)
                            {
                                ContentServiceImpl.mContentJobStatusMessage2 = string.Format("Updating Popularity to to {0}", contentId);
                                ContentServiceImpl.mContentJobStatusPercentage = (modifiedCount / origCount) * 100.0;
                            }
                            // There is no try around this call, so any exception leaves the loop
                            // at once and lands in the handlers below. Ids after the failing one
                            // are not attempted, and earlier calls are not reversed.
                            svc.UpdateContentInfoPopularity(superSubmitterId, language, contentId, updatedPopularity);
                            modifiedCount = modifiedCount + 1;
                        }
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusPercentage = 100.0;
                        }
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchUpdateContentPopularity");
                    }
                    catch (System.ServiceModel.FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
                    {
                        // Both fault types are reported as formatted text with the error code and
                        // message, not as the exception.
                        CleanupContentJob(jobType, string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));
                        Log.LogErr("BatchUpdateContentPopularity: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                   ex.Detail.ErrCode, ex.Detail.Message);
                        // The return runs inside the catch, so the finally block still closes svc,
                        // and the final 100 percent is never written.
                        return;
                    }
                    catch (System.ServiceModel.FaultException<ContentFault> ex)
                    {
                        CleanupContentJob(jobType, string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));
                        Log.LogErr("BatchUpdateContentPopularity: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                   ex.Detail.ErrCode, ex.Detail.Message);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Handles everything else, such as a failure creating the client, and ends
                        // the job with the exception attached.
                        CleanupContentJob(jobType, ex: ex);
                        Log.LogException(ex, "BatchUpdateContentPopularity: Unexpected exception, msg={0}", ex.Message);
                        return;
                    }
                    finally
                    {
                        Close(svc);
                    }
                });
                jobThread.Start();
            }
            catch (Exception ex)
            {
                CleanupContentJob(jobType, ex: ex);
                Log.LogException(ex, "BatchUpdateContentPopularity: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown,
                    "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchUpdateContentPopularity() with content id count = \"{0}\", language = \"{1}\", updatedPopularity = \"{2}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, updatedPopularity);
            return this.ContentJobStatus();
        }
        /// <summary>
        /// Gives every listed item the GROUP6 classification group6Value, then removes the other
        /// GROUP6 values that the add reports for that item. It runs as a background job with the
        /// same status reporting as the other batch methods.
        /// </summary>
        public Data BatchUpdateContentGroup6(string languageStr, string[] contentIds, string group6Value)
        {
            Log.LogDebug("Entering BatchUpdateContentGroup6() with content id count = \"{0}\", language = \"{1}\", group6Value = {2}.",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, QuotedStringOrNull(group6Value));
	    
            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchUpdateContentGroup6: no content ids were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no content ids were provided");
            }
            int nullIds = contentIds.Count(x => string.IsNullOrEmpty(x));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchUpdateContentGroup6: {0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                "{0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
            }
            // A single value is expected here, and an empty one is rejected.
            if (string.IsNullOrEmpty(group6Value))
            {
                Log.LogConcern("BatchUpdateContentGroup6: no classification values were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no classification values were provided");
            }

            RpContentService.Language language = ConvertLanguage(languageStr, true);
            // The job type text differs from the method name; this text is what
            // PrepareForContentJob, CleanupContentJob and the started message receive.
            const string jobType = "Batch Add Content Attribute";
            PrepareForContentJob(jobType);
            try
            {
                Thread jobThread = new Thread(() =>
                {
                    RpContentService.ContentServiceClient svc = null;
                    try
                    {
                        double origCount = contentIds.Length;
                        double modifiedCount = 0;

                        Log.LogInfo("Starting BatchUpdateContentGroup6");
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusMessage = "Batch Add Content Attribute started";
                        }
                        string superSubmitterId = SuperSubmitterId;
                        svc = new RpContentService.ContentServiceClient();
                        // Built once. GroupingType is the enum name of GROUP6, the same string
                        // used below to filter the classifications the add returns.
                        var cls = new Velneto.RetailPlatform.ContentService.ServiceRef.Classification()
                        {
                            GroupingType = Velneto.RetailPlatform.ContentService.ServiceRef.ClassificationDimension.GROUP6.ToString(),
                            Id = group6Value
                        };
                        foreach (var contentId in contentIds)
                        {
                            lock (mContentJobStatusLockObject)
                            {
                                ContentServiceImpl.mContentJobStatusMessage2 = string.Format("Adding {0} - {1} to {2}", "Group6", group6Value, contentId);
                                ContentServiceImpl.mContentJobStatusPercentage = (modifiedCount / origCount) * 100.0;
                            }
                            try
                            {
                                // The add comes first, and its returned content info serves as the
                                // item's current classification list, so the removals below work
                                // from the state the service reports after the add.
                                var ci = svc.AddContentInfoClassification(superSubmitterId, language, contentId, cls);
                                // Keeps only GROUP6 entries. If the service returns no
                                // classifications, the list stays null and nothing is removed.
                                List<Velneto.RetailPlatform.ContentService.ServiceRef.Classification> classifications = ci.Classifications == null ? null : ci.Classifications.Where(x => x.GroupingType == Velneto.RetailPlatform.ContentService.ServiceRef.ClassificationDimension.GROUP6.ToString()).ToList();
                                // Example: an item holding GROUP6 values A and C, given B, returns
                                // A, B and C after the add. Dropping every B entry leaves A and C,
                                // which the loop below deletes.
                                classifications?.RemoveAll(x => x.Id == group6Value); //don't remove what we just added
                                if (classifications != null && classifications.Count > 0)
                                {
                                    foreach (Velneto.RetailPlatform.ContentService.ServiceRef.Classification toVerify in classifications)
                                    {
                                        // One removal call per other value. If one of them faults,
                                        // the add and any earlier removals for this item are not
                                        // reversed.
                                        svc.RemoveContentInfoClassification(superSubmitterId, language, contentId, toVerify);
                                    }
                                }
                                // An item counts as done only after its add and all its removals
                                // have returned.
                                modifiedCount = modifiedCount + 1;
                            }
                            catch (System.ServiceModel.FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
                            {
                                // A service fault ends the job at this item. The error code only
                                // picks the text handed to CleanupContentJob, and codes without
                                // their own case pass the exception itself.
                                if (ex.Detail.ErrCode == Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceError.UnrecognizedGroupName)
                                {
                                    CleanupContentJob(jobType, string.Format("Unrecognized Group: {0}", group6Value));
                                }
                                else if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.UnrecognizedClassification)
                                {
                                    CleanupContentJob(jobType, string.Format("Invalid classification: {0} - {1}", Velneto.RetailPlatform.ContentService.ServiceRef.ClassificationDimension.GROUP6.ToString(), group6Value));
                                }
                                else if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.ClassificationNotFound)
                                {
                                    CleanupContentJob(jobType, string.Format("Invalid classification: {0} - {1}", Velneto.RetailPlatform.ContentService.ServiceRef.ClassificationDimension.GROUP6.ToString(), group6Value));
                                }
                                else
                                {
                                    CleanupContentJob(jobType, ex: ex);
                                }
                                Log.LogErr("BatchUpdateContentGroup6: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                           ex.Detail.ErrCode, ex.Detail.Message);
                                return;
                            }
                            catch (System.ServiceModel.FaultException<ContentFault> ex)
                            {
                                // Here a ContentFault-typed fault is reported as formatted text,
                                // whereas the linked removal passes it on as the exception.
                                CleanupContentJob(jobType, string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));
                                Log.LogErr("BatchUpdateContentGroup6: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                           ex.Detail.ErrCode, ex.Detail.Message);
                                return;
                            }
                        }
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusPercentage = 100.0;
                        }
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchUpdateContentGroup6");
                    }
                    catch (Exception ex)
                    {
                        CleanupContentJob(jobType, ex: ex);
                        Log.LogException(ex, "BatchUpdateContentGroup6: Unexpected exception, msg={0}", ex.Message);
                    }
                    finally
                    {
                        Close(svc);
                    }
                });
                jobThread.Start();
            }
            catch (Exception ex)
            {
                CleanupContentJob(jobType, ex: ex);
                Log.LogException(ex, "BatchUpdateContentGroup6: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown,
                    "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchUpdateContentGroup6() with content id count = \"{0}\", language = \"{1}\", group6Value = {2}.",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, QuotedStringOrNull(group6Value));

            return this.ContentJobStatus();
        }
        /// <summary>
        /// Sets the same expiration date on every listed item with one service call per id. It runs
        /// as a background job with the same status reporting and error endings as the popularity
        /// update.
        /// </summary>
        public Data BatchUpdateContentExpirationDate(string languageStr, string[] contentIds, DateTime? expirationDate)
        {
            Log.LogDebug("Entering BatchUpdateContentExpirationDate() with content id count = \"{0}\", language = \"{1}\", expirationDate = \"{2}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, expirationDate);

            if (contentIds == null || contentIds.Length == 0)
            {
                Log.LogConcern("BatchUpdateContentExpirationDate: no content ids were provided");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                    "no content ids were provided");
            }
            int nullIds = contentIds.Count(x => string.IsNullOrEmpty(x));
            if (nullIds > 0)
            {
                Log.LogConcern("BatchUpdateContentExpirationDate: {0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
                ContentFault.Throw(ErrorClass.ClientError, ErrorCode.SummaryContentIdMissing,
                "{0} provided content id{1} {2} null", nullIds, (nullIds > 1) ? "s" : "", (nullIds > 1) ? "were" : "was");
            }
            // expirationDate is not checked, so a null value passes validation and is sent to the
            // service as it is.
            RpContentService.Language language = ConvertLanguage(languageStr, true);
            const string jobType = "Batch Update Content Expiration Date";
            PrepareForContentJob(jobType);
            try
            {
                Thread jobThread = new Thread(() =>
                {
                    RpContentService.ContentServiceClient svc = null;
                    try
                    {
                        double origCount = contentIds.Length;
                        double modifiedCount = 0;

                        Log.LogInfo("Starting BatchUpdateContentExpirationDate");
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusMessage = "Batch Update Content Expiration Date started";
                        }
                        svc = new RpContentService.ContentServiceClient();
                        string superSubmitterId = SuperSubmitterId;
                        foreach (var contentId in contentIds)
                        {
                            lock (mContentJobStatusLockObject)
                            {
                                ContentServiceImpl.mContentJobStatusMessage2 = string.Format("Updating Expiration Date to {0}", contentId);
                                ContentServiceImpl.mContentJobStatusPercentage = (modifiedCount / origCount) * 100.0;
                            }
                            // As with popularity, there is no per-item try, so the first exception
                            // stops the loop and later ids are not attempted.
                            svc.UpdateContentInfoExpirationDate(superSubmitterId, language, contentId, expirationDate);
                            modifiedCount = modifiedCount + 1;
                        }
                        lock (mContentJobStatusLockObject)
                        {
                            ContentServiceImpl.mContentJobStatusPercentage = 100.0;
                        }
                        CleanupContentJob(jobType);
                        Log.LogInfo("Finished BatchUpdateContentExpirationDate");
                    }
                    catch (System.ServiceModel.FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
                    {
                        CleanupContentJob(jobType, string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));
                        Log.LogErr("BatchUpdateContentExpirationDate: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                   ex.Detail.ErrCode, ex.Detail.Message);
                        return;
                    }
                    catch (System.ServiceModel.FaultException<ContentFault> ex)
                    {
                        CleanupContentJob(jobType, string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));
                        Log.LogErr("BatchUpdateContentExpirationDate: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                                   ex.Detail.ErrCode, ex.Detail.Message);
                        return;
                    }
                    catch (Exception ex)
                    {
                        CleanupContentJob(jobType, ex: ex);
                        Log.LogException(ex, "BatchUpdateContentExpirationDate: Unexpected exception, msg={0}", ex.Message);
                        return;
                    }
                    finally
                    {
                        Close(svc);
                    }
                });
                jobThread.Start();
            }
            catch (Exception ex)
            {
                CleanupContentJob(jobType, ex: ex);
                Log.LogException(ex, "BatchUpdateContentExpirationDate: Unexpected exception, msg={0}", ex.Message);
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown,
                    "Unexpected exception");
            }

            Log.LogDebug("Exiting BatchUpdateContentExpirationDate() with content id count = \"{0}\", language = \"{1}\", expirationDate = \"{2}\".",
                             (contentIds != null) ? contentIds.Length : 0, languageStr, expirationDate);
            return this.ContentJobStatus();
        }
        /// <summary>
        /// Fetches the classifications of one content item on the calling thread, with no job
        /// involved, and wraps the answer in a ContentResults holding that single entry. It returns
        /// null when the service returns nothing.
        /// </summary>
        public ContentResults GetContentClassifications(string contentId, string languageStr)
        {
            Log.LogDebug("Entering GetContentClassifications() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);

            VelnetoRSSWebServicesSchema.ContentResults contentDetail = null;
            RpContentService.ContentServiceClient svc = null;
            try
            {
                // Null and empty ids are checked separately so the fault message says which one
                // was sent. Both use ContentIdMissing rather than the SummaryContentIdMissing code
                // of the batch methods.
                if (contentId == null)
                {
                    Log.LogConcern("GetContentClassifications: null content id");
                    ContentFault.Throw(ErrorClass.ClientError, ErrorCode.ContentIdMissing, "null content id");
                }

                if (contentId.Length == 0)
                {
                    Log.LogConcern("GetContentClassifications: empty content id");
                    ContentFault.Throw(ErrorClass.ClientError, ErrorCode.ContentIdMissing, "empty content id");
                }

                // Passes false as the second argument, where every batch method passes true.
                RpContentService.Language language = ConvertLanguage(languageStr, false);
                string superSubmitterId = SuperSubmitterId;

                svc = new RpContentService.ContentServiceClient();
                
                var ci = svc.GetContentClassifications(superSubmitterId, language, contentId);
                // A null answer skips building a result, so the method returns null rather than an
                // empty ContentResults.
                if (ci != null)
                {
                    contentDetail = new VelnetoRSSWebServicesSchema.ContentResults();
                    contentDetail.Contents = new VelnetoRSSWebServicesSchema.ContentDescriptions();
                    // Count and offset are fixed at 1 and 0 because the result holds exactly the
                    // one entry added below.
                    contentDetail.ContentCount = 1;
                    contentDetail.StartingOffset = 0;

                    var item = PopulateContentResult(ci);
                    contentDetail.Contents.Add(item);
                }
            }
            catch (System.ServiceModel.FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                Log.LogErr("GetContentClassifications: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                           ex.Detail.ErrCode, ex.Detail.Message);
                // ThrowAsContentFault receives the content id and null; the return null after it
                // matters only if that call returns.
                this.ThrowAsContentFault(ex, contentId, null);
                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                // Faults already of the ContentFault type, such as those the validation checks may
                // raise, are rethrown unchanged. This keeps the general handler below from turning
                // them into an Unknown fault.
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "GetContentClassifications: Unexpected exception, msg={0}", ex.Message);
                // Any other failure reaches the caller only as an Unknown fault with a generic
                // message; the details go to the log.
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Unexpected exception");
            }
            finally
            {
                // Also runs when validation fails before the client exists, in which case svc is
                // null.
                Close(svc);
            }

            Log.LogDebug("Leaving GetContentClassifications() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);
            return contentDetail;
        }
    }
}
