// Stand-in for the platform's Entity Framework model of the DLX database (Velneto.RetailPlatform.BusinessObjects): the DLXEntities context and its entities over the SQLite DLX file.
using System;
using System.Data.Linq.Mapping;
using Stubs.Dlx;

namespace Velneto.RetailPlatform.BusinessObjects
{
    /// <summary>
    /// The DLX object context: one entity set per table.
    /// </summary>
    public class DLXEntities : ObjectContext
    {
        #region Entity sets
        public ObjectSet<ContentSearchStarter> ContentSearchStarters { get { return CreateObjectSet<ContentSearchStarter>(); } }

        public ObjectSet<ContentCategory> ContentCategories { get { return CreateObjectSet<ContentCategory>(); } }

        public ObjectSet<ContentCategorySearchStarterXRef> ContentCategorySearchStarterXRefs { get { return CreateObjectSet<ContentCategorySearchStarterXRef>(); } }

        public ObjectSet<ContentCategorySubmitterIdXRef> ContentCategorySubmitterIdXRefs { get { return CreateObjectSet<ContentCategorySubmitterIdXRef>(); } }

        public ObjectSet<Translation> Translations { get { return CreateObjectSet<Translation>(); } }

        public ObjectSet<ContentInfo> ContentInfos { get { return CreateObjectSet<ContentInfo>(); } }

        public ObjectSet<ContentInfoLanguage> ContentInfoLanguages { get { return CreateObjectSet<ContentInfoLanguage>(); } }

        public ObjectSet<ContentGrouping> ContentGroupings { get { return CreateObjectSet<ContentGrouping>(); } }

        public ObjectSet<Group> Groups { get { return CreateObjectSet<Group>(); } }

        public ObjectSet<Designer> Designers { get { return CreateObjectSet<Designer>(); } }

        public ObjectSet<Vendor> Vendors { get { return CreateObjectSet<Vendor>(); } }

        public ObjectSet<RetailSite> RetailSites { get { return CreateObjectSet<RetailSite>(); } }

        public ObjectSet<RetailSiteSubmitterIdXRef> RetailSiteSubmitterIdXRefs { get { return CreateObjectSet<RetailSiteSubmitterIdXRef>(); } }

        public ObjectSet<ContentInfoRetailSiteXRef> ContentInfoRetailSiteXRefs { get { return CreateObjectSet<ContentInfoRetailSiteXRef>(); } }

        public ObjectSet<DlxCountry> Country { get { return CreateObjectSet<DlxCountry>(); } }

        public ObjectSet<ContentToProductXRef> ContentToProductXRefs { get { return CreateObjectSet<ContentToProductXRef>(); } }

        public ObjectSet<ContentInfoCountry> ContentInfoCountries { get { return CreateObjectSet<ContentInfoCountry>(); } }

        public ObjectSet<ContentLinkedClassification> ContentLinkedClassifications { get { return CreateObjectSet<ContentLinkedClassification>(); } }

        public ObjectSet<DesignContentXRef> DesignContentXRefs { get { return CreateObjectSet<DesignContentXRef>(); } }

        public ObjectSet<ContentAsset> ContentAssets { get { return CreateObjectSet<ContentAsset>(); } }
        #endregion

        #region AddTo methods
        public void AddToRetailSites(RetailSite retailSite)
        {
            AddObject("RetailSites", retailSite);
        }

        public void AddToRetailSiteSubmitterIdXRefs(RetailSiteSubmitterIdXRef retailSiteSubmitterIdXRef)
        {
            AddObject("RetailSiteSubmitterIdXRefs", retailSiteSubmitterIdXRef);
        }
        #endregion
    }

    #region Search starters and categories
    public class ContentSearchStarter : EntityObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Filters { get; set; }
        public string GlyphURL { get; set; }
        public string ShortDescTextFile { get; set; }
        public string LongDescTextFile { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public int? RollOnDayOfYear { get; set; }
        public int? RollOffDayOfYear { get; set; }

        public EntityCollection<ContentSearchStarterCountry> ContentSearchStarterCountries { get { return Collection<ContentSearchStarterCountry>("ContentSearchStarterCountries"); } }
        public EntityCollection<ContentCategorySearchStarterXRef> ContentCategorySearchStarterXRefs { get { return Collection<ContentCategorySearchStarterXRef>("ContentCategorySearchStarterXRefs"); } }
    }

    public class ContentSearchStarterCountry : EntityObject
    {
        public int Id { get; set; }
        public string CountryCode { get; set; }

        public ContentSearchStarter ContentSearchStarter { get { return ContentSearchStarterReference.Value; } set { ContentSearchStarterReference.Value = value; } }
        public EntityReference<ContentSearchStarter> ContentSearchStarterReference { get { return Reference<ContentSearchStarter>("ContentSearchStarter"); } }
    }

