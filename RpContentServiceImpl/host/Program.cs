// The console program that hosts the content service over SOAP (BasicHttpBinding).
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.Threading;
using RpContentServiceImpl;

namespace RpContentServiceHost
{
    /// <summary>
    /// The WCF service class. It derives from ContentServiceImpl, which provides the
    /// implementation of the service methods.
    /// </summary>
    public class ContentService : ContentServiceImpl
    {
    }

    public static class Program
    {
        /// <summary>
        /// Opens a service host for ContentService on the given address.
        /// </summary>
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(ContentService));
            host.AddServiceEndpoint(typeof(IContentServiceImpl), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, address);
            host.Open();
            Stubs.StandIns.MailStandIn.Start();
            // The empty content package database ExportContent copies, and the folder it may fill the copy in.
            Stubs.Dlx.DlxDatabase.CreateEmpty(Path.Combine(ConfigurationManager.AppSettings["IEC_BaseExportPath"], ConfigurationManager.AppSettings["IEC_EmptyMDBFileName"]));
            Directory.CreateDirectory(ConfigurationManager.AppSettings["ExportContentTempMdbFolder"]);
            return host;
        }

        static void Main()
        {
            string address = ConfigurationManager.AppSettings["ServiceAddress"];
            using (ServiceHost host = Open(address))
            {
                Console.WriteLine("Content service listening on {0}", address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
