// Stand-in for the platform's content store behind ContentServiceClient (Velneto.RetailPlatform.ContentService.ServiceRef): the DLX content rows of one call, joined, filtered and described.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Stubs.Dlx;
using Velneto.RetailPlatform.Config;
using BO = Velneto.RetailPlatform.BusinessObjects;

namespace Velneto.RetailPlatform.ContentService.ServiceRef
{
    /// <summary>
    /// One ContentInfo row with what the other tables say about it. Groups holds its group
    /// values as (number 0..9 of the ContentGrouping column, Group.Identifier).
    /// </summary>
    internal sealed class ContentItem
    {
        public ContentItem(BO.ContentInfo row)
        {
            Row = row;
        }

        public BO.ContentInfo Row { get; private set; }
        public string Identifier { get { return Row.Identifier; } }
        public readonly List<int> LanguageCodes = new List<int>();
        public readonly List<KeyValuePair<int, string>> Groups = new List<KeyValuePair<int, string>>();
        public readonly List<BO.ContentLinkedClassification> Linked = new List<BO.ContentLinkedClassification>();
        public readonly List<string> Products = new List<string>();
        public readonly List<string> Sites = new List<string>();
        public readonly List<string> Countries = new List<string>();
        public readonly List<ContentItem> Designs = new List<ContentItem>();
        public readonly List<ContentItem> Members = new List<ContentItem>();
        public readonly List<BO.ContentAsset> Assets = new List<BO.ContentAsset>();
    }

    /// <summary>
    /// The DLX content of one call, read into memory with its own DLXEntities context (Db), which
    /// the edits change and save.
    /// <list type="bullet">
    /// <item>Submitter: the super submitter (appSetting SuperSubmitterId, default "Cumulus") and a
    /// null or empty submitter (the service's own internal calls) see all content. Any other
    /// submitter sees content that has not expired and is in no retail site (content collection)
    /// or in a site mapped to it in RetailSiteSubmitterIdXRef.</item>
    /// <item>Language: an LCN member's code is its LCID (Translation.LanguageCode, ContentInfoLanguage);
    /// EnUS and English mean en_US; the other markers name no language. A name is the Translation
    /// of the lookup key (the content identifier, group id...) in the language, else in en_US,
    /// else the key. Content with no ContentInfoLanguage rows suits every language.</item>
    /// <item>Designs: a design is a content row whose Usage is a DesignUsageType name; DesignContentXRef
    /// says which content belongs to it.</item>
    /// <item>Assets and glyphs: a content's folder is {content-root}\Usage\Class\Identifier; its
    /// assets are ContentAsset files there, its glyph glyph.png (glyph.&lt;LCN&gt;.png for one
    /// language); URLs are the same paths under {content-root-url}.</item>
    /// </list>
    /// </summary>
    internal sealed class ContentStore : IDisposable
    {
        static readonly ContentItem mProbe = new ContentItem(new BO.ContentInfo());
        readonly Dictionary<long, ContentItem> mById = new Dictionary<long, ContentItem>();
        readonly Dictionary<string, ContentItem> mByIdentifier = new Dictionary<string, ContentItem>(StringComparer.Ordinal);
        readonly Dictionary<string, Dictionary<int, string>> mTranslations = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
        readonly ILookup<string, string> mSubmitterSites;
        readonly string mSuperSubmitterId = ConfigurationManager.AppSettings["SuperSubmitterId"] ?? "Cumulus";

