// Stand-in launcher for the Create domain's layout endpoint: runs LayoutEndpointStandIn on the host's settings until stopped.
using System;
using System.Configuration;
using System.Threading;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.KeyVaultAccessor;

namespace Stubs.StandIns
{
    /// <summary>
    /// Listens on the appSetting CreateDomainLayoutEndpointBaseUrl and accepts the key the service
    /// sends: the key vault's CumulusAPIMSubscriptionId in the vault Cfg SOAPrivate\KeyVaultName.
    /// </summary>
    public static class LayoutEndpointLauncher
    {
        public static void Main()
        {
            string url = ConfigurationManager.AppSettings["CreateDomainLayoutEndpointBaseUrl"];
            string key = new KeyVaultAccessor().GetValue(Cfg.GetString("SOAPrivate", "KeyVaultName"), "CumulusAPIMSubscriptionId");
            new LayoutEndpointStandIn(key).Start(url);
            Console.WriteLine("Layout endpoint stand-in listening on {0}", url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
