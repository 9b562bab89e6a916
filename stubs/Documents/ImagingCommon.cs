// Stand-in for the platform's CTS layout files (Velneto.RetailPlatform.Imaging.Common): reads a layout file's canvases and layers from XML.
using System.IO;
using System.Xml.Serialization;

namespace Velneto.RetailPlatform.Imaging.Common
{
    /// <summary>
    /// Reads a CTS layout file. The stand-in's file format is XML:
    /// &lt;CTS&gt;&lt;Canvas Width="1000" Height="1400"&gt;
    ///   &lt;Layer XOffset="50" YOffset="60" Width="400" Height="300"&gt;&lt;Image&gt;&lt;ImageSource/&gt;&lt;/Image&gt;&lt;/Layer&gt;
    ///   &lt;Layer ...&gt;&lt;Image&gt;&lt;ImageSource&gt;&lt;File&gt;art.png&lt;/File&gt;&lt;/ImageSource&gt;&lt;/Image&gt;&lt;/Layer&gt;
    ///   &lt;Layer .../&gt;
    /// &lt;/Canvas&gt;&lt;/CTS&gt;
    /// An image whose source names no file is an image hole; a layer with no Image is not an image.
    /// </summary>
    public class CTSFileProxy
    {
        static readonly XmlSerializer sSerializer = new XmlSerializer(typeof(CTS.CTSFile));

        public CTS.CTSFile ReadFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (CTS.CTSFile)sSerializer.Deserialize(stream);
            }
        }
    }
}

namespace Velneto.RetailPlatform.Imaging.Common.CTS
{
    [XmlRoot("CTS")]
    public class CTSFile
    {
        [XmlElement("Canvas")]
        public Canvas[] Canvas { get; set; }
    }

    public class Canvas
    {
        [XmlAttribute]
        public string Width { get; set; }

        [XmlAttribute]
        public string Height { get; set; }

        [XmlElement("Layer")]
        public Layer[] Layer { get; set; }
    }

    public class Layer
    {
        [XmlAttribute]
        public string XOffset { get; set; }

        [XmlAttribute]
        public string YOffset { get; set; }

        [XmlAttribute]
        public string Width { get; set; }

        [XmlAttribute]
        public string Height { get; set; }

        /// <summary>
        /// The layer's content: an Image, or null.
        /// </summary>
        [XmlElement("Image", typeof(Image))]
        public object Item { get; set; }
    }

    public class Image
    {
        public ImageSource ImageSource { get; set; }
    }

    public class ImageSource
    {
        /// <summary>
        /// The file the designer put in the image (a string), or null for an empty hole.
        /// </summary>
        [XmlElement("File", typeof(string))]
        public object Item { get; set; }
    }
}
