/*
 * Declares the WCF contract that the console host serves: Program.Open adds one BasicHttpBinding
 * endpoint for IContentServiceImpl, and ContentService takes every operation body from
 * ContentServiceImpl. The interface holds no logic, only the shape of the SOAP messages. Method
 * names become operation names and actions, and parameter names and order become the request and
 * response elements, so renaming, retyping or reordering any of them breaks clients built from the
 * published WSDL. The ContentInfo and ContentSearchStarterInfo aliases are resolved before types
 * of the same name in the imported namespaces, so here they always mean the ServiceRef types.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentServiceSchema;
using VelnetoRSSWebServicesSchema;
using ContentInfo = Velneto.RetailPlatform.ContentService.ServiceRef.ContentInfo;
using ContentSearchStarterInfo = Velneto.RetailPlatform.ContentService.ServiceRef.ContentSearchStarterInfo;

namespace RpContentServiceImpl
{
    /// <summary>
    /// The content service's contract: one operation for each public service method of
    /// ContentServiceImpl. Faults reach the client as FaultException&lt;ContentFault&gt;.
    /// </summary>
    [ServiceContract]
    public interface IContentServiceImpl
    {
        /// <summary>
        /// Every member pairs OperationContract with FaultContract(typeof(ContentFault)). The
        /// implementation can therefore throw FaultException&lt;ContentFault&gt;, and the client
        /// can catch it with a typed detail. Any other exception reaches the client as a plain
        /// fault without that detail, unless the service is set to include exception details.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        SearchOptions UpdateSearchOptions(string submitterId, SearchOptions searchOptions);

        /// <summary>
        /// The contract puts no range on startingOffset or maxNumberToGet, so zero, negative or
        /// very large values reach the implementation unchanged; this holds for every offset and
        /// count pair below.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContentForSearchOptions(string submitterId, SearchOptions searchOptions, int startingOffset, int maxNumberToGet);

        /// <summary>
        /// The data contract schema describes List&lt;T&gt; and T[] the same way. A client may see
        /// this result as an array, and the collection type in a generated proxy depends on how the
        /// proxy was made.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        List<ContentCategory> GetContentCategories(string lang, int jtStartIndex, int jtPageSize, string jtSorting);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentCategory CreateContentCategory(string contentcategoryName);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentCategory UpdateContentcategory(ContentCategory cCategory);

        /// <summary>
        /// A void operation is still request-reply, because IsOneWay defaults to false. The client
        /// waits for an empty response and can still receive a ContentFault.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        void DeleteContentCategory(string contentcategoryId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        List<ContentCategorySubmitter> GetCategoriesForSubmitter(string submitterId, string lang, int jtStartIndex, int jtPageSize, string jtSorting);

        /// <summary>
        /// The category is sent both as contentCategoryName and as the integer contentCategoryId;
        /// the contract does not tie the two together.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentCategorySubmitter CreateContentCategorySubmitter(bool isEnabled, int sortOrder, string submitterId, string contentCategoryName, int contentCategoryId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentCategorySubmitter UpdateContentCategorySubmitter(int id, bool isEnabled, int sortOrder, string submitterId, string contentCategoryName, int cCategoryId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void DeleteContentCategorySubmitter(int submitterId_Id);

        /// <summary>
        /// This result is an array while the other category lookups return List; on the wire both
        /// are the same collection schema.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        CategorySSXRef[] GetContentCategoriesSearchStartersXRef(string contentCategoryName, string lang, string country, int jtStartIndex, int jtPageSize, string jtSorting);

        /// <summary>
        /// These parameters start with capital letters. Those exact spellings are the request's
        /// element names, and XML names are case-sensitive, so clients must send IsEnabled and not
        /// isEnabled.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        CategorySSXRef CreateContentCategorySearchStarter(bool IsEnabled, bool IsEnabledAfterRollOff, int SortOrder, string ContentCategoryName, string ContentSearchStarterName, string ContentSearchStarterId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        CategorySSXRef UpdateContentCategorySearchStarter(int Id, bool IsEnabled, bool IsEnabledAfterRollOff, int SortOrder, string ContentCategoryName, string ContentSearchStarterName, string ContentSearchStarterId);

        /// <summary>
        /// This delete takes its key as a string, while DeleteContentCategorySubmitter takes an
        /// int, so each caller must match the signature of the operation it calls.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        void DeleteContentCategorySearchStarter(string ccssId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetEmptyDesigns(string submitterId, string designType, string languageStr, int startingOffset, int maxNumberToGet);

        /// <summary>
        /// installPath, like exportPath in ExportContent, arrives as plain text. Any file it names
        /// is resolved by the service process on the service's machine, not on the client's.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        Data ImportContent(string installPath, string mediaName, bool updateExistingContent, bool installVendorPackage);

        /// <summary>
        /// Program.Open creates the empty package database under IEC_BaseExportPath and the
        /// ExportContentTempMdbFolder directory. A host started without Open must create both
        /// itself. Null and empty arrays for contentIds and bordersText are both valid on the wire.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        Data ExportContent(string exportPath, bool includeDatabase, bool includeAssets, string[] contentIds, string[] bordersText, bool includeSemaphoreFile, bool fullyFormedCollections);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data DeleteContent(string[] contentIds);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data[] EvaulateGlyphinateContentJobs(Data[] jobs);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data[] ContentGlyphinatorJobs();

        /// <summary>
        /// A contract cannot hold two operations with the same name unless one is renamed. The form
        /// that adds languageStr is therefore a separate operation, GetPreferredCard2, and the same
        /// holds for the other names ending in 2.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentInfo GetPreferredCard(string submitterId, string designId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentInfo GetPreferredCard2(string submitterId, string designId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data GlyphinateContent(string submitterId, Data[] jobs, string languageStr);

        /// <summary>
        /// GlyphinateContent2 adds supportedContentClasses and alwaysFillSampleText to the
        /// GlyphinateContent parameters; clients pick the form by operation name.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        Data GlyphinateContent2(string submitterId, Data[] jobs, string languageStr, string[] supportedContentClasses, bool alwaysFillSampleText);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data ContentJobStatus();

        [OperationContract, FaultContract(typeof(ContentFault))]
        MotifResult GetMotif(string motifId, string language);

        /// <summary>
        /// A byte[] result is sent as base64 text, about four bytes for every three. The host's
        /// MaxReceivedMessageSize only limits the requests the service receives, so clients that
        /// fetch large results must raise the limit on their own binding.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        byte[] GetSearchResults(string searchId, string searchPk, string searchType, string country, string language);

        [OperationContract, FaultContract(typeof(ContentFault))]
        byte[] GetV2CardDesign(string searchId, string searchPk, string country, string language);

        /// <summary>
        /// The out parameters are not sent in the request. WCF returns foundEntityId and
        /// foundLastModifiedTime in the response beside the byte[] result. Both DateTime? values,
        /// like existingLastModifiedDT, may travel as nil.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        byte[] GetTemplateLibrary(string existingEntityId, DateTime? existingLastModifiedDT, string country, string language, out string foundEntityId, out DateTime? foundLastModifiedTime);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ROIs GetImageHoleInformation(string contentId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void ExexuteCDCTool(string scriptFileName, string logFileName);

        [OperationContract, FaultContract(typeof(ContentFault))]
        bool UpdateDesignGlyph(string designIdentifier);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentFonts GetFontList(string id);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentByCatalogNumberAndDesigns GetContentByCatalogNumberAndDesign(string submitterId, string languageStr, string filters);

        [OperationContract, FaultContract(typeof(ContentFault))]
        bool ClearRedisCache(string searchId, string searchPk);

        /// <summary>
        /// ClearCache returns nothing, while ClearRedisCache returns a bool; both are
        /// request-reply, so the caller waits for the response either way.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        void ClearCache(string cacheName);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSummaryResults GetContentSummaries(string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet, string omit);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContentInfo(string contentId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentPopularity(string languageStr, string contentId, int updatedPopularity);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentBulkAvailable(string languageStr, string contentId, bool updatedBulkAvailable);

        /// <summary>
        /// A null List&lt;string&gt; and an empty one are told apart on the wire: null travels as a
        /// nil element, and an empty list as an element with no items.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentRetailSites(string languageStr, string contentId, List<string> retailSiteIdentifiers);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentCountries(string languageStr, string contentId, List<string> countryCodes);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentTranslation(string languageStr, string contentId, string translationLanguageStr, string updatedTranslation);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults AddContentClassification(string languageStr, string contentId, string classificationType, string classificationValue);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults AddContentLinkedClassification(string languageStr, string contentId, string classificationType, string classificationValue, string subClassificationType, string subClassificationValue);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults RemoveContentClassification(string languageStr, string contentId, string classificationType, string classificationValue);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults RemoveContentLinkedClassification(string languageStr, string contentId, string classificationType, string classificationValue, string subClassificationType, string subClassificationValue);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults RefreshContentUpdatedAt(string languageStr, string contentId);

        /// <summary>
        /// DataContractSerializer writes the DateTime with its Kind: Utc with a Z, Local with an
        /// offset and Unspecified with neither. The client's Kind therefore shapes the value the
        /// service reads, and null may be sent as nil.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults UpdateContentExpirationDate(string languageStr, string contentId, DateTime? expirationDate);

        /// <summary>
        /// designType and productDescIds select the designs, and filters is passed through as one
        /// raw string; the contract does not check its syntax.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetDesigns(string designType, string[] productDescIds, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetSpecificContentDesigns(string[] generalContentDesignIds, string[] productDescIds, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContentForDesigns(string designType, string[] designIds, string[] productDescIds, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContentForDesignWithSearchOptions(string submitterId, SearchOptions searchOptions, string designType, string designId, int startingOffset, int maxNumberToGet);

        /// <summary>
        /// This takes a single contentId where the design queries above take arrays of ids, but it
        /// uses the same filters, offset and count parameters.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetSiblingsInDesignForContent(string contentId, string[] productDescIds, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        FilterInfos GetFilterValues(string lang, string filterids);

        [OperationContract, FaultContract(typeof(ContentFault))]
        string CreateDesign(string designType, string desiredId, string name, string filterstr, string glyphURL);

        /// <summary>
        /// CreateDesign_impl is a public operation like CreateDesign. Any client can call it and
        /// add the nullable popularity and expirationDate, either of which may be sent as nil.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        string CreateDesign_impl(string designType, string desiredId, string name, string filterstr, string glyphURL, int? popularity, DateTime? expirationDate);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void AssignContentToDesign(string designId, Ids contentIds);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ProposedDesignGroupings ProposeDesigns(string submitterId, string design_type, string languageStr, string filters);

        [OperationContract, FaultContract(typeof(ContentFault))]
        string ExtractSKU(string contentIdentifier);

        [OperationContract, FaultContract(typeof(ContentFault))]
        string ExtractVendorCode(string contentIdentifier);

        /// <summary>
        /// CreateDesign2 takes an Ids value in place of the id, name, filter and glyph strings; it
        /// is a separate operation because names must be unique within the contract.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        string CreateDesign2(string designType, Ids contentIds);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentInfo GetPreferredContent(Ids ids);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentCollections GetContentCollections(string language);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void CreateContentCollection(string contentCollectionId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void AssignContentToContentCollection(string contentCollectionId, Ids contentIds);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void MapSubmitterToContentCollection(string submitterId, string contentCollectionId);

        /// <summary>
        /// Both arguments travel in the request, and the bool delOrphanedContentCollection defaults
        /// to false if it is left unset when the request is built.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        void UnMapSubmitterFromContentCollection(string submitterId, bool delOrphanedContentCollection);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarterCollection GetContentSearchStarters(string submitterId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarterCollection GetContentSearchStarters2(string submitterId, string languageStr, string countryCode, string[] productDescIds);

        /// <summary>
        /// The client's sequence is enumerated in full when the request is serialized, so a lazy
        /// query runs at that moment and the service receives a concrete collection.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarterCollection NewContentSearchStarterCollection(IEnumerable<ContentSearchStarterInfo> searchStarters);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarterCategories GetContentSearchStartersByCategory(string submitterId, string languageStr, string countryCode, string[] productDescIds);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarterCollection GetRawContentSearchStarters();

        /// <summary>
        /// The roll-on and roll-off days and the countries travel as strings, and the contract
        /// checks no number or format. The DLX ContentSearchStarter entity stores the days as int?.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarter CreateContentSearchStarter(string name, string filters, string languageStr, string glyphUrl, string ShortDescUrl, string LongDescUrl, string countries, string rollOnDayOfYear, string rollOffDayOfYear, string displayName, string description);

        [OperationContract, FaultContract(typeof(ContentFault))]
        void SetContentSearchStarterActivationState(string contentSearchStarterId, bool activate);

        [OperationContract, FaultContract(typeof(ContentFault))]
        string[] GetCurrentlyDefinedSubmitterIds();

        [OperationContract, FaultContract(typeof(ContentFault))]
        string[] GetLanguages();

        [OperationContract, FaultContract(typeof(ContentFault))]
        void DeleteContentSearchStarter(string contentsearchstarterId);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentSearchStarter UpdateContentSearchStarter(ContentSearchStarter starter);

        /// <summary>
        /// This returns a bool instead of faulting for every outcome; the contract does not say
        /// what false means.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        bool GenerateContentSearchStartersDatabaseScript(string emailAddress, string submittersScript);

        [OperationContract, FaultContract(typeof(ContentFault))]
        SearchOptions CreateSearchOptions(string submitterId, string languageStr, string searchStarter, string refinementGroupsToReturn);

        /// <summary>
        /// The batch operations take arrays of content ids and values and return a single Data, not
        /// one result per id.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchAddContentClassification(string languageStr, string[] contentIds, string classificationType, string[] classificationValues);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchRemoveContentClassification(string languageStr, string[] contentIds, string classificationType, string[] classificationValues);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchAddContentLinkedClassification(string languageStr, string[] contentIds, string classificationType, string classificationValue, string subClassificationType, string[] subClassificationValues);

        [OperationContract, FaultContract(typeof(ContentFault))]
        CategorizedContentSearchStartersPkg GetCategorizedContentSearchStartersPkg(string submitterId, string country, string ifModifiedSince);

        /// <summary>
        /// GetCategorizedContentSearchStartersPkg2 replaces submitterId and ifModifiedSince with
        /// device, store, retailer and application ids and a lastUpdateToken; it keeps only the
        /// country parameter.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        CategorizedContentSearchStartersPkg GetCategorizedContentSearchStartersPkg2(string deviceId, string storeId, string retailerId, string applicationId, string country, string lastUpdateToken);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContent(string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchRemoveContentLinkedClassification(string languageStr, string[] contentIds, string classificationType, string classificationValue, string subClassificationType, string[] subClassificationValues);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchUpdateContentPopularity(string languageStr, string[] contentIds, int updatedPopularity);

        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchUpdateContentGroup6(string languageStr, string[] contentIds, string group6Value);

        /// <summary>
        /// This is the batch form of UpdateContentExpirationDate: the same DateTime Kind and nil
        /// rules apply, but to every id in contentIds.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        Data BatchUpdateContentExpirationDate(string languageStr, string[] contentIds, DateTime? expirationDate);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetContentClassifications(string contentId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentAndGroupResults GetContentAndGroups(string submitterId, string languageStr, string filters, string groupsToGet, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        GroupResults GetGroups(string submitterId, string languageStr, string filters, string groupsToGet);

        /// <summary>
        /// Each single lookup (GetCalendar, GetCard, GetTheme) takes an id and a language. Each
        /// plural form takes a productDescId, a submitterId, filters and an offset and count pair.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        CalendarResults GetCalendar(string calendarId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        CalendarResults GetCalendars(string productDescId, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        CardResults GetCard(string cardId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        CardResults GetCards(string productDescId, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ThemeResults GetTheme(string themeId, string languageStr);

        [OperationContract, FaultContract(typeof(ContentFault))]
        ThemeResults GetThemes(string productDescId, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);

        /// <summary>
        /// Unlike GetDesigns, this takes no designType; apart from that its parameters match
        /// GetDesigns.
        /// </summary>
        [OperationContract, FaultContract(typeof(ContentFault))]
        ContentResults GetGeneralContentDesigns(string[] productDescIds, string submitterId, string languageStr, string filters, int startingOffset, int maxNumberToGet);
    }
}
