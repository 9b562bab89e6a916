// Stand-in for the platform's ContentFault (Velneto.RetailPlatform.ContentService): the fault detail this service raises, with its error classes and codes.
using System.ServiceModel;

namespace Velneto.RetailPlatform.ContentService
{
    /// <summary>
    /// Fault detail sent to the service's callers as FaultException&lt;ContentFault&gt;.
    /// </summary>
    public class ContentFault
    {
        /// <summary>
        /// Broad class of the error.
        /// </summary>
        public ErrorClass ErrClass { get; set; }

        /// <summary>
        /// The specific error.
        /// </summary>
        public ErrorCode ErrCode { get; set; }

        /// <summary>
        /// Text for the caller; also the fault reason.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Always throws FaultException&lt;ContentFault&gt;. The message is format filled with
        /// args; with no args the format is taken as the message unchanged.
        /// </summary>
        public static void Throw(ErrorClass errorClass, ErrorCode errorCode, string format, params object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            ContentFault fault = new ContentFault { ErrClass = errorClass, ErrCode = errorCode, Message = message };
            throw new FaultException<ContentFault>(fault, new FaultReason(message ?? errorCode.ToString()));
        }

        /// <summary>
        /// Always throws a FaultException&lt;ContentFault&gt; for an unexpected error.
        /// </summary>
        public static void Throw()
        {
            Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Unexpected exception");
        }
    }

    /// <summary>
    /// Broad class of a ContentFault. Every spelling the service code uses is a member of its own.
    /// </summary>
    public enum ErrorClass
    {
        Undefined,
        Application,
        CALLER_ERROR,
        Client,
        ClientError,
        Concern,
        Content,
        DeveloperError,
        Downstream,
        Error,
        ExternalServiceError,
        GENERAL,
        INTERNAL,
        INTERNAL_ERROR,
        INVALID_ARGUMENT,
        INVALID_DATA,
        IndeterminateError,
        Internal,
        InternalError,
        InvalidInput,
        InvalidParameter,
        InvalidRequest,
        MalformedData,
        Param,
        Precondition,
        PrimaryError,
        Receiver,
        Request,
        SecondaryError,
        Sender,
        Server,
        System,
        UNKNOWN_CLASS,
        USER,
        Unexpected,
        Unknown
    }

    /// <summary>
    /// The specific error of a ContentFault. Every spelling the service code uses is a member of
    /// its own.
    /// </summary>
    public enum ErrorCode
    {
        Success,
        ArgumentValueProblem,
        BAD_FILTER_SPECIFICATION,
        CANNOT_CREATE_DESIGN,
        CLIENT_ARG_ERROR,
        COLLECTION_ALREADY_EXISTS,
        CONTENT_ID_NOT_RECOGNIZED,
        ContentAttributeInvalid,
        ContentAttributeUnrecognized,
        ContentIdMissing,
        ContentSubAttributeUnrecognized,
        DESIGN_TYPE_NOT_RECOGNIZED,
        Data_NotFound,
        ErrorReadingConfigurationValues,
        FAULTED,
        FilterListCompileFailed,
        FilterString,
        GENERIC_INVALID_USER,
        GeneralFailure,
        GroupNotSupported,
        INTERNAL_ERROR,
        INVALID_ARGUMENT,
        INVALID_FILTER,
        INVALID_INFO,
        INVALID_STARTING_INDEX_FOR_RETURNING_RESULTS,
        INVALID_VALUE_FOR_NUMBER_OF_RESULTS,
        InternalError,
        InternalSystemError,
        Internal_Error,
        InvalidArgument,
        InvalidContentId,
        InvalidCount,
        InvalidDesignType,
        InvalidFilter,
        InvalidFilterString,
        InvalidId,
        InvalidInput,
        InvalidLanguage,
        InvalidMotif,
        InvalidOffset,
        InvalidParameter,
        InvalidPopularityValue,
        InvalidRequest,
        InvalidSearchId,
        InvalidStartingOffset,
        InvalidTranslation,
        Invalid_Parameter,
        LanguageNotSupported,
        MissingMotif,
        NULL_CALENDAR_ID,
        NULL_CONTENT_ID,
        NULL_THEME_ID,
        None,
        NullContentClassificationType,
        NullContentId,
        OperationInProgress,
        ParamMissing,
        ParamOotBounds,
        ParameterIsNull,
        ProductNotFound,
        RequiredParameterMissing,
        SUBMITTER_ID_NOT_RECOGNIZED,
        SummaryContentIdMissing,
        System_Validation,
        UNKNOWN_CODE,
        UNSPECIFIED,
        UnableToGetAsset,
        UncategorizedError,
        Undefined,
        Unexpected,
        UnexpectedException,
        UnexpectedResults,
        Unknown,
        UnknownError
    }
}
