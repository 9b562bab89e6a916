/*
 * Creates and maintains designs, which are ContentInfo rows in the DLXEntities database, and works
 * with a remote content service reached through ContentServiceClient. CreateDesign_impl sends the
 * filter string to that service to turn it into typed filters. It then stores a ContentInfo under
 * a unique identifier, with its languages, groupings and product links, and downloads a glyph
 * image for it. AssignContentToDesign passes the assignment to the remote service and then
 * refreshes per-language glyphs for greeting-card stationery. ProposeDesigns pages through the
 * remote content, groups items that are not yet assigned by a SKU cut from their identifier, and
 * pairs each group with the stored designs whose identifier contains that SKU. The public methods
 * handle errors the same way: ContentFault faults pass through unchanged, remote service faults
 * are logged and translated, and any other exception becomes an Internal_Error fault.
 */
namespace RpContentServiceImpl
{
    using Velneto.RetailPlatform.BusinessObjects;
    using Velneto.RetailPlatform.CommonDefs;
    using Velneto.RetailPlatform.Config;
    using Velneto.RetailPlatform.ContentService;
    using Velneto.RetailPlatform.ContentService.ServiceRef;
    using Velneto.RetailPlatform.Instrumentation;
    using VelnetoRSSWebServicesSchema;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.Web;
    using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

