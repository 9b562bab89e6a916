/*
 * Defines the JSON shapes for layout data and converts plain layouts into the form that is sent
 * back. A LayoutItem list is turned into LayoutsMultiItem entries by LayoutsMulti, which stamps
 * each entry with a fresh GUID and flags the first as the default. GetLayoutsMultiResponse groups
 * such lists under string keys. LayoutsMultiResponse groups unconverted layouts into five fixed
 * categories instead. Each layout holds layers, and each layer holds a viewport rectangle and
 * optional attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RpContentServiceImpl
{
    public class GetLayoutsMultiResponse
    {
        /// <summary>
        /// The dictionary is created here so callers can add keyed lists right away without a null
        /// check. Type is fixed to "Layouts" whatever the caller passes.
        /// </summary>
        public GetLayoutsMultiResponse(string id, string pk)
        {
            Id = id;
            Pk = pk;
            Type = "Layouts";
            LayoutsMultiList = new Dictionary<string, List<LayoutsMultiItem>>();
        }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "pk")]
        public string Pk { get; set; }

        [JsonProperty(PropertyName = "Type")]
        public string Type { get; set; }

        /// <summary>
        /// The property name differs from the JSON key. The serialized object carries "Layouts",
        /// and each key maps to a list of converted items.
        /// </summary>
        [JsonProperty(PropertyName = "Layouts")]
        public Dictionary<string, List<LayoutsMultiItem>> LayoutsMultiList { get; set; }

    }

    public class LayoutsMulti
    {
        private List<LayoutsMultiItem> _responselayouts;

        public LayoutsMulti(List<LayoutItem> layouts)
        {
            // With null input the field stays null, so Layouts returns null rather than an empty
            // list.
            if (layouts == null)
            {
                return;
            }

            // Conversion keeps input order. For example, three layouts become three items, each
            // with its own new Id.
            _responselayouts = layouts.Select(a => new LayoutsMultiItem(a)).ToList();

            if (_responselayouts.Count > 0)
            {
                // Only index 0 is flagged. Input [A, B] yields A.IsDefault true and B.IsDefault
                // false, and an empty input yields an empty list with no default.
                _responselayouts[0].IsDefault = true;
            }
        }

         [JsonProperty(PropertyName = "layouts")]
        public List<LayoutsMultiItem> Layouts
        {
            get
            {
                return _responselayouts;
            }
        }

    }

    public class LayoutsMultiItem
    {
        /// <summary>
        /// layoutItem must not be null, since its members are read directly. Id is a new GUID on
        /// every call, not layoutItem.Id, so converting the same layout twice gives two different
        /// Ids. Layers is assigned by reference, so changes to that list show up through both
        /// objects.
        /// </summary>
        public LayoutsMultiItem(LayoutItem layoutItem)
        {
            Id = Guid.NewGuid().ToString();
            NumImageHoles = layoutItem.NumImageLayers;
            NumTextLayers = layoutItem.NumTextLayers;
            ContainerW = layoutItem.Width;
            ContainerH = layoutItem.Height;
            Layers = layoutItem.Layers;
        }

        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "IsDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty(PropertyName = "NumImageHoles")]
        public int NumImageHoles { get; set; }

        [JsonProperty(PropertyName = "NumTextLayers")]
        public int NumTextLayers { get; set; }

        [JsonProperty(PropertyName = "ContainerW")]
        public double ContainerW { get; set; }

        [JsonProperty(PropertyName = "ContainerH")]
        public double ContainerH { get; set; }

        [JsonProperty(PropertyName = "Layers")]
        public List<LayerItem> Layers { get; set; }

    }

    public class LayoutsMultiResponse
    {
        public LayoutsMultiResponse()
        {
            // A new response starts with all five category lists empty rather than null.
            Layouts = new LayoutMulti();
        }

        public string Id { get; set; }
        public string Pk { get; set; }
        public string Type { get; set; }
        public LayoutMulti Layouts { get; set; }
    }

    public class LayoutMulti
    {
        public LayoutMulti()
        {
            FrontCover = new List<LayoutItem>();
            BackCover = new List<LayoutItem>();
            Standard = new List<LayoutItem>();
            StandardReadOnlyLeft = new List<LayoutItem>();
            StandardReadOnlyRight = new List<LayoutItem>();
        }

        public List<LayoutItem> FrontCover { get; set; }
        public List<LayoutItem> BackCover { get; set; }
        public List<LayoutItem> Standard { get; set; }
        public List<LayoutItem> StandardReadOnlyLeft { get; set; }
        public List<LayoutItem> StandardReadOnlyRight { get; set; }
    }

    public class LayoutsResponse
    {
        /// <summary>
        /// With no JsonProperty attributes, names serialize as written, so these lowercase
        /// properties produce the same "id" and "pk" keys that GetLayoutsMultiResponse sets
        /// explicitly.
        /// </summary>
        public string id { get; set; }
        public string pk { get; set; }
        public string Type { get; set; }
        public List<LayoutItem> Layouts { get; set; }
    }

    public class LayoutItem
    {
        public string Id { get; set; }
        public int NumImageLayers { get; set; }
        public int NumTextLayers { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<LayerItem> Layers { get; set; }

    }


    public class LayerItem
    {
        public string Type { get; set; }
        public ViewportLoc ViewportLoc { get; set; }
        public SuggestedAttributes SuggestedAttributes { get; set; }
    }

    public class ViewportLoc
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
    }

    public class SuggestedAttributes
    {
        /// <summary>
        /// Every attribute in this class is omitted from the JSON when null. Points is a nullable
        /// long so that it can be left out the same way.
        /// </summary>
        [JsonProperty(PropertyName = "ContentPlacement", NullValueHandling = NullValueHandling.Ignore)]
        public string ContentPlacement { get; set; }

        [JsonProperty(PropertyName = "ContentId", NullValueHandling = NullValueHandling.Ignore)]
        public string ContentId { get; set; }

        [JsonProperty(PropertyName = "Text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }

        [JsonProperty(PropertyName = "Label", NullValueHandling = NullValueHandling.Ignore)]
        public string Label { get; set; }

        [JsonProperty(PropertyName = "Color", NullValueHandling = NullValueHandling.Ignore)]
        public string Color { get; set; }

        [JsonProperty(PropertyName = "Font", NullValueHandling = NullValueHandling.Ignore)]
        public string Font { get; set; }

        [JsonProperty(PropertyName = "Points", NullValueHandling = NullValueHandling.Ignore)]
        public long? Points { get; set; }

        [JsonProperty(PropertyName = "Justify", NullValueHandling = NullValueHandling.Ignore)]
        public string Justify { get; set; }

        [JsonProperty(PropertyName = "VAlign", NullValueHandling = NullValueHandling.Ignore)]
        public string VAlign { get; set; }

        [JsonProperty(PropertyName = "HAlign", NullValueHandling = NullValueHandling.Ignore)]
        public string HAlign { get; set; }
    }
}
