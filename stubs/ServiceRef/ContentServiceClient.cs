// Stand-in for the platform's ContentServiceClient (Velneto.RetailPlatform.ContentService.ServiceRef): the back-end content service, run in process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;
using Stubs.Dlx;
using BO = Velneto.RetailPlatform.BusinessObjects;

namespace Velneto.RetailPlatform.ContentService.ServiceRef
{
    /// <summary>
    /// Client of the back-end content service. It parses filter strings itself; its data members
    /// work on the DLX database through ContentStore, which says how submitters, languages,
    /// designs and assets are kept there.
    /// </summary>
    public class ContentServiceClient : IDisposable
    {
        /// <summary>
        /// Needs no endpoint: the service runs in this process.
        /// </summary>
        public ContentServiceClient()
        {
        }

        /// <summary>
        /// Each call opens and closes its own database connection, so a client holds nothing
        /// between calls and closing it has nothing to release. Closing twice is allowed.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }

        #region Filter strings

        /// <summary>
        /// Maps a group name to the name of its GroupingType member: an exact member name is kept,
        /// otherwise the one member equal to it ignoring case is taken (e.g. "Usage" gives USAGE,
        /// "DESIGNER" gives Designer). A name with no such member is returned trimmed, as is.
        /// </summary>
        public static string ConvertGroupName(string groupName)
        {
            if (groupName == null)
            {
                return null;
            }

            string name = groupName.Trim();
            string[] memberNames = Enum.GetNames(typeof(GroupingType));
            if (memberNames.Contains(name))
            {
                return name;
            }

            string[] matches = memberNames.Where(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            return matches.Length == 1 ? matches[0] : name;
        }

        /// <summary>
        /// Compiles a filter string, e.g. "Usage=Cards,Language=fr-FR", into filters. Null or
        /// blank gives an empty list. A bad string raises FaultException&lt;ContentServiceFault&gt;
        /// with INVALID_FILTERSTRING. Language values are made Language member names through
        /// languageHelper. The grammar does not depend on the request language.
        /// </summary>
        public List<Filter> CreateFilterList(string filters, Language language, Velneto.RetailPlatform.CommonDefs.ILanguageHelper languageHelper)
        {
            return ParseFilters(filters, languageHelper);
        }

        /// <summary>
        /// Compiles a filter string as CreateFilterList does, e.g. "DESIGNER.A,CLASS.B", and adds
        /// the filters to the list. Language values must already be Language member names.
        /// </summary>
        public void ConvertFilters(string filterString, List<Filter> filters)
        {
            filters.AddRange(ParseFilters(filterString, null));
        }

        /// <summary>
        /// Items are separated by ','; blank items are skipped. An item is group=value, or
        /// group.value when it holds no '='. The group is a name (letters, digits, '_', not
        /// starting with a digit) that ConvertGroupName maps to a GroupingType member; the value,
        /// trimmed, must not be empty.
        /// </summary>
        private static List<Filter> ParseFilters(string filterString, Velneto.RetailPlatform.CommonDefs.ILanguageHelper languageHelper)
        {
            List<Filter> result = new List<Filter>();
            if (string.IsNullOrWhiteSpace(filterString))
            {
                return result;
            }

            foreach (string rawItem in filterString.Split(','))
            {
                string item = rawItem.Trim();
                if (item.Length == 0)
                {
                    continue;
                }

                int separator = item.IndexOf('=');
                if (separator < 0)
                {
                    separator = item.IndexOf('.');
                }
                if (separator < 0)
                {
                    throw BadFilterString(filterString, "\"" + item + "\" is not group=value");
                }

                string group = item.Substring(0, separator).Trim();
                string value = item.Substring(separator + 1).Trim();

                GroupingType grouping;
                if (!IsName(group) || !Enum.TryParse(ConvertGroupName(group), out grouping))
                {
                    throw BadFilterString(filterString, "unknown group \"" + group + "\"");
                }
                if (value.Length == 0)
                {
                    throw BadFilterString(filterString, "no value for group \"" + group + "\"");
                }
                if (grouping == GroupingType.Language)
                {
                    string languageName = LanguageName(value, languageHelper);
                    if (languageName == null)
                    {
                        throw BadFilterString(filterString, "unknown language \"" + value + "\"");
                    }
                    value = languageName;
                }

                result.Add(new Filter { Grouping = grouping, Id = value });
            }

            return result;
        }

        private static bool IsName(string s)
        {
            return s.Length > 0 && (char.IsLetter(s[0]) || s[0] == '_') && s.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// The Language member name for a filter value: the value itself if it is one, otherwise
        /// the LCN the language helper makes of it if that is one; else null.
        /// </summary>
        private static string LanguageName(string value, Velneto.RetailPlatform.CommonDefs.ILanguageHelper languageHelper)
        {
            if (Enum.IsDefined(typeof(Language), value))
            {
                return value;
            }
            if (languageHelper != null)
            {
                string lcn = languageHelper.ConvertToValidLCN(value, true);
                if (lcn != null && Enum.IsDefined(typeof(Language), lcn))
                {
                    return lcn;
                }
            }
            return null;
        }

        private static FaultException<ContentServiceFault> BadFilterString(string filterString, string reason)
        {
            string message = string.Format("Invalid filter string \"{0}\": {1}", filterString, reason);
            ContentServiceFault fault = new ContentServiceFault { ErrCode = ContentServiceError.INVALID_FILTERSTRING, Message = message };
            return new FaultException<ContentServiceFault>(fault, new FaultReason(message));
        }

        #endregion

        #region Content reads

        /// <summary>
        /// One page of the content the submitter sees that passes the filters (ContentStore.Select),
        /// with the count of all of it; a filter the store cannot select on raises UnsupportedQuery.
        /// </summary>
        public GetContentResponse GetContent(string submitterId, Language language, Filter[] filters, int startingOffset, int maxNumberToGet)
        {
            return GetContentEx2(submitterId, language, filters, startingOffset, maxNumberToGet, SortType.Unspecified, 0);
        }

        /// <summary>
        /// As GetContent, each item without what omit names (ContentStore.Describe). The one sort
        /// type, Unspecified, is the identifier order.
        /// </summary>
        public GetContentResponse GetContentEx2(string submitterId, Language language, Filter[] filters, int startingOffset, int maxNumberToGet, SortType sortType, Omit omit)
        {
            using (var store = new ContentStore())
            {
                return Page(store, store.Select(submitterId, filters, ContentServiceError.UnsupportedQuery), submitterId, language, startingOffset, maxNumberToGet, omit);
            }
        }

        /// <summary>
        /// Content of the design designId of the type designType (a DesignUsageType name, else
        /// ContentTypeUnrecognized; a design of another type is NotFound) that passes the search's
        /// filters (no search or bad filters raise InvalidFilter), in the search's language.
        /// </summary>
        public GetContentResponse GetContentForDesignWithSearchOptions(string submitterId, SearchOptions searchOptions, string designType, string designId, int startingOffset, int maxNumberToGet)
        {
            if (designType == null || !Enum.GetNames(typeof(DesignUsageType)).Contains(designType))
            {
                throw ContentStore.Fault(ContentServiceError.ContentTypeUnrecognized, "Unrecognized design type \"{0}\"", designType);
            }
            using (var store = new ContentStore())
            {
                if (store.Find(designId, submitterId).Row.Usage != designType)
                {
                    throw ContentStore.Fault(ContentServiceError.NotFound, "\"{0}\" is no {1} design", designId, designType);
                }
                List<Filter> filters = SearchFilters(searchOptions, ContentServiceError.InvalidFilter);
                filters.Add(new Filter { Grouping = (GroupingType)(int)Enum.Parse(typeof(DesignUsageType), designType), Id = designId });
                return Page(store, store.Select(submitterId, filters, ContentServiceError.InvalidFilter), submitterId, searchOptions.Language, startingOffset, maxNumberToGet, 0);
            }
        }

        /// <summary>
        /// Content that passes the search's filters, in its language; no search or bad filters
        /// raise garbageInput.
        /// </summary>
        public GetContentResponse GetContentForSearchOptions(string submitterId, SearchOptions searchOptions, int startingOffset, int maxNumberToGet)
        {
            List<Filter> filters = SearchFilters(searchOptions, ContentServiceError.garbageInput);
            using (var store = new ContentStore())
            {
                return Page(store, store.Select(submitterId, filters, ContentServiceError.garbageInput), submitterId, searchOptions.Language, startingOffset, maxNumberToGet, 0);
            }
        }

        /// <summary>
        /// Designs of the type (a DesignUsageType name, else InputParameterErrors) that no content
        /// belongs to.
        /// </summary>
        public GetContentResponse GetEmptyDesigns(string submitterId, string designType, Language language, int startingOffset, int maxNumberToGet)
        {
            if (designType == null || !Enum.GetNames(typeof(DesignUsageType)).Contains(designType))
            {
                throw ContentStore.Fault(ContentServiceError.InputParameterErrors, "Unrecognized design type \"{0}\"", designType);
            }
            using (var store = new ContentStore())
            {
                List<ContentItem> designs = store.Select(submitterId, null, ContentServiceError.UnsupportedQuery)
                    .Where(d => d.Row.Usage == designType && d.Members.Count == 0).ToList();
                return Page(store, designs, submitterId, language, startingOffset, maxNumberToGet, 0);
            }
        }

        /// <summary>
        /// The content of the ids, each followed by the content that belongs to it when it is a
        /// design, each item once.
        /// </summary>
        public GetContentResponse GetFullyFormedCollection(string submitterId, Language language, string[] contentIds)
        {
            using (var store = new ContentStore())
            {
                var items = new List<ContentItem>();
                foreach (string id in contentIds ?? new string[0])
                {
                    ContentItem item = store.Find(id, submitterId);
                    items.Add(item);
                    items.AddRange(item.Members.Where(m => store.Visible(m, submitterId)).OrderBy(m => m.Identifier, StringComparer.Ordinal));
                }
                return Page(store, items.Distinct().ToList(), submitterId, language, 0, int.MaxValue, 0);
            }
        }

        /// <summary>
        /// For each grouping, the values the content passing the filters has (ContentStore.Values),
        /// each with its name in the language and the number of items that have it. A bad filter
        /// raises BAD_FILTER, a grouping content has no values of UnsupportedQuery.
        /// </summary>
        public GetGroupsResponse GetGroups(string submitterId, Language language, Filter[] filters, GroupingType[] groupings)
        {
            using (var store = new ContentStore())
            {
                List<ContentItem> items = store.Select(submitterId, filters, ContentServiceError.BAD_FILTER);
                int code = ContentStore.LanguageCode(language);
                var groups = new List<GroupInfo>();
                foreach (GroupingType grouping in groupings ?? new GroupingType[0])
                {
                    if (!ContentStore.HasValues(grouping))
                    {
                        throw ContentStore.Fault(ContentServiceError.UnsupportedQuery, "Content has no {0} groups", grouping);
                    }
                    groups.AddRange(items.SelectMany(i => ContentStore.Values(i, grouping).Distinct(StringComparer.OrdinalIgnoreCase))
                        .GroupBy(v => v, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal)
                        .Select(g => new GroupInfo { Id = g.Key, LocalizedName = store.Translate(g.Key, code), ContentCount = g.Count(), Grouping = grouping }));
                }
                return new GetGroupsResponse { ContentCount = items.Count, Groups = groups.ToArray() };
            }
        }

        /// <summary>
        /// The whole description of the content (NotFound when unknown or hidden from the
        /// submitter, InvalidContentIDInRequest for an empty id).
        /// </summary>
        public ContentInfo GetContentInfo(string submitterId, Language language, string contentId)
        {
            using (var store = new ContentStore())
            {
                return store.Describe(store.Find(contentId, submitterId), language, 0, submitterId);
            }
        }

        /// <summary>
        /// The content with its classifications and linked classifications, without details,
        /// metadata, designs or products.
        /// </summary>
        public ContentInfo GetContentClassifications(string submitterId, Language language, string contentId)
        {
            using (var store = new ContentStore())
            {
                Omit omit = Omit.Details | Omit.MetaData | Omit.Designs | Omit.ProductInformation;
                return store.Describe(store.Find(contentId, submitterId), language, omit, submitterId);
            }
        }

        /// <summary>
        /// The local glyph file of the content for the language (ContentStore.GlyphPath).
        /// </summary>
        public string GetContentLocalPath(string submitterId, Language language, string contentId)
        {
            using (var store = new ContentStore())
            {
                return ContentStore.GlyphPath(store.Find(contentId, submitterId), ContentStore.LanguageCode(language));
            }
        }

        public GetAssetsResponse GetAssets(string submitterId, Language language, string contentId, Resolution resolution)
        {
            using (var store = new ContentStore())
            {
                return store.Assets(store.Find(contentId, submitterId), resolution);
            }
        }

        #endregion

        #region Content edits

        public ContentInfo UpdateContentInfoPopularity(string submitterId, Language language, string contentId, int popularity)
        {
            return Edit(submitterId, language, contentId, (store, item) => item.Row.Popularity = popularity);
        }

        public ContentInfo UpdateContentInfoBulkAvailable(string submitterId, Language language, string contentId, bool bulkAvailable)
        {
            return Edit(submitterId, language, contentId, (store, item) => item.Row.BulkAvailable = bulkAvailable);
        }

        /// <summary>
        /// Replaces the retail sites of the content; an unknown site raises InputParameterErrors.
        /// </summary>
        public ContentInfo UpdateContentInfoRetailSites(string submitterId, Language language, string contentId, string[] retailSites)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                List<BO.RetailSite> known = store.Db.RetailSites.ToList();
                List<BO.RetailSite> sites = (retailSites ?? new string[0]).Distinct().Select(id => known.FirstOrDefault(s => s.Identifier == id)
                    ?? throw ContentStore.Fault(ContentServiceError.InputParameterErrors, "Unknown retail site \"{0}\"", id)).ToList();
                foreach (BO.ContentInfoRetailSiteXRef row in store.Db.ContentInfoRetailSiteXRefs.Where(x => x.ContentInfo == item.Row).ToList())
                {
                    store.Db.DeleteObject(row);
                }
                foreach (BO.RetailSite site in sites)
                {
                    store.Db.ContentInfoRetailSiteXRefs.AddObject(new BO.ContentInfoRetailSiteXRef { ContentInfo = item.Row, RetailSite = site });
                }
            });
        }

