// Stand-in for the platform's trace logging (Velneto.RetailPlatform.Instrumentation): writes leveled lines through System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Velneto.RetailPlatform.Instrumentation
{
    /// <summary>
    /// Leveled logging with String.Format-style messages.
    /// </summary>
    public interface ITraceLoggingHelper
    {
        void LogDebug(string format, params object[] args);
        void LogInfo(string format, params object[] args);
        void LogWarn(string format, params object[] args);
        void LogConcern(string format, params object[] args);
        void LogErr(string format, params object[] args);
        void LogException(Exception ex);
        void LogException(Exception ex, string format, params object[] args);
        void LogEntering(string method);
        void LogLeaving();
    }

    /// <summary>
    /// Writes one line per call to the Trace listeners configured for the process (system.diagnostics
    /// in the host's config): time, source name, level and the formatted message.
    /// </summary>
    public class SimpleTraceLoggingHelper : ITraceLoggingHelper
    {
        private readonly string mName;

        /// <summary>Methods entered and not yet left, per thread (LogEntering/LogLeaving).</summary>
        [ThreadStatic]
        private static Stack<string> mEntered;

        public SimpleTraceLoggingHelper(string name)
        {
            mName = name;
        }

        #region ITraceLoggingHelper
        public void LogDebug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void LogWarn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void LogConcern(string format, params object[] args)
        {
            Write("CONCERN", format, args);
        }

        public void LogErr(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void LogException(Exception ex)
        {
            Write("EXCEPTION", "{0}", ex);
        }

        public void LogException(Exception ex, string format, params object[] args)
        {
            Write("EXCEPTION", "{0}: {1}", Format(format, args), ex);
        }

        public void LogEntering(string method)
        {
            if (mEntered == null)
            {
                mEntered = new Stack<string>();
            }
            mEntered.Push(method);
            Write("DEBUG", "Entering {0}", method);
        }

        public void LogLeaving()
        {
            string method = (mEntered != null && mEntered.Count > 0) ? mEntered.Pop() : "(unknown)";
            Write("DEBUG", "Leaving {0}", method);
        }
        #endregion

        /// <summary>
        /// A message without arguments is taken as it is, so braces in it need no escaping.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private void Write(string level, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}",
                DateTime.Now, mName, level, Format(format, args)));
        }
    }
}