    public class ContentCategory : EntityObject
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public EntityCollection<ContentCategorySearchStarterXRef> ContentCategorySearchStarterXRefs { get { return Collection<ContentCategorySearchStarterXRef>("ContentCategorySearchStarterXRefs"); } }
        public EntityCollection<ContentCategorySubmitterIdXRef> ContentCategorySubmitterIdXRefs { get { return Collection<ContentCategorySubmitterIdXRef>("ContentCategorySubmitterIdXRefs"); } }
        public EntityCollection<ContentCategorySearchStarterSchedule> ContentCategorySearchStarterSchedules { get { return Collection<ContentCategorySearchStarterSchedule>("ContentCategorySearchStarterSchedules"); } }
    }

    public class ContentCategorySubmitterIdXRef : EntityObject
    {
        public int Id { get; set; }
        public string SubmitterId { get; set; }
        public int SortOrder { get; set; }
        public bool IsEnabled { get; set; }

        public ContentCategory ContentCategory { get { return ContentCategoryReference.Value; } set { ContentCategoryReference.Value = value; } }
        public EntityReference<ContentCategory> ContentCategoryReference { get { return Reference<ContentCategory>("ContentCategory"); } }
    }

    public class ContentCategorySearchStarterXRef : EntityObject
    {
        public int Id { get; set; }
        public bool IsEnabled { get; set; }
        public bool? IsEnabledAfterRollOff { get; set; }
        public int SortOrder { get; set; }

        public ContentCategory ContentCategory { get { return ContentCategoryReference.Value; } set { ContentCategoryReference.Value = value; } }
        public EntityReference<ContentCategory> ContentCategoryReference { get { return Reference<ContentCategory>("ContentCategory"); } }
        public ContentSearchStarter ContentSearchStarter { get { return ContentSearchStarterReference.Value; } set { ContentSearchStarterReference.Value = value; } }
        public EntityReference<ContentSearchStarter> ContentSearchStarterReference { get { return Reference<ContentSearchStarter>("ContentSearchStarter"); } }
    }

    /// <summary>
    /// A slot schedule of a starter in a category; keyed by RecordId, linked by plain Id columns.
    /// </summary>
    public class ContentCategorySearchStarterSchedule : EntityObject
    {
        public int RecordId { get; set; }
        public int ContentCategoryId { get; set; }
        public int ContentSearchStarterId { get; set; }
        public int ActivationDayOfYear { get; set; }
        public int DeactivationDayOfYear { get; set; }
        public int SlotNumber { get; set; }
    }

    public class Translation : EntityObject
    {
        public int Id { get; set; }
        public string LookupKey { get; set; }
        public int LanguageCode { get; set; }
        public string Text { get; set; }
        public bool? IsVelnetoInstalled { get; set; }
        public string Filter { get; set; }
        public int? Units { get; set; }
        public string MetricText { get; set; }
    }
    #endregion

    #region Content
    public class ContentInfo : EntityObject
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public string Usage { get; set; }
        public string Class { get; set; }
        public string AspectRatio { get; set; }
        public DateTime ContentDate { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int Popularity { get; set; }
        public bool BulkAvailable { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public bool BearsRoyalty { get; set; }
        public int ImageHoleCount { get; set; }

        public Designer Designer { get { return DesignerReference.Value; } set { DesignerReference.Value = value; } }
        public EntityReference<Designer> DesignerReference { get { return Reference<Designer>("Designer"); } }
        public Vendor Vendor { get { return VendorReference.Value; } set { VendorReference.Value = value; } }
        public EntityReference<Vendor> VendorReference { get { return Reference<Vendor>("Vendor"); } }
        public EntityCollection<ContentToProductXRef> ContentToProductXRefs { get { return Collection<ContentToProductXRef>("ContentToProductXRefs"); } }
        public EntityCollection<ContentInfoRetailSiteXRef> ContentInfoRetailSiteXRefs { get { return Collection<ContentInfoRetailSiteXRef>("ContentInfoRetailSiteXRefs"); } }
    }

    public class ContentInfoLanguage : EntityObject
    {
        public int Id { get; set; }
        public int LanguageCode { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
    }

    /// <summary>
    /// The groups (one per grouping type, Group0 to Group9) a content item belongs to.
    /// </summary>
    public class ContentGrouping : EntityObject
    {
        public int Id { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
        public Group Group0 { get { return Group0Reference.Value; } set { Group0Reference.Value = value; } }
        public EntityReference<Group> Group0Reference { get { return Reference<Group>("Group0"); } }
        public Group Group1 { get { return Group1Reference.Value; } set { Group1Reference.Value = value; } }
        public EntityReference<Group> Group1Reference { get { return Reference<Group>("Group1"); } }
        public Group Group2 { get { return Group2Reference.Value; } set { Group2Reference.Value = value; } }
        public EntityReference<Group> Group2Reference { get { return Reference<Group>("Group2"); } }
        public Group Group3 { get { return Group3Reference.Value; } set { Group3Reference.Value = value; } }
        public EntityReference<Group> Group3Reference { get { return Reference<Group>("Group3"); } }
        public Group Group4 { get { return Group4Reference.Value; } set { Group4Reference.Value = value; } }
        public EntityReference<Group> Group4Reference { get { return Reference<Group>("Group4"); } }
        public Group Group5 { get { return Group5Reference.Value; } set { Group5Reference.Value = value; } }
        public EntityReference<Group> Group5Reference { get { return Reference<Group>("Group5"); } }
        public Group Group6 { get { return Group6Reference.Value; } set { Group6Reference.Value = value; } }
        public EntityReference<Group> Group6Reference { get { return Reference<Group>("Group6"); } }
        public Group Group7 { get { return Group7Reference.Value; } set { Group7Reference.Value = value; } }
        public EntityReference<Group> Group7Reference { get { return Reference<Group>("Group7"); } }
        public Group Group8 { get { return Group8Reference.Value; } set { Group8Reference.Value = value; } }
        public EntityReference<Group> Group8Reference { get { return Reference<Group>("Group8"); } }
        public Group Group9 { get { return Group9Reference.Value; } set { Group9Reference.Value = value; } }
        public EntityReference<Group> Group9Reference { get { return Reference<Group>("Group9"); } }
    }

    public class Group : EntityObject
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class Designer : EntityObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Vendor : EntityObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ContentToProductXRef : EntityObject
    {
        public int Id { get; set; }
        public string ProductIdentifier { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
    }
    #endregion

    #region Content of the back-end content service
    /// <summary>
    /// A country the content is sold in; content with none is sold everywhere.
    /// </summary>
    public class ContentInfoCountry : EntityObject
    {
        public int Id { get; set; }
        public string CountryCode { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
    }

    /// <summary>
    /// A linked classification: group Group of dimension GroupingType (GROUP0..GROUP9) with its
    /// sub group SubGroup of dimension SubGroupingType.
    /// </summary>
    public class ContentLinkedClassification : EntityObject
    {
        public int Id { get; set; }
        public string GroupingType { get; set; }
        public string SubGroupingType { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
        public Group Group { get { return GroupReference.Value; } set { GroupReference.Value = value; } }
        public EntityReference<Group> GroupReference { get { return Reference<Group>("Group"); } }
        public Group SubGroup { get { return SubGroupReference.Value; } set { SubGroupReference.Value = value; } }
        public EntityReference<Group> SubGroupReference { get { return Reference<Group>("SubGroup"); } }
    }

    /// <summary>
    /// Content ContentInfo belongs to the design Design (a content row whose Usage is a design type).
    /// </summary>
    public class DesignContentXRef : EntityObject
    {
        public int Id { get; set; }

        public ContentInfo Design { get { return DesignReference.Value; } set { DesignReference.Value = value; } }
        public EntityReference<ContentInfo> DesignReference { get { return Reference<ContentInfo>("Design"); } }
        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
    }

    /// <summary>
    /// An asset file of a content item: FileName in the content's folder, Type an AssetType name,
    /// Resolution a Resolution name or null for every resolution.
    /// </summary>
    public class ContentAsset : EntityObject
    {
        public int Id { get; set; }
        public int AssetGroup { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string Resolution { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
    }
    #endregion

    #region Retail sites (content collections) and countries
    public class RetailSite : EntityObject
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class RetailSiteSubmitterIdXRef : EntityObject
    {
        public int Id { get; set; }
        public string SubmitterId { get; set; }

        public RetailSite RetailSite { get { return RetailSiteReference.Value; } set { RetailSiteReference.Value = value; } }
        public EntityReference<RetailSite> RetailSiteReference { get { return Reference<RetailSite>("RetailSite"); } }
    }

    public class ContentInfoRetailSiteXRef : EntityObject
    {
        public int Id { get; set; }

        public ContentInfo ContentInfo { get { return ContentInfoReference.Value; } set { ContentInfoReference.Value = value; } }
        public EntityReference<ContentInfo> ContentInfoReference { get { return Reference<ContentInfo>("ContentInfo"); } }
        public RetailSite RetailSite { get { return RetailSiteReference.Value; } set { RetailSiteReference.Value = value; } }
        public EntityReference<RetailSite> RetailSiteReference { get { return Reference<RetailSite>("RetailSite"); } }
    }

    /// <summary>
    /// A row of the Country table (set DLXEntities.Country). Named DlxCountry because the schema's
    /// Country is used unqualified beside this namespace.
    /// </summary>
    [Table(Name = "Country")]
    public class DlxCountry : EntityObject
    {
        public int Id { get; set; }
        public string Code2 { get; set; }
        public string Languages { get; set; }
    }
    #endregion
}
