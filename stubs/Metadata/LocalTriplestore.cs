// Stand-in for the triplestore that PythiaLite posts to and loads from: a local HTTP server keeping posted Turtle per graph.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Stubs.StandIns;

namespace Stubs.Metadata
{
    /// <summary>
    /// Graph-store style: POST adds the Turtle body to the graph named by ?graph= (none: the default graph),
    /// GET returns the graph's Turtle, or 404 when nothing was posted to it.
    /// </summary>
    public class LocalTriplestore : HttpStandIn
    {
        private readonly Dictionary<string, StringBuilder> mGraphs = new Dictionary<string, StringBuilder>();

        protected override void Answer(HttpListenerContext context)
        {
            string graph = context.Request.QueryString["graph"] ?? "";
            HttpListenerResponse response = context.Response;
            lock (mGraphs)
            {
                StringBuilder turtle;
                bool known = mGraphs.TryGetValue(graph, out turtle);
                if (context.Request.HttpMethod == "POST")
                {
                    if (!known)
                    {
                        mGraphs[graph] = turtle = new StringBuilder();
                    }
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        turtle.Append(reader.ReadToEnd());
                    }
                    response.StatusCode = 204;
                }
                else if (context.Request.HttpMethod == "GET" && known)
                {
                    byte[] body = Encoding.UTF8.GetBytes(turtle.ToString());
                    response.ContentType = "text/turtle";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    response.StatusCode = known ? 405 : 404;
                }
            }
        }
    }
}
