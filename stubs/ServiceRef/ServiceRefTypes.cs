// Stand-in for the platform's content-service reference types (Velneto.RetailPlatform.ContentService.ServiceRef): the data the back-end content service takes and returns.
using System;
using System.Collections.Generic;

namespace Velneto.RetailPlatform.ContentService.ServiceRef
{
    #region Enums

    /// <summary>
    /// Language of a request or of content. LCN members carry their Windows LCID, and that number
    /// is the language code stored in the DLX database (Translation.LanguageCode). The members
    /// below 1000 are markers, each a member of its own.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// No language given; what GetFilterLanguage answers when no filter names a language.
        /// </summary>
        Unspecified = 0,
        all = 1,
        All = 2,
        unknown = 3,
        Unknown = 4,
        Default = 5,
        AutomaticClientApplication = 6,
        ZUL_IGNORED = 7,
        Any = 8,
        LanguageIndependent = 9,
        EnUS = 10,
        English = 11,
        de_DE = 1031,
        en_US = 1033,
        fr_FR = 1036,
        en_GB = 2057,
        es_MX = 2058,
        es_ES = 3082,
        fr_CA = 3084,
        en_CA = 4105
    }

    /// <summary>
    /// What a filter, group or design reference is about. Values from 100 up are DesignUsageType
    /// values cast to GroupingType (see DesignUsageType), named here too so that a design
    /// reference can travel over SOAP.
    /// </summary>
    public enum GroupingType
    {
        USAGE,
        MEDIA_TYPE,
        Class,
        RECIPE_TYPE,
        Designer,
        DESIGNER_NAME,
        Vendor,
        VENDOR_NAME,
        Width,
        CONTENT_WIDTH,
        Height,
        CONTENT_HEIGHT,
        AspectRatio,
        ASPECT_RATIO,
        IMAGE_HOLES,
        BULK_AVAILABLE,
        Language,
        RECIPE_FLA,
        Group0,
        Group1,
        Group2,
        Group3,
        Group4,
        Group5,
        Group6,
        Group7,
        Group8,
        CONTENT_SIZE,
        CONTENT_TYPE,
        CONTENT_SUBTYPE,
        CONTENT_DESIGN,
        CONTENT_COLLECTION,
        CONTENT_SCENE,
        CONTENT_GENDER,
        CONTENT_AGE,
        ICON_TYPE,
        ZONE,
        Product,
        PRODUCT,
        ProductCode,
        MarketingProductCategory,
        Design,
        CONTENT_DESIGN_TYPE,
        AFTERCARD,
        ENHANCEMENT,
        RETAIL_SITE,
        COUNTRY,
        LAYOUT = (int)DesignUsageType.LAYOUT,
        DesignPortal = (int)DesignUsageType.DesignPortal,
        ThirdPartyForOnlineEvent = (int)DesignUsageType.ThirdPartyForOnlineEvent,
        Transaction = (int)DesignUsageType.Transaction,
        CreativeDesign = (int)DesignUsageType.CreativeDesign
    }

    /// <summary>
    /// Classification dimensions; the name is what Classification.GroupingType holds.
    /// </summary>
    public enum ClassificationDimension
    {
        GROUP6
    }

    /// <summary>
    /// Parts of a content item a content query may leave out.
    /// </summary>
    [Flags]
    public enum Omit
    {
        Groups = 1,
        Details = 2,
        Glyphs = 4,
        Designs = 8,
        Filters = 16,
        MetaData = 32,
        PricingInformation = 64,
        ProductInformation = 128
    }

    /// <summary>
    /// Order of a content query's results.
    /// </summary>
    public enum SortType
    {
        Unspecified
    }

    /// <summary>
    /// Resolution of the assets asked for.
    /// </summary>
    public enum Resolution
    {
        LowResolution,
        MediumResolution,
        Full
    }

    /// <summary>
    /// Kind of an asset file.
    /// </summary>
    public enum AssetType
    {
        Layout,
        MP3
    }

    /// <summary>
    /// Error codes of a ContentServiceFault. Every spelling the service code uses is a member of
    /// its own.
    /// </summary>
    public enum ContentServiceError
    {
        NotFound,
        InvalidContentIDInRequest,
        InvalidSessionID,
        UsernameNull,
        ContentTypeUnrecognized,
        SQLException,
        SQLBadParam,
        SessionExpired,
        RequestExceptionServiceOverloaded,
        UnsupportedQuery,
        PasswordNull,
        ThumbnailNotRegistered,
        DataStoreNotSpecified,
        InvalidValueLengthLimit,
        BAD_FILTER,
        INVALID_FILTERSTRING,
        InvalidFilter,
        InValidSearchFilter,
        Request_Invalid,
        garbageInput,
        InputParameterErrors,
        UnrecognizedGroup,
        UnrecognizedGroupName,
        UnrecognizedSubGroupNameForGroupName,
        UnrecognizedClassification,
        UnrecognizedLanguage,
        InvalidGroupingAndValueMismatchRequest,
        InvalidClassification,
        ClassificationNotFound,
        ClassificationValidationFailed,
        DatabaseGroupNotFoundError,
        DatabaseUnrecognizedClassificationError
    }

    #endregion

    #region Faults, filters and content

    /// <summary>
    /// Fault detail raised by the content service as FaultException&lt;ContentServiceFault&gt;.
    /// </summary>
    public class ContentServiceFault
    {
        public ContentServiceError ErrCode { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// One condition of a content query: content whose Grouping has the value Id.
    /// </summary>
    public class Filter
    {
        public GroupingType Grouping { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// A classification of a content item: a dimension name and a value.
    /// </summary>
    public class Classification
    {
        public string GroupingType { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// A design a content item is assigned to.
    /// </summary>
    public class DesignRef
    {
        public string Identifier { get; set; }
        public GroupingType GroupingType { get; set; }
    }

    /// <summary>
    /// Description of one content item.
    /// </summary>
    public class ContentInfo
    {
        public string Id { get; set; }
        public string LocalizedName { get; set; }
        public string GlyphURL { get; set; }
        public string Usage { get; set; }
        public string Vendor { get; set; }
        public string Class { get; set; }
        public string Designer { get; set; }
        public int NumAssetGroups { get; set; }
        public bool BearsRoyalty { get; set; }
        public int Popularity { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int ImageHoleCount { get; set; }
        public int MatchingContainedContentCount { get; set; }
        public bool BulkAvailable { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string[] ProductIdentifiers { get; set; }

        /// <summary>
        /// Language names (Language members) the content exists in.
        /// </summary>
        public string[] SupportedLanguages { get; set; }
        public string[] RetailSites { get; set; }
        public string[] CountryCodes { get; set; }
        public string[] ContentCollections { get; set; }
        public Classification[] Classifications { get; set; }

        /// <summary>
        /// Linked classifications: each entry is a main classification followed by its sub
        /// classification.
        /// </summary>
        public Classification[][] LinkedClassifications { get; set; }
        public DesignRef[] Designs { get; set; }
    }

    /// <summary>
    /// One page of a content query.
    /// </summary>
    public class GetContentResponse
    {
        /// <summary>
        /// Number of items matching the query, over all pages.
        /// </summary>
        public int AvailableContentCount { get; set; }
        public int StartingIndex { get; set; }
        public ContentInfo[] Content { get; set; }
    }

    /// <summary>
    /// One value of a grouping among the content matching a query.
    /// </summary>
    public class GroupInfo
    {
        public string Id { get; set; }
        public string LocalizedName { get; set; }
        public int ContentCount { get; set; }
        public string GlyphURL { get; set; }
        public GroupingType Grouping { get; set; }
    }

    /// <summary>
    /// Groups of the content matching a query.
    /// </summary>
    public class GetGroupsResponse
    {
        public int ContentCount { get; set; }
        public GroupInfo[] Groups { get; set; }
    }

    #endregion

    #region Assets

    /// <summary>
    /// One asset file of a content item.
    /// </summary>
    public class AssetInfo
    {
        public AssetType Type { get; set; }
        public string Description { get; set; }
        public string URL { get; set; }
        public string LocalFilename { get; set; }
    }

    /// <summary>
    /// The asset files of one asset group of a content item.
    /// </summary>
    public class AssetGroup
    {
        public AssetInfo[] AssetInfos { get; set; }
    }

    /// <summary>
    /// Assets of a content item, one entry per asset group.
    /// </summary>
    public class GetAssetsResponse
    {
        public AssetGroup[] Assets { get; set; }
    }

    #endregion

    #region Search starters

    /// <summary>
    /// A search starter: a named, stored filter string.
    /// </summary>
    public class ContentSearchStarterInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string GlyphURL { get; set; }
        public string ShortDescTextFile { get; set; }
        public string LongDescTextFile { get; set; }
        public string SearchFilterString { get; set; }
        public Language Language { get; set; }
        public int RollOnDayOfYear { get; set; }
        public int RollOffDayOfYear { get; set; }
        public bool? isEnabled { get; set; }
    }

    /// <summary>
    /// A content category with its search starters.
    /// </summary>
    public class ContentCategorySearchStarterInfo
    {
        public int ContentCategoryId { get; set; }
        public string ContentCategoryName { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public ContentSearchStarterInfo[] ContentSearchStarterInfos { get; set; }
    }

    /// <summary>
    /// Link of a search starter to a content category.
    /// </summary>
    public class CategoryToSSXref
    {
        public int CategoryId { get; set; }
        public int StarterId { get; set; }
        public int SortOrder { get; set; }
        public bool? IsEnabled { get; set; }
        public bool? IsEnabledAfterRolloff { get; set; }
    }

    /// <summary>
    /// Link of a submitter to a content category.
    /// </summary>
    public class SubmitterToCategoryXRef
    {
        public string SubmitterId { get; set; }
        public int CategoryId { get; set; }
        public int SortOrder { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Link of a submitter to a search starter (the service code only builds empty lists of it).
    /// </summary>
    public class SubmitterToSSXRef
    {
    }

    /// <summary>
    /// Everything a client needs to show search starters by category.
    /// </summary>
    public class CategorizedContentSearchStartersPkg
    {
        /// <summary>
        /// True when the caller's version is current; the collections are then left out.
        /// </summary>
        public bool NotModified { get; set; }
        public string VersionToken { get; set; }
        public ContentCategorySearchStarterInfo[] ContentCategories { get; set; }
        public ContentSearchStarterInfo[] SearchStarters { get; set; }
        public CategoryToSSXref[] CategoryToSSMap { get; set; }
        public SubmitterToCategoryXRef[] SubmitterToCategoryMap { get; set; }
        public SubmitterToSSXRef[] SubmitterToSSMap { get; set; }

        /// <summary>
        /// Language code, then lookup key, then translated text.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> TranslatedStrings { get; set; }
    }

    /// <summary>
    /// The categorized search-starter package.
    /// </summary>
    public class GetCategorizedSearchStartersPkgResponse
    {
        public CategorizedContentSearchStartersPkg Package { get; set; }
    }

    /// <summary>
    /// Search starters of a submitter.
    /// </summary>
    public class GetContentSearchStartersResponse
    {
        public ContentSearchStarterInfo[] ContentSearchStarterInfos { get; set; }
    }

    /// <summary>
    /// Content categories of a submitter, each with its search starters.
    /// </summary>
    public class GetContentCategorySearchStartersResponse
    {
        public ContentCategorySearchStarterInfo[] ContentCategorySearchStarterInfos { get; set; }
    }

    #endregion
}
