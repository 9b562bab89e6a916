// Stand-in for the platform's card model (Velneto.RetailPlatform.SpecialtyProduct.CardDesign): the JSON card designs, template library and V2 product/page documents kept in DocumentDB.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Velneto.RetailPlatform.SpecialtyProduct.CardDesign
{
    // The documents are read with Json.NET and written back after their text is localized.
    // Each class keeps the JSON properties it does not model in mOtherProperties, so a
    // document keeps all its content on the way through.

    #region Card model

    /// <summary>The kind of a card face layer (written by name). Only Text is modelled; 0 stands for any other kind.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CardFaceLayerType
    {
        Text = 1
    }

    public interface ICardFaceLayer
    {
        CardFaceLayerType Type { get; }
    }

    public interface ICardFaceTextLayer : ICardFaceLayer
    {
        SuggestedText Text { get; set; }
    }

    public interface ICardFace
    {
        IEnumerable<ICardFaceLayer> Layers { get; }
    }

    public interface ICard
    {
        IEnumerable<ICardFace> Faces { get; }
    }

    /// <summary>The text a text layer suggests to the customer.</summary>
    public class SuggestedText
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public string Text { get; set; }
        public bool IsSample { get; set; }
        public bool IsAppendable { get; set; }
    }

    public class CardFaceTextLayer : ICardFaceTextLayer
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public CardFaceLayerType Type { get; set; } = CardFaceLayerType.Text;
        public SuggestedText Text { get; set; }
    }

    /// <summary>
    /// A layer of any kind other than text. Its JSON, Type included, is kept as read; Type reads as
    /// the default value, which is no listed kind.
    /// </summary>
    public class CardFaceLayer : ICardFaceLayer
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        [JsonIgnore]
        public CardFaceLayerType Type { get; }
    }

    /// <summary>Reads a layer as a CardFaceTextLayer when its Type is Text, else as a CardFaceLayer.</summary>
    public class CardFaceLayerConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ICardFaceLayer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject layerJson = JObject.Load(reader);
            JToken type = layerJson.GetValue("Type", StringComparison.OrdinalIgnoreCase);
            bool isText = type != null
                && ((type.Type == JTokenType.String && string.Equals((string)type, CardFaceLayerType.Text.ToString(), StringComparison.OrdinalIgnoreCase))
                    || (type.Type == JTokenType.Integer && (int)type == (int)CardFaceLayerType.Text));
            ICardFaceLayer layer = isText ? (ICardFaceLayer)new CardFaceTextLayer() : new CardFaceLayer();
            using (JsonReader layerReader = layerJson.CreateReader())
            {
                serializer.Populate(layerReader, layer);
            }
            return layer;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("CardFaceLayerConverter only reads.");
        }
    }

    public class CardFace : ICardFace
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        [JsonProperty(ItemConverterType = typeof(CardFaceLayerConverter))]
        public List<ICardFaceLayer> Layers { get; set; }

        IEnumerable<ICardFaceLayer> ICardFace.Layers => Layers;
    }

    public class Card : ICard
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public List<CardFace> Faces { get; set; }

        IEnumerable<ICardFace> ICard.Faces => Faces;
    }

    /// <summary>A card design document: its cards and the fonts they use.</summary>
    public class CardDesign
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public string pk { get; set; }
        public List<string> Fonts { get; set; }
        public List<Card> Cards { get; set; }
    }

    /// <summary>A stored search result document listing card designs.</summary>
    public class CardDesignSearchResult
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public string pk { get; set; }
        public List<CardDesign> Designs { get; set; }
    }

    #endregion

    #region Template library

    public interface ITemplate
    {
        ICardFace Face { get; }
    }

    public interface ITemplateSet
    {
        IEnumerable<ITemplate> Templates { get; }
    }

    public class Template : ITemplate
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public CardFace Face { get; set; }

        ICardFace ITemplate.Face => Face;
    }

    public class TemplateSet : ITemplateSet
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public List<Template> Templates { get; set; }

        IEnumerable<ITemplate> ITemplateSet.Templates => Templates;
    }

    /// <summary>The universal template library: templates, template sets and the sample text per language.</summary>
    public class TemplateLibrary
    {
        [JsonExtensionData]
        private IDictionary<string, JToken> mOtherProperties;

        public Dictionary<string, string> Translations { get; set; }
        public List<Template> Templates { get; set; }
        public List<TemplateSet> TemplateSets { get; set; }
    }

    #endregion

    #region V2 product and page templates

    /// <summary>A product template: the layout styles per page type.</summary>
    public class V2Product
    {
        public Dictionary<string, string[]> LayoutStyles { get; set; }
    }

    public class V2Location
    {
        public double W { get; set; }
        public double H { get; set; }
    }

    public class V2PageContainer
    {
        public string Type { get; set; }
        public bool AcceptsUserLayers { get; set; }
        public V2Location Location { get; set; }
    }

    /// <summary>A page template: its descriptor (e.g. FrontCover) and its containers.</summary>
    public class V2Page
    {
        public string Descriptor { get; set; }
        public List<V2PageContainer> Containers { get; set; }
    }

    #endregion
}
