// Stand-in for the platform's configuration store (Velneto.RetailPlatform.Config): a registry-like tree of keys read from an XML settings file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Velneto.RetailPlatform.Config
{
    /// <summary>
    /// A tree of keys with named values, addressed like the registry ("SOAPrivate\DocumentDBCollectionRefs").
    /// Names compare without case. The tree is read once from the XML file named by the appSetting
    /// "CfgFile" (default Cfg.xml; a relative path is taken from the binaries' folder), shaped as
    /// &lt;Cfg&gt;&lt;Key Name="SOAPrivate"&gt;&lt;Value Name="UseCache"&gt;true&lt;/Value&gt;&lt;Key Name="..."&gt;...&lt;/Key&gt;&lt;/Key&gt;&lt;/Cfg&gt;.
    /// </summary>
    public static class Cfg
    {
        private static readonly Lazy<XElement> mRoot = new Lazy<XElement>(Load);

        #region Keys
        public static bool KeyExists(string key)
        {
            return FindKey(key) != null;
        }

        /// <summary>Names of the key's direct subkeys; none for a missing key.</summary>
        public static string[] GetSubKeyNames(string key)
        {
            XElement node = FindKey(key);
            return node == null ? new string[0] : node.Elements("Key").Select(k => (string)k.Attribute("Name")).ToArray();
        }

        /// <summary>Names of the key's values; none for a missing key.</summary>
        public static string[] GetValueNames(string key)
        {
            XElement node = FindKey(key);
            return node == null ? new string[0] : node.Elements("Value").Select(v => (string)v.Attribute("Name")).ToArray();
        }
        #endregion

        #region Values
        public static bool ValueExists(string key, string name)
        {
            return FindValue(key, name) != null;
        }

        /// <summary>The value's text; a missing value throws KeyNotFoundException.</summary>
        public static string GetString(string key, string name)
        {
            XElement value = FindValue(key, name);
            if (value == null)
            {
                throw new KeyNotFoundException(string.Format("Cfg value {0}\\{1} not found", key, name));
            }
            return value.Value;
        }

        /// <summary>"true"/"false" in any case, or a number (non-zero is true).</summary>
        public static bool GetBool(string key, string name)
        {
            string text = GetString(key, name).Trim();
            bool b;
            return bool.TryParse(text, out b) ? b : int.Parse(text, CultureInfo.InvariantCulture) != 0;
        }

        public static double GetDouble(string key, string name)
        {
            return double.Parse(GetString(key, name), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>The value as a number, or defaultValue when the value is missing.</summary>
        public static int GetInt(string key, string name, int defaultValue)
        {
            return ValueExists(key, name) ? int.Parse(GetString(key, name), CultureInfo.InvariantCulture) : defaultValue;
        }
        #endregion

        #region Tree
        private static XElement Load()
        {
            string path = ConfigurationManager.AppSettings["CfgFile"] ?? "Cfg.xml";
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)).Root;
        }

        private static XElement FindKey(string key)
        {
            XElement node = mRoot.Value;
            foreach (string part in key.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = Named(node.Elements("Key"), part);
                if (node == null)
                {
                    return null;
                }
            }
            return node;
        }

        private static XElement FindValue(string key, string name)
        {
            XElement node = FindKey(key);
            return node == null ? null : Named(node.Elements("Value"), name);
        }

        private static XElement Named(IEnumerable<XElement> elements, string name)
        {
            return elements.FirstOrDefault(e => string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }
        #endregion
    }

    /// <summary>
    /// Expands path tokens such as {content-root} or {content-root-url}. Each token's value is the
    /// Cfg value of that name under the key "PathAccessor" (a relative folder is taken from the
    /// application's base folder); a pair "X" / "X-url" names one folder as a local path and as a
    /// web address.
    /// </summary>
    public static class PathAccessor
    {
        private const string TokenKey = "PathAccessor";

        /// <summary>
        /// Replaces every {token}; null if a token has no value. Backslashes become '/' in a web address
        /// and the local separator in a file path.
        /// </summary>
        public static string Qualify(string path)
        {
            string result = path;
            int start;
            while ((start = result.IndexOf('{')) >= 0)
            {
                int end = result.IndexOf('}', start);
                if (end < 0)
                {
                    break;
                }
                string token = result.Substring(start + 1, end - start - 1);
                if (!Cfg.ValueExists(TokenKey, token))
                {
                    return null;
                }
                string value = Cfg.GetString(TokenKey, token);
                if (!IsWebAddress(value) && !Path.IsPathRooted(value))
                {
                    value = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
                }
                result = result.Substring(0, start) + value + result.Substring(end + 1);
            }
            return IsWebAddress(result) ? result.Replace('\\', '/') : result.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// As Qualify(path), then moved into the wanted form: a web address under an "X-url" folder
        /// becomes the file path under "X" when local is true, and a file path under "X" becomes
        /// the web address under "X-url" when local is false.
        /// </summary>
        public static string Qualify(string path, bool local)
        {
            string result = Qualify(path);
            if (result == null)
            {
                return null;
            }
            foreach (string urlToken in Cfg.GetValueNames(TokenKey).Where(n => n.EndsWith("-url", StringComparison.OrdinalIgnoreCase)))
            {
                string dirToken = urlToken.Substring(0, urlToken.Length - 4);
                if (!Cfg.ValueExists(TokenKey, dirToken))
                {
                    continue;
                }
                string from = Qualify("{" + (local ? urlToken : dirToken) + "}");
                string to = Qualify("{" + (local ? dirToken : urlToken) + "}");
                if (result.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                {
                    string rest = result.Substring(from.Length);
                    return Qualify(to + (local ? Uri.UnescapeDataString(rest) : rest).Replace('/', '\\'));
                }
            }
            return result;
        }

        private static bool IsWebAddress(string path)
        {
            Uri uri;
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}

namespace Velneto.RetailPlatform.SOA.Common
{
    /// <summary>
    /// Names the Cfg key that holds one platform component's settings
    /// (e.g. "SOAPrivate\DocumentDBKACollection").
    /// </summary>
    public class PlatformConfig
    {
        public PlatformConfig(string configKeyPath)
        {
            ConfigKeyPath = configKeyPath;
        }

        public string ConfigKeyPath { get; private set; }
    }
}
