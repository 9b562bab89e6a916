// Stand-in for the platform's web services schema (VelnetoRSSWebServicesSchema): the DTOs the content service returns to its clients.
using System;
using System.Collections.Generic;

namespace VelnetoRSSWebServicesSchema
{
    #region Generic values

    /// <summary>A list of identifiers.</summary>
    public class Ids : List<string> { }

    public enum DatumType
    {
        DTBool,
        DTString,
        DTInt,
        STRING,
        DOUBLE,
        BOOL,
        StringVal
    }

    public class StringVal
    {
        public string Value { get; set; }
    }

    public class BoolVal
    {
        public bool Value { get; set; }
    }

    public class IntVal
    {
        public int Value { get; set; }
    }

    public class DoubleVal
    {
        public double Value { get; set; }
    }

    public class DateVal
    {
        public DateTime Value { get; set; }
    }

    /// <summary>One named, typed value.</summary>
    public class Datum
    {
        public string Name { get; set; }
        public DatumType Type { get; set; }
        public StringVal StringVal { get; set; }
        public BoolVal BoolVal { get; set; }
        public IntVal IntVal { get; set; }
        public DoubleVal DoubleVal { get; set; }
    }

    public class Data : List<Datum> { }

    public class DataList : List<Data> { }

    #endregion

    #region Content

    public class ContentDescription
    {
        public string Id { get; set; }
        public string LocalizedName { get; set; }
        public string GlyphURL { get; set; }
        public int NumAssetGroups { get; set; }
        public bool BearsRoyalty { get; set; }
        public string Usage { get; set; }
        public string Vendor { get; set; }
        public string Class { get; set; }
        public string Designer { get; set; }
        public int Popularity { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int ImageHoleCount { get; set; }
        public int ContentCount { get; set; }
        public Ids ProductIdentifiers { get; set; }
        public Ids SupportedLanguages { get; set; }
        public Data ContentClassifications { get; set; }
        public DataList ContentLinkedClassifications { get; set; }
        public DateVal UpdatedAt { get; set; }
        public DateVal ExpiresAt { get; set; }
        public bool BulkAvailable { get; set; }
        public Ids RetailSites { get; set; }
        public Ids Countries { get; set; }
    }

    public class ContentDescriptions : List<ContentDescription> { }

    /// <summary>One page of content descriptions.</summary>
    public class ContentResults
    {
        public ContentDescriptions Contents { get; set; }
        public int ContentCount { get; set; }
        public int StartingOffset { get; set; }
    }

    public class Design
    {
        public string Identifier { get; set; }
        public string GroupingType { get; set; }
    }

    public class Designs : List<Design> { }

    public class ContentSummary
    {
        public string Id { get; set; }
        public string LocalizedName { get; set; }
        public string GlyphURL { get; set; }
        public Designs Designs { get; set; }
        public Ids Collections { get; set; }
    }

    public class ContentSummaries : List<ContentSummary> { }

    /// <summary>One page of content summaries.</summary>
    public class ContentSummaryResults
    {
        public ContentSummaries Contents { get; set; }
        public string BaseURI { get; set; }
        public int ContentCount { get; set; }
        public int StartingOffset { get; set; }
    }

    public class GroupDescription
    {
        public string Id { get; set; }
        public string LocalizedName { get; set; }
        public int ContentCount { get; set; }
        public string GlyphURL { get; set; }
        public string Grouping { get; set; }
    }

    public class GroupDescriptions : List<GroupDescription> { }

    public class GroupResults
    {
        public GroupDescriptions Groups { get; set; }
        public int ContentCount { get; set; }
    }

    public class ContentAndGroupResults
    {
        public ContentResults ContentResults { get; set; }
        public GroupResults GroupResults { get; set; }
    }

    #endregion

    #region Calendars, cards and themes

    public class Background
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GlyphURL { get; set; }
        public string ImageURL { get; set; }
    }

    public class Backgrounds : List<Background> { }

