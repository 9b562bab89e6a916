// Stand-in for the mail server of system.net/mailSettings (Stubs.StandIns): a local SMTP listener that drops each message into the pickup folder as an .eml file.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.StandIns
{
    /// <summary>
    /// Mono's SmtpClient reads only the network part of mailSettings (it ignores deliveryMethod),
    /// so mail is sent to the network host and port, where this listener writes each message into
    /// the specifiedPickupDirectory (relative to the binaries), as that delivery method would.
    /// </summary>
    public static class MailStandIn
    {
        static readonly object mLock = new object();
        static TcpListener mListener;
        static string mFolder;

        /// <summary>
        /// Starts listening once per process; does nothing when mailSettings has no network host
        /// or the port is taken.
        /// </summary>
        public static void Start()
        {
            lock (mLock)
            {
                var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                if (mListener != null || smtp == null || string.IsNullOrEmpty(smtp.Network.Host))
                {
                    return;
                }
                mFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, smtp.SpecifiedPickupDirectory.PickupDirectoryLocation ?? "");
                Directory.CreateDirectory(mFolder);
                var listener = new TcpListener(Dns.GetHostAddresses(smtp.Network.Host)[0], smtp.Network.Port);
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    // Another process (e.g. a second host) listens there; the mail goes to it.
                    return;
                }
                mListener = listener;
                new Thread(Listen) { IsBackground = true }.Start();
            }
        }

        static void Listen()
        {
            while (true)
            {
                TcpClient client = mListener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        /// <summary>
        /// Answers one SMTP session: every command is accepted, DATA is stored.
        /// </summary>
        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP stand-in");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "QUIT")
                    {
                        writer.WriteLine("221 Bye");
                        return;
                    }
                    if (verb == "DATA")
                    {
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var message = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            message.Append(line.StartsWith("..", StringComparison.Ordinal) ? line.Substring(1) : line).Append("\r\n");
                        }
                        File.WriteAllText(Path.Combine(mFolder, Guid.NewGuid() + ".eml"), message.ToString());
                    }
                    writer.WriteLine("250 OK");
                }
            }
        }
    }
}
