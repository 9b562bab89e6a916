using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using RpContentServiceImpl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Opens the content service host on a free 127.0.0.1 port, as the start does, and hands out
    /// a SOAP client for it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        readonly ServiceHost mHost;
        readonly ChannelFactory<IContentServiceImpl> mFactory;

        public ServiceFixture()
        {
            // Under Mono the first HttpUtility encoding takes its encoder from the web configuration,
            // which switches ConfigurationManager to the test host's own .exe.config; a preset encoder
            // keeps Tests.dll.config.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
            string address = "http://127.0.0.1:" + FreePort() + "/ContentService";
            mHost = RpContentServiceHost.Program.Open(address);
            mFactory = new ChannelFactory<IContentServiceImpl>(
                new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, address);
            Client = mFactory.CreateChannel();
        }

        public IContentServiceImpl Client { get; private set; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            mFactory.Abort();
            mHost.Abort();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