    public partial class ContentServiceImpl : IContentServiceImpl
    {
        #region Public Content API Methods
        /// <summary>
        /// Creates one design and returns the identifier it was stored under, which may differ from
        /// desiredId. The design type picks how product-category filters are stored, and the
        /// filters supply the design's attributes. The method gives the design a unique identifier,
        /// saves it, then adds its languages, groupings and product links. It fetches a glyph if
        /// glyphURL is given and saves again.
        /// </summary>
        public String CreateDesign_impl(String designType, String desiredId, String name, String filterstr, String glyphURL, int? popularity = null, DateTime? expirationDate = null)
        {
            // The request text is used in every log line and in the catch clauses. It shows only
            // the first five arguments; popularity and expirationDate are not part of it.
            String request = String.Format("CreateDesign(\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\")", designType, desiredId, name, filterstr, glyphURL);
            Log.LogDebug("Entering {0}", request);
            try
            {
                DesignUsageType designUsageType;
                // An empty or null type becomes the CONTENT_DESIGN usage string and is treated as
                // DesignPortal. Any other value must parse as a DesignUsageType name, and is
                // stored as usage exactly as it was passed.
                if (designType == null || designType.Length == 0)
                {
                    designType = Velneto.RetailPlatform.ContentService.UsageType.CONTENT_DESIGN;
                    designUsageType = DesignUsageType.DesignPortal;
                }
                else if (!Enum.TryParse<DesignUsageType>(designType, out designUsageType))
                {
                    Log.LogConcern("CreateDesign: designType parameter \"{0}\" is invalid. It must be a string that can be parsed into the enum Velneto.RetailPlatform.ContentService.DesignUsageType", designType);
                    // This fault is of type FaultException<ContentFault>, so the first catch
                    // clause rethrows it without turning it into an Internal_Error.
                    ContentFault.Throw(ErrorClass.Sender, ErrorCode.System_Validation, "Unexpected exception");
                }

                // When filterstr is empty, filters stays null and the loop below iterates over an
                // empty list, so the design gets no attributes from filters.
                List<Filter> filters = null;
                if (!String.IsNullOrEmpty(filterstr))
                {
                    filters = new List<Filter>();
                    // The remote service fills the filters list from the string. If conversion
                    // fails, the caller gets Invalid_Parameter naming the string, and the client
                    // is closed either way.
                    ContentServiceClient csClient = new ContentServiceClient();
                    try
                    {
                        csClient.ConvertFilters(filterstr, filters);
                    }
                    catch (Exception ex)
                    {
                        Log.LogErr("Conversion to filter list from filter string \"{0}\" failed with an exception : {1}", filterstr, ex.ToString());
                        ContentFault.Throw(ErrorClass.Sender, ErrorCode.Invalid_Parameter, "Invalid filter string \"{0}\"", filterstr);
                    }
                    finally
                    {
                        Close(csClient);
                    }
                }

                // One context is used for every lookup, insert and both SaveChanges calls. The
                // FindOrCreate helpers therefore add their new designers, vendors and groups to
                // the same unit of work as the ContentInfo.
                using (DLXEntities efContext = new DLXEntities())
                {
                    String aspectRatio = null;
                    String klass = null;
                    // Usage is the caller's designType string, or the CONTENT_DESIGN default that
                    // was set above.
                    String usage = designType;
                    double? width = null;
                    double? height = null;

                    Designer designer = null;
                    Vendor vendor = null;
                    Group g1 = null;
                    Group g2 = null;
                    Group g3 = null;
                    Group g4 = null;
                    Group g5 = null;
                    Group g6 = null;
                    Group g7 = null;
                    Group g8 = null;
                    Group g9 = null;

                    List<Velneto.RetailPlatform.ContentService.ServiceRef.Language> contentInfoLanguages = null;
                    List<Group> contentGroupingGroups = null;
                    List<String> assignedProductCodes = null;

                    Velneto.RetailPlatform.ContentService.ServiceRef.Language lang;
                    // A single UTC timestamp is shared by every group created here and by the
                    // ContentInfo, so they all carry the same date.
                    DateTime contentDate = DateTime.UtcNow;
                    foreach (Filter filter in filters ?? new List<Filter>())
                    {
                        // Filters with a null or empty Id are skipped. For single-valued groupings
                        // such as AspectRatio, Designer or Group0, a later filter of the same
                        // grouping overwrites an earlier one.
                        if (!String.IsNullOrEmpty(filter.Id))
                        {
                            switch (filter.Grouping)
                            {
                                case GroupingType.AspectRatio:
                                    aspectRatio = filter.Id;
                                    break;
                                case GroupingType.Class:
                                    klass = filter.Id;
                                    break;
                                case GroupingType.Designer:
                                    designer = FindOrCreateDesigner(efContext, filter.Id);
                                    break;
                                case GroupingType.Group0:
                                    g1 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group1:
                                    g2 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group2:
                                    g3 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group3:
                                    g4 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group4:
                                    g5 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group5:
                                    g6 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group6:
                                    g7 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group7:
                                    g8 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Group8:
                                    g9 = FindOrCreateGroup(efContext, filter.Id, contentDate);
                                    break;
                                case GroupingType.Height:
                                    // Height and Width use Double.Parse. A non-numeric Id throws,
                                    // and the general catch reports it as Internal_Error rather
                                    // than as an invalid parameter.
                                    height = Double.Parse(filter.Id);
                                    break;
                                case GroupingType.Language:
                                    if (contentInfoLanguages == null)
                                    {
                                        contentInfoLanguages = new List<Velneto.RetailPlatform.ContentService.ServiceRef.Language>();
                                    }
                                    // The Id must be a Language enum name, or Enum.Parse throws.
                                    // Repeated languages are added only once, so each language
                                    // gets one ContentInfoLanguage row.
                                    lang = (Velneto.RetailPlatform.ContentService.ServiceRef.Language)Enum.Parse(typeof(Velneto.RetailPlatform.ContentService.ServiceRef.Language), filter.Id);
                                    if (!contentInfoLanguages.Contains(lang))
                                    {
                                        contentInfoLanguages.Add(lang);
                                    }
                                    break;
                                case GroupingType.MarketingProductCategory:
                                    // Product categories become groups only for DesignPortal
                                    // designs. For every other usage type they are kept as raw
                                    // product codes and later linked through ContentToProductXRef.
                                    // Unlike languages, repeated categories are not removed.
                                    if (designUsageType == DesignUsageType.DesignPortal)
                                    {
                                        if (contentGroupingGroups == null)
                                        {
                                            contentGroupingGroups = new List<Group>();
                                        }
                                        contentGroupingGroups.Add(FindOrCreateGroup(efContext, filter.Id, contentDate));
                                    }
                                    else
                                    {
                                        if (assignedProductCodes == null)
                                        {
                                            assignedProductCodes = new List<string>();
                                        }
                                        assignedProductCodes.Add(filter.Id);
                                    }
                                    break;
                                case GroupingType.Vendor:
                                    vendor = FindOrCreateVendor(efContext, filter.Id);
                                    break;
                                case GroupingType.Width:
                                    width = Double.Parse(filter.Id);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }

                    // The default identifier is "D" followed by the local time to the second. Two
                    // designs created in the same second start from the same base and are split by
                    // the suffix loop below.
                    if (String.IsNullOrEmpty(desiredId))
                    {
                        desiredId = String.Format("D{0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }

                    var designId = desiredId;
                    int designOffset = 1;
                    // A suffix is added until no ContentInfo has the identifier. For example, if
                    // "ABC" and "ABC(1)" already exist, the first query matches "ABC", then
                    // "ABC(1)" matches, then "ABC(2)" is free and is used. Each try runs a new
                    // count query.
                    var countQueryable = efContext.ContentInfos.Where(ci => ci.Identifier == designId);
                    while (countQueryable.Count() > 0)
                    {
                        designId = String.Format("{0}({1})", desiredId, designOffset++);
                        countQueryable = efContext.ContentInfos.Where(ci => ci.Identifier == designId);
                    }

                    var contentInfo = new Velneto.RetailPlatform.BusinessObjects.ContentInfo
                    {
                        AspectRatio = aspectRatio,
                        Class = klass,
                        ContentDate = contentDate,
                        Designer = designer,
                        Height = height,
                        Identifier = designId,
                        Usage = usage,
                        Vendor = vendor,
                        Width = width,
                        ExpiresAt = expirationDate
                    };

                    // A popularity from config for the vendor name and class takes precedence.
                    // Only when none is set, and only for ThirdPartyForOnlineEvent designs, is the
                    // caller's popularity used. Otherwise Popularity keeps its default.
                    int? vendorPopularity = DeterminePopularityFromCfg(vendor != null ? vendor.Name : null, klass);
                    if (vendorPopularity.HasValue)
                    {
                        contentInfo.Popularity = vendorPopularity.Value;
                    }
                    else if (designUsageType == DesignUsageType.ThirdPartyForOnlineEvent && popularity.HasValue)
                    {
                        contentInfo.Popularity = popularity.Value;
                    }

                    efContext.ContentInfos.AddObject(contentInfo);
                    // This first save writes the ContentInfo and any designer, vendor or group
                    // created by the loop. Languages, groupings and product links added after this
                    // point are written only by the final SaveChanges.
                    efContext.SaveChanges();

                    // Each distinct language from the filters becomes a row storing the enum's
                    // integer value.
                    if(contentInfoLanguages != null)
                    {
                        foreach (var cil in contentInfoLanguages)
                        {
                            var contentInfoLanguage = new ContentInfoLanguage
                                                          {
                                                              ContentInfo = contentInfo,
                                                              LanguageCode = (int)cil
                                                          };
                            efContext.ContentInfoLanguages.AddObject(contentInfoLanguage);
                        }
                    }

                    // Each product-category group gets its own ContentGrouping row. The row
                    // repeats the nine slot groups g1 to g9 and puts the category in Group9.
                    if (contentGroupingGroups != null)
                    {
                        foreach (var cgg in contentGroupingGroups)
                        {
                            var cg = new ContentGrouping
                            {
                                ContentInfo = contentInfo,
                                Group0 = g1,
                                Group1 = g2,
                                Group2 = g3,
                                Group3 = g4,
                                Group4 = g5,
                                Group5 = g6,
                                Group6 = g7,
                                Group7 = g8,
                                Group8 = g9,
                                Group9 = cgg
                            };
                            efContext.ContentGroupings.AddObject(cg);
                        }
                    }

                    // One more row, with Group9 null, is added when any slot group is set or when
                    // there are no category groups. For example, two categories and g1 set give
                    // three rows; two categories with no slot groups give two; no filters at all
                    // give one row with every group null.
                    if ((g1 != null) || (g2 != null) || (g3 != null) || (g4 != null) || (g5 != null) || (g6 != null) || (g7 != null) || (g8 != null) || (g9 != null)
                        || (contentGroupingGroups == null) || (contentGroupingGroups.Count == 0))
                    {
                        var cg = new ContentGrouping
                        {
                            ContentInfo = contentInfo,
                            Group0 = g1,
                            Group1 = g2,
                            Group2 = g3,
                            Group3 = g4,
                            Group4 = g5,
                            Group5 = g6,
                            Group6 = g7,
                            Group7 = g8,
                            Group8 = g9,
                            Group9 = null
                        };
                        efContext.ContentGroupings.AddObject(cg);
                    }

                    // Product codes are linked through the ContentInfo's navigation collection.
                    // The final SaveChanges writes them.
                    if (assignedProductCodes != null)
                    {
                        foreach (string apc in assignedProductCodes)
                        {
                            contentInfo.ContentToProductXRefs.Add(new ContentToProductXRef { ProductIdentifier = apc });
                        }
                    }

                    // Glyph problems never fail the call. If the local path cannot be found, it
                    // comes back null and CreateDesignGlyph does nothing. Download or conversion
                    // errors are only logged.
                    if (!String.IsNullOrEmpty(glyphURL))
                    {
                        string glyph_path = GetDesignGlyphLocalPath(designId);
                        CreateDesignGlyph(glyphURL, glyph_path);
                    }

                    // This second save writes the languages, groupings and product links added
                    // after the first save.
                    efContext.SaveChanges();
                    return designId;
                }
            }
            catch (FaultException<ContentFault>)
            {
                // Faults that are already ContentFaults keep their class and code for the caller.
                throw;
            }
            catch (FaultException<ServiceRef.ContentServiceFault> fe)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}", request, fe.Detail.ErrCode, fe.Detail.Message);
                // Errors from the remote content service are logged with their code and converted
                // by ThrowAsContentFault.
                ThrowAsContentFault(fe);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, request);
                // Any other exception, such as a parse failure or a database error, is logged in
                // full and reaches the caller only as a generic Internal_Error.
                ContentFault.Throw(ErrorClass.Receiver, ErrorCode.Internal_Error, "Internal Error");
            }
            finally
            {
                Log.LogDebug("Leaving {0}", request);
            }

            // Reached only if a catch clause above returns without throwing.
            return null;
        }

        /// <summary>
        /// Asks the remote service where the glyph for designId should be stored, with the language
        /// ignored. Any exception is logged as a warning and gives null, which CreateDesignGlyph
        /// treats as "skip".
        /// </summary>
        private String GetDesignGlyphLocalPath(String designId)
        {
            ContentServiceClient csClient = null;
            string glyph_local_path = null;
            try
            {
                csClient = new ContentServiceClient();
                glyph_local_path = csClient.GetContentLocalPath("submitter", ServiceRef.Language.ZUL_IGNORED, designId);
            }
            catch (Exception ex)
            {
                Log.LogWarn("Exception when finding the path for glyph for new design: {0}", ex);
            }
            finally
            {
                Close(csClient);
            }
            return glyph_local_path;
        }

        /// <summary>
        /// Writes one glyph per supported language, but only for content whose Class contains both
        /// "Stationery" and "Greeting Card". The caller's client is used and is not closed here.
        /// </summary>
        private void CreateStationeryDesignGlyphs(String designId, Velneto.RetailPlatform.ContentService.ServiceRef.ContentInfo content, Boolean isPreferredCard, ServiceRef.ContentServiceClient csClient)
        {
            Log.LogDebug("Entering CreateStationeryDesignGlyphs({0},{1},{2},csClient)", designId, content == null ? "null" : content.Id, isPreferredCard);
            if (content != null && content.Class != null && content.Class.Contains("Stationery") && content.Class.Contains("Greeting Card"))
            {
                foreach (var cul in content.SupportedLanguages)
                {
                    Velneto.RetailPlatform.ContentService.ServiceRef.Language lang;
                    // Language codes that do not parse as a Language enum name are skipped without
                    // logging.
                    if (Enum.TryParse<Velneto.RetailPlatform.ContentService.ServiceRef.Language>(cul, out lang))
                    {
                        var content_glyph_path = csClient.GetContentLocalPath("submitter", lang, designId);
                        // An existing glyph is kept unless isPreferredCard is true, which forces
                        // it to be overwritten. A null path from the service skips that language.
                        if ((content_glyph_path != null) && (!File.Exists(content_glyph_path) || isPreferredCard))
                        {
                            CreateDesignGlyph(content.GlyphURL, content_glyph_path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the method above with a client of its own. The client is always closed, and any
        /// error from closing it is swallowed.
        /// </summary>
        private void CreateStationeryDesignGlyphs(String designId, Velneto.RetailPlatform.ContentService.ServiceRef.ContentInfo content, Boolean isPreferredCard)
        {
            ContentServiceClient csClient = new ContentServiceClient();
            try
            {
                CreateStationeryDesignGlyphs(designId, content, isPreferredCard, csClient);
            }
            finally
            {
                try { csClient.Close(); } catch { }
            }
        }

        /// <summary>
        /// Downloads the image at the (possibly remapped) URL to glyphLocalPath. If the server's
        /// content type does not match the file's extension, it re-encodes the image to match.
        /// Every failure is logged as a warning and swallowed, and a null path makes the call do
        /// nothing.
        /// </summary>
        private void CreateDesignGlyph(String glyphURL, String glyphLocalPath)
        {
            WebClient client = null;
            System.Drawing.Image img = null;
            String tempFileName = null;

            if (glyphLocalPath != null)
            {
                //Use the designer-provided glyph beside the card image, when there is one
                glyphURL = GetGlyphUrl(glyphURL);
                Log.LogDebug("Writing design glyph to [{0}] from [{1}]", glyphLocalPath, glyphURL);
                try
                {
                    // The target folder is created first because DownloadFile does not create
                    // missing directories.
                    String dir = Path.GetDirectoryName(glyphLocalPath);
                    if (!Directory.Exists(dir))
                    {
                        Log.LogDebug("Creating folder \"{0}\"", dir);
                        Directory.CreateDirectory(dir);
                    }
                    client = new WebClient();
                    client.DownloadFile(glyphURL, glyphLocalPath);
                    // The extension is the text after the last dot, and it is compared with the
                    // exact case. For example, ".../D1.png" gives "png", while ".../D1.PNG" falls
                    // to the unsupported branch. A path whose only dot is its first character
                    // gives no extension and no check.
                    string extension = (glyphLocalPath.LastIndexOf('.') > 0 ? glyphLocalPath.Substring(glyphLocalPath.LastIndexOf('.') + 1) : null);
                    if (extension != null)
                    {
                        ImageFormat imgFormat = null;
                        // imgFormat is set only when the response's content-type header does not
                        // match the extension. For example, a .png path served as image/jpeg is
                        // marked for PNG conversion, while a matching header leaves the downloaded
                        // file as it is.
                        switch (extension)
                        {
                            case @"jpg":
                                if (!client.ResponseHeaders["content-type"].ToLower().Contains("image/jpeg"))
                                    imgFormat = ImageFormat.Jpeg;
                                break;
                            case @"png":
                                if (!client.ResponseHeaders["content-type"].ToLower().Contains("image/png"))
                                    imgFormat = ImageFormat.Png;
                                break;
                            default:
                                Log.LogWarn("The extension is not one of the supported extensions for a design");
                                break;
                        }

                        if (imgFormat != null)
                        {
                            // The downloaded file is renamed to a .dat file with the same name in
                            // the same folder. This frees the target path, so the decoded image
                            // can be saved there in the new format.
                            tempFileName = String.Format("{0}{1}{2}.dat", Path.GetDirectoryName(glyphLocalPath), Path.DirectorySeparatorChar.ToString(), Path.GetFileNameWithoutExtension(glyphLocalPath));
                            File.Move(glyphLocalPath, tempFileName);
                            // Image.FromFile keeps the source file open until the image is
                            // disposed. The finally block therefore disposes img before it deletes
                            // the temporary file.
                            img = System.Drawing.Image.FromFile(tempFileName);
                            img.Save(glyphLocalPath, imgFormat);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarn("Exception when downloading (or maybe converting) glyph for new design: {0}", ex);
                }
                finally
                {
                    // Clean-up runs in this order: client, image, then temporary file. Each step
                    // ignores its own errors, so one failure does not stop the later steps.
                    if (client != null)
                    {
                        try { client.Dispose(); }
                        catch { }
                    }

                    if (img != null)
                    {
                        try { img.Dispose(); }
                        catch { }
                    }
                    if (tempFileName != null)
                    {
                        try { File.Delete(tempFileName); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a glyph path from the class and designId only. Usage and language are passed to
        /// String.Format but are not used in either template. The doubled braces emit a literal
        /// {content-root-url} or {content-root} token, which PathAccessor.Qualify receives. For
        /// example, klass "Cards", designId "D1" and web true give
        /// "{content-root-url}\Cards\D1_glyph.png" before qualifying.
        /// </summary>
        private String DesignGlyphURI(String designId, String usage, String klass, String language, Boolean web)
        {
            return PathAccessor.Qualify(String.Format(web ? @"{{content-root-url}}\{1}\{2}_glyph.png" : @"{{content-root}}\{1}\{2}_glyph.png", usage, klass, designId, language));
        }

        /// <summary>
        /// Assigns the given content items to a design through the remote service. It then
        /// refreshes stationery glyphs from the first item that is not marked with a caret.
        /// </summary>
        public void AssignContentToDesign(String designId, Ids contentIds)
        {
            String request = String.Format("AssignContentToDesign(\"{0}\",{1})", designId, (contentIds == null ? "null" : String.Format("Ids[{0}]", contentIds.Count)));
            Log.LogDebug("Entering {0}", request);
            ContentServiceClient csClient = null;
            try
            {
                // A null or empty id list makes the call do nothing, and designId is not checked
                // in that case.
                if (contentIds != null && contentIds.Count > 0)
                {
                    // A null designId is reported as Data_NotFound, and the remote service is
                    // never called with it.
                    if (designId == null)
                    {
                        Log.LogConcern("Null designId passed to AssignContentToDesign");
                        ContentFault.Throw(ErrorClass.Sender, ErrorCode.Data_NotFound, "Null design id passed to AssignContentToDesigns");
                    }
                    csClient = new ServiceRef.ContentServiceClient();
                    csClient.AssignContentToDesign(designId, contentIds.ToArray());

                    // Identifiers that start with "^" are skipped here, so only such an entry's
                    // absence or position decides which content supplies the glyph.
                    String firstNonProduct = (contentIds).FirstOrDefault(x => !x.StartsWith("^"));

                    // update the design glyph(s) for each associated language
                    if (!string.IsNullOrEmpty(firstNonProduct))
                    {
                        ServiceRef.ContentInfo content = csClient.GetContentInfo(null, ServiceRef.Language.ZUL_IGNORED, firstNonProduct);
                        // isPreferredCard is false, so glyphs that already exist for a language
                        // are kept and only missing ones are written.
                        CreateStationeryDesignGlyphs(designId, content, false, csClient);
                    }
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (FaultException<ServiceRef.ContentServiceFault> fe)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}", request, fe.Detail.ErrCode, fe.Detail.Message);
                ThrowAsContentFault(fe);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, request);
                ContentFault.Throw(ErrorClass.Receiver, ErrorCode.Internal_Error, "Internal Error");
            }
            finally
            {
                Close(csClient);
                Log.LogDebug("Leaving {0}", request);
            }
        }

        /// <summary>
        /// Lists groups of proposed designs for CreativeDesign content. Each group holds items that
        /// share a SKU and are not yet in a design, together with the existing designs whose
        /// identifier contains that SKU. Remote content is read in pages, and the database is
        /// queried once per SKU.
        /// </summary>
        public ProposedDesignGroupings ProposeDesigns(String submitterId, String design_type, String languageStr, String filters)
        {
            String request = $"ProposeDesigns({submitterId}, {design_type}, {languageStr}, {filters})";
            Log.LogDebug("Entering {0}", request);
            ContentServiceClient csClient = null;
            ProposedDesignGroupings proposals = new ProposedDesignGroupings();
            try
            {
                // Any design type other than the exact string "CreativeDesign" is rejected with a
                // validation fault.
                if (design_type != "CreativeDesign")
                {
                    Log.LogConcern("ProposeDesigns currently only works for designs type, CreativeDesign");
                    ContentFault.Throw(ErrorClass.Sender, ErrorCode.System_Validation, "ProposeDesigns currently only works for design type, CreativeDesign");
                }
                if (String.IsNullOrEmpty(languageStr))
                {
                    languageStr = "en_US";
                }
                GroupingType omitGrouping = GroupingType.ProductCode;
                Dictionary<String, Glyphs> skuToProducts = new Dictionary<String, Glyphs>();
                // When no language is given it defaults to en_US, and when no submitter is given
                // it defaults to the configured DefaultSubmitterId.
                submitterId = string.IsNullOrEmpty(submitterId) ? DefaultSubmitterId : submitterId; // default to the config value if the submitterId was not provided.
                ServiceRef.Language lang = ConvertLanguage(languageStr, false);
                csClient = new ContentServiceClient();
                List<ServiceRef.Filter> filterList = CreateFilterList(filters, lang, csClient);
                ServiceRef.Omit omit = ServiceRef.Omit.Designs;
                ServiceRef.Language filterLanguage = GetFilterLanguage(filterList);
                // A language named inside the filters wins over the passed language, unless it is
                // Unspecified, ZUL_IGNORED or en_US.
                switch (filterLanguage)
                {
                    case ServiceRef.Language.Unspecified:
                    case ServiceRef.Language.ZUL_IGNORED:
                    case ServiceRef.Language.en_US:
                        break;
                    default:
                        Log.LogInfo("Using filter language({0}) instead of passed language({1})", filterLanguage, languageStr);
                        lang = filterLanguage;
                        break;
                }
                int offset = 0;
                // Content is read 500 items at a time from offset 0 using the same filters. Paging
                // stops after an empty page or once the offset reaches AvailableContentCount. For
                // example, with 1200 items available the offsets are 0, 500 and 1000, and after
                // the third page the offset is 1200, so the loop ends.
                int pageSize = 500;
                ServiceRef.GetContentResponse response = GetContentEx2(csClient, submitterId, lang, filterList, offset, pageSize, omit);
                while((response != null) && (response.Content != null) && (response.Content.Length > 0))
                {
                    foreach (var docResponse in response.Content)
                    {
                        Boolean hasProductDesign = false;
                        // cycle through the existing designs for this content
                        // and only add this content to the unassigned list if there
                        // are no product-type designs in this list.
                        if ((docResponse.Designs != null) && (docResponse.Designs.Length > 0))
                        {
                            // The scan stops at the first design whose grouping is ProductCode.
                            // Content that already has such a design is left out of the proposals.
                            for (int currDesignIdx = 0; (currDesignIdx < docResponse.Designs.Length) && !hasProductDesign; currDesignIdx++)
                            {
                                if (docResponse.Designs[currDesignIdx].GroupingType == omitGrouping)
                                {
                                    hasProductDesign = true;
                                }
                            }
                        }

                        if (!hasProductDesign)
                        {
                            DesignUsageType docDesignUsageType;
                            // Only content with no usage, or a usage that is not a DesignUsageType
                            // name, is proposed. Content whose usage is itself a design type is
                            // skipped.
                            if ((docResponse.Usage == null) || !Enum.TryParse<DesignUsageType>(docResponse.Usage, out docDesignUsageType))
                            {
                                // Content whose identifier yields no SKU, such as identifiers
                                // shorter than 15 characters, is dropped. Items with the same SKU
                                // are gathered into one Glyphs list in the order they are read.
                                String docSku = ExtractSKU(docResponse.Id);
                                if (docSku != null)
                                {
                                    Glyphs gs;
                                    if (!skuToProducts.TryGetValue(docSku, out gs))
                                    {
                                        skuToProducts[docSku] = gs = new Glyphs();
                                    }
                                    gs.Add(new Glyph { Id = docResponse.Id, URL = docResponse.GlyphURL });
                                }
                            }
                        }
                    }
                    // The offset moves forward by the number of items actually returned, not by
                    // pageSize, so short pages do not skip content.
                    offset += response.Content.Length;
                    if (offset >= response.AvailableContentCount)
                    {
                        break;
                    }
                    response = GetContentEx2(csClient, submitterId, lang, filterList, offset, pageSize, omit);
                }

                // Each SKU becomes one grouping. ExistingDesigns stays null unless at least one
                // stored design matches.
                foreach (var kvp in skuToProducts)
                {
                    string sku = kvp.Key;
                    var pdg = new ProposedDesignGrouping();
                    pdg.UnassignedItems = kvp.Value;
                    pdg.ExistingDesigns = null;
                    proposals.Add(pdg);

                    using (var efContext = new DLXEntities())
                    {
                        // This matches stored designs by substring, so any design identifier that
                        // contains the SKU anywhere is counted as an existing design for it.
                        var countQueryable = efContext.ContentInfos.Where(ci => ci.Usage == design_type && ci.Identifier.Contains(sku));
                        if (countQueryable.Count() > 0)
                        {
                            pdg.ExistingDesigns = new Glyphs();
                            foreach (var ci in countQueryable)
                            {
                                // Each match costs one remote call to fetch its glyph URL, with
                                // the language ignored.
                                var content = csClient.GetContentInfo("submitter", ServiceRef.Language.ZUL_IGNORED, ci.Identifier);
                                pdg.ExistingDesigns.Add(new Glyph { Id = ci.Identifier, URL = content.GlyphURL });
                            }
                            // Existing designs are sorted by Id using String.CompareTo, so the
                            // order does not depend on database order.
                            pdg.ExistingDesigns.Sort((x, y) => x.Id.CompareTo(y.Id));
                        }
                    }
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw;
            }
            catch (FaultException<ServiceRef.ContentServiceFault> fe)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}", request, fe.Detail.ErrCode, fe.Detail.Message);
                // When the remote service rejects the request as invalid, the caller gets
                // Invalid_Parameter naming the filter string. Other remote faults are translated
                // as usual.
                if(fe.Detail.ErrCode == ServiceRef.ContentServiceError.Request_Invalid)
                {
                    ContentFault.Throw(ErrorClass.Sender, ErrorCode.Invalid_Parameter, "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(fe);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, request);
                ContentFault.Throw(ErrorClass.Receiver, ErrorCode.Internal_Error, "Internal Error");
            }
            finally
            {
                Close(csClient);
                Log.LogDebug("Leaving {0}", request);
            }
            return proposals;
        }

        /// <summary>
        /// Cuts an 8-character SKU from a content identifier. Where it starts depends on where an
        /// orientation letter (L, P or S, in either case) appears.
        /// </summary>
        public String ExtractSKU(String contentIdentifier)
        {
            // The 15-character minimum keeps every case in range: the largest start is 4, and 4 +
            // 8 = 12 characters, so Substring cannot throw.
            if ((contentIdentifier == null) || (contentIdentifier.Length < 15))
            {
                return null;
            }
            Char[] orientationCodes = new Char[] { 'L', 'P', 'S', 'l', 'p', 's' };
            int offset = 4;
            // An orientation letter at index 1 moves the start to 2, one at index 2 moves it to 3,
            // and otherwise the start is 4. Index 1 is checked first. For example,
            // "XL12345678ABCDE" has 'L' at index 1 and gives "12345678".
            if (orientationCodes.Contains(contentIdentifier[1]))
            {
                offset = 2;
            }
            else if (orientationCodes.Contains(contentIdentifier[2]))
            {
                offset = 3;
            }
            return contentIdentifier.Substring(offset, 8);
        }

        /// <summary>
        /// Returns the last three characters of the identifier. A null identifier, or one shorter
        /// than three characters, makes this throw.
        /// </summary>
        public String ExtractVendorCode(String contentIdentifier)
        {
            return contentIdentifier.Substring(contentIdentifier.Length - 3);
        }
        #endregion
    }
}
