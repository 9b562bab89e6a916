// Stand-in for the platform's key vault client (Velneto.RetailPlatform.KeyVaultAccessor): secrets read from a local settings file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Velneto.RetailPlatform.KeyVaultAccessor
{
    /// <summary>
    /// Reads secrets from the XML file named by the appSetting "KeyVaultFile" (default KeyVault.xml; a
    /// relative path is taken from the binaries' folder), shaped as
    /// &lt;KeyVaults&gt;&lt;Vault Name="..."&gt;&lt;Secret Name="..."&gt;value&lt;/Secret&gt;&lt;/Vault&gt;&lt;/KeyVaults&gt;.
    /// The file is read on each call, so a changed secret is seen at once.
    /// </summary>
    public class KeyVaultAccessor
    {
        /// <summary>The secret's value; a missing vault or secret throws KeyNotFoundException.</summary>
        public string GetValue(string vaultName, string secretName)
        {
            string path = ConfigurationManager.AppSettings["KeyVaultFile"] ?? "KeyVault.xml";
            XElement secret = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)).Root
                .Elements("Vault").Where(v => string.Equals((string)v.Attribute("Name"), vaultName, StringComparison.OrdinalIgnoreCase))
                .Elements("Secret").FirstOrDefault(s => string.Equals((string)s.Attribute("Name"), secretName, StringComparison.OrdinalIgnoreCase));
            if (secret == null)
            {
                throw new KeyNotFoundException(string.Format("Secret {0} not found in key vault {1}", secretName, vaultName));
            }
            return secret.Value;
        }
    }
}
