/*
 * Part of ContentServiceImpl: service operations for greeting-card designs. They read the
 * image-hole rectangles from a card's front-face layout, start a command-line tool through
 * cmd.exe, and save a design glyph taken from a design's preferred content. They also collect font
 * names from stored documents, group content results by catalog number and then by design, and
 * return card-design search results as UTF-8 JSON with placeholder text filled in. Most public
 * methods log entry and exit around a try block. A FaultException<ContentFault> passes through
 * unchanged. Any other exception is logged and replaced by a generic ContentFault, except in
 * UpdateDesignGlyph, which returns false instead.
 */
using Velneto.RetailPlatform.ContentServiceSchema;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using CardDesignNamespace = Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.Styles;
using VelnetoRSSWebServicesSchema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;
using System.Drawing;
using System.IO;
using System.Reflection;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.SOA.Common;

namespace RpContentServiceImpl
{
    using ContentService = Velneto.RetailPlatform.ContentService;
    using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;
    using GroupingType = Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType;
    using Filter = Velneto.RetailPlatform.ContentService.ServiceRef.Filter;
    using Omit = Velneto.RetailPlatform.ContentService.ServiceRef.Omit;

    public partial class ContentServiceImpl : IContentServiceImpl
    {

        #region Sub-Functions

        /// <summary>
        /// Returns one ROI for each fillable image layer on the front-face layout of contentId.
        /// Each ROI carries the layer's offset and size plus the canvas size, so a caller can scale
        /// the hole to any rendering. The result is empty, not an error, when the layout has no
        /// such layers.
        /// </summary>
        public ROIs GetImageHoleInformation(string contentId)
        {
            Log.LogEntering("GetImageHoleInformation(" + QuotedStringOrNull(contentId) + ")");
            ROIs rois = new ROIs();

            try
            {
                using (var client = new ContentService.ServiceRef.ContentServiceClient())
                {
                    ServiceRef.GetAssetsResponse getAssetsResponse = null;
                    // An empty submitter id is sent to GetAssets and is also echoed in every log
                    // line below, so logged calls can be matched to this request.
                    string submitterId = "";
                    try // Get assets from ContentService
                    {
                        getAssetsResponse = client.GetAssets(submitterId, ServiceRef.Language.EnUS, contentId, ServiceRef.Resolution.Full);
                    }
                    catch (FaultException<ServiceRef.ContentServiceFault> fault)
                    {
                        Log.LogErr($"ContentServiceClient.GetAssets(\"{submitterId}\",{ServiceRef.Language.EnUS},\"{contentId}\",{ServiceRef.Resolution.Full}) failed (err code = {fault.Detail.ErrCode}): {fault.Detail.Message}");
                        ContentFault.Throw(ErrorClass.Downstream, ErrorCode.UnableToGetAsset, $"Error getting assets for {contentId}");
                    }
                    // A fault from GetAssets has already been logged and converted above. A null
                    // response and an empty asset list get their own error classes so the two
                    // cases can be told apart from a downstream failure.
                    if (getAssetsResponse == null)
                    {
                        Log.LogErr($"ContentServiceClient.GetAssets(\"{submitterId}\",{ServiceRef.Language.EnUS},\"{contentId}\",{ServiceRef.Resolution.Full}) returned null response");
                        ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.UnableToGetAsset, $"Error getting assets for {contentId}");
                    }
                    if (getAssetsResponse.Assets == null || getAssetsResponse.Assets.Length == 0)
                    {
                        // this error is expected if the content isn't a greeting card
                        Log.LogErr($"ContentServiceClient.GetAssets(\"{submitterId}\",{ServiceRef.Language.EnUS},\"{contentId}\",{ServiceRef.Resolution.Full}) returned response with no asset groups");
                        ContentFault.Throw(ErrorClass.Downstream, ErrorCode.UnableToGetAsset, $"No assets found for content with id = {contentId}.");
                    }
                    ServiceRef.AssetInfo assetInfo = null;
                    // The loop condition stops at the first group that holds a match, so a later
                    // group's front-face layout is never used. A group with null AssetInfos or an
                    // asset with a null Description throws here and ends up in the general catch.
                    for (int i = 0; i < getAssetsResponse.Assets.Length && assetInfo == null; ++i) // Search asset groups for our layout
                    {
                        assetInfo = getAssetsResponse.Assets[i].AssetInfos.Where(w => w.Type == ServiceRef.AssetType.Layout && w.Description.Contains(AssetFrontFaceSubstr)).FirstOrDefault();
                    }

                    // Reaching this point with no layout means the content has assets but none of
                    // type Layout whose description contains AssetFrontFaceSubstr, which is
                    // reported as an invalid content id.
                    if (assetInfo == null)
                    {
                        Log.LogErr($"Could not find asset for ${contentId}, where asset type == LAYOUT and asset description contains \"{AssetFrontFaceSubstr}\"");
                        ContentFault.Throw(ErrorClass.Unexpected, ErrorCode.InvalidContentId, $"Could not find layout for front face. Is {contentId} the id of a greeting card?");
                    }

                    // The asset URL is qualified into an absolute URI and only its LocalPath is
                    // kept, so the CTS layout must be readable as a file from this process.
                    var uri = new Uri(PathAccessor.Qualify(assetInfo.URL, true));
                    var localPath = uri.LocalPath;

                    var ctsFile = new CTSFileProxy().ReadFile(localPath);
                    // Only the first canvas of the layout is read. A layout with no canvas throws
                    // here. A width or height that double.Parse cannot read throws
                    // FormatException, which becomes a generic ContentFault.
                    var width = double.Parse(ctsFile.Canvas[0].Width);
                    var height = double.Parse(ctsFile.Canvas[0].Height);

                    foreach (Velneto.RetailPlatform.Imaging.Common.CTS.Layer layer in ctsFile.Canvas[0].Layer) // Iterate through the layers in our layout
                    {
                        if (layer.Item is Velneto.RetailPlatform.Imaging.Common.CTS.Image) // Only add ROIs from scrapbook images
                        {
                            Velneto.RetailPlatform.Imaging.Common.CTS.Image image = layer.Item as Velneto.RetailPlatform.Imaging.Common.CTS.Image;

                            // An image layer with a source but no source item is treated as an
                            // empty hole to fill. Layers whose source carries an item, or that
                            // have no source at all, are left out.
                            if (image.ImageSource != null && image.ImageSource.Item == null) // Skip 'designer content'
                            {
                                // Example: on a 500 by 700 canvas, a layer at offset 50,80 sized
                                // 200 by 300 gives X=50, Y=80, W=200, H=300, ContainerW=500 and
                                // ContainerH=700. All values stay in the layout's own units, with
                                // no scaling.
                                ROI roi = new ROI();
                                roi.X = double.Parse(layer.XOffset);
                                roi.Y = double.Parse(layer.YOffset);
                                roi.W = double.Parse(layer.Width);
                                roi.H = double.Parse(layer.Height);
                                roi.ContainerW = width;
                                roi.ContainerH = height;

                                rois.Add(roi);
                            }
                        }
                    }
                }
            }
            catch (FaultException<ContentFault>)
            {
                // Faults raised above on purpose keep their own error class and code. Only
                // unexpected exceptions fall to the next catch.
                throw;
            }
            catch (Exception x)
            {
                // Unexpected failures, such as a file read or parse error, are logged with the
                // content id before being replaced by a generic fault, so the detail stays only in
                // the log.
                Log.LogException(x, "GetImageHoleInformation(" + QuotedStringOrNull(contentId) + ")");
                ContentFault.Throw();
            }
            finally
            {
                Log.LogLeaving();
            }

