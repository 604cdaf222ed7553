/*
 * Prefixes each message with a three-letter level tag and writes it with a timestamp to the trace
 * listeners, flushing right away under one shared lock.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace VallaDex
{
    public static class Logger
    {
        private static object _logLock = new object();

        public static void Data(string message)
        {
            WriteEntry(string.Concat(@"[DAT] ", message));
        }

        public static void Error(string message)
        {
            WriteEntry(string.Concat(@"[ERR] ", message));
        }

        public static void Info(string message)
        {
            WriteEntry(string.Concat(@"[INF] ", message));
        }

        private static void WriteEntry(string message)
        {
            try
            {
                lock (_logLock)
                {
                    // FFF drops trailing zeros, so 500 ms prints as 5 and 0 ms leaves nothing
                    // after the last colon.
                    Trace.WriteLine(string.Format(@"{0}: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:FFF"), message));
                    Trace.Flush();
                }
            }
            catch { }
        }
    }
}
