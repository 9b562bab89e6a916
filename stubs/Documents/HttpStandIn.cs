// Stand-in plumbing for the local HTTP servers among the stand-ins (Stubs.StandIns): one HttpListener loop they share.
using System;
using System.Net;
using System.Threading;

namespace Stubs.StandIns
{
    /// <summary>
    /// Listens on a prefix on a background thread and hands each request to Answer, then closes
    /// the response.
    /// </summary>
    public abstract class HttpStandIn
    {
        HttpListener mListener;

        /// <summary>
        /// Starts listening on a prefix such as "http://127.0.0.1:8085/layouts/".
        /// </summary>
        public void Start(string prefix)
        {
            mListener = new HttpListener();
            mListener.Prefixes.Add(prefix);
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        /// <summary>
        /// Writes the answer to one request into its response.
        /// </summary>
        protected abstract void Answer(HttpListenerContext context);

        void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context);
                context.Response.Close();
            }
        }
    }
}
