/*
 * Wraps a remote content service for six single-item edits: adding or removing one classification,
 * adding or removing a linked classification pair, refreshing a content item's updated date, and
 * updating its expiration date. Every public method follows the same sequence. It validates the
 * content id and any classification types, converts the language and calls PrepareForContentJob.
 * It then sets the shared job status message under mContentJobStatusLockObject, opens a
 * ContentServiceClient, makes one remote call, and wraps the returned ContentInfo into a one-item
 * ContentResults through PopulateContentResult. CleanupContentJob ends the job on success and in
 * every catch clause, and Close releases the client in finally. Remote faults become ContentFault
 * errors, with some known service error codes mapped to specific ErrorCode values.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using System.ServiceModel;

using Velneto.RetailPlatform.CommonDefs;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentServiceSchema;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using Velneto.RetailPlatform.Styles;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using VelnetoRSSWebServices.Caching;
using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;

using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        #region Public Methods

        /// <summary>
        /// Attaches one classification, given as a grouping type plus an id, to a content item in
        /// one language. It returns that item as the service reports it after the change, or null
        /// when the service returns no item.
        /// </summary>
        public ContentResults AddContentClassification(string languageStr, string contentId, string classificationType, string classificationValue)
        {
            // The entry and exit debug lines bracket the whole operation. The exit line is written
            // only when no fault leaves the method.
            Log.LogDebug("Entering AddContentClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\".",
               contentId, languageStr, classificationType, classificationValue);

            // Null and empty ids are checked separately so the log line and fault text say which
            // case occurred; both use ErrorCode.NullContentId. These checks run before
            // PrepareForContentJob, so a rejected request never starts a job and needs no cleanup.
            if (contentId == null)
            {
                Log.LogConcern("AddContentClassification: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("AddContentClassification: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            // Only the classification type is required. classificationValue is not checked here
            // and is passed on as given, so a null or empty value reaches the remote call
            // unchanged.
            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty classification type");
            }

            // The second argument is true in all four classification methods and false in the two
            // date methods.
            Language language = ConvertLanguage(languageStr, true);

            // The name is kept in a local so PrepareForContentJob and every CleanupContentJob call
            // below receive the identical string.
            string jobName = "Add Specific Content Attribute";

            PrepareForContentJob(jobName);

            // result stays null unless the service returns an updated item, and in that case null
            // is what the caller gets back.
            ContentResults result = null;
            // Declared outside the try so the finally block can reach it. If the failure happened
            // before construction, the variable is still null when it is handed to Close.
            ContentServiceClient contentServiceClient = null;

            try
            {
                // Pairs the grouping type with the value as its Id; for example, type Season with
                // value Winter becomes GroupingType Season, Id Winter.
                ServiceRef.Classification classification = new ServiceRef.Classification { GroupingType = classificationType, Id = classificationValue };
                // The submitter id is read once into a local and sent as the submitter for the
                // remote call.
                string superSubmitterId = this.SuperSubmitterId;

                // mContentJobStatusMessage is a shared field, so it is written only while holding
                // mContentJobStatusLockObject.
                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Add Specific Content Attribute started";
                }

                // A new client is created for each call and released in the finally block,
                // whatever the outcome.
                contentServiceClient = new ContentServiceClient();

                // One remote call makes the whole change. Its return value is the content item as
                // it stands after the update.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.AddContentInfoClassification(superSubmitterId, language, contentId, classification);

                // Builds a one-item page: ContentCount 1 and StartingOffset 0 describe exactly the
                // single ContentDescription that PopulateContentResult makes from the returned
                // item.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                // Success cleanup is the last step of the try. If PopulateContentResult throws
                // first, the general catch does the cleanup instead, so it happens once either
                // way.
                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // This is a typed fault from the remote service. The job is cleaned up with the
                // exception first, then the service error code and message are logged before
                // translation.
                CleanupContentJob(jobName, ex: ex);

                Log.LogErr("AddContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                // Known service codes map to specific ErrorCode values; for instance,
                // UnrecognizedGroupName becomes ContentAttributeUnrecognized with
                // classificationValue in the message. UnrecognizedClassification and
                // UnrecognizedLanguage report both the type and the value.
                if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeUnrecognized, "Unrecognized group id: {0}", classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeInvalid, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedLanguage)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.InvalidLanguage, "Invalid language: {0} - {1}",
                       classificationType, classificationValue);
                }
                else
                {
                    // Any other service code goes to ThrowAsContentFault with the content id. A
                    // fault raised inside this catch block is not matched by the later catch
                    // clauses of the same try, because C# only routes exceptions thrown from the
                    // try block itself to them, so cleanup is not repeated.
                    ThrowAsContentFault(ex, contentId: contentId);
                }

                // The method ends here with null if control comes back from the translation calls
                // above.
                return null;
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault raised during the try is passed on after the job is cleaned up,
                // without translation.
                CleanupContentJob(jobName, ex: ex);

                throw ex;
            }
            catch (Exception ex)
            {
                // Anything else is logged with the full exception and replaced by a generic
                // System-class Unexpected fault. The returned fault carries only the text
                // "Unexpected exception", so the details stay in the log.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "AddContentClassification: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // Runs on success and after every catch, including when a catch raises a new
                // fault.
                Close(contentServiceClient);
            }

            Log.LogDebug("Exiting AddContentClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\".",
               contentId, languageStr, classificationType, classificationValue);

            // Null when the service returned no updated item; otherwise a one-item result.
            return result;
        }

        /// <summary>
        /// Adds a classification together with a linked subclassification, sent as one ordered
        /// pair. It returns the updated item in the same one-item form as AddContentClassification,
        /// or null when the service returns none.
        /// </summary>
        public ContentResults AddContentLinkedClassification(string languageStr, string contentId, string classificationType, string classificationValue,
           string subClassificationType, string subClassificationValue)
        {
            Log.LogDebug("Entering AddContentLinkedClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType=\"{4}\", subClassifcationValue=\"{5}\".",
               contentId, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValue);

            // The id checks match the single-classification methods. Both types must be non-empty,
            // but neither value is checked.
            if (contentId == null)
            {
                Log.LogConcern("AddContentLinkedClassification: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("AddContentLinkedClassification: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty classification type");
            }

            // The subclassification type gets its own check and fault text but reuses
            // NullContentClassificationType as its error code.
            if (string.IsNullOrEmpty(subClassificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty subclassification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty subclassification type");
            }

            Language language = ConvertLanguage(languageStr, true);

            ContentResults result = null;
            ContentServiceClient contentServiceClient = null;

            string jobName = "Add Specific Content Linked Attribute";

            // Validation and language conversion come before this call, so a rejected request
            // never starts a job.
            PrepareForContentJob(jobName);

            try
            {
                ServiceRef.Classification classification = new ServiceRef.Classification { GroupingType = classificationType, Id = classificationValue };
                ServiceRef.Classification subClassification = new ServiceRef.Classification { GroupingType = subClassificationType, Id = subClassificationValue };
                // The array holds exactly two entries in order, the classification first and the
                // subclassification second. For example, Category/Cards with Occasion/Birthday
                // gives groups[0] = Category:Cards and groups[1] = Occasion:Birthday.
                ServiceRef.Classification[] groups = new ServiceRef.Classification[2] { classification, subClassification };
                string superSubmitterId = this.SuperSubmitterId;

                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Add Specific Content Linked Attribute started";
                }

                contentServiceClient = new ContentServiceClient();

                // Unlike the single add, this sends the two-entry array rather than one
                // classification.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.AddContentInfoLinkedClassification(superSubmitterId, language, contentId, groups);

                // Same one-item wrapping as the single add; a null reply leaves result null.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                // Cleanup runs only after the result is built, so a failure in
                // PopulateContentResult is cleaned up by the general catch instead.
                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // The job is cleaned up before logging and translation, so it ends even though a
                // new fault is raised below.
                CleanupContentJob(jobName, ex: ex);

                Log.LogErr("AddContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                // Adds one mapping beyond the single add: UnrecognizedSubGroupNameForGroupName
                // becomes ContentSubAttributeUnrecognized and reports subClassificationValue
                // rather than classificationValue.
                if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeUnrecognized, "Unrecognized group id: {0}", classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedSubGroupNameForGroupName)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentSubAttributeUnrecognized, "Unrecognized group id: {0}",
                       subClassificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeInvalid, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedLanguage)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.InvalidLanguage, "Invalid language: {0} - {1}", classificationType,
                       classificationValue);
                }
                else
                {
                    // Unmapped service codes are translated generically with the content id
                    // attached.
                    ThrowAsContentFault(ex, contentId: contentId);
                }
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault from the try is cleaned up and passed on unchanged.
                CleanupContentJob(jobName, ex: ex);

                throw ex;
            }
            catch (Exception ex)
            {
                // Unexpected failures become a generic System fault after the full exception is
                // logged.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "AddContentLinkedClassification: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // Releases the client in every outcome, including when it was never created.
                Close(contentServiceClient);
            }

            Log.LogDebug("Exiting AddContentLinkedClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType=\"{4}\", subClassifcationValue=\"{5}\".",
               contentId, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValue);

            return result;
        }

        /// <summary>
        /// Removes one classification, given as type and id, from a content item. It uses the same
        /// validation, job handling and fault mapping as AddContentClassification and returns the
        /// item after removal, or null.
        /// </summary>
        public ContentResults RemoveContentClassification(string languageStr, string contentId, string classificationType, string classificationValue)
        {
            Log.LogDebug("Entering RemoveContentClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\".",
               contentId, languageStr, classificationType, classificationValue);

            if (contentId == null)
            {
                Log.LogConcern("RemoveContentClassification: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("RemoveContentClassification: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            // As in the add methods, only the type is required, and the value is forwarded as
            // given.
            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty classification type");
            }

            Language language = ConvertLanguage(languageStr, true);

            ContentResults result = null;
            ContentServiceClient contentServiceClient = null;

            string jobName = "Remove Specific Content Attribute";

            // The job starts only after validation passes, so early faults need no cleanup.
            PrepareForContentJob(jobName);

            try
            {
                // The classification is built exactly as in the add method, GroupingType from the
                // type and Id from the value.
                ServiceRef.Classification classification = new ServiceRef.Classification { GroupingType = classificationType, Id = classificationValue };
                string superSubmitterId = this.SuperSubmitterId;

                // The shared status message is set under the lock before the client is created.
                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Remove Specific Content Attribute started";
                }

                contentServiceClient = new ContentServiceClient();

                // The remote removal returns the content item as it stands afterwards.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.RemoveContentInfoClassification(superSubmitterId, language, contentId, classification);

                // A non-null reply becomes a one-item page at offset 0, and a null reply leaves
                // result null.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // The service fault is cleaned up with the exception and logged before
                // translation.
                CleanupContentJob(jobName, ex: ex);

                Log.LogErr("RemoveContentClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                // The same three service codes as the single add are mapped, and
                // UnrecognizedGroupName reports classificationValue.
                if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeUnrecognized, "Unrecognized group id: {0}",
                       classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeInvalid, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedLanguage)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.InvalidLanguage, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else
                {
                    // Any other code is translated generically with the content id.
                    ThrowAsContentFault(ex, contentId: contentId);
                }
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault from the try is passed on after cleanup.
                CleanupContentJob(jobName, ex: ex);

                throw ex;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged in full and replaced by a generic System fault.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "RemoveContentClassification: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // The client is released whether the call succeeded or failed.
                Close(contentServiceClient);
            }

            Log.LogDebug("Exiting RemoveContentClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\".",
               contentId, languageStr, classificationType, classificationValue);

            return result;
        }

        /// <summary>
        /// Removes a classification and linked subclassification pair, sent as the same two-entry
        /// array as the linked add. It returns the updated item or null.
        /// </summary>
        public ContentResults RemoveContentLinkedClassification(string languageStr, string contentId, string classificationType, string classificationValue,
           string subClassificationType, string subClassificationValue)
        {
            Log.LogDebug("Entering RemoveContentLinkedClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subclassificationValue = \"{5}\".",
               contentId, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValue);

            if (contentId == null)
            {
                Log.LogConcern("RemoveContentLinkedClassification: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            // Both types are required here, but neither value is checked.
            if (string.IsNullOrEmpty(classificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty classification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty classification type");
            }

            if (string.IsNullOrEmpty(subClassificationType))
            {
                Log.LogConcern("RemoveContentLinkedClassification: empty subclassification type");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentClassificationType, "empty subclassification type");
            }

            Language language = ConvertLanguage(languageStr, true);

            ContentResults result = null;
            ContentServiceClient contentServiceClient = null;

            // This name must match between the prepare call and every cleanup call, which is why
            // it is held in a local.
            string jobName = "Remove Specific Content Linked Attribute";

            PrepareForContentJob(jobName);

            try
            {
                ServiceRef.Classification classification = new ServiceRef.Classification { GroupingType = classificationType, Id = classificationValue };
                ServiceRef.Classification subClassification = new ServiceRef.Classification { GroupingType = subClassificationType, Id = subClassificationValue };
                // The order is the same as in the linked add: the classification at index 0 and
                // the subclassification at index 1.
                ServiceRef.Classification[] groups = new ServiceRef.Classification[2] { classification, subClassification };
                string superSubmitterId = this.SuperSubmitterId;

                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Remove Specific Content Linked Attribute started";
                }

                contentServiceClient = new ContentServiceClient();

                // One remote call removes the pair and returns the item afterwards.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.RemoveContentInfoLinkedClassification(superSubmitterId, language, contentId, groups);

                // Same one-item wrapping as the other methods.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // The job is cleaned up first, then the service fault is logged.
                CleanupContentJob(jobName, ex: ex);

                Log.LogErr("RemoveContentLinkedClassification: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                // Only the three codes shared with the single-classification methods are mapped. A
                // sub-group code from the service falls through to ThrowAsContentFault with the
                // content id.
                if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedGroupName)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeUnrecognized, "Unrecognized group id: {0}",
                       classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedClassification)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.ContentAttributeInvalid, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else if (ex.Detail.ErrCode == ContentServiceError.UnrecognizedLanguage)
                {
                    ContentFault.Throw(ErrorClass.Application, ErrorCode.InvalidLanguage, "Invalid classification: {0} - {1}",
                       classificationType, classificationValue);
                }
                else
                {
                    ThrowAsContentFault(ex, contentId: contentId);
                }
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault from the try is passed on after cleanup.
                CleanupContentJob(jobName, ex: ex);

                throw ex;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged and replaced by a generic System fault.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "RemoveContentLinkedClassification: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // The client is released in every outcome.
                Close(contentServiceClient);
            }

            Log.LogDebug("Exiting RemoveContentLinkedClassification() with content id = \"{0}\", language = \"{1}\", classificationType = \"{2}\", classificationValue = \"{3}\", subClassificationType = \"{4}\", subclassificationValue = \"{5}\".",
               contentId, languageStr, classificationType, classificationValue, subClassificationType, subClassificationValue);

            return result;
        }

        /// <summary>
        /// Asks the service to refresh the updated date of one content item and returns the item
        /// after the change. It takes no classification input, so only the content id is validated.
        /// </summary>
        public ContentResults RefreshContentUpdatedAt(string languageStr, string contentId)
        {
            Log.LogDebug("Entering RefreshContentUpdatedAt() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);

            if (contentId == null)
            {
                Log.LogConcern("RefreshContentUpdatedAt: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("RefreshContentUpdatedAt: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            // Passes false as the second argument, unlike the classification methods.
            Language language = ConvertLanguage(languageStr, false);

            ContentResults result = null;
            ContentServiceClient contentServiceClient = null;

            string jobName = "Refresh Specific Content Updated At";

            // As elsewhere, the job starts only after the id check passes.
            PrepareForContentJob(jobName);

            try
            {
                string superSubmitterId = this.SuperSubmitterId;

                // Here the client is created before the status message is set, the reverse of the
                // classification methods; both steps happen before the remote call.
                contentServiceClient = new ContentServiceClient();

                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Refresh Specific Content Updated At started";
                }

                // The refresh call takes only the submitter, language and content id and returns
                // the item afterwards.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.RefreshContentInfoUpdatedDate(superSubmitterId, language, contentId);

                // A non-null reply becomes a one-item page at offset 0, and a null reply leaves
                // result null.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // In the date methods, cleanup gets a formatted extraInfo string rather than the
                // exception itself. For example, code X with message Y gives "FaultException from
                // Content Service - ErrorCode = X, Message = Y".
                CleanupContentJob(jobName, extraInfo: string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message) );

                Log.LogErr("RefreshContentUpdatedAt: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                // No code-specific mapping here: every service fault goes straight to
                // ThrowAsContentFault with the content id.
                ThrowAsContentFault(ex, contentId: contentId);
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault is also described through extraInfo from its own ErrCode and
                // Message, then logged and passed on.
                CleanupContentJob(jobName, extraInfo: string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));

                Log.LogErr("RefreshContentUpdatedAt: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);

                throw ex;
            }
            catch (Exception ex)
            {
                // Only this general catch hands the exception itself to cleanup in the date
                // methods.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "RefreshContentUpdatedAt: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // The client is released whether or not the refresh succeeded.
                Close(contentServiceClient);
            }

            Log.LogDebug("Leaving RefreshContentUpdatedAt() with content id = \"{0}\", language = \"{1}\".", contentId, languageStr);

            // Null when the service returned no item; otherwise a one-item result.
            return result;
        }

        /// <summary>
        /// Sets the expiration date of one content item through the remote service and returns the
        /// updated item, or null. expirationDate is nullable and is forwarded as given, null
        /// included; no range check happens here.
        /// </summary>
        public ContentResults UpdateContentExpirationDate(string languageStr, string contentId, DateTime? expirationDate)
        {
            Log.LogDebug("Entering UpdateContentExpirationDate() with content id = \"{0}\", language = \"{1}\", expirationDate = \"{2}\".",
               contentId, languageStr, expirationDate);

            if (contentId == null)
            {
                Log.LogConcern("UpdateContentExpirationDate: null content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "null content id");
            }
            else if (contentId.Length == 0)
            {
                Log.LogConcern("UpdateContentExpirationDate: empty content id");
                ContentFault.Throw(ErrorClass.Application, ErrorCode.NullContentId, "empty content id");
            }

            // Like the refresh, this passes false as the second argument.
            Language language = ConvertLanguage(languageStr, false);

            ContentResults result = null;
            ContentServiceClient contentServiceClient = null;

            string jobName = "Update Specific Content Expiration Date";

            // The job starts only after the id check passes.
            PrepareForContentJob(jobName);

            try
            {
                string superSubmitterId = this.SuperSubmitterId;

                // The client is created before the status message, matching
                // RefreshContentUpdatedAt.
                contentServiceClient = new ContentServiceClient();

                lock (mContentJobStatusLockObject)
                {
                    mContentJobStatusMessage = "Update Specific Content Expiration Date started";
                }

                // The nullable date goes to the service unchanged along with the submitter,
                // language and content id.
                ServiceRef.ContentInfo updatedContent = contentServiceClient.UpdateContentInfoExpirationDate(superSubmitterId, language, contentId, expirationDate);

                // The returned item is wrapped as a one-item page at offset 0.
                if (updatedContent != null)
                {
                    result = new ContentResults();
                    result.Contents = new ContentDescriptions();
                    result.ContentCount = 1;
                    result.StartingOffset = 0;
                    ContentDescription afterUpdateContent = PopulateContentResult(updatedContent);
                    result.Contents.Add(afterUpdateContent);
                }

                CleanupContentJob(jobName);
            }
            catch (FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> ex)
            {
                // The service fault is summarised into extraInfo for cleanup, logged, and then
                // translated generically.
                CleanupContentJob(jobName, extraInfo: string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));

                Log.LogErr("UpdateContentExpirationDate: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);
                
                ThrowAsContentFault(ex, contentId: contentId);
            }
            catch (FaultException<ContentFault> ex)
            {
                // A ContentFault is summarised the same way from its own code and message before
                // being passed on.
                CleanupContentJob(jobName, extraInfo: string.Format("FaultException from Content Service - ErrorCode = {0}, Message = {1}", ex.Detail.ErrCode, ex.Detail.Message));

                Log.LogErr("UpdateContentExpirationDate: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                   ex.Detail.ErrCode, ex.Detail.Message);
                
                throw ex;
            }
            catch (Exception ex)
            {
                // Unexpected failures are cleaned up with the exception, logged in full, and
                // replaced by a generic System fault.
                CleanupContentJob(jobName, ex: ex);

                Log.LogException(ex, "UpdateContentExpirationDate: Unexpected exception, msg={0}",
                   ex.Message);
                ContentFault.Throw(ErrorClass.System, ErrorCode.Unexpected, "Unexpected exception");
            }
            finally
            {
                // Releases the client in every outcome.
                Close(contentServiceClient);
            }

            Log.LogDebug("Leaving UpdateContentExpirationDate() with content id = \"{0}\", language = \"{1}\", expirationDate = \"{2}\".",
               contentId, languageStr, expirationDate);

            // Null when the service returned no updated item.
            return result;
        }


        #endregion // Public Methods

    } // class ContentServiceImpl

} // namespace RpContentServiceImpl