        public ContentStore()
        {
            Db = new BO.DLXEntities();
            foreach (BO.ContentInfo row in Db.ContentInfos)
            {
                var item = new ContentItem(row);
                mById[row.Id] = item;
                mByIdentifier[row.Identifier ?? ""] = item;
            }
            Dictionary<long, string> groups = Db.Groups.ToDictionary(g => (long)g.Id, g => g.Identifier);
            foreach (BO.ContentGrouping grouping in Db.ContentGroupings)
            {
                ContentItem item = ItemOf(grouping.ContentInfoReference);
                EntityReference<BO.Group>[] columns = GroupColumns(grouping);
                for (int n = 0; item != null && n < columns.Length; n++)
                {
                    long? key = KeyOf(columns[n]);
                    if (key.HasValue && groups.ContainsKey(key.Value))
                    {
                        item.Groups.Add(new KeyValuePair<int, string>(n, groups[key.Value]));
                    }
                }
            }
            foreach (BO.ContentInfoLanguage row in Db.ContentInfoLanguages)
            {
                Add(row.ContentInfoReference, i => i.LanguageCodes.Add(row.LanguageCode));
            }
            foreach (BO.ContentToProductXRef row in Db.ContentToProductXRefs)
            {
                Add(row.ContentInfoReference, i => i.Products.Add(row.ProductIdentifier));
            }
            Dictionary<long, string> sites = Db.RetailSites.ToDictionary(s => (long)s.Id, s => s.Identifier);
            foreach (BO.ContentInfoRetailSiteXRef row in Db.ContentInfoRetailSiteXRefs)
            {
                long? site = KeyOf(row.RetailSiteReference);
                Add(row.ContentInfoReference, i => { if (site.HasValue && sites.ContainsKey(site.Value)) i.Sites.Add(sites[site.Value]); });
            }
            mSubmitterSites = Db.RetailSiteSubmitterIdXRefs.ToList()
                .Where(x => KeyOf(x.RetailSiteReference).HasValue && sites.ContainsKey(KeyOf(x.RetailSiteReference).Value))
                .ToLookup(x => x.SubmitterId ?? "", x => sites[KeyOf(x.RetailSiteReference).Value]);
            foreach (BO.ContentInfoCountry row in Db.ContentInfoCountries)
            {
                Add(row.ContentInfoReference, i => i.Countries.Add(row.CountryCode));
            }
            foreach (BO.ContentLinkedClassification row in Db.ContentLinkedClassifications)
            {
                Add(row.ContentInfoReference, i => i.Linked.Add(row));
            }
            foreach (BO.DesignContentXRef row in Db.DesignContentXRefs)
            {
                ContentItem design = ItemOf(row.DesignReference);
                ContentItem member = ItemOf(row.ContentInfoReference);
                if (design != null && member != null)
                {
                    design.Members.Add(member);
                    member.Designs.Add(design);
                }
            }
            foreach (BO.ContentAsset row in Db.ContentAssets)
            {
                Add(row.ContentInfoReference, i => i.Assets.Add(row));
            }
            foreach (BO.Translation row in Db.Translations.Where(t => t.LookupKey != null))
            {
                if (!mTranslations.ContainsKey(row.LookupKey))
                {
                    mTranslations[row.LookupKey] = new Dictionary<int, string>();
                }
                mTranslations[row.LookupKey][row.LanguageCode] = row.Text;
            }
        }

        public BO.DLXEntities Db { get; private set; }

        public IEnumerable<ContentItem> Items { get { return mById.Values; } }

        public void Dispose()
        {
            Db.Dispose();
        }

        #region Look-ups

