// Stand-in for the platform's content service schema (Velneto.RetailPlatform.ContentServiceSchema): DTOs for image holes, fonts and content by catalog number.
using System.Collections.Generic;

namespace Velneto.RetailPlatform.ContentServiceSchema
{
    #region Image holes

    /// <summary>One image hole (region of interest) on a layout, with the size of its canvas.</summary>
    public class ROI
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public double ContainerW { get; set; }
        public double ContainerH { get; set; }
    }

    public class ROIs : List<ROI> { }

    #endregion

    #region Fonts

    public class FontNames : List<string> { }

    /// <summary>The fonts one stored document (record) uses.</summary>
    public class ContentFont
    {
        public string CosmosId { get; set; }
        public string CosmosPk { get; set; }
        public string RecordId { get; set; }
        public FontNames FontNames { get; set; }
    }

    public class ContentFonts : List<ContentFont> { }

    #endregion

    #region Content by catalog number and design

    public class ContentShortDescription
    {
        public string Id { get; set; }
        public string GlyphURL { get; set; }
    }

    public class ContentShortDescriptions : List<ContentShortDescription> { }

    public class DesignWithContent
    {
        public string Id { get; set; }
        public string GlyphURL { get; set; }
        public ContentShortDescriptions Contents { get; set; }
    }

    public class DesignWithContents : List<DesignWithContent> { }

    public class ContentByCatalogNumberAndDesign
    {
        public string CatalogNumber { get; set; }
        public DesignWithContents Designs { get; set; }
    }

    public class ContentByCatalogNumberAndDesigns : List<ContentByCatalogNumberAndDesign> { }

    #endregion
}
