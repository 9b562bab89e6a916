// Stand-in launcher for the web server of the content root: runs ContentFilesStandIn on the host's settings until stopped.
using System;
using System.Threading;
using Velneto.RetailPlatform.Config;

namespace Stubs.StandIns
{
    public static class ContentFilesLauncher
    {
        public static void Main()
        {
            new ContentFilesStandIn().Start();
            Console.WriteLine("Content files stand-in serving {0} on {1}", PathAccessor.Qualify("{content-root}"), PathAccessor.Qualify("{content-root-url}"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