        /// <summary>
        /// The content with the identifier as the submitter sees it: an empty identifier raises
        /// InvalidContentIDInRequest, an unknown or hidden one NotFound.
        /// </summary>
        public ContentItem Find(string identifier, string submitterId)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw Fault(ContentServiceError.InvalidContentIDInRequest, "Empty content id");
            }
            ContentItem item;
            if (!mByIdentifier.TryGetValue(identifier, out item) || !Visible(item, submitterId))
            {
                throw Fault(ContentServiceError.NotFound, "Content \"{0}\" not found", identifier);
            }
            return item;
        }

        public bool Visible(ContentItem item, string submitterId)
        {
            if (string.IsNullOrEmpty(submitterId) || submitterId == mSuperSubmitterId)
            {
                return true;
            }
            if (item.Row.ExpiresAt.HasValue && item.Row.ExpiresAt.Value < DateTime.UtcNow)
            {
                return false;
            }
            return item.Sites.Count == 0 || item.Sites.Intersect(mSubmitterSites[submitterId]).Any();
        }

        /// <summary>
        /// The content the submitter sees that passes the filters, by identifier. Filters of one
        /// grouping are alternatives; filters of different groupings must all hold. A grouping
        /// the store cannot select on, or a value that does not fit it (Width=wide), raises
        /// badQuery.
        /// </summary>
        public List<ContentItem> Select(string submitterId, IEnumerable<Filter> filters, ContentServiceError badQuery)
        {
            var conditions = new List<Filter>();
            foreach (Filter filter in filters ?? new Filter[0])
            {
                string value = Normalize(filter.Grouping, filter.Id);
                if (value == null)
                {
                    throw Fault(badQuery, "Unsupported filter {0}={1}", filter.Grouping, filter.Id);
                }
                conditions.Add(new Filter { Grouping = filter.Grouping, Id = value });
            }
            return Items.Where(i => Visible(i, submitterId) && conditions.GroupBy(c => c.Grouping).All(g => g.Any(c => Matches(i, c))))
                .OrderBy(i => i.Identifier, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The content's values of a grouping, e.g. its Usage for USAGE or its Group3 values for
        /// CONTENT_DESIGN; null for a grouping content has no values of (AFTERCARD).
        /// </summary>
        public static IEnumerable<string> Values(ContentItem item, GroupingType grouping)
        {
            BO.ContentInfo row = item.Row;
            int group = GroupNumber(grouping);
            if (group >= 0)
            {
                return item.Groups.Where(g => g.Key == group).Select(g => g.Value);
            }
            if (Enum.IsDefined(typeof(DesignUsageType), (int)grouping))
            {
                string usage = ((DesignUsageType)(int)grouping).ToString();
                return item.Designs.Where(d => d.Row.Usage == usage).Select(d => d.Identifier);
            }
            switch (grouping)
            {
                case GroupingType.USAGE:
                case GroupingType.MEDIA_TYPE:
                    return One(row.Usage);
                case GroupingType.Class:
                case GroupingType.RECIPE_TYPE:
                    return One(row.Class);
                case GroupingType.Designer:
                case GroupingType.DESIGNER_NAME:
                    return One(row.Designer == null ? null : row.Designer.Name);
                case GroupingType.Vendor:
                case GroupingType.VENDOR_NAME:
                    return One(row.Vendor == null ? null : row.Vendor.Name);
                case GroupingType.Width:
                case GroupingType.CONTENT_WIDTH:
                    return One(row.Width.HasValue ? row.Width.Value.ToString(CultureInfo.InvariantCulture) : null);
                case GroupingType.Height:
                case GroupingType.CONTENT_HEIGHT:
                    return One(row.Height.HasValue ? row.Height.Value.ToString(CultureInfo.InvariantCulture) : null);
                case GroupingType.AspectRatio:
                case GroupingType.ASPECT_RATIO:
                    return One(row.AspectRatio);
                case GroupingType.IMAGE_HOLES:
                    return One(row.ImageHoleCount.ToString(CultureInfo.InvariantCulture));
                case GroupingType.BULK_AVAILABLE:
                    return One(row.BulkAvailable.ToString());
                case GroupingType.Language:
                case GroupingType.RECIPE_FLA:
                    return item.LanguageCodes.Select(c => ((Language)c).ToString());
                case GroupingType.MarketingProductCategory:
                    // As CreateDesign stores it: a Group9 group of a DesignPortal design, else a product.
                    return item.Groups.Where(g => g.Key == 9).Select(g => g.Value).Concat(item.Products);
                case GroupingType.Product:
                case GroupingType.PRODUCT:
                case GroupingType.ProductCode:
                case GroupingType.ENHANCEMENT:
                    return item.Products;
                case GroupingType.RETAIL_SITE:
                    return item.Sites;
                case GroupingType.COUNTRY:
                    return item.Countries;
                case GroupingType.Design:
                    return item.Designs.Select(d => d.Identifier);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether content has values of the grouping (Values is not null for it).
        /// </summary>
        public static bool HasValues(GroupingType grouping)
        {
            return Values(mProbe, grouping) != null;
        }

        /// <summary>
        /// The ContentGrouping column (0..9) of a grouping: Group0..Group8, or CONTENT_SIZE..ZONE
        /// (the names GetFilterValues gives Group0..Group9); -1 for any other grouping.
        /// </summary>
        public static int GroupNumber(GroupingType grouping)
        {
            if (grouping >= GroupingType.Group0 && grouping <= GroupingType.Group8)
            {
                return grouping - GroupingType.Group0;
            }
            if (grouping >= GroupingType.CONTENT_SIZE && grouping <= GroupingType.ZONE)
            {
                return grouping - GroupingType.CONTENT_SIZE;
            }
            return -1;
        }

        /// <summary>
        /// The ContentGrouping column (0..9) a classification dimension names ("GROUP6"), or -1.
        /// </summary>
        public static int ClassificationNumber(string dimension)
        {
            int n;
            return dimension != null && dimension.Length == 6 && dimension.StartsWith("GROUP", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(dimension.Substring(5), out n) ? n : -1;
        }

        public static EntityReference<BO.Group>[] GroupColumns(BO.ContentGrouping g)
        {
            return new[] { g.Group0Reference, g.Group1Reference, g.Group2Reference, g.Group3Reference, g.Group4Reference,
                g.Group5Reference, g.Group6Reference, g.Group7Reference, g.Group8Reference, g.Group9Reference };
        }

        /// <summary>
        /// Whether the content is a design, i.e. its Usage names a DesignUsageType.
        /// </summary>
        public static bool IsDesign(ContentItem item)
        {
            return Enum.GetNames(typeof(DesignUsageType)).Contains(item.Row.Usage);
        }

        #endregion

        #region Descriptions

        /// <summary>
        /// Describes the content in the language, leaving out what omit names: Groups the
        /// classifications, Details the measures and figures, MetaData the dates, languages, sites
        /// and countries, Designs the designs, ProductInformation the products. Glyphs, Filters and
        /// PricingInformation name nothing this description carries (the glyph URL is always given).
        /// </summary>
        public ContentInfo Describe(ContentItem item, Language language, Omit omit, string submitterId)
        {
            BO.ContentInfo row = item.Row;
            int code = LanguageCode(language);
            var info = new ContentInfo
            {
                Id = row.Identifier,
                LocalizedName = Translate(row.Identifier, code),
                GlyphURL = GlyphUrl(item, code),
                Usage = row.Usage,
                Class = row.Class,
                Designer = row.Designer == null ? null : row.Designer.Name,
                Vendor = row.Vendor == null ? null : row.Vendor.Name,
                ContentCollections = item.Sites.ToArray()
            };
            if ((omit & Omit.Details) == 0)
            {
                info.Width = row.Width ?? 0;
                info.Height = row.Height ?? 0;
                info.ImageHoleCount = row.ImageHoleCount;
                info.NumAssetGroups = item.Assets.Select(a => a.AssetGroup).Distinct().Count();
                info.BearsRoyalty = row.BearsRoyalty;
                info.Popularity = row.Popularity;
                info.BulkAvailable = row.BulkAvailable;
            }
            if ((omit & Omit.MetaData) == 0)
            {
                info.UpdatedAt = row.UpdatedAt;
                info.ExpiresAt = row.ExpiresAt;
                info.SupportedLanguages = item.LanguageCodes.Select(c => ((Language)c).ToString()).ToArray();
                info.RetailSites = item.Sites.ToArray();
                info.CountryCodes = item.Countries.ToArray();
            }
            if ((omit & Omit.Groups) == 0)
            {
                info.Classifications = item.Groups.Distinct()
                    .Select(g => new Classification { GroupingType = "GROUP" + g.Key, Id = g.Value }).ToArray();
                info.LinkedClassifications = item.Linked.Select(l => new[]
                {
                    new Classification { GroupingType = l.GroupingType, Id = l.Group == null ? null : l.Group.Identifier },
                    new Classification { GroupingType = l.SubGroupingType, Id = l.SubGroup == null ? null : l.SubGroup.Identifier }
                }).ToArray();
            }
            if ((omit & Omit.Designs) == 0)
            {
                info.Designs = item.Designs.Select(d => new DesignRef { Identifier = d.Identifier, GroupingType = DesignGrouping(d) }).ToArray();
                info.MatchingContainedContentCount = item.Members.Count(m => Visible(m, submitterId));
            }
            if ((omit & Omit.ProductInformation) == 0)
            {
                info.ProductIdentifiers = item.Products.ToArray();
            }
            return info;
        }

        /// <summary>
        /// The asset groups of the content (by AssetGroup), with the files kept for the
        /// resolution.
        /// </summary>
        public GetAssetsResponse Assets(ContentItem item, Resolution resolution)
        {
            string folder = Folder(item);
            return new GetAssetsResponse
            {
                Assets = item.Assets.Where(a => a.Resolution == null || a.Resolution == resolution.ToString())
                    .GroupBy(a => a.AssetGroup).OrderBy(g => g.Key)
                    .Select(g => new AssetGroup
                    {
                        AssetInfos = g.OrderBy(a => a.Id).Select(a =>
                        {
                            string file = folder == null ? a.FileName : Path.Combine(folder, a.FileName);
                            return new AssetInfo
                            {
                                Type = (AssetType)Enum.Parse(typeof(AssetType), a.Type, true),
                                Description = a.Description,
                                LocalFilename = file,
                                URL = PathAccessor.Qualify(file, false)
                            };
                        }).ToArray()
                    }).ToArray()
            };
        }

        /// <summary>
        /// The local glyph file of the content for the language code (0: no one language); null
        /// when no content root is set.
        /// </summary>
        public static string GlyphPath(ContentItem item, int code)
        {
            string folder = Folder(item);
            return folder == null ? null : Path.Combine(folder, code == 0 ? "glyph.png" : "glyph." + (Language)code + ".png");
        }

        /// <summary>
        /// The text of a lookup key in the language code, else in en_US, else the key.
        /// </summary>
        public string Translate(string key, int code)
        {
            Dictionary<int, string> texts;
            string text;
            if (key == null || !mTranslations.TryGetValue(key, out texts))
            {
                return key;
            }
            return texts.TryGetValue(code, out text) || texts.TryGetValue((int)Language.en_US, out text) ? text : key;
        }

        /// <summary>
        /// Every translation of the keys: language code, then key, then text.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> Translations(IEnumerable<string> keys)
        {
            var result = new Dictionary<int, Dictionary<string, string>>();
            foreach (string key in keys.Where(k => k != null && mTranslations.ContainsKey(k)).Distinct().OrderBy(k => k, StringComparer.Ordinal))
            {
                foreach (KeyValuePair<int, string> text in mTranslations[key].OrderBy(t => t.Key))
                {
                    if (!result.ContainsKey(text.Key))
                    {
                        result[text.Key] = new Dictionary<string, string>();
                    }
                    result[text.Key][key] = text.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// The language code (LCID) of a language: an LCN member's own, en_US for EnUS and
        /// English, 0 for the other markers.
        /// </summary>
        public static int LanguageCode(Language language)
        {
            if ((int)language >= 1000)
            {
                return (int)language;
            }
            return language == Language.EnUS || language == Language.English ? (int)Language.en_US : 0;
        }

        public static FaultException<ContentServiceFault> Fault(ContentServiceError error, string format, params object[] args)
        {
            string message = string.Format(format, args);
            return new FaultException<ContentServiceFault>(new ContentServiceFault { ErrCode = error, Message = message }, new FaultReason(message));
        }

        #endregion

        #region Helpers

        static bool Matches(ContentItem item, Filter filter)
        {
            switch (filter.Grouping)
            {
                case GroupingType.Language:
                case GroupingType.RECIPE_FLA:
                    int code = LanguageCode((Language)Enum.Parse(typeof(Language), filter.Id));
                    return code == 0 || item.LanguageCodes.Count == 0 || item.LanguageCodes.Contains(code);
                case GroupingType.COUNTRY:
                    return item.Countries.Count == 0 || item.Countries.Contains(filter.Id, StringComparer.OrdinalIgnoreCase);
                case GroupingType.AFTERCARD:
                    return !string.Equals(item.Identifier, filter.Id, StringComparison.Ordinal)
                        && item.Designs.Any(d => d.Members.Any(m => m.Identifier == filter.Id));
                default:
                    return Values(item, filter.Grouping).Contains(filter.Id, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The filter value as Values writes it (numbers invariant, True/False), or null when the
        /// grouping cannot be selected on or the value does not fit it.
        /// </summary>
        static string Normalize(GroupingType grouping, string value)
        {
            double number;
            int count;
            bool flag;
            Language language;
            switch (grouping)
            {
                case GroupingType.Width:
                case GroupingType.CONTENT_WIDTH:
                case GroupingType.Height:
                case GroupingType.CONTENT_HEIGHT:
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : null;
                case GroupingType.IMAGE_HOLES:
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ? count.ToString(CultureInfo.InvariantCulture) : null;
                case GroupingType.BULK_AVAILABLE:
                    return bool.TryParse(value, out flag) ? flag.ToString() : null;
                case GroupingType.Language:
                case GroupingType.RECIPE_FLA:
                    return Enum.TryParse(value, out language) && Enum.IsDefined(typeof(Language), language) ? language.ToString() : null;
                case GroupingType.AFTERCARD:
                    return value;
                default:
                    return value != null && HasValues(grouping) ? value : null;
            }
        }

        static GroupingType DesignGrouping(ContentItem design)
        {
            DesignUsageType type;
            return IsDesign(design) && Enum.TryParse(design.Row.Usage, out type) ? (GroupingType)(int)type : GroupingType.Design;
        }

        /// <summary>
        /// {content-root}\Usage\Class\Identifier, leaving out empty parts; null without a root.
        /// </summary>
        static string Folder(ContentItem item)
        {
            string root = PathAccessor.Qualify("{content-root}");
            return root == null ? null : Folder(root, item.Row.Usage, item.Row.Class, item.Identifier);
        }

        /// <summary>
        /// root\Usage\Class\Identifier, leaving out empty parts: a content's folder in the asset
        /// store or in a content package.
        /// </summary>
        internal static string Folder(string root, string usage, string contentClass, string identifier)
        {
            string folder = root;
            foreach (string part in new[] { usage, contentClass, identifier }.Where(p => !string.IsNullOrEmpty(p)))
            {
                folder = Path.Combine(folder, part);
            }
            return folder;
        }

        /// <summary>
        /// The glyph URL: the language's glyph when its file exists, else the content's glyph.
        /// </summary>
        static string GlyphUrl(ContentItem item, int code)
        {
            string path = GlyphPath(item, code);
            if (path != null && code != 0 && !File.Exists(path))
            {
                path = GlyphPath(item, 0);
            }
            return path == null ? null : PathAccessor.Qualify(path, false);
        }

        static IEnumerable<string> One(string value)
        {
            return value == null ? new string[0] : new[] { value };
        }

        static long? KeyOf(EntityReference reference)
        {
            EntityKey key = reference.EntityKey;
            return key == null ? (long?)null : Convert.ToInt64(key.EntityKeyValues[0].Value);
        }

        ContentItem ItemOf(EntityReference reference)
        {
            long? key = KeyOf(reference);
            ContentItem item;
            return key.HasValue && mById.TryGetValue(key.Value, out item) ? item : null;
        }

        void Add(EntityReference reference, Action<ContentItem> add)
        {
            ContentItem item = ItemOf(reference);
            if (item != null)
            {
                add(item);
            }
        }

        #endregion
    }
}