        /// <summary>
        /// Replaces the countries of the content; a code not in the Country table (Code2, any
        /// case) raises InputParameterErrors.
        /// </summary>
        public ContentInfo UpdateContentInfoCountries(string submitterId, Language language, string contentId, string[] countryCodes)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                List<BO.DlxCountry> known = store.Db.Country.ToList();
                List<string> codes = (countryCodes ?? new string[0]).Select(c => known.FirstOrDefault(k => string.Equals(k.Code2, c, StringComparison.OrdinalIgnoreCase))
                    ?? throw ContentStore.Fault(ContentServiceError.InputParameterErrors, "Unknown country \"{0}\"", c)).Select(k => k.Code2).Distinct().ToList();
                foreach (BO.ContentInfoCountry row in store.Db.ContentInfoCountries.Where(x => x.ContentInfo == item.Row).ToList())
                {
                    store.Db.DeleteObject(row);
                }
                foreach (string code in codes)
                {
                    store.Db.ContentInfoCountries.AddObject(new BO.ContentInfoCountry { ContentInfo = item.Row, CountryCode = code });
                }
            });
        }

        /// <summary>
        /// Sets the content's name in translationLanguage (its Translation row); a language that
        /// is no LCN raises UnrecognizedLanguage.
        /// </summary>
        public ContentInfo UpdateContentInfoTranslation(string submitterId, Language language, string contentId, Language translationLanguage, string translation)
        {
            int code = ContentStore.LanguageCode(translationLanguage);
            if (code == 0)
            {
                throw ContentStore.Fault(ContentServiceError.UnrecognizedLanguage, "No translation language: {0}", translationLanguage);
            }
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                BO.Translation row = store.Db.Translations.FirstOrDefault(t => t.LookupKey == item.Identifier && t.LanguageCode == code);
                if (row == null)
                {
                    row = new BO.Translation { LookupKey = item.Identifier, LanguageCode = code };
                    store.Db.Translations.AddObject(row);
                }
                row.Text = translation;
            });
        }

        public ContentInfo UpdateContentInfoExpirationDate(string submitterId, Language language, string contentId, DateTime? expirationDate)
        {
            return Edit(submitterId, language, contentId, (store, item) => item.Row.ExpiresAt = expirationDate);
        }

        public ContentInfo RefreshContentInfoUpdatedDate(string submitterId, Language language, string contentId)
        {
            return Edit(submitterId, language, contentId, (store, item) => item.Row.UpdatedAt = DateTime.UtcNow);
        }

        /// <summary>
        /// Gives the content the group classification.Id of the dimension classification.GroupingType
        /// (GROUP0..GROUP9, else UnrecognizedClassification; an unknown group raises
        /// UnrecognizedGroupName), as a ContentGrouping row of its own.
        /// </summary>
        public ContentInfo AddContentInfoClassification(string submitterId, Language language, string contentId, Classification classification)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                int n = Dimension(classification);
                BO.Group group = GroupOf(store, classification, ContentServiceError.UnrecognizedGroupName);
                if (!item.Groups.Contains(new KeyValuePair<int, string>(n, group.Identifier)))
                {
                    var row = new BO.ContentGrouping { ContentInfo = item.Row };
                    ContentStore.GroupColumns(row)[n].Value = group;
                    store.Db.ContentGroupings.AddObject(row);
                }
            });
        }

        /// <summary>
        /// Takes the classification off the content (checked as in AddContentInfoClassification;
        /// content without it is left as it is); a ContentGrouping row left with no group goes.
        /// </summary>
        public ContentInfo RemoveContentInfoClassification(string submitterId, Language language, string contentId, Classification classification)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                int n = Dimension(classification);
                BO.Group group = GroupOf(store, classification, ContentServiceError.UnrecognizedGroupName);
                foreach (BO.ContentGrouping row in store.Db.ContentGroupings.Where(g => g.ContentInfo == item.Row).ToList())
                {
                    EntityReference<BO.Group>[] columns = ContentStore.GroupColumns(row);
                    if (columns[n].Value == group)
                    {
                        columns[n].Value = null;
                        if (columns.All(c => c.Value == null))
                        {
                            store.Db.DeleteObject(row);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// classifications holds the main classification, then its sub classification, checked
        /// as in AddContentInfoClassification (an unknown sub group raises
        /// UnrecognizedSubGroupNameForGroupName).
        /// </summary>
        public ContentInfo AddContentInfoLinkedClassification(string submitterId, Language language, string contentId, Classification[] classifications)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                BO.Group[] pair = Pair(store, classifications);
                if (!item.Linked.Any(l => IsPair(l, classifications, pair)))
                {
                    store.Db.ContentLinkedClassifications.AddObject(new BO.ContentLinkedClassification
                    {
                        ContentInfo = item.Row,
                        GroupingType = "GROUP" + Dimension(classifications[0]),
                        Group = pair[0],
                        SubGroupingType = "GROUP" + Dimension(classifications[1]),
                        SubGroup = pair[1]
                    });
                }
            });
        }

        public ContentInfo RemoveContentInfoLinkedClassification(string submitterId, Language language, string contentId, Classification[] classifications)
        {
            return Edit(submitterId, language, contentId, (store, item) =>
            {
                BO.Group[] pair = Pair(store, classifications);
                foreach (BO.ContentLinkedClassification row in item.Linked.Where(l => IsPair(l, classifications, pair)))
                {
                    store.Db.DeleteObject(row);
                }
            });
        }

        /// <summary>
        /// Adds the content to the design (content whose Usage is a DesignUsageType name, else
        /// ContentTypeUnrecognized). An id written "^id" is removed from the design instead; "^"
        /// alone and empty ids are skipped; unknown content raises NotFound.
        /// </summary>
        public void AssignContentToDesign(string designId, string[] contentIds)
        {
            using (var store = new ContentStore())
            {
                ContentItem design = store.Find(designId, null);
                if (!ContentStore.IsDesign(design))
                {
                    throw ContentStore.Fault(ContentServiceError.ContentTypeUnrecognized, "\"{0}\" is no design", designId);
                }
                foreach (string id in (contentIds ?? new string[0]).Where(i => !string.IsNullOrEmpty(i) && i != "^").Distinct())
                {
                    bool remove = id[0] == '^';
                    ContentItem item = store.Find(remove ? id.Substring(1) : id, null);
                    List<BO.DesignContentXRef> rows = store.Db.DesignContentXRefs.Where(x => x.Design == design.Row && x.ContentInfo == item.Row).ToList();
                    if (remove)
                    {
                        rows.ForEach(store.Db.DeleteObject);
                    }
                    else if (rows.Count == 0)
                    {
                        store.Db.DesignContentXRefs.AddObject(new BO.DesignContentXRef { Design = design.Row, ContentInfo = item.Row });
                    }
                }
                store.Db.SaveChanges();
            }
        }

        #endregion

        #region Search starters and search options

        /// <summary>
        /// The search starters of GetContentCategorySearchStarters with no country and no
        /// products, each once.
        /// </summary>
        public GetContentSearchStartersResponse GetContentSearchStarters(string submitterId, Language language)
        {
            return GetContentSearchStarters2(submitterId, language, null, null);
        }

        /// <summary>
        /// The search starters of GetContentCategorySearchStarters, each once.
        /// </summary>
        public GetContentSearchStartersResponse GetContentSearchStarters2(string submitterId, Language language, string countryCode, string[] productDescIds)
        {
            return new GetContentSearchStartersResponse
            {
                ContentSearchStarterInfos = GetContentCategorySearchStarters(submitterId, language, countryCode, productDescIds).ContentCategorySearchStarterInfos
                    .SelectMany(c => c.ContentSearchStarterInfos).GroupBy(s => s.Id).Select(g => g.First()).ToArray()
            };
        }

        /// <summary>
        /// The submitter's enabled categories (by SortOrder), each with the enabled search
        /// starters of its enabled links (by SortOrder) that are sold in the country (SoldIn) and,
        /// when product ids are given, select content of one of the products; texts are in the
        /// language.
        /// </summary>
        public GetContentCategorySearchStartersResponse GetContentCategorySearchStarters(string submitterId, Language language, string countryCode, string[] productDescIds)
        {
            using (var store = new ContentStore())
            {
                int code = ContentStore.LanguageCode(language);
                List<BO.ContentCategorySearchStarterXRef> links = store.Db.ContentCategorySearchStarterXRefs.Where(x => x.IsEnabled).OrderBy(x => x.SortOrder).ToList();
                return new GetContentCategorySearchStartersResponse
                {
                    ContentCategorySearchStarterInfos = store.Db.ContentCategorySubmitterIdXRefs
                        .Where(x => x.SubmitterId == submitterId && x.IsEnabled && x.ContentCategory != null).OrderBy(x => x.SortOrder).ToList()
                        .Select(x => new ContentCategorySearchStarterInfo
                        {
                            ContentCategoryId = x.ContentCategory.Id,
                            ContentCategoryName = x.ContentCategory.CategoryName,
                            DisplayName = store.Translate(x.ContentCategory.DisplayName, code),
                            Description = store.Translate(x.ContentCategory.Description, code),
                            ContentSearchStarterInfos = links.Where(l => l.ContentCategory == x.ContentCategory).Select(l => l.ContentSearchStarter)
                                .Where(s => s != null && s.IsEnabled && SoldIn(s, countryCode) && ForProducts(store, submitterId, s, productDescIds))
                                .Select(s => StarterInfo(s, language, t => store.Translate(t, code))).ToArray()
                        }).ToArray()
                };
            }
        }

        /// <summary>
        /// The categorized search-starter package of the submitter (see Package).
        /// </summary>
        public GetCategorizedSearchStartersPkgResponse GetCategorizedSearchStartersPkg(string submitterId, string country, string ifModifiedSince)
        {
            return Package(new[] { submitterId }, country, ifModifiedSince);
        }

        /// <summary>
        /// The package of the device, store, retailer and application ids taken as submitters
        /// (see Package).
        /// </summary>
        public GetCategorizedSearchStartersPkgResponse GetCategorizedSearchStartersPkg2(string deviceId, string storeId, string retailerId, string applicationId, string country, string lastUpdateToken)
        {
            return Package(new[] { deviceId, storeId, retailerId, applicationId }, country, lastUpdateToken);
        }

        /// <summary>
        /// A search built from the search starter named searchStarter (or with that Id): its
        /// filters, the language and the refinement groups (RefinementGroups). An unknown starter,
        /// a disabled one unless includeDisabled, or an unknown group raises garbageInput.
        /// </summary>
        public SearchOptions CreateSearchOptions(string submitterId, Language language, bool includeDisabled, string searchStarter, string refinementGroupsToReturn)
        {
            using (var db = new BO.DLXEntities())
            {
                BO.ContentSearchStarter starter = db.ContentSearchStarters.ToList()
                    .FirstOrDefault(s => s.Name == searchStarter || s.Id.ToString(CultureInfo.InvariantCulture) == searchStarter);
                if (starter == null || !(starter.IsEnabled || includeDisabled))
                {
                    throw ContentStore.Fault(ContentServiceError.garbageInput, "Unknown search starter \"{0}\"", searchStarter);
                }
                return new SearchOptions { SearchStarter = starter.Name, Filters = starter.Filters, Language = language, RefinementGroupsToReturn = RefinementGroups(refinementGroupsToReturn) };
            }
        }

        /// <summary>
        /// The search checked and written as the service keeps it: its filters as Grouping=Id
        /// items, its refinement groups as in CreateSearchOptions; no search or bad filters raise
        /// garbageInput.
        /// </summary>
        public SearchOptions UpdateSearchOptions(string submitterId, SearchOptions searchOptions)
        {
            List<Filter> filters = SearchFilters(searchOptions, ContentServiceError.garbageInput);
            return new SearchOptions
            {
                SearchStarter = searchOptions.SearchStarter,
                Filters = string.Join(",", filters.Select(f => f.Grouping + "=" + f.Id)),
                Language = searchOptions.Language,
                RefinementGroupsToReturn = RefinementGroups(searchOptions.RefinementGroupsToReturn)
            };
        }

        #endregion

        #region Helpers of the data members

        static GetContentResponse Page(ContentStore store, List<ContentItem> items, string submitterId, Language language, int startingOffset, int maxNumberToGet, Omit omit)
        {
            return new GetContentResponse
            {
                AvailableContentCount = items.Count,
                StartingIndex = startingOffset,
                Content = items.Skip(startingOffset).Take(maxNumberToGet).Select(i => store.Describe(i, language, omit, submitterId)).ToArray()
            };
        }

        /// <summary>
        /// Applies an edit to the content the submitter sees and saves it, then describes the
        /// content as the database holds it. The language must be known (unknown and Unknown
        /// raise UnrecognizedLanguage).
        /// </summary>
        ContentInfo Edit(string submitterId, Language language, string contentId, Action<ContentStore, ContentItem> edit)
        {
            if (language == Language.unknown || language == Language.Unknown)
            {
                throw ContentStore.Fault(ContentServiceError.UnrecognizedLanguage, "Unrecognized language {0}", language);
            }
            using (var store = new ContentStore())
            {
                edit(store, store.Find(contentId, submitterId));
                store.Db.SaveChanges();
            }
            return GetContentInfo(submitterId, language, contentId);
        }

        static int Dimension(Classification classification)
        {
            int n = classification == null ? -1 : ContentStore.ClassificationNumber(classification.GroupingType);
            if (n < 0)
            {
                throw ContentStore.Fault(ContentServiceError.UnrecognizedClassification, "Unrecognized classification \"{0}\"", classification == null ? null : classification.GroupingType);
            }
            return n;
        }

        static BO.Group GroupOf(ContentStore store, Classification classification, ContentServiceError unknown)
        {
            Dimension(classification);
            return store.Db.Groups.FirstOrDefault(g => g.Identifier == classification.Id)
                ?? throw ContentStore.Fault(unknown, "Unrecognized group \"{0}\"", classification.Id);
        }

        /// <summary>
        /// The groups of a linked classification [main, sub].
        /// </summary>
        static BO.Group[] Pair(ContentStore store, Classification[] classifications)
        {
            if (classifications == null || classifications.Length != 2)
            {
                throw ContentStore.Fault(ContentServiceError.UnrecognizedClassification, "A linked classification is a main and a sub classification");
            }
            return new[]
            {
                GroupOf(store, classifications[0], ContentServiceError.UnrecognizedGroupName),
                GroupOf(store, classifications[1], ContentServiceError.UnrecognizedSubGroupNameForGroupName)
            };
        }

        static bool IsPair(BO.ContentLinkedClassification row, Classification[] classifications, BO.Group[] pair)
        {
            return ContentStore.ClassificationNumber(row.GroupingType) == Dimension(classifications[0]) && row.Group == pair[0]
                && ContentStore.ClassificationNumber(row.SubGroupingType) == Dimension(classifications[1]) && row.SubGroup == pair[1];
        }

        /// <summary>
        /// The search's filters (language values may be tags such as fr-FR); no search or a bad
        /// filter string raises error.
        /// </summary>
        static List<Filter> SearchFilters(SearchOptions searchOptions, ContentServiceError error)
        {
            if (searchOptions == null)
            {
                throw ContentStore.Fault(error, "No search options");
            }
            try
            {
                return ParseFilters(searchOptions.Filters, new Velneto.RetailPlatform.SOA.Common.LanguageHelperWrapper());
            }
            catch (FaultException<ContentServiceFault> ex)
            {
                throw ContentStore.Fault(error, "{0}", ex.Detail.Message);
            }
        }

        /// <summary>
        /// Comma-separated group names made GroupingType names (ConvertGroupName); an unknown one
        /// raises garbageInput.
        /// </summary>
        static string RefinementGroups(string groups)
        {
            if (string.IsNullOrEmpty(groups))
            {
                return groups;
            }
            GroupingType grouping;
            return string.Join(",", groups.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).Select(g =>
                IsName(g) && Enum.TryParse(ConvertGroupName(g), out grouping) ? grouping.ToString()
                : throw ContentStore.Fault(ContentServiceError.garbageInput, "Unknown group \"{0}\"", g)));
        }

        /// <summary>
        /// Whether the starter is sold in the country: it has a ContentSearchStarterCountry row
        /// "ALL" or the code (with no country, "ALL" only).
        /// </summary>
        static bool SoldIn(BO.ContentSearchStarter starter, string countryCode)
        {
            return starter.ContentSearchStarterCountries.Any(c => string.Equals(c.CountryCode, "ALL", StringComparison.OrdinalIgnoreCase)
                || (countryCode != null && string.Equals(c.CountryCode, countryCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// With no product ids, true; else whether the starter's filters together with one of
        /// the products select content the submitter sees (filters that cannot be read select
        /// none).
        /// </summary>
        static bool ForProducts(ContentStore store, string submitterId, BO.ContentSearchStarter starter, string[] productDescIds)
        {
            if (productDescIds == null || productDescIds.Length == 0)
            {
                return true;
            }
            try
            {
                List<Filter> filters = ParseFilters(starter.Filters, null);
                filters.AddRange(productDescIds.Select(p => new Filter { Grouping = GroupingType.Product, Id = p }));
                return store.Select(submitterId, filters, ContentServiceError.UnsupportedQuery).Count > 0;
            }
            catch (FaultException<ContentServiceFault>)
            {
                return false;
            }
        }

        static ContentSearchStarterInfo StarterInfo(BO.ContentSearchStarter starter, Language language, Func<string, string> text)
        {
            return new ContentSearchStarterInfo
            {
                Id = starter.Id,
                Name = starter.Name,
                Description = text(starter.Description),
                DisplayName = text(starter.DisplayName),
                GlyphURL = starter.GlyphURL,
                ShortDescTextFile = starter.ShortDescTextFile,
                LongDescTextFile = starter.LongDescTextFile,
                SearchFilterString = starter.Filters,
                Language = language,
                RollOnDayOfYear = starter.RollOnDayOfYear ?? 0,
                RollOffDayOfYear = starter.RollOffDayOfYear ?? 0,
                isEnabled = starter.IsEnabled
            };
        }

        /// <summary>
        /// Everything a client needs to show the submitters' search starters by category: their
        /// category links (enabled or not), those categories, the categories' links to starters
        /// sold in the country (SoldIn), those starters (texts as stored) and every translation
        /// of the texts. VersionToken is a hash of all that; when versionToken equals it, the
        /// package is NotModified and carries nothing else.
        /// </summary>
        static GetCategorizedSearchStartersPkgResponse Package(string[] submitterIds, string country, string versionToken)
        {
            using (var store = new ContentStore())
            {
                List<BO.ContentCategorySubmitterIdXRef> submitterLinks = store.Db.ContentCategorySubmitterIdXRefs
                    .Where(x => x.SubmitterId != null && submitterIds.Contains(x.SubmitterId) && x.ContentCategory != null).OrderBy(x => x.SortOrder).ToList();
                List<BO.ContentCategory> categories = submitterLinks.Select(x => x.ContentCategory).Distinct().ToList();
                List<BO.ContentCategorySearchStarterXRef> starterLinks = store.Db.ContentCategorySearchStarterXRefs.OrderBy(x => x.SortOrder).ToList()
                    .Where(x => categories.Contains(x.ContentCategory) && x.ContentSearchStarter != null && SoldIn(x.ContentSearchStarter, country)).ToList();
                List<BO.ContentSearchStarter> starters = starterLinks.Select(x => x.ContentSearchStarter).Distinct().ToList();
                var package = new CategorizedContentSearchStartersPkg
                {
                    ContentCategories = categories.Select(c => new ContentCategorySearchStarterInfo
                    {
                        ContentCategoryId = c.Id,
                        ContentCategoryName = c.CategoryName,
                        DisplayName = c.DisplayName,
                        Description = c.Description
                    }).ToArray(),
                    SearchStarters = starters.Select(s => StarterInfo(s, Language.Unspecified, t => t)).ToArray(),
                    CategoryToSSMap = starterLinks.Select(x => new CategoryToSSXref
                    {
                        CategoryId = x.ContentCategory.Id,
                        StarterId = x.ContentSearchStarter.Id,
                        SortOrder = x.SortOrder,
                        IsEnabled = x.IsEnabled,
                        IsEnabledAfterRolloff = x.IsEnabledAfterRollOff
                    }).ToArray(),
                    SubmitterToCategoryMap = submitterLinks.Select(x => new SubmitterToCategoryXRef
                    {
                        SubmitterId = x.SubmitterId,
                        CategoryId = x.ContentCategory.Id,
                        SortOrder = x.SortOrder,
                        IsEnabled = x.IsEnabled
                    }).ToArray(),
                    SubmitterToSSMap = new SubmitterToSSXRef[0],
                    TranslatedStrings = store.Translations(categories.SelectMany(c => new[] { c.CategoryName, c.DisplayName, c.Description })
                        .Concat(starters.SelectMany(s => new[] { s.Name, s.DisplayName, s.Description })))
                };
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(package)));
                    package.VersionToken = BitConverter.ToString(hash).Replace("-", "");
                }
                if (package.VersionToken == versionToken)
                {
                    package = new CategorizedContentSearchStartersPkg { NotModified = true, VersionToken = versionToken };
                }
                return new GetCategorizedSearchStartersPkgResponse { Package = package };
            }
        }

        #endregion
    }
}