            return rois;
        }

        /// <summary>
        /// Starts cdctool.exe with the given script through cmd.exe, sending its standard output to
        /// the log file, and returns once the process has started. It does not wait for the tool to
        /// finish or check its exit code, so the log file may still be filling when this returns.
        /// </summary>
        public void ExexuteCDCTool(string scriptFileName, string logFileName)
        {
            Log.LogEntering($"ExexuteCDCTool({QuotedStringOrNull(scriptFileName)}, {QuotedStringOrNull(logFileName)})");
            try
            {
                // Both names are checked before they are placed in the command line. A null name
                // passes the check and is interpolated as an empty quoted argument.
                if (!IsSafeCommandArgument(scriptFileName) || !IsSafeCommandArgument(logFileName))
                {
                    Log.LogErr("ExexuteCDCTool - File name contains characters that are not allowed in a command line");
                    ContentFault.Throw();
                }

                // With script a.txt and log b.log, the arguments become /c ""cdctool.exe" script
                // "a.txt" > "b.log" ". The outer pair of quotes wraps the whole command, so cmd
                // strips only that pair and keeps the inner quotes around each path.
                using (System.Diagnostics.Process process = new System.Diagnostics.Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = $@"/c """"cdctool.exe"" script ""{scriptFileName}"" > ""{logFileName}"" """
                    }
                })
                {
                    // The working directory is the folder of the executing assembly, so
                    // cdctool.exe and any relative script or log path are resolved from there, not
                    // from the process's current directory.
                    string directory = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    process.StartInfo.WorkingDirectory = directory;
                    // Disposing the Process object at the end of the using block releases this
                    // process's handle to the child; it does not stop the tool.
                    process.Start();
                    Log.LogInfo($"ExexuteCDCTool - Process started.  Working Directory:{directory}  ScriptFileName:{scriptFileName}   LogFileName:{logFileName}");
                }

            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception x)
            {
                Log.LogException(x, $"ExexuteCDCTool({QuotedStringOrNull(scriptFileName)}, {QuotedStringOrNull(logFileName)})");
                ContentFault.Throw();
            }
            finally
            {
                Log.LogLeaving();
            }
        }

        /// <summary>
        /// Fetches every content item of a design page by page, then picks the preferred item and
        /// saves its designer-supplied glyph to the design's local glyph path. It returns true only
        /// when a glyph was written. Every expected failure, and any unexpected exception other
        /// than a ContentFault, gives false instead of a fault.
        /// </summary>
        public bool UpdateDesignGlyph(string designIdentifier)
        {
            Log.LogEntering($"UpdateDesignGlyphs({designIdentifier})");

            try
            {
                #region Validate/sanitize input

                if (string.IsNullOrEmpty(designIdentifier))
                {
                    Log.LogErr("Null or empty design identifier passed to UpdateDesignGlyph");
                    return false;
                }

                #endregion

                #region Query the product service

                var allContentInfos = new System.Collections.Generic.List<ContentService.ServiceRef.ContentInfo>();

                // Each request asks for Int32.MaxValue items starting at the count already
                // gathered. Example: with 250 available, a first page of 100 leads to a second
                // request at offset 100. If that request returns 150, the count reaches 250 and
                // the loop ends.
                while (true)
                {
                    // Each page gets its own client, since the one before is closed below.
                    var client = new ContentService.ServiceRef.ContentServiceClient();
                    Filter[] designFilters = { new Filter { Grouping = GroupingType.Design, Id = designIdentifier } };

                    ServiceRef.GetContentResponse pgcr;
                    try
                    {
                        // A null language-independent submitter and a single Design filter are
                        // used. If the service returns a null response, the Content check below
                        // throws, and the method returns false through the general catch.
                        pgcr = client.GetContent(null, ContentService.ServiceRef.Language.LanguageIndependent, designFilters, allContentInfos.Count, Int32.MaxValue);
                    }
                    catch (FaultException<ContentService.ServiceRef.ContentServiceFault> fault)
                    {
                        Log.LogErr($"Call to content service to get content for design {designIdentifier} with startingOffset {allContentInfos.Count} failed (error code = {fault.Detail.ErrCode}): {fault.Detail.Message}");
                        return false;
                    }
                    finally
                    {
                        // The client is closed whether or not the call failed. Close errors are
                        // swallowed so they cannot hide the call's own result. A fault return
                        // happens only after this cleanup has run.
                        try { client.Close( ); } catch { }
                    }

                    if (pgcr.Content == null || pgcr.Content.Length == 0) break; // no more content, so we're done.

                    allContentInfos.AddRange(pgcr.Content);

                    if (allContentInfos.Count >= pgcr.AvailableContentCount) break; // we have all of the content
                }
                #endregion

                if (allContentInfos.Count == 0)
                {
                    Log.LogWarn($"Content service returned 0 content items for design {designIdentifier}");
                    return false;
                }

                // The preferred-option criteria are read once, after paging is done, and the full
                // item list is handed to GetPreferredContent, which picks the hero card. A null
                // pick is reported as a warning, not a fault.
                var criterias = GetPreferredCardOptions();
                ServiceRef.ContentInfo info = GetPreferredContent(allContentInfos, criterias);

                if (info == null)
                {
                    Log.LogWarn($"No preferred content info for design {designIdentifier} (content count = {allContentInfos.Count}");
                    return false;
                }

                // The glyph URL of the chosen content is resolved through GetGlyphUrl. The next
                // two checks require that it is non-empty and that it contains
                // DesignerSupplierDesignGlyphFilename, so ordinary content glyphs are never saved
                // as design glyphs.
                string glyphUrl = GetGlyphUrl(info.GlyphURL);

                if (string.IsNullOrEmpty(glyphUrl))
                {
                    Log.LogWarn($"Hero card {info.Id} for design {designIdentifier} does not have a glyph or a design glyph?");
                    return false;
                }
                if (!glyphUrl.Contains(DesignerSupplierDesignGlyphFilename))
                {
                    Log.LogWarn($"The designer did not provide a design glyph to go with hero card {info.Id} of design {designIdentifier}");
                    return false;
                }
                // The target path comes from the design identifier alone, so a later successful
                // update for the same design replaces the same local file.
                var localFileToSaveTo = GetDesignGlyphLocalPath(designIdentifier);
                CreateDesignGlyph(glyphUrl, localFileToSaveTo);
                return true;

            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception x)
            {
                // Unexpected exceptions are only logged here. Control falls through to the final
                // return false rather than raising a fault.
                Log.LogException(x, $"UpdateDesignGlyphs({designIdentifier})");
            }
            finally
            {
                Log.LogLeaving();
            }

            return false;
        }

        /// <summary>
        /// Collects the font names used by the stored document whose id is LayoutsMultiSearchId,
        /// "CardDesign" or "CardDesigns". It returns one ContentFont per record that names at least
        /// one font, and an empty list when no document matches.
        /// </summary>
        public ContentFonts GetFontList(string id)
        {
            Log.LogEntering($"GetFontList({id})");

            try
            {
                #region Get Document

                IKADocumentDBClient documentDbClient = null;
                try
                {
                    // Getting the DocumentDB client can itself fail. A failure is logged
                    // separately, so a connection problem is not confused with a query error.
                    documentDbClient = DocumentDB;
                }
                catch (FaultException<ContentFault>)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Getting instance of KADocumentDBClient");
                    ContentFault.Throw();
                }

                // The id must equal one of the three accepted values exactly, case included; any
                // other id is rejected as an invalid search id. Because of this check, only those
                // three constants ever reach the query text below.
                if (String.Compare(id, LayoutsMultiSearchId, false) != 0
                    && String.Compare(id, "CardDesigns", false) != 0
                    && String.Compare(id, "CardDesign", false) != 0)
                {
                    ContentFault.Throw(ErrorClass.Downstream, ErrorCode.InvalidSearchId, "Unexpected ID provided");
                }

                var contentFonts = new ContentFonts();

                if(id == LayoutsMultiSearchId)
                {
                    #region LayoutsMultiSearchDocument
                    // All five layout lists of the document are merged, and each layout is
                    // reported as its own record with RecordId set to the layout id. Any of the
                    // five lists being null makes AddRange throw, which ends in a generic fault.
                    foreach (var document in documentDbClient.QueryDocuments<LayoutsMultiResponse>($"SELECT * FROM c WHERE c.id = '{id}'", null))
                    {
                        var allLayout = new List<LayoutItem>();
                        allLayout.AddRange(document.Obj.Layouts.FrontCover);
                        allLayout.AddRange(document.Obj.Layouts.BackCover);
                        allLayout.AddRange(document.Obj.Layouts.Standard);
                        allLayout.AddRange(document.Obj.Layouts.StandardReadOnlyLeft);
                        allLayout.AddRange(document.Obj.Layouts.StandardReadOnlyRight);

                        foreach (var layout in allLayout)
                        {
                            var fonts = new FontNames();
                            foreach (var layer in layout.Layers)
                            {
                                // Only Text layers name a font. Image and other layers are
                                // skipped, so a layout made only of images adds no record.
                                if (layer.Type != "Text") continue;
                                fonts.Add(layer.SuggestedAttributes.Font);
                            }

                            if(fonts.Count > 0)
                            {
                                // Duplicates are dropped within one layout, not across layouts.
                                // Example: Text layers using Arial, Georgia and Arial give one
                                // record with Arial and Georgia, and another layout using Arial
                                // gets its own record.
                                var distincFonts = fonts.Distinct().ToList();
                                fonts = new FontNames();
                                fonts.AddRange(distincFonts);
                                contentFonts.Add(new ContentFont
                                {
                                    CosmosId = id,
                                    CosmosPk = document.Obj.Pk,
                                    RecordId = layout.Id,
                                    FontNames = fonts
                                });
                            }
                        }
                    }
                    #endregion
                }

                if(id == "CardDesign")
                {
                    #region CardDesign

                    // Each matching card-design document gives one record with an empty RecordId.
                    // Its font list is copied as stored, without removing duplicates, and
                    // documents with no fonts are skipped.
                    foreach(var document in documentDbClient.QueryDocuments<CardDesignNamespace.CardDesign>($"SELECT * FROM c WHERE c.id = '{id}'", null))
                    {
                        if (document.Obj.Fonts == null || document.Obj.Fonts.Count() == 0) continue;
                        var fonts = new FontNames();
                        fonts.AddRange(document.Obj.Fonts);
                        contentFonts.Add(new ContentFont
                        {
                            CosmosId = id,
                            CosmosPk = document.Obj.pk,
                            RecordId = "",
                            FontNames = fonts
                        });
                    }
                    #endregion
                }

                if(id == "CardDesigns")
                {
                    #region CardDesigns

                    // The fonts of every design in the document are pooled and then made distinct,
                    // giving one record per document rather than one per design.
                    foreach (var document in documentDbClient.QueryDocuments<CardDesignNamespace.CardDesignSearchResult>($"SELECT * FROM c WHERE c.id = '{id}'", null))
                    {
                        if (document.Obj.Designs == null || document.Obj.Designs.Count() == 0) continue;
                        var fonts = new FontNames();
                        foreach (var design in document.Obj.Designs)
                        {
                            fonts.AddRange(design.Fonts);
                        }

                        // Designs that list no fonts can leave the pool empty even when Designs is
                        // not, so this second check is needed before a record is added.
                        if (fonts.Count() == 0) continue;
                        var distictFonts = fonts.Distinct().ToList();
                        fonts = new FontNames();
                        fonts.AddRange(distictFonts);
                        contentFonts.Add(new ContentFont
                        {
                            CosmosId = id,
                            CosmosPk = document.Obj.pk,
                            RecordId = "",
                            FontNames = fonts
                        });
                    }
                    #endregion
                }

                return contentFonts;
                #endregion
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception x)
            {
                Log.LogException(x, $"GetFontList({id})");
                ContentFault.Throw();
            }
            finally
            {
                Log.LogLeaving();
            }

            return null;
        }

        /// <summary>
        /// Loads content for the given filters and groups it first by catalog number, taken from
        /// the content id, and then by the content's first design. Each design's glyph URL is
        /// looked up once per design id within a call. Content whose id yields no catalog number is
        /// left out of the result.
        /// </summary>
        public ContentByCatalogNumberAndDesigns GetContentByCatalogNumberAndDesign(string submitterId, string languageStr, string filters)
        {
            Log.LogDebug("Entering GetContentByCatalogNumberAndDesign() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\".",
                submitterId, languageStr, filters);

            ContentService.ServiceRef.ContentServiceClient client = null;
            try
            {
                var language = ConvertLanguage(languageStr);

                // A null or empty submitter is replaced before it is used in the cache key, so
                // both cases share cache entries with DefaultSubmitterId.
                if (submitterId == null || submitterId.Length == 0) submitterId = DefaultSubmitterId;

                client = new ContentService.ServiceRef.ContentServiceClient();
                ServiceRef.GetContentResponse pgcr = null;


                // The filter string is parsed with the same client, so a malformed filter can
                // raise the content-service fault that is mapped to InvalidFilterString below.
                var contentFilterList = CreateFilterList(filters, language, client);
                String cacheKey = GetContentEx2CacheKey(submitterId, language, contentFilterList, 0, 0);
                // The cache key is built from the same submitter, language, filters, offset and
                // count as the call below. A hit skips the service call entirely, and a miss saves
                // the fresh response for later calls with the same key.
                pgcr = GetFromCache(ContentSearchStarterCollectionCache, cacheKey, "GetContentEx2") as ServiceRef.GetContentResponse;
                if (pgcr == null)
                {
                    // Pricing, product, filter and metadata sections are omitted from the
                    // response, since the grouping only needs ids, designs and glyph URLs.
                    var omitFlag = ContentService.ServiceRef.Omit.PricingInformation | ContentService.ServiceRef.Omit.ProductInformation | ContentService.ServiceRef.Omit.Filters | ContentService.ServiceRef.Omit.MetaData;
                    pgcr = GetContentEx2(client, submitterId, language, contentFilterList, 0, 0, omitFlag);
                    ContentSearchStarterCollectionCache.Save(cacheKey, pgcr);
                }

                var returnValue = new Dictionary<string, ContentByCatalogNumberAndDesign>();

                if (pgcr != null && pgcr.Content != null)
                {
                    // This lookup lasts only for this call. A design whose GetContentInfo returned
                    // null is not stored, so it is looked up again for each later item of that
                    // design.
                    var designIdCache = new Dictionary<string, string>();

                    for (var i = 0; i < pgcr.Content.Length; i++)
                    {
                        ContentService.ServiceRef.ContentInfo info = pgcr.Content[i];

                        var catalogNumber = ExtractSKU(info.Id);
                        var designId = "";
                        var designGlyphUrl = "";

                        #region Design
                        // Only the first design of an item is used. An item with no design keeps
                        // an empty design id and glyph, and is grouped under that empty id within
                        // its catalog number.
                        if(info.Designs != null && info.Designs.Count() > 0)
                        {
                            designId = info.Designs[0].Identifier;
                            if (designIdCache.ContainsKey(designId))
                            {
                                designGlyphUrl = designIdCache[designId];
                            }
                            else
                            {
                                var resultDesignInfo = client.GetContentInfo(submitterId, language, designId);
                                if (resultDesignInfo != null)
                                {
                                    designGlyphUrl = resultDesignInfo.GlyphURL;
                                    designIdCache[designId] = designGlyphUrl;
                                }
                            }
                        }
                        else
                        {
                            Log.LogWarn($"GetContentByCatalogNumberAndDesign - No design associated from content with id: {info.Id}");
                        }

                        #endregion

                        #region Build Object
                        // The design lookup above has already run by this point, so an item
                        // without a catalog number can still have caused a GetContentInfo call
                        // before being skipped.
                        if (catalogNumber == null)
                        {
                            Log.LogWarn($"GetContentByCatalogNumberAndDesign - Could not extract CatalogNumber from content with id: {info.Id}");
                            continue;
                        }

                        ContentByCatalogNumberAndDesign contentByCatalogNumberAndDesignResult = null;
                        // Each catalog number holds each design id at most once, and each design
                        // holds each content id at most once. The SingleOrDefault calls below
                        // depend on this and would throw if there were more than one match.
                        if (returnValue.ContainsKey(catalogNumber))
                        {
                            contentByCatalogNumberAndDesignResult = returnValue[catalogNumber];
                            var existingDesignWithContent = contentByCatalogNumberAndDesignResult.Designs.Where(x => x.Id == designId).SingleOrDefault();
                            if(existingDesignWithContent != null)
                            {
                                // A content id seen again under the same catalog number and design
                                // is skipped with a warning, so repeated entries in the response
                                // never produce repeated children.
                                var existingContent = existingDesignWithContent.Contents.Where(x => x.Id == info.Id).SingleOrDefault();
                                if(existingContent != null)
                                {
                                    Log.LogWarn($"GetContentByCatalogNumberAndDesign - Found duplicate content with id: {info.Id}");
                                    continue;
                                }
                                else
                                {
                                    existingContent = new ContentShortDescription();
                                    existingContent.Id = info.Id;
                                    existingContent.GlyphURL = info.GlyphURL;
                                    existingDesignWithContent.Contents.Add(existingContent);
                                }
                            }
                            else
                            {
                                existingDesignWithContent = new DesignWithContent();
                                existingDesignWithContent.Id = designId;
                                existingDesignWithContent.GlyphURL = designGlyphUrl;
                                existingDesignWithContent.Contents = new ContentShortDescriptions();

                                ContentShortDescription result = new ContentShortDescription();

                                result.Id = info.Id;
                                result.GlyphURL = info.GlyphURL;
                                existingDesignWithContent.Contents.Add(result);
                                contentByCatalogNumberAndDesignResult.Designs.Add(existingDesignWithContent);
                            }
                            
                        }
                        else
                        {
                            // Example: items A1 and A2 under catalog 123 with design D1, A3 under
                            // 123 with D2, and B1 under 456 with D1. This gives entry 123 with D1
                            // holding A1 and A2 and D2 holding A3, plus entry 456 with D1 holding
                            // B1. D1's glyph is fetched once.
                            contentByCatalogNumberAndDesignResult = new ContentByCatalogNumberAndDesign();
                            contentByCatalogNumberAndDesignResult.CatalogNumber = catalogNumber;
                            contentByCatalogNumberAndDesignResult.Designs = new DesignWithContents();

                            var designWithContent = new DesignWithContent();
                            designWithContent.Id = designId;
                            designWithContent.GlyphURL = designGlyphUrl;

                            designWithContent.Contents = new ContentShortDescriptions();

                            ContentShortDescription result = new ContentShortDescription();
                            result.Id = info.Id;
                            result.GlyphURL = info.GlyphURL;
                            designWithContent.Contents.Add(result);
                            contentByCatalogNumberAndDesignResult.Designs.Add(designWithContent);

                            returnValue[catalogNumber] = contentByCatalogNumberAndDesignResult;
                        }
                        
                        #endregion
                    }
                }

                // The per-catalog entries are copied from the dictionary into the returned
                // collection, so there is exactly one entry per distinct catalog number.
                var finalReturnValue = new ContentByCatalogNumberAndDesigns();
                finalReturnValue.AddRange(returnValue.Values);
                return finalReturnValue;
            }
            catch (FaultException<ContentService.ServiceRef.ContentServiceFault> fault)
            {
                Log.LogErr("GetContentByCatalogNumberAndDesign: FaultException from RpContentService - ErrorCode = {0}, Message = {1}", fault.Detail.ErrCode, fault.Detail.Message);
                // An invalid search filter reported by the content service is returned as
                // InvalidFilterString and quotes the caller's filter text. Every other service
                // fault goes through ThrowAsContentFault.
                if (fault.Detail.ErrCode == ContentService.ServiceRef.ContentServiceError.InValidSearchFilter)
                {
                    ContentFault.Throw(ErrorClass.Downstream, ErrorCode.InvalidFilterString, "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(fault, null, submitterId);
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetContent: Unexpected exception, msg={0}", e.Message);
                ContentFault.Throw();
            }
            finally
            {
                // The client is passed to Close on every path, including when ConvertLanguage
                // failed before the client was created.
                Close(client);
                Log.LogDebug("Leaving GetContentByCatalogNumberAndDesign() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\".",
                submitterId, languageStr, filters);
            }

            return null;
        }

        #endregion

        #region Private/protected methods
        /// <summary>
        /// True when the value is null or contains none of the listed quote, redirection, pipe,
        /// escape, variable or line-break characters that cmd.exe would interpret in the built
        /// command line.
        /// </summary>
        static bool IsSafeCommandArgument(string value)
        {
            return value == null || value.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) < 0;
        }

        #region GetSearchResults
        /// <summary>
        /// Returns the search results for searchId as UTF-8 JSON bytes, or an empty array when no
        /// document is found. The LayoutsMultiSearchId id is handed to GetLayoutsMultiSearchResult
        /// instead.
        /// </summary>
        byte[] GetSearchResults_impl(string searchId, string searchPk, string searchType, string country, string language)
        {
            // A non-empty searchPk takes priority. searchType is used as the partition key only
            // when searchPk is null or empty, and that case is logged as a warning.
            string partitionKey = string.IsNullOrEmpty(searchPk) ? searchType : searchPk; // depricated variable name support
            if (string.IsNullOrEmpty(searchPk) && !string.IsNullOrEmpty(searchType))
            {
                Log.LogWarn("searchType, which has been depricated, was used in leiu of searchPk");
            }

            // Unlike the check in GetFontList, this comparison ignores case, so any casing of
            // LayoutsMultiSearchId takes the layouts branch.
            if (string.Compare(searchId, LayoutsMultiSearchId, true) != 0)
            {
                var doc = GetJSONDocumentFromDocumentDB(searchId, partitionKey, "GetSearchResults", "search results", true);
                if (doc != null)
                {
                    var sr = doc.DeserializeDocument<CardDesignNamespace.CardDesignSearchResult>();
                    LocalizeEmptySuggestedText(ref sr, country, language);
                    return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sr));
                }
                // A missing document yields zero bytes rather than a fault, so callers must treat
                // an empty array as "not found".
                return new byte[0];
            }
            else
            {
                return GetLayoutsMultiSearchResult(partitionKey);
            }
        }

        /// <summary>
        /// Fills missing or blank sample text in every Text layer of every card face with the
        /// localized placeholder for the given language and country. It changes the result in
        /// place, and a null result or one without designs is left as is.
        /// </summary>
        void LocalizeEmptySuggestedText(ref CardDesignNamespace.CardDesignSearchResult sr, string country, string language)
        {
            if (sr?.Designs == null)
            {
                return;
            }

            foreach (var design in sr.Designs)
            {
                foreach(var card in design.Cards)
                {
                    foreach(var face in card.Faces)
                    {
                        // Each layer of type Text is cast to ICardFaceTextLayer. A Text layer that
                        // does not implement it would give a null here and throw on the next line.
                        foreach(var layer in face.Layers.Where(l => l.Type == CardDesignNamespace.CardFaceLayerType.Text))
                        {
                            var tl = layer as CardDesignNamespace.ICardFaceTextLayer;
                            // A layer with no suggested text gets a new sample that cannot be
                            // appended to. Text the designer wrote, meaning non-sample text, is
                            // never replaced, even when it is blank.
                            if (tl.Text == null)
                            {
                                tl.Text = new CardDesignNamespace.SuggestedText()
                                {
                                    IsSample = true,
                                    IsAppendable = false,
                                    Text = LocalizationHelper.LocalizeYourTextHere(language, country)
                                };
                            }
                            else if (tl.Text.IsSample && String.IsNullOrWhiteSpace(tl.Text.Text))
                            {
                                // An existing sample that is empty or only whitespace keeps its
                                // other settings and gets only its text replaced by the
                                // placeholder.
                                tl.Text.Text = LocalizationHelper.LocalizeYourTextHere(language, country);
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
