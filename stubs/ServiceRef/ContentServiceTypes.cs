// Stand-in for the platform's content-service shared types (Velneto.RetailPlatform.ContentService): design usages, usage names and search options.
using Velneto.RetailPlatform.ContentService.ServiceRef;

namespace Velneto.RetailPlatform.ContentService
{
    /// <summary>
    /// Usages that make a content item a design; a design's ContentInfo.Usage is one of these
    /// names. A value cast to GroupingType makes a filter for "content assigned to the design
    /// Filter.Id" (the GroupingType members of the same names).
    /// </summary>
    public enum DesignUsageType
    {
        LAYOUT = 100,
        DesignPortal = 101,
        ThirdPartyForOnlineEvent = 102,
        Transaction = 103,
        CreativeDesign = 104
    }

    /// <summary>
    /// Usage strings of designs, each the name of its DesignUsageType.
    /// </summary>
    public static class UsageType
    {
        public const string LAYOUT_DESIGN = "LAYOUT";
        public const string CONTENT_DESIGN = "DesignPortal";
    }

    /// <summary>
    /// A search the content service keeps for a submitter: built from a search starter, then
    /// used to fetch content.
    /// </summary>
    public class SearchOptions
    {
        /// <summary>
        /// The search starter the options were built from.
        /// </summary>
        public string SearchStarter { get; set; }

        /// <summary>
        /// Filter string of the search (same grammar as ContentServiceClient.CreateFilterList).
        /// </summary>
        public string Filters { get; set; }

        /// <summary>
        /// Language of the search.
        /// </summary>
        public Language Language { get; set; }

        /// <summary>
        /// Comma-separated group names whose refinements are returned.
        /// </summary>
        public string RefinementGroupsToReturn { get; set; }
    }
}
