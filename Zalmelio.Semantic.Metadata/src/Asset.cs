/*
 * Holds one media asset's source URI, its local media path and a list of metadata groups, each a
 * subject paired with property/value pairs. Setting a non-empty media path looks up extra metadata
 * for that path and appends it as a group with no subject. MetadataGenerator.Load later reads the
 * groups and loads them as triples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Velneto.RetailPlatform.RpCommonCode;

namespace Zalmelio.Semantic.Metadata
{
    [Serializable]
    public class Asset
    {
        /// <summary>
        /// MediaPath is assigned through its property setter, so the extra-metadata lookup also
        /// runs during construction.
        /// </summary>
        public Asset(string originalURI, string mediaPath)
        {
            OriginalURI = originalURI;
            MediaPath = mediaPath;
        }

        public Asset(string originalURI) : this(originalURI, null) {}

        public string OriginalURI { get; private set; }

        private string _mediaPath;
        public string MediaPath
        {
            get { return _mediaPath; }
            set
            {
                _mediaPath = value;

                if (!string.IsNullOrEmpty(value))
                {
                    Dictionary<string, object> amd = AdditionalMetaData.GetAdditionalMetadata(value);
                    if (amd != null && amd.Count > 0)
                    {
                        AddMetadata(amd.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Stays null until the first AddMetadata call, so readers of Metadata must handle null.
        /// </summary>
        private List<KeyValuePair<string, List<KeyValuePair<string, object>>>> _metadata;

        public List<KeyValuePair<string, List<KeyValuePair<string, object>>>> Metadata
        {
            get { return _metadata; }
        }

        protected void AddMetadata( string subject, List<KeyValuePair<string, object>> properties)
        {
            if (_metadata == null)
            {
                _metadata = new List<KeyValuePair<string, List<KeyValuePair<string, object>>>>();
            }
            // A null subject is stored as an empty string; MetadataGenerator.Load replaces an
            // empty key with the subject it gets when the asset is loaded.
            _metadata.Add( new KeyValuePair<string, List<KeyValuePair<string, object>>> (subject == null ? string.Empty : subject, properties));
        }

        public void AddMetadata(List<KeyValuePair<string, object>> properties)
        {
            AddMetadata(null, properties);
        }
        public void AddMetadata(IDictionary<string,string>  properties)
        {
            AddMetadata(null, properties.Select(x => new KeyValuePair<string, object>(x.Key, x.Value)).ToList());
        }
    }
}
