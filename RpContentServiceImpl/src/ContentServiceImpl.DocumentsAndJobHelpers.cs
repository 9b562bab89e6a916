/*
 * Serves content documents and tracks one running content job at a time. Template libraries and
 * card designs are read from the document store, their placeholder text is localized, and they are
 * returned as UTF-8 JSON bytes. The template library also gets a conditional check on entity id
 * and last-modified time. A LayoutsMulti result is either read as a stored document or built from
 * the ProductTemplate and PageTemplate documents plus calls to a layouts web endpoint. Job status
 * lives in shared fields guarded by mContentJobStatusLockObject: PrepareForContentJob claims the
 * single job slot, progress handlers update message and percentage, and CleanupContentJob writes
 * the final status and frees the slot.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.ServiceModel;
using System.Text;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.ContentServiceSchema;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.KeyVaultAccessor;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.SOA.Common;
using Velneto.RetailPlatform.SpecialtyProduct.CardDesign;
using VelnetoRSSWebServices.Caching;
using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.VelnetoRSSTextAccessor;
using Newtonsoft.Json;

namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        /// <summary>
        /// Picks one text from the library's Translations table and writes it into every text
        /// layer, in both the top-level templates and those inside template sets, marking each as a
        /// non-appendable sample. It then clears Translations, so the JSON serialized by
        /// GetTemplateLibrary_impl carries no translation table.
        /// </summary>
        private void LocalizeEmptySuggestedTextTemplateLibrary(ref TemplateLibrary tl, string country, string language)
        {
            if (tl == null)
            {
                return;
            }

            var text = "";

            // Lookup order is the language as given, then its converted extended form, then the
            // "en_US" entry, then a fixed English literal. For example, a language with no entry
            // of its own falls through to the converted key, and if that is missing too, to the
            // en_US value.
            if (!tl.Translations.TryGetValue(language, out text))
            {
                // Probably should only ever do this conversion on the language obtained from the request.
                language = LanguageHelper.ConvertToExtendedTranslatableLCN(language, true);
                if (!tl.Translations.TryGetValue(language, out text))
                {
                    //if there is no translation for the language specified or new language created from country code, return English
                    if (!tl.Translations.TryGetValue("en_US", out text))
                    {
                        // Reached only when the table has no entry for the language, its converted
                        // form, or en_US.
                        text = "Your text here";
                    }
                }
            }

            // replace your text here with the calculcated text
            foreach (ITemplate t in tl.Templates)
            {
                // Every CardFaceTextLayer is overwritten whatever text it already holds, unlike
                // the card design path, which fills only empty samples.
                foreach (ICardFaceLayer l in t.Face.Layers)
                {
                    if (l is CardFaceTextLayer txtLayer)
                    {
                        txtLayer.Text.Text = text;
                        txtLayer.Text.IsAppendable = false;
                        txtLayer.Text.IsSample = true;
                    }
                }
            }

            // replace your text here with the calculcated text
            foreach (ITemplateSet ts in tl.TemplateSets)
            {
                // Same replacement as above, applied to templates nested in each template set.
                foreach (ITemplate t in ts.Templates)
                {
                    foreach (ICardFaceLayer l in t.Face.Layers)
                    {
                        if (l is CardFaceTextLayer txtLayer)
                        {
                            txtLayer.Text.Text = text;
                            txtLayer.Text.IsAppendable = false;
                            txtLayer.Text.IsSample = true;
                        }
                    }
                }
            }

            // Cleared only after both loops, because the chosen text has already been copied into
            // the layers.
            tl.Translations = null;
        }

        // For each card in the card design localize/calculate the text to use
        private void LocalizeEmptySuggestedText(ref CardDesign cd, string country, string language)
        {
            // A null design or a null Cards list leaves the design untouched.
            if (cd == null || cd.Cards == null)
            {
                return;
            }

            foreach (ICard card in cd.Cards)
            {
                foreach (ICardFace face in card.Faces)
                {
                    // Layers are filtered by their Type value, and the foreach then casts each
                    // one, so every layer typed Text must implement ICardFaceTextLayer or the cast
                    // throws.
                    foreach (ICardFaceTextLayer textLayer in face.Layers.Where(l => l.Type == CardFaceLayerType.Text))
                    {
                        // Only a missing text object or a sample with blank text is replaced. Text
                        // a user entered, or any non-sample text, is kept as is.
                        if (textLayer.Text == null)
                        {
                            // If the se text is not set then use the default.
                            textLayer.Text = new SuggestedText
                            {
                                IsSample = true,
                                IsAppendable = false,
                                Text = LocalizationHelper.LocalizeYourTextHere(language, country)
                            };
                        }
                        else if (textLayer.Text.IsSample && String.IsNullOrWhiteSpace(textLayer.Text.Text))
                        {
                            // If the se text is set as the sample then replace it with the localized text. 
                            textLayer.Text.Text = LocalizationHelper.LocalizeYourTextHere(language, country);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns UTF-8 JSON bytes: the raw JSON of a stored LayoutsMulti document when one exists
        /// for the partition, otherwise a GetLayoutsMultiResponse assembled here with one layouts
        /// entry per page type in the product's LayoutStyles.
        /// </summary>
        private byte[] GetLayoutsMultiSearchResult(string partitionKey)
        {
            // check if "LayoutsMulti" search is defined for this partition. If so, use it. If not,
            // with the partitionKey get the ProductTemplate Object => Get the front cover,
            // and side container's style in LayoutStyles.
            // Then get page templates with front cover as prefix=> get Page Box => calls Create domain layouts endpoint
            KASerializableDocument LayoutsMultiSearchStarterDocument = GetJSONDocumentFromDocumentDB(LayoutsMultiSearchId, partitionKey,
                                                                                        "GetSearchResults", "search results", false);
            // A stored LayoutsMulti document takes precedence, and no layout endpoint is called in
            // that case.
            if (LayoutsMultiSearchStarterDocument != null)
            {
                Log.LogInfo("The searchId of LayoutsMulti is found for searchPk " + partitionKey + ".");
                return LayoutsMultiSearchStarterDocument.JSON;
            }
            else // use the ProductTemplate search starter to get layouts through the Create domain layouts endpoint
            {
                Log.LogInfo("The searchId of LayoutsMulti is NOT found for searchPk " + partitionKey + ". Getting ProductTemplate json document.");
                KASerializableDocument productTemplateSearchStarterDocument = GetJSONDocumentFromDocumentDB("ProductTemplate", partitionKey,
                                                                                        "GetSearchResults", "search results", true);
                V2Product productTemplate = productTemplateSearchStarterDocument.DeserializeDocument<V2Product>();
                // LayoutStyles maps each page type to its list of styles. An absent or empty map
                // leaves nothing to build, so the request is faulted as invalid input.
                Dictionary<string, string[]> layoutStyles = productTemplate.LayoutStyles;
                if ((layoutStyles == null) || (layoutStyles.Count <= 0))
                {
                    Log.LogWarn("The searchId of LayoutsMulti is NOT found for searchPk " + partitionKey 
                        + ". ProductTemplate document does not have any LayoutStyles.");
                    ContentFault.Throw(ErrorClass.InvalidInput, ErrorCode.InvalidParameter, "No LayoutStyles found in ProductTemplate doucment for " 
                        + partitionKey + " ");
                }

                GetLayoutsMultiResponse layoutsMultiResponse = new GetLayoutsMultiResponse(LayoutsMultiSearchId, partitionKey);
                // Local to this call and keyed by the full request URL, so page types whose
                // containers share width, height and style trigger one download. For example, two
                // pages with 400x300 containers and the same style fetch once.
                Dictionary<string, LayoutsResponse> cachedLayoutsResponse = new Dictionary<string, LayoutsResponse>();
                foreach (KeyValuePair<string, string[]> pageTypePair in layoutStyles)
                {
                    string pageType = pageTypePair.Key;
                    LayoutsResponse layoutsResponse = null;
                    string pageTemplatePrefix = "PageTemplate." + pageType; // e.g. "PageTemplate.FrontCover"
                    // Each page type must have a matching "PageTemplate.<type>" document, and a
                    // null result is logged and faulted.
                    KASerializableDocument pageTemplateDocument = GetJSONDocumentFromDocumentDB(pageTemplatePrefix, partitionKey, "GetSearchResults", 
                                                                                                "search results", false);
                    if (pageTemplateDocument == null)
                    {
                        Log.LogErr("The PageTemplate of " + pageType + " is NOT found for partition key " + partitionKey + ".");
                        ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "The PageTemplate of " + pageType 
                            + " is NOT found for partition key " + partitionKey + ".");
                    }

                    V2Page pageModel = pageTemplateDocument.DeserializeDocument<V2Page>();
                    V2PageContainer pageContainer = null;
                    // The descriptor check is page-level but repeated per container. FrontCover
                    // pages take the first container of type "Full", and all other pages take the
                    // first "Side" container that accepts user layers. All comparisons ignore
                    // case.
                    foreach (V2PageContainer c in pageModel.Containers)
                    {
                        if (String.Compare(pageModel.Descriptor, "FrontCover", true) == 0)
                        {
                            if (String.Compare(c.Type, "Full", true) == 0)
                            {
                                pageContainer = c;
                                break;
                            }
                        }
                        else
                        {
                            if ((String.Compare(c.Type, "Side", true) == 0) && c.AcceptsUserLayers)
                            {
                                pageContainer = c;
                                break;
                            }
                        }
                    }

                    // No matching container means no size to request layouts for, so the request
                    // is faulted.
                    if (pageContainer == null)
                    {
                        Log.LogErr("Failed to find the proper container for the PageTemplate of " + pageType + " for partition key " + partitionKey + ".");
                        ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Failed to find the proper container for the PageTemplate of " + pageType 
                            + " for partition key " + partitionKey + ".");
                    }
                    

                    // An empty style list for a page type is faulted here, before the first
                    // element is read below.
                    if ((pageTypePair.Value == null) || (pageTypePair.Value.Count() <= 0))
                    {
                        Log.LogErr("No LayoutStyle found for the PageTemplate of " + pageType + " for partition key " + partitionKey + ".");
                        ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "No LayoutStyle found for the PageTemplate of " + pageType 
                            + " for partition key " + partitionKey + ".");
                    }

                    string style = pageTypePair.Value[0]; // Take the first one. It's the calculated Layout Style
                    // The container's width and height and the chosen style become query
                    // parameters. For example, W=500, H=700 and style "Classic" give
                    // "?width=500&height=700&style=Classic" appended to the base URL.
                    string createDomainGetLayoutURL = CreateDomainLayoutEndpointBaseUrl + String.Format("?width={0}&height={1}&style={2}",
                                                                                                        pageContainer.Location.W, pageContainer.Location.H, style);
                    if (cachedLayoutsResponse.ContainsKey(createDomainGetLayoutURL))
                    {
                        layoutsResponse = cachedLayoutsResponse[createDomainGetLayoutURL];
                    }
                    else
                    {
                        // A new WebClient per cache miss sends an Accept: application/json header.
                        // The subscription key header value is read from the key vault named by
                        // the SOAPrivate/KeyVaultName setting on every miss.
                        using (var getLayoutRequest = new WebClient())
                        {
                            getLayoutRequest.Headers[HttpRequestHeader.Accept] = "application/json";
                            var keyVaultAccessor = new KeyVaultAccessor();
                            string keyVaultName = Cfg.GetString("SOAPrivate", "KeyVaultName");
                            var mark_KeyPass = keyVaultAccessor.GetValue(keyVaultName, "CumulusAPIMSubscriptionId");
                            getLayoutRequest.Headers.Add("Ocp-Apim-Subscription-Key", mark_KeyPass);
                            try
                            {
                                // Any download or JSON error is logged with the URL and turned
                                // into a fault that names the page type and partition.
                                layoutsResponse = JsonConvert.DeserializeObject<LayoutsResponse>(getLayoutRequest.DownloadString(createDomainGetLayoutURL));
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "Exception getting layouts from Create domain  url=\"{0}\"", createDomainGetLayoutURL);
                                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Failed to get layouts from Create domain URL=" 
                                    + createDomainGetLayoutURL + ".  PageTemplate of " + pageType + " for partition key " + partitionKey + ". ");
                            }

                            // Stored after the download, so later page types with the same URL
                            // reuse this response.
                            cachedLayoutsResponse[createDomainGetLayoutURL] = layoutsResponse;
                        }
                    }

                    // Only the Layouts list of the endpoint response is kept, filed under the page
                    // type key.
                    LayoutsMulti layoutsMulti = new LayoutsMulti(layoutsResponse.Layouts);
                    layoutsMultiResponse.LayoutsMultiList.Add(pageType, layoutsMulti.Layouts);
                }

                // The assembled response is serialized once all page types have succeeded.
                string layoutsMultiJson = JsonConvert.SerializeObject(layoutsMultiResponse);
                return Encoding.UTF8.GetBytes(layoutsMultiJson);
            }
        }

        /// <summary>
        /// Loads the card design named by searchId and searchPk, fills empty sample text for the
        /// given country and language, and returns the design re-serialized as UTF-8 JSON.
        /// </summary>
        private byte[] GetV2CardDesign_impl(string searchId, string searchPk, string country, string language)
        {
            var document = GetJSONDocumentFromDocumentDB(searchId, searchPk,
                                                 "GetV2CardDesign", @"card design", true);
            var cd = document.DeserializeDocument<CardDesign>();
            LocalizeEmptySuggestedText(ref cd, country, language);

            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cd));
        }

        /// <summary>
        /// Conditional fetch of the default template library. The out values are set from the
        /// fetched document, and a null return means the caller's entity id and timestamp already
        /// match the current version. Otherwise the localized library is returned as JSON bytes.
        /// </summary>
        private byte[] GetTemplateLibrary_impl(string existingEntityId, DateTime? existingLastModifiedDT,
                                       string country, string language, out string foundEntityId,
                                       out DateTime? foundLastModifiedTime)
        {
            foundEntityId = null;
            foundLastModifiedTime = null;
            CumulusETag eTag = null;

            // A caller tag is built only when both parts are present. If exactly one is given (the
            // XOR case), it is logged and ignored, so the full document is returned.
            if (existingEntityId != null && existingLastModifiedDT != null)
            {
                eTag = new CumulusETag(existingEntityId, existingLastModifiedDT.Value);
            }
            else if (existingEntityId != null ^ existingLastModifiedDT != null)
            {
                Log.LogConcern("Malformed ETag passed in (missing entityId or LasModifiedDateTime); Keeping ETag as null.");
            }

            // Country and language are both required. A null or empty value is faulted as invalid
            // input before the store is read.
            if (String.IsNullOrEmpty(country))
            {
                Log.LogConcern("Null or empty country passed to GetTemplateLibrary");
                ContentFault.Throw(ErrorClass.InvalidInput, ErrorCode.InvalidParameter, "Missing country");
            }
            if (String.IsNullOrEmpty(language))
            {
                Log.LogConcern("Null or empty language passed to GetTemplateLibrary");
                ContentFault.Throw(ErrorClass.InvalidInput, ErrorCode.InvalidParameter, "Missing language");
            }

            // Always the configured default library id and partition key; the caller cannot pick a
            // different library.
            KASerializableDocument document = GetJSONDocumentFromDocumentDB(DefaultTemplateLibraryID, DefaultTemplateLibraryPK,
                                                 "GetTemplateLibrary", @"template library", true);

            // Both ETag and LastModifiedDT feed the out values and the freshness check, so a
            // document lacking either is faulted.
            if (String.IsNullOrEmpty(document.ETag))
            {
                Log.LogErr("Document returned successfully, but with a NULL ETag. This shouldn't happen.");
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Document returned with NULL ETag");
            }
            else if (document.LastModifiedDT == null)
            {
                Log.LogErr("Document returned successfully, but with a NULL LastModified DateTime. This shouldn't happen.");
                ContentFault.Throw(ErrorClass.Unknown, ErrorCode.Unknown, "Document returned with NULL LastModified DateTime");
            }

            // Strips surrounding double quotes from the store's ETag. For example, "\"abc\""
            // becomes "abc", which is then compared with the caller's entity id.
            foundEntityId = document.ETag.TrimStart(new char[] { '\"' }).TrimEnd(new char[] { '\"' });
            foundLastModifiedTime = document.LastModifiedDT;

            // Null is returned only when the ids match and CumulusETag.CachedResourceIsValid
            // accepts the document's last-modified time.
            if (eTag != null && foundEntityId.Equals(eTag.EntityId) && eTag.CachedResourceIsValid(foundLastModifiedTime.Value))
            {
                Log.LogInfo("The caller already has the most recent version of the document.");
                return null;
            }

            // Localization happens after the freshness check, so an up-to-date caller never pays
            // for deserializing.
            var template = document.DeserializeDocument<TemplateLibrary>();
            LocalizeEmptySuggestedTextTemplateLibrary(ref template, country, language);
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(template));
        }
        
        /// <summary>
        /// Progress handler for local content manager events. It copies operation text and progress
        /// value under the status lock, so other holders of that lock see the two fields change
        /// together.
        /// </summary>
        private void UpdateJobStatus(object sender, LCMProgressEventArgs args)
        {
            lock (mContentJobStatusLockObject)
            {
                mContentJobStatusMessage = args.CurrentOperation;
                mContentJobStatusPercentage = args.CurrentProgressValue;
            }
        }

        /// <summary>
        /// Same as UpdateJobStatus, but for glyphinator progress events.
        /// </summary>
        private void UpdateGlyphinateStatus(object sender, CGProgressEventArgs args)
        {
            lock (mContentJobStatusLockObject)
            {
                mContentJobStatusMessage = args.CurrentOperation;
                mContentJobStatusPercentage = args.CurrentProgressValue;
            }
        }

        /// <summary>
        /// Claims the single job slot. The check-and-set of ContentJobInProgress runs under
        /// mContentImportExportStarting, so two concurrent callers cannot both start. The status
        /// lock is taken inside the starting lock here, so code taking them in the opposite order
        /// could deadlock.
        /// </summary>
        private void PrepareForContentJob(string jobType)
        {
            lock (mContentImportExportStarting)
            {
                if (ContentJobInProgress)
                {
                    lock (mContentJobStatusLockObject)
                    {
                        Log.LogConcern("Cannot start to {0}, another Job ({1}) is in progress", jobType, mContentJobStatusType);
                    }

                    // Faulted as a precondition failure naming both the requested job and the one
                    // already running, with ContentJobInProgress left as it was.
                    ContentFault.Throw(ErrorClass.Precondition, ErrorCode.OperationInProgress,
                        "Work in progress, can't start {0} during {1}.", jobType, mContentJobStatusType);
                }
                ContentJobInProgress = true;
            }

            // Resets every status field for the new job, with the percentage starting at 0.
            lock (mContentJobStatusLockObject)
            {
                // initialize job status
                mContentJobStatusExtraInfo = null;
                mContentJobStatusType = jobType;
                mContentJobStatusMessage = string.Format("{0} is starting", jobType);
                mContentJobStatusMessage2 = null;
                mContentJobStatusPercentage = 0.0;
            }
        }

        /// <summary>
        /// Writes the final job status and releases the slot taken by PrepareForContentJob. With no
        /// extra info and no exception, a null success counts as "done". When either is given, a
        /// null success counts as "failed". For example, CleanupContentJob("Import", ex: e) yields
        /// "Import failed".
        /// </summary>
        private void CleanupContentJob(string jobType, string extraInfo = null, bool? success = null, Exception ex = null)
        {
            lock (mContentJobStatusLockObject)
            {
                if (extraInfo == null && ex == null)
                {
                    // Note the different defaults: success ?? true here, versus success ?? false
                    // in the branch below.
                    mContentJobStatusMessage = string.Format("{0} {1}", jobType, (success ?? true ? "done" : "failed"));
                    mContentJobStatusMessage2 = null;
                }
                else
                {
                    string extraString = null;
                    if (ex != null)
                    {
                        // Service faults are shown as "ErrCode: Message" from their detail, and
                        // any other exception shows only its Message.
                        if (ex is FaultException<Velneto.RetailPlatform.ContentService.ServiceRef.ContentServiceFault> csEx)
                        {
                            extraString = string.Format("{0}: {1}", csEx.Detail.ErrCode, csEx.Detail.Message);
                        }
                        else if (ex is FaultException<ContentFault> xEx)
                        {
                            extraString = string.Format("{0}: {1}", xEx.Detail.ErrCode, xEx.Detail.Message);
                        }
                        else
                        {
                            extraString = ex.Message;
                        }
                    }

                    mContentJobStatusMessage = string.Format("{0} {1}", jobType, (success ?? false) ? "done" : "failed");
                    // When extra info or an exception is present, Content Glyphination jobs always
                    // report "done with failures" and clear the second message, whatever the
                    // success flag.
                    if(jobType == "Content Glyphination")
                    {
                        mContentJobStatusMessage = string.Format("{0} done with failures", jobType);
                        mContentJobStatusMessage2 = null;
                    }
                    // Routing of detail text: extra info alone goes to ExtraInfo, and an exception
                    // alone puts its text in ExtraInfo. With both, ExtraInfo gets the extra info
                    // and Message2 gets the exception text.
                    if (extraInfo != null && ex == null)
                    {
                        mContentJobStatusExtraInfo = extraInfo;
                    }
                    else if (extraInfo == null && ex != null)
                    {
                        mContentJobStatusExtraInfo = extraString;
                    }
                    else
                    {
                        mContentJobStatusExtraInfo = extraInfo;
                        mContentJobStatusMessage2 = extraString;
                    }
                }
            }

            // Cleared outside both locks, after the final status has been written.
            ContentJobInProgress = false;
        }

        /// <summary>
        /// Mails scriptFile as an attachment to emailAddress and returns false when the SMTP send
        /// throws. The host comes from the SOAPrivate/MailServer setting when present, otherwise
        /// from the SmtpClient defaults.
        /// </summary>
        private bool SendEmail(string emailAddress, string scriptFile)
        {
            bool sentSuccessfully = true;

            // Disposing the message at the end of the using block also disposes the attachment and
            // releases the script file.
            using (var serviceMessage = new System.Net.Mail.MailMessage())
            {
                // Adding the address and the attachment happens outside any try, so an invalid
                // address or unreadable file propagates to the caller.
                serviceMessage.To.Add(emailAddress);
                serviceMessage.Subject = "Content Search Starters SQL Script";
                serviceMessage.Body = "\nAttached is the Content Search Starters SQL Script you generated on: " + DateTime.Now.ToString();
                serviceMessage.IsBodyHtml = false;
                serviceMessage.Attachments.Add(new System.Net.Mail.Attachment(scriptFile));
                // This outer try swallows any exception raised while creating or disposing the
                // SMTP client, without logging it.
                try
                {
                    using (var client = new System.Net.Mail.SmtpClient())
                    {
                        try
                        {
                            if (Cfg.ValueExists("SOAPrivate", "MailServer"))
                            {
                                client.Host = Cfg.GetString("SOAPrivate", "MailServer");
                            }

                            client.Send(serviceMessage);
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex);
                            sentSuccessfully = false;
                        }
                    }
                }
                catch
                {
                    // Do Nothing Really
                }
                return sentSuccessfully;
            }
        }

        /// <summary>
        /// Read from appSettings on each access; null when the DbScriptFilePath key is absent.
        /// </summary>
        private string DbScriptFilePath => ConfigurationManager.AppSettings["DbScriptFilePath"];
    }
}
