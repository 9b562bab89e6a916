/*
 * Creates designs and manages content collections on top of a remote content service client,
 * configuration values, an HTTP client and an Entity Framework context. CreateDesign2 validates
 * its inputs and fetches content info for each id through GetPreferredContent. That method ranks
 * the fetched content against card preferences read from configuration, then by the sequence digit
 * that follows the SKU in each id. The winning content supplies the design name, metadata and
 * glyph URL before the design is created and every id is attached to it. The collection methods
 * read and write RetailSite rows and their cross-reference rows, each inside its own context with
 * a single SaveChanges at the end. Every public method uses the same error pattern: content faults
 * pass through, remote service faults are logged and converted, and any other exception is logged
 * and replaced with a generic internal-error fault.
 */
namespace RpContentServiceImpl
{
    using Velneto.RetailPlatform.BusinessObjects;
    using Velneto.RetailPlatform.ContentService;
    using Velneto.RetailPlatform.ContentService.ServiceRef;
    using Velneto.RetailPlatform.Instrumentation;
    using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
    using VelnetoRSSWebServicesSchema;
    using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.ServiceModel;
    using ContentInfo = Velneto.RetailPlatform.ContentService.ServiceRef.ContentInfo;

    /// <summary>
    /// Service implementation contract for those member functions used for design
    /// which are shared by more than one WCF service provider definition.
    /// </summary>
    public partial class ContentServiceImpl
    {
        /// <summary>
        /// Checks run in a fixed order, so the first failing one decides the fault: empty type,
        /// unparsable type, a type other than Transaction, an empty id list, then any empty id. The
        /// remote content service is contacted only after all of them pass. Enum.TryParse is called
        /// without ignoreCase, so the type name must match exactly, and it also accepts numeric
        /// strings.
        /// </summary>
        public string CreateDesign2(string designType, Ids contentIds)
        {
            // The log label shows the id count rather than the ids, for example
            // CreateDesign2(Transaction, Ids[3]).
            string designMethod = string.Format("CreateDesign2({0}, {1})",
                designType, (contentIds == null) ? "null" : string.Format("Ids[{0}]", contentIds.Count));
            Log.LogDebug("Entering {0}", designMethod);
            ContentServiceClient client = null;
            try
            {
                if (string.IsNullOrEmpty(designType))
                {
                    Log.LogConcern("Null or empty design type passed to CreateDesign2");
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.CANNOT_CREATE_DESIGN,
                        "Null or empty design type");
                }
                DesignUsageType designUsage;
                if (!Enum.TryParse<DesignUsageType>(designType, out designUsage))
                {
                    Log.LogConcern("Unrecognized design type \"{0}\" passed to CreateDesign2", designType);
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.CANNOT_CREATE_DESIGN,
                        "Unrecognized design type \"{0}\"", designType);
                }
                // Parsing succeeds for any DesignUsageType name, so this separate check narrows
                // the accepted set to Transaction alone.
                if (designUsage != DesignUsageType.Transaction)
                {
                    Log.LogConcern("CreateDesign2 currently only supports design type {0}", designUsage);
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.CANNOT_CREATE_DESIGN,
                        "CreateDesign2 currently only supports design type {0}", designUsage);
                }
                if ((contentIds == null) || (contentIds.Count == 0))
                {
                    Log.LogConcern("No content ids passed to CreateDesign2");
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                        "You must provide at least one content id");
                }
                // Each id is checked before any remote call, so a single blank entry faults the
                // whole request instead of being dropped later.
                foreach (string contentId in contentIds)
                {
                    if (string.IsNullOrEmpty(contentId))
                    {
                        Log.LogConcern("Null or empty content id passed to CreateDesign2");
                        ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                            "Null or empty content id");
                    }
                }
                // Ids whose lookup fails are dropped inside GetPreferredContent, so null here
                // means no id could be fetched at all, not that none matched a card preference.
                ContentInfo bestContent = GetPreferredContent(contentIds);
                if (bestContent == null)
                {
                    Log.LogConcern("CreateDesign2 called with only invalid content ids: {0}", string.Join(",", contentIds));
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                        "CreateDesign2 can only be used when at least one of the content ids is valid. All content ids are invalid.");
                }

                // The SKU comes from the chosen content alone; the other ids are not checked
                // against it.
                string sku = ExtractSKU(bestContent.Id);
                if (sku == null)
                {
                    Log.LogConcern("CreateDesign2 cannot extract a SKU from content id \"{0}\"", bestContent.Id);
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                        "CreateDesign2 can only be used when the content ids contain a SKU.  Could not extract a SKU from content id \"{0}\"",
                        bestContent.Id);
                }
                string vendorCode = ExtractVendorCode(bestContent.Id);
                // For example, a SKU of 1234 and a vendor code of AB give Des1234AB; a null vendor
                // code concatenates as empty, giving Des1234.
                string designName = "Des" + sku + vendorCode;

                // Metadata is a comma-separated list of KEY.value pairs in the fixed order
                // designer, vendor, class, with empty values left out. A designer D1 and class C2
                // with no vendor give DESIGNER.D1,CLASS.C2, and when all three are empty
                // designMetadata stays null rather than an empty string.
                string designMetadata = null;
                var metadataBuilder = new System.Text.StringBuilder();
                if (!string.IsNullOrEmpty(bestContent.Designer))
                {
                    metadataBuilder.Append("DESIGNER.");
                    metadataBuilder.Append(bestContent.Designer);
                }
                if (!string.IsNullOrEmpty(bestContent.Vendor))
                {
                    if (metadataBuilder.Length > 0)
                    {
                        metadataBuilder.Append(",");
                    }
                    metadataBuilder.Append("VENDOR.");
                    metadataBuilder.Append(bestContent.Vendor);
                }
                if (!string.IsNullOrEmpty(bestContent.Class))
                {
                    if (metadataBuilder.Length > 0)
                    {
                        metadataBuilder.Append(",");
                    }
                    metadataBuilder.Append("CLASS.");
                    metadataBuilder.Append(bestContent.Class);
                }
                if (metadataBuilder.Length > 0)
                {
                    designMetadata = metadataBuilder.ToString();
                }

                // GetGlyphUrl makes an HTTP request, so design creation waits on that probe; the
                // result is either the designer-supplied glyph next to the card image or the card
                // image URL itself.
                string glyphUrl = GetGlyphUrl(bestContent.GlyphURL);
                // Name, popularity and expiry are copied from the preferred content only.
                string designId = CreateDesign_impl(designType, designName, bestContent.LocalizedName, designMetadata,
                                                    glyphUrl, bestContent.Popularity, bestContent.ExpiresAt);

                // The full input list is passed on, not just the preferred id, so ids that lost
                // the ranking or could not be fetched also reach AssignContentToDesign.
                AssignContentToDesign(designId, contentIds);

                // It takes the id returned by CreateDesign_impl, so it can only run after the
                // design has been created.
                CreateStationeryDesignGlyphs(designId, bestContent, true);


                return designId;
            }
            catch (FaultException<ContentFault>)
            {
                throw; // Just let these pass through.
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                // Faults from the downstream content service are logged with their error code and
                // message, then rethrown in this service's fault type by ThrowAsContentFault.
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}",
                    designMethod,
                    fex.Detail.ErrCode,
                    fex.Detail.Message);
                ThrowAsContentFault(fex);
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the glyph probe, is logged in full, but
                // callers only receive a generic Internal Error fault with ErrorCode.None.
                Log.LogException(ex, designMethod);
                ContentFault.Throw(ErrorClass.InternalError, ErrorCode.None, "Internal Error");
            }
            finally
            {
                Close(client);
                Log.LogDebug("Leaving {0}", designMethod);
            }
            // Reached only if a call in a catch block returns instead of throwing; the compiler
            // requires it because those catch blocks do not end in a throw statement.
            return null;
        }

        /// <summary>
        /// Builds the ordered list of card preferences from configuration. The order in which
        /// GetSubKeyNames returns the subkeys is the priority order used by GetPreferredContent,
        /// with the first being most preferred. Configuration is read again on every call, so
        /// changes take effect on the next lookup.
        /// </summary>
        private List<ContentCriteria> GetPreferredCardOptions()
        {
            var cardPreferences = new List<ContentCriteria>();

            string cfgPath = "ContentService\\GlyphConfiguration\\Configuration\\CardPreferences";
            foreach (var cardName in Velneto.RetailPlatform.Config.Cfg.GetSubKeyNames(cfgPath))
            {
                string cardPreferencesPath = string.Format("{0}\\{1}", cfgPath, cardName);
                try
                {
                    // Any exception from these four reads is caught below, so only this entry is
                    // skipped and the remaining subkeys are still read.
                    double width = Velneto.RetailPlatform.Config.Cfg.GetDouble(cardPreferencesPath, "Width");
                    double height = Velneto.RetailPlatform.Config.Cfg.GetDouble(cardPreferencesPath, "Height");
                    string usage = Velneto.RetailPlatform.Config.Cfg.GetString(cardPreferencesPath, "Usage");
                    string cls = Velneto.RetailPlatform.Config.Cfg.GetString(cardPreferencesPath, "Class");

                    // Entries need positive dimensions and non-empty usage and class; an entry
                    // with width 0 or a blank usage is logged and left out. An empty result list
                    // is allowed and makes GetPreferredContent fall back to the first content.
                    if (width <= 0.0 || height <= 0.0 || string.IsNullOrEmpty(usage) || string.IsNullOrEmpty(cls))
                    {
                        Log.LogWarn("Skipping misconfigured card preference: width:{0} height:{1} usage:{2} class:{3}", width, height, usage, cls);
                        continue;
                    }

                    var criteria = new ContentCriteria();
                    criteria.Width = width;
                    criteria.Height = height;
                    criteria.Usage = usage;
                    criteria.Class = cls;
                    cardPreferences.Add(criteria);
                }
                catch (Exception ex)
                {
                    Log.LogWarn("Problem retrieving card preference: {0}\\{1}", cfgPath, cardName);
                    Log.LogException(ex);
                }
            }
            return cardPreferences;
        }

        /// <summary>
        /// Looks up each id one at a time through a new client, keeping results in input order,
        /// then picks one with the private overload. Returns null when no id could be fetched.
        /// </summary>
        public ContentInfo GetPreferredContent(Ids ids)
        {
            // Get the preferred card options.
            List<ContentCriteria> cardPreferences = GetPreferredCardOptions();

            // Get a ContentInfo object for each input id.
            Log.LogDebug("Getting preferred content for ids:{0}", string.Join(",", ids));
            var contents = new List<ContentInfo>();
            // A fresh client is created per call, and the finally block closes it even when every
            // lookup fails.
            ContentServiceClient client = new ContentServiceClient();
            try
            {
                foreach (string id in ids)
                {
                    try
                    {
                        // A failing id is logged and skipped, so the remaining ids are still
                        // fetched.
                        var content = client.GetContentInfo(null, Language.Any, id);
                        contents.Add(content);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarn("Could not get content info for id: {0}", id);
                        Log.LogException(ex);
                    }
                }
            }
            finally
            {
                // Errors from Close are swallowed so they cannot replace the result or an
                // exception already in flight.
                try { client.Close(); } catch { }
            }

            // Select the preferred content.
            return GetPreferredContent(contents, cardPreferences);
        }

        /// <summary>
        /// Preferences are tried in order, and the first one with at least one exact match wins;
        /// later preferences are not examined. Among its matches, the lowest sequence number wins,
        /// with ties going to the earlier content. Example: with preferences A then B, c1 matching
        /// B, c2 matching A with sequence 4 and c3 matching A with sequence 2, the result is c3. If
        /// nothing matches, the first content is returned, and empty input gives null.
        /// </summary>
        private ContentInfo GetPreferredContent(IEnumerable<ContentInfo> contents, List<ContentCriteria> cardPreferences)
        {
            var preferredCards = new List<ContentInfo>();

            // For each of the card preferences. Start at the most preferred and look for
            // content that matches this criteria.
            foreach (var pref in cardPreferences)
            {
                // Collect content that match the current preference.
                foreach (var content in contents)
                {
                    // Width and height are compared as doubles with exact equality, so a
                    // configured 5.0 does not match a content width of 5.0001. Usage and Class use
                    // ordinal string equality, which is case-sensitive.
                    if (pref.Width != content.Width)
                        continue;
                    if (pref.Height != content.Height)
                        continue;
                    if (pref.Usage != content.Usage)
                        continue;
                    if (pref.Class != content.Class)
                        continue;

                    preferredCards.Add(content);
                }

                // The loop stops at the first preference that collected anything, so matches from
                // different preferences are never mixed in preferredCards.
                if (preferredCards.Count > 0)
                    break;
            }

            // Of the preferred cards find the one with the lowest sequence number.
            ContentInfo preferredCard = null;
            if (preferredCards.Count > 0)
            {
                preferredCard = preferredCards.First();
                // The sequence number is extracted even when only one card matched, so a matching
                // id without a SKU or sequence digit faults the whole request rather than being
                // skipped.
                int lowestSequenceNum = ExtractSequenceNumber(preferredCard.Id);
                Log.LogDebug("Starting preferred card to Id:{0} with sequenceNum:{1}", preferredCard.Id, lowestSequenceNum);
                foreach (var content in preferredCards.Skip(1))
                {
                    int sequenceNum = ExtractSequenceNumber(content.Id);
                    // Strict less-than keeps the earlier card when sequence numbers are equal.
                    if (sequenceNum < lowestSequenceNum)
                    {
                        preferredCard = content;
                        lowestSequenceNum = sequenceNum;
                        Log.LogDebug("Changing preferred card to Id:{0} with sequenceNum:{1}", preferredCard.Id, lowestSequenceNum);
                    }
                }
            }
            else
            {
                // Without any match, sequence numbers are ignored and the first fetched content is
                // taken, which follows the order of the input ids minus those whose lookup failed.
                preferredCard = contents.FirstOrDefault();
                if (preferredCard != null)
                {
                    Log.LogDebug("No preferred cards found. Defaulting preferred card to Id:{0}", preferredCard.Id);
                }
            }

            // Return the preferred card.
            return preferredCard;
        }

        /// <summary>
        /// Reads the single character right after the SKU in the id and parses it, so the result
        /// always lies between 0 and 9. For example, with SKU 1234 and id X12345B, the character 5
        /// gives 5. An id that ends with the SKU, or has a non-digit after it, raises a fault. The
        /// fault texts name CreateDesign2 because this runs on that path.
        /// </summary>
        private int ExtractSequenceNumber(string id)
        {
            string sku = ExtractSKU(id);
            if (sku == null)
            {
                Log.LogConcern("CreateDesign2 cannot extract a SKU from content id \"{0}\"", id);
                ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                    "CreateDesign2 can only be used when the content ids contain a SKU.  Could not extract a SKU from content id \"{0}\"",
                    id);
            }
            // IndexOf finds the first occurrence of the SKU text, and Skip and Take treat the
            // string as a sequence of chars, yielding at most one character.
            var numSeq = id.Skip(id.IndexOf(sku) + sku.Length).Take(1);
            // The count is zero only when the SKU ends the id.
            if (numSeq.Count() != 1)
            {
                ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                    "CreateDesign2 can only be used when the content ids contain a sequence number. Could not extract sequence number from content id \"{0}\"",
                    id);
            }
            int seq;
            if (!int.TryParse(numSeq.First().ToString(), out seq))
            {
                ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                    "CreateDesign2 can only be used when the content ids contain a sequence number. Sequence number \"{0}\" from content id \"{1}\" could not be converted to Int32.",
                    numSeq.First(), id);
            }
            return seq;
        }

        /// <summary>
        /// Probes for a designer-supplied glyph in the same folder as the card image and returns
        /// its URL on a success status, otherwise the card URL. cardUrl must contain a slash:
        /// LastIndexOf returns -1 without one, and Substring then throws.
        /// </summary>
        private string GetGlyphUrl(string cardUrl)
        {
            var glyphUrl = cardUrl;

            // Construct the url for the designer provided glyph.
            var urlBase = cardUrl.Substring(0, cardUrl.LastIndexOf('/'));
            // For a card at a/b/card.png, the probe goes to a/b/ followed by
            // DesignerSupplierDesignGlyphFilename; the card file name is dropped.
            var designerGlyphUrl = urlBase + "/" + DesignerSupplierDesignGlyphFilename;
            // A network failure throws out of this method instead of falling back to the card URL.
            var response = GetImageResponse(designerGlyphUrl);

            Log.LogDebug("Checked for designer provided glyph:{0} status:{1}",
                designerGlyphUrl,
                response.StatusCode);

            // If the content has a designer provided glyph, use that for the design.
            if (response.IsSuccessStatusCode)
            {
                glyphUrl = designerGlyphUrl;
            }
            // Only the status code is read, so the response is disposed here before returning. Any
            // status outside the success range keeps the card URL.
            response.Dispose();

            Log.LogDebug("Chose glyph at url: {0}", glyphUrl);
            return glyphUrl;
        }

        private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> GetImageResponseAsync(string url)
        {
            return await HttpClient.GetAsync(url);
        }

        private System.Net.Http.HttpResponseMessage GetImageResponse(string url)
        {
            // Blocks the calling thread until the request completes; GetAwaiter().GetResult()
            // rethrows the task's exception directly rather than wrapped in an AggregateException.
            return GetImageResponseAsync(url).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Guesses orientation from the second and third characters, case-insensitively. An L in
        /// position two means landscape; an L in position three counts only when position two is
        /// not P or S. For example, XL1 and X1L give true, while XSL and XPL give false, as does
        /// any identifier shorter than two characters.
        /// </summary>
        private bool ProbablyLandscape(string contentIdentifier)
        {
            //if the second character is a L, then this is a landscape
            if(contentIdentifier.Length> 1 && (contentIdentifier[1] == 'L' || contentIdentifier[1] == 'l'))
            {
                return true;
            }
            //if the second character is not a portrait "P" or spread "S", then we also check the 3rd character.
            //if the 3rd character is a L, then this is definitely a landscape
            if (contentIdentifier.Length > 2 && contentIdentifier[1] != 'P' && contentIdentifier[1] != 'S' && contentIdentifier[1] != 'p' && contentIdentifier[1] != 's')
            {
                if (contentIdentifier[2] == 'L' || contentIdentifier[2] == 'l')
                {
                    return true;
                }
            }
            return false;
            //if none of these match, this is probably not landscape.  The content identifier specifies a specific file so we don't have to check for 'P' either.
        }

        /// <summary>
        /// Lists every RetailSite row as a collection whose Id and Name are both the row's
        /// Identifier, in the order the database returns them; no rows gives an empty result.
        /// </summary>
        public ContentCollections GetContentCollections(string language)
        {
            string methodForLogging = string.Format("Entering GetContentCollections(\"{0}\")", language);
            Log.LogDebug("Entering {0}", methodForLogging);
            try
            {
                var result = new ContentCollections();
                // The context is disposed when the block ends, so all rows are copied into result
                // inside it.
                using (var reader = new DLXEntities())
                {
                    var sites = from s in reader.RetailSites
                                select s;
                    foreach (var rs in sites)
                    {
                        ContentCollection collection = new ContentCollection();
                        collection.Id = rs.Identifier;
                        collection.Name = rs.Identifier;
                        result.Add(collection);
                    }
                }
                return result;
            }
            catch (FaultException<ContentFault>)
            {
                throw; // Just let these pass through.
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}",
                    methodForLogging,
                    fex.Detail.ErrCode,
                    fex.Detail.Message);
                ThrowAsContentFault(fex);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, methodForLogging);
                ContentFault.Throw(ErrorClass.InternalError, ErrorCode.None, "Internal Error");
            }
            finally
            {
                Log.LogDebug("Leaving {0}", methodForLogging);
            }
            return null;
        }
        
        /// <summary>
        /// Rejects an empty id with INVALID_ARGUMENT and an existing identifier with
        /// COLLECTION_ALREADY_EXISTS. Otherwise it adds one RetailSite row stamped with local
        /// server time from DateTime.Now.
        /// </summary>
        public void CreateContentCollection(string contentCollectionId)
        {
            string methodForLogging = string.Format("Entering CreateContentCollection(\"{0}\")",
                string.IsNullOrEmpty(contentCollectionId) ? "null or empty contentCollectionId" : contentCollectionId);
            Log.LogDebug("Entering {0}", methodForLogging);
            try
            {
                if (string.IsNullOrEmpty(contentCollectionId))
                {
                    Log.LogConcern("Null or empty contentCollectionId passed to CreateContentCollection");
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                        "Null or emtpy contentCollectionId passed to CreateContentCollection");
                }
                using (var context = new DLXEntities())
                {
                    var rs = (from x in context.RetailSites
                              where x.Identifier == contentCollectionId
                              select x).FirstOrDefault();
                    if (rs != null)
                    {
                        Log.LogConcern(
                            "{0} found a pre-existing RetailSite row with identifier (aka contentCollectionId) = \"{1}\"",
                            methodForLogging, contentCollectionId
                        );
                        ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.COLLECTION_ALREADY_EXISTS,
                            "contentCollectionId passed to CreateContentCollection already exists.");
                    }

                    rs = new RetailSite
                    {
                        Identifier = contentCollectionId,
                        CreatedAt = DateTime.Now
                    };
                    // AddToRetailSites only queues the row; SaveChanges writes it, so leaving the
                    // using block without that call would discard it.
                    context.AddToRetailSites(rs);
                    context.SaveChanges();
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw; // Just let these pass through.
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}",
                    methodForLogging,
                    fex.Detail.ErrCode,
                    fex.Detail.Message);
                ThrowAsContentFault(fex);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, methodForLogging);
                ContentFault.Throw(ErrorClass.InternalError, ErrorCode.None, "Internal Error");
            }
            finally
            {
                Log.LogDebug("Leaving {0}", methodForLogging);
            }
        }
        
        /// <summary>
        /// Assign content to a content collection.
        /// </summary>
        /// <param name="contentCollectionId">The content collection to which content should be assigned.</param>
        /// <param name="contentIds">
        /// The content to be assigned to the content collection. By default, each string in this parameter should
        /// be a content identifier to assign to the content collection.  If a string starts with the '^' character
        /// then the content identifer following the '^' shall instead be removed from the content collection.
        /// The string "^" (e.g. the '^' character with absolutly nothing following) represents a no-op.
        /// </param>
        public void AssignContentToContentCollection(string contentCollectionId, Ids contentIds)
        {
            string methodForLogging = string.Format("Entering AssignContentToContentCollection(\"{0}\",{1})", 
                string.IsNullOrEmpty(contentCollectionId) ? "null or empty contentCollectionId" : contentCollectionId, 
                (contentIds == null) ? "null" : string.Format("Ids[{0}]", contentIds.Count));
            Log.LogDebug("Entering {0}", methodForLogging);
            try
            {
                // A null or empty list returns before the collection id is checked, so an empty
                // contentCollectionId with no ids is a silent no-op instead of a fault.
                if (contentIds == null || contentIds.Count == 0)
                {
                    // Nothing to do.
                    return;
                }

                if (string.IsNullOrEmpty(contentCollectionId))
                {
                    Log.LogConcern("Null or empty contentCollectionId passed to AssignContentToContentCollection");
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                        "Null or emtpy contentCollectionId passed to AssignContentToContentCollection");
                }
                using (var context = new DLXEntities())
                {
                    var retailSite = (from x in context.RetailSites
                                        where x.Identifier == contentCollectionId
                                        select x).FirstOrDefault();
                    if (retailSite == null)
                    {
                        Log.LogConcern(
                            "{0} did not find a RetailSite row with identifier (aka contentCollectionId) = \"{1}\"",
                            methodForLogging, contentCollectionId);
                        ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.INVALID_ARGUMENT,
                            "contentCollectionId passed to AssignContentToContentCollection does not identify a content collection");
                    }

                    // The sets drop duplicate ids. For example, the list a, a, ^b, ^, and an empty
                    // string gives additions {a} and deletions {b}; the lone caret and the empty
                    // string are skipped.
                    HashSet<string> additions = new HashSet<string>();
                    HashSet<string> deletions = new HashSet<string>();
                    foreach (var item in contentIds)
                    {
                        if (string.IsNullOrEmpty(item) || item == "^")
                        {
                            continue;
                        }
                        if (item[0] == '^')
                        {
                            deletions.Add(item.Substring(1));
                        }
                        else
                        {
                            additions.Add(item);
                        }
                    }

                    // Find additions that don't already exist and add new xrefs
                    var newContents = from ci in context.ContentInfos.Include("ContentInfoRetailSiteXRefs")
                                      where additions.Contains(ci.Identifier)
                                      select ci;
                    // Ids with no ContentInfo row are not returned by the query and are ignored
                    // without a fault. Include loads each content's existing cross-references so
                    // the check below can see them.
                    foreach (var contentinfo in newContents)
                    {
                        // The comparison runs in memory on the loaded collection and relies on
                        // retailSite coming from the same context, which hands out one instance
                        // per row. An existing link leaves the content unchanged, so repeated
                        // calls with the same id create only one cross-reference.
                        var xref = contentinfo.ContentInfoRetailSiteXRefs.FirstOrDefault(x => x.RetailSite == retailSite);
                        // Since the query result should already be filtered down to the content items we are concerned with
                        // is there ever a case where we'd get rows back for content that is already assigned to the content collection?
                        if (xref == null)
                        {
                            contentinfo.ContentInfoRetailSiteXRefs.Add(new ContentInfoRetailSiteXRef { RetailSite = retailSite });
                        }
                    }

                    // Delete everything that needs it
                    var xrefDeletes = from xref in context.ContentInfoRetailSiteXRefs
                                      where deletions.Contains(xref.ContentInfo.Identifier) &&
                                            xref.RetailSite.Identifier == retailSite.Identifier
                                      select xref;
                    // Deletions match on identifiers in the database, so an id that is not linked
                    // to this collection matches nothing and is ignored.
                    foreach (var item in xrefDeletes)
                    {
                        context.DeleteObject(item);
                    }

                    // A single SaveChanges writes both the new links and the deletions together.
                    context.SaveChanges();
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw; // Just let these pass through.
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}",
                    methodForLogging,
                    fex.Detail.ErrCode,
                    fex.Detail.Message);
                ThrowAsContentFault(fex);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, methodForLogging);
                ContentFault.Throw(ErrorClass.InternalError, ErrorCode.None, "Internal Error");
            }
            finally
            {
                Log.LogDebug("Leaving {0}", methodForLogging);
            }
        }

        /// <summary>
        /// Links a submitter to a collection, creating the RetailSite row when it is missing. An
        /// empty contentCollectionId defaults to the submitter id, so passing s1 and null links s1
        /// to a collection named s1.
        /// </summary>
        public void MapSubmitterToContentCollection(string submitterId, string contentCollectionId)
        {
            string methodForLogging = string.Format("Entering MapSubmitterToContentCollection(\"{0}\",\"{1}\")",
                string.IsNullOrEmpty(submitterId) ? "null or empty submitterId" : submitterId,
                string.IsNullOrEmpty(contentCollectionId) ? "null or empty contentCollectionId" : contentCollectionId);
            Log.LogDebug("Entering {0}", methodForLogging);
            try
            {
                if (string.IsNullOrEmpty(submitterId))
                {
                    Log.LogConcern("Null or empty submitterId passed to MapSubmitterToContentCollection");
                    ContentFault.Throw(ErrorClass.MalformedData, ErrorCode.GENERIC_INVALID_USER,
                        "Null or emtpy submitterId passed to MapSubmitterToContentCollection");
                }

                // Setup the contentCollectionId so that it is consistent with the submitterId
                if (string.IsNullOrEmpty(contentCollectionId))
                {
                    contentCollectionId = submitterId; 
                }

                using (var context = new DLXEntities())
                {
                    // The following should create a site if it doesn't already exist.
                    var retailSite = (from r in context.RetailSites
                                        where r.Identifier == contentCollectionId
                                        select r).FirstOrDefault();
                    // The new site is only queued here; it is saved together with the
                    // cross-reference at the end.
                    if (retailSite == null)
                    {
                        retailSite = new RetailSite
                        {
                            Identifier = contentCollectionId,
                            CreatedAt = DateTime.Now
                        };
                        context.AddToRetailSites(retailSite);
                    }

                    // Each submitter is treated as having one link: an existing link is reused and
                    // repointed, so calling again with another collection moves the submitter
                    // rather than adding a second link.
                    var xref = (from x in context.RetailSiteSubmitterIdXRefs
                                where x.SubmitterId == submitterId
                                select x).FirstOrDefault();
                    if (xref == null)
                    {
                        xref = new RetailSiteSubmitterIdXRef
                        {
                            SubmitterId = submitterId
                        };
                        context.AddToRetailSiteSubmitterIdXRefs(xref);
                    }
                    // Assigning the site object, even one that is still new, lets SaveChanges
                    // insert the site, the cross-reference and their relationship in one save.
                    xref.RetailSite = retailSite;
                    context.SaveChanges();
                }
            }
            catch (FaultException<ContentFault>)
            {
                throw; // Just let these pass through.
            }
            catch (FaultException<ContentServiceFault> fex)
            {
                Log.LogErr("{0} Fault from RpContentService - (ErrorCode = {1}): {2}",
                    methodForLogging,
                    fex.Detail.ErrCode,
                    fex.Detail.Message);
                ThrowAsContentFault(fex);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, methodForLogging);
                ContentFault.Throw(ErrorClass.InternalError, ErrorCode.None, "Internal Error");
            }
            finally
            {
                Log.LogDebug("Leaving {0}", methodForLogging);
            }
        }
    }
}
