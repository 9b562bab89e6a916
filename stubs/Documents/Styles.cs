// Stand-in for the platform's motifs (Velneto.RetailPlatform.Styles): motifs and their layout styles read from an XML settings file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Velneto.RetailPlatform.Styles
{
    /// <summary>
    /// A layout style: its id and what it supports or recommends.
    /// </summary>
    public interface ILayoutStyle
    {
        string StyleId { get; }
        bool SupportsCaption { get; }
        bool SupportsJournal { get; }
        bool RecommendsBorder { get; }
        bool RecommendsDropShadow { get; }
        bool RecommendsDropShadowOrBorder { get; }
    }

    /// <summary>
    /// A motif and the layout styles it offers.
    /// </summary>
    public interface IMotif
    {
        IEnumerable<ILayoutStyle> LayoutStyles { get; }
    }

    /// <summary>
    /// The motifs of the file named by the appSetting MotifsFile (relative to the application
    /// folder), read again whenever the file changes:
    /// &lt;Motifs&gt;&lt;Motif Id="..."&gt;&lt;LayoutStyle Id="..." SupportsCaption="true" SupportsJournal="false"
    /// RecommendsBorder="..." RecommendsDropShadow="..." RecommendsDropShadowOrBorder="..."/&gt;&lt;/Motif&gt;&lt;/Motifs&gt;
    /// (a missing flag is false).
    /// </summary>
    public class MotifsManager
    {
        #region Nested types

        class Motif : IMotif
        {
            public IEnumerable<ILayoutStyle> LayoutStyles { get; set; }
        }

        class LayoutStyleDefinition : ILayoutStyle
        {
            public string StyleId { get; set; }
            public bool SupportsCaption { get; set; }
            public bool SupportsJournal { get; set; }
            public bool RecommendsBorder { get; set; }
            public bool RecommendsDropShadow { get; set; }
            public bool RecommendsDropShadowOrBorder { get; set; }
        }

        #endregion

        readonly object mLock = new object();
        Dictionary<string, IMotif> mMotifs;
        DateTime mLoadedWriteTime;

        public static MotifsManager Instance { get; } = new MotifsManager();

        /// <summary>
        /// The motif with this id, or null when the file has none.
        /// </summary>
        public IMotif GetMotif(string motifId)
        {
            Motifs().TryGetValue(motifId, out IMotif motif);
            return motif;
        }

        /// <summary>
        /// The first layout style with this id in any motif, or null.
        /// </summary>
        internal ILayoutStyle GetLayoutStyle(string styleId)
        {
            return Motifs().Values.SelectMany(m => m.LayoutStyles).FirstOrDefault(s => s.StyleId == styleId);
        }

        Dictionary<string, IMotif> Motifs()
        {
            string setting = ConfigurationManager.AppSettings["MotifsFile"];
            if (string.IsNullOrEmpty(setting))
            {
                throw new ConfigurationErrorsException("appSetting MotifsFile is not set");
            }

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting);
            lock (mLock)
            {
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                if (mMotifs == null || writeTime != mLoadedWriteTime)
                {
                    mMotifs = XDocument.Load(path).Root.Elements("Motif").ToDictionary(
                        m => (string)m.Attribute("Id"),
                        m => (IMotif)new Motif
                        {
                            LayoutStyles = m.Elements("LayoutStyle").Select(s => new LayoutStyleDefinition
                            {
                                StyleId = (string)s.Attribute("Id"),
                                SupportsCaption = (bool?)s.Attribute("SupportsCaption") ?? false,
                                SupportsJournal = (bool?)s.Attribute("SupportsJournal") ?? false,
                                RecommendsBorder = (bool?)s.Attribute("RecommendsBorder") ?? false,
                                RecommendsDropShadow = (bool?)s.Attribute("RecommendsDropShadow") ?? false,
                                RecommendsDropShadowOrBorder = (bool?)s.Attribute("RecommendsDropShadowOrBorder") ?? false
                            }).ToList<ILayoutStyle>()
                        });
                    mLoadedWriteTime = writeTime;
                }
                return mMotifs;
            }
        }
    }
}