    public class CalendarDescription
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GlyphURL { get; set; }
        public Backgrounds Backgrounds { get; set; }
    }

    public class CalendarDescriptions : List<CalendarDescription> { }

    public class CalendarResults
    {
        public CalendarDescriptions Calendars { get; set; }
        public int CalendarCount { get; set; }
        public int StartingOffset { get; set; }
    }

    public class FaceDescription
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GlyphURL { get; set; }
    }

    public class FaceDescriptions : List<FaceDescription> { }

    public class CardDescription
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GlyphURL { get; set; }
        public FaceDescriptions Faces { get; set; }
    }

    public class CardDescriptions : List<CardDescription> { }

    public class CardResults
    {
        public CardDescriptions Cards { get; set; }
        public int CardCount { get; set; }
        public int StartingOffset { get; set; }
    }

    public class Theme
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Glyph { get; set; }
        public Backgrounds Backgrounds { get; set; }
        public string Music { get; set; }
    }

    public class Themes : List<Theme> { }

    public class ThemeResults
    {
        public Themes Themes { get; set; }
        public int ThemeCount { get; set; }
        public int StartingOffset { get; set; }
    }

    #endregion

    #region Search starters and categories

    public class Country
    {
        public string CountryCode { get; set; }
    }

    public class Countries : List<Country> { }

    /// <summary>A search starter; every field travels as text.</summary>
    public class ContentSearchStarter
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GlyphURL { get; set; }
        public string ShortDescTextFile { get; set; }
        public string LongDescTextFile { get; set; }
        public string Language { get; set; }
        public string Filters { get; set; }
        public string IsEnabled { get; set; }
        public string RollOnDayOfYear { get; set; }
        public string RollOffDayOfYear { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public Countries Countries { get; set; }
    }

    public class ContentSearchStarterCollection : List<ContentSearchStarter> { }

    public class ContentSearchStarterCategory
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public ContentSearchStarterCollection SearchStarters { get; set; }
    }

    public class ContentSearchStarterCategories : List<ContentSearchStarterCategory> { }

    public class ContentCategoryToSearchStarterMapping
    {
        public string CategoryId { get; set; }
        public string SearchStarterId { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsEnabledAfterRollOff { get; set; }
        public int SortOrder { get; set; }
    }

    public class ContentCategoryToSearchStarterMap : List<ContentCategoryToSearchStarterMapping> { }

    public class ContentCategoryMapping
    {
        public string CategoryId { get; set; }
        public string SubmitterId { get; set; }
        public bool IsEnabled { get; set; }
        public int SortOrder { get; set; }
    }

    public class ContentCategoryMap : List<ContentCategoryMapping> { }

    /// <summary>Submitter to search starter links; the service always sends it empty.</summary>
    public class ContentSearchStarterMap { }

    public class Translation
    {
        public int Language { get; set; }
        public string LookupKey { get; set; }
        public string Text { get; set; }
    }

    public class Translations : List<Translation> { }

    /// <summary>Categories, search starters, their links and translated strings, in one package.</summary>
    public class CategorizedContentSearchStartersPkg
    {
        public bool NotModified { get; set; }
        public string VersionToken { get; set; }
        public ContentSearchStarterCategories ContentCategories { get; set; }
        public ContentSearchStarterCollection SearchStarters { get; set; }
        public ContentCategoryToSearchStarterMap CategoryToSearchStarterXrefs { get; set; }
        public ContentCategoryMap SubmitterToContentCategoryXrefs { get; set; }
        public ContentSearchStarterMap SubmitterToSearchStarterXrefs { get; set; }
        public Translations TranslatedStrings { get; set; }
    }

    public class ContentCategory
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
    }

    public class ContentCategoryCollection : List<ContentCategory> { }

    public class ContentCategorySubmitter
    {
        public int Id { get; set; }
        public string SubmitterId { get; set; }
        public int SortOrder { get; set; }
        public bool IsEnabled { get; set; }
        public ContentCategoryCollection ContentCategories { get; set; }
    }

    /// <summary>A category to search starter link with its schedule flags.</summary>
    public class CategorySSXRef
    {
        public int Id { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsEnabledAfterRollOff { get; set; }
        public int SortOrder { get; set; }
        public ContentCategoryCollection ContentCategories { get; set; }
        public ContentSearchStarterCollection SearchStarters { get; set; }
    }

    #endregion

    #region Filters, designs and collections

    public class FilterValue
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FilterValues : List<FilterValue> { }

    public class FilterInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public FilterValues Values { get; set; }
    }

    public class FilterInfos : List<FilterInfo> { }

    public class Glyph
    {
        public string Id { get; set; }
        public string URL { get; set; }
    }

    public class Glyphs : List<Glyph> { }

    public class ProposedDesignGrouping
    {
        public Glyphs UnassignedItems { get; set; }
        public Glyphs ExistingDesigns { get; set; }
    }

    public class ProposedDesignGroupings : List<ProposedDesignGrouping> { }

    public class ContentCollection
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ContentCollections : List<ContentCollection> { }

    public class ProductDescription
    {
        public string Id { get; set; }
        public double? PageWidth { get; set; }
        public double? PageHeight { get; set; }
    }

    #endregion

    #region Motifs

    public class LayoutStyle
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool CaptionsSupported { get; set; }
        public bool TextBlocksSupported { get; set; }
        public bool RecommendBorders { get; set; }
        public bool RecommendDropShadows { get; set; }
        public bool RecommendBordersOrDropShadows { get; set; }
    }

    public class LayoutStyles : List<LayoutStyle> { }

    public class MotifResult
    {
        public string Name { get; set; }
        public LayoutStyles LayoutStyles { get; set; }
    }

    #endregion
}
