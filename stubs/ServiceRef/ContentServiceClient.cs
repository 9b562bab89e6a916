// Stand-in for the platform's ContentServiceClient (Velneto.RetailPlatform.ContentService.ServiceRef): the back-end content service, run in process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.SOA.Common;

namespace Velneto.RetailPlatform.ContentService.ServiceRef
{
    /// <summary>
    /// Client of the back-end content service. It parses filter strings itself; its data members
    /// work on the DLX database.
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

        #region Data members (declaration only; a later phase implements them over the DLX database)

        public GetContentResponse GetContent(string submitterId, Language language, Filter[] filters, int startingOffset, int maxNumberToGet)
        {
            throw new NotImplementedException("ContentServiceClient.GetContent: stand-in pending");
        }

        public GetContentResponse GetContentEx2(string submitterId, Language language, Filter[] filters, int startingOffset, int maxNumberToGet, SortType sortType, Omit omit)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentEx2: stand-in pending");
        }

        public GetContentResponse GetContentForDesignWithSearchOptions(string submitterId, SearchOptions searchOptions, string designType, string designId, int startingOffset, int maxNumberToGet)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentForDesignWithSearchOptions: stand-in pending");
        }

        public GetContentResponse GetContentForSearchOptions(string submitterId, SearchOptions searchOptions, int startingOffset, int maxNumberToGet)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentForSearchOptions: stand-in pending");
        }

        public GetContentResponse GetEmptyDesigns(string submitterId, string designType, Language language, int startingOffset, int maxNumberToGet)
        {
            throw new NotImplementedException("ContentServiceClient.GetEmptyDesigns: stand-in pending");
        }

        public GetContentResponse GetFullyFormedCollection(string submitterId, Language language, string[] contentIds)
        {
            throw new NotImplementedException("ContentServiceClient.GetFullyFormedCollection: stand-in pending");
        }

        public GetGroupsResponse GetGroups(string submitterId, Language language, Filter[] filters, GroupingType[] groupings)
        {
            throw new NotImplementedException("ContentServiceClient.GetGroups: stand-in pending");
        }

        public ContentInfo GetContentInfo(string submitterId, Language language, string contentId)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentInfo: stand-in pending");
        }

        public ContentInfo GetContentClassifications(string submitterId, Language language, string contentId)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentClassifications: stand-in pending");
        }

        public string GetContentLocalPath(string submitterId, Language language, string contentId)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentLocalPath: stand-in pending");
        }

        public GetAssetsResponse GetAssets(string submitterId, Language language, string contentId, Resolution resolution)
        {
            throw new NotImplementedException("ContentServiceClient.GetAssets: stand-in pending");
        }

        public ContentInfo UpdateContentInfoPopularity(string submitterId, Language language, string contentId, int popularity)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoPopularity: stand-in pending");
        }

        public ContentInfo UpdateContentInfoBulkAvailable(string submitterId, Language language, string contentId, bool bulkAvailable)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoBulkAvailable: stand-in pending");
        }

        public ContentInfo UpdateContentInfoRetailSites(string submitterId, Language language, string contentId, string[] retailSites)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoRetailSites: stand-in pending");
        }

        public ContentInfo UpdateContentInfoCountries(string submitterId, Language language, string contentId, string[] countryCodes)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoCountries: stand-in pending");
        }

        public ContentInfo UpdateContentInfoTranslation(string submitterId, Language language, string contentId, Language translationLanguage, string translation)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoTranslation: stand-in pending");
        }

        public ContentInfo UpdateContentInfoExpirationDate(string submitterId, Language language, string contentId, DateTime? expirationDate)
        {
            throw new NotImplementedException("ContentServiceClient.UpdateContentInfoExpirationDate: stand-in pending");
        }

        public ContentInfo RefreshContentInfoUpdatedDate(string submitterId, Language language, string contentId)
        {
            throw new NotImplementedException("ContentServiceClient.RefreshContentInfoUpdatedDate: stand-in pending");
        }

        public ContentInfo AddContentInfoClassification(string submitterId, Language language, string contentId, Classification classification)
        {
            throw new NotImplementedException("ContentServiceClient.AddContentInfoClassification: stand-in pending");
        }

        public ContentInfo RemoveContentInfoClassification(string submitterId, Language language, string contentId, Classification classification)
        {
            throw new NotImplementedException("ContentServiceClient.RemoveContentInfoClassification: stand-in pending");
        }

        /// <summary>
        /// classifications holds the main classification, then its sub classification.
        /// </summary>
        public ContentInfo AddContentInfoLinkedClassification(string submitterId, Language language, string contentId, Classification[] classifications)
        {
            throw new NotImplementedException("ContentServiceClient.AddContentInfoLinkedClassification: stand-in pending");
        }

        public ContentInfo RemoveContentInfoLinkedClassification(string submitterId, Language language, string contentId, Classification[] classifications)
        {
            throw new NotImplementedException("ContentServiceClient.RemoveContentInfoLinkedClassification: stand-in pending");
        }

        /// <summary>
        /// An id written "^id" is removed from the design instead of added.
        /// </summary>
        public void AssignContentToDesign(string designId, string[] contentIds)
        {
            throw new NotImplementedException("ContentServiceClient.AssignContentToDesign: stand-in pending");
        }

        public GetContentSearchStartersResponse GetContentSearchStarters(string submitterId, Language language)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentSearchStarters: stand-in pending");
        }

        public GetContentSearchStartersResponse GetContentSearchStarters2(string submitterId, Language language, string countryCode, string[] productDescIds)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentSearchStarters2: stand-in pending");
        }

        public GetContentCategorySearchStartersResponse GetContentCategorySearchStarters(string submitterId, Language language, string countryCode, string[] productDescIds)
        {
            throw new NotImplementedException("ContentServiceClient.GetContentCategorySearchStarters: stand-in pending");
        }

        public GetCategorizedSearchStartersPkgResponse GetCategorizedSearchStartersPkg(string submitterId, string country, string ifModifiedSince)
        {
            throw new NotImplementedException("ContentServiceClient.GetCategorizedSearchStartersPkg: stand-in pending");
        }

        public GetCategorizedSearchStartersPkgResponse GetCategorizedSearchStartersPkg2(string deviceId, string storeId, string retailerId, string applicationId, string country, string lastUpdateToken)
        {
            throw new NotImplementedException("ContentServiceClient.GetCategorizedSearchStartersPkg2: stand-in pending");
        }

        #endregion

        #region Search options

        /// <summary>
        /// Options for the search starter with the name searchStarter (an enabled one unless
        /// includeDisabled): its filter string, the language and the refinement groups, as
        /// UpdateSearchOptions returns them. An unknown starter raises garbageInput.
        /// </summary>
        public SearchOptions CreateSearchOptions(string submitterId, Language language, bool includeDisabled, string searchStarter, string refinementGroupsToReturn)
        {
            string filters;
            using (var dlx = new DLXEntities())
            {
                filters = dlx.ContentSearchStarters.Where(s => s.Name == searchStarter && (includeDisabled || s.IsEnabled)).Select(s => s.Filters).FirstOrDefault();
            }
            if (filters == null)
            {
                throw Fault(ContentServiceError.garbageInput, "Unknown search starter \"" + searchStarter + "\"");
            }
            return UpdateSearchOptions(submitterId, new SearchOptions { SearchStarter = searchStarter, Filters = filters, Language = language, RefinementGroupsToReturn = refinementGroupsToReturn });
        }

        /// <summary>
        /// Checks the options and returns them with the filters written "GROUP=Value" and the
        /// refinement groups as GroupingType names, comma separated. A bad filter string raises
        /// INVALID_FILTERSTRING, an unknown group UnrecognizedGroupName, no options garbageInput.
        /// </summary>
        public SearchOptions UpdateSearchOptions(string submitterId, SearchOptions searchOptions)
        {
            if (searchOptions == null)
            {
                throw Fault(ContentServiceError.garbageInput, "No search options");
            }
            List<Filter> filters = ParseFilters(searchOptions.Filters, new LanguageHelperWrapper());
            var groups = new List<string>();
            foreach (string group in (searchOptions.RefinementGroupsToReturn ?? "").Split(',').Where(g => g.Trim().Length > 0))
            {
                GroupingType grouping;
                if (!Enum.TryParse(ConvertGroupName(group), out grouping) || !Enum.IsDefined(typeof(GroupingType), grouping))
                {
                    throw Fault(ContentServiceError.UnrecognizedGroupName, "Unknown refinement group \"" + group + "\"");
                }
                groups.Add(grouping.ToString());
            }
            return new SearchOptions
            {
                SearchStarter = searchOptions.SearchStarter,
                Filters = string.Join(",", filters.Select(f => f.Grouping + "=" + f.Id)),
                Language = searchOptions.Language,
                RefinementGroupsToReturn = string.Join(",", groups)
            };
        }

        private static FaultException<ContentServiceFault> Fault(ContentServiceError error, string message)
        {
            return new FaultException<ContentServiceFault>(new ContentServiceFault { ErrCode = error, Message = message }, new FaultReason(message));
        }

        #endregion
    }
}
