// Stand-in for the web server of the content root ({content-root-url}): a local HTTP server that serves the files under {content-root}.
using System;
using System.IO;
using System.Net;
using System.Web;
using Velneto.RetailPlatform.Config;

namespace Stubs.StandIns
{
    /// <summary>
    /// Answers GET {content-root-url}/a/b.png with the file {content-root}\a\b.png (PathAccessor
    /// maps one to the other) and a Content-Type from its extension; 404 when there is no such file.
    /// </summary>
    public class ContentFilesStandIn : HttpStandIn
    {
        /// <summary>
        /// Starts listening on the content-root-url path token.
        /// </summary>
        public void Start()
        {
            Start(PathAccessor.Qualify("{content-root-url}").TrimEnd('/') + "/");
        }

        protected override void Answer(HttpListenerContext context)
        {
            string file = PathAccessor.Qualify(context.Request.Url.GetLeftPart(UriPartial.Path), true);
            if (file != null && File.Exists(file))
            {
                byte[] bytes = File.ReadAllBytes(file);
                context.Response.ContentType = MimeMapping.GetMimeMapping(file);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}
