/*
 * Checks that Logger output reaches Trace listeners; each test attaches a listener, logs, then
 * detaches it in finally so none lingers for later tests.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace VallaDex.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Records all trace text; WriteLine appends the platform newline, hence the optional
        /// carriage return in the patterns.
        /// </summary>
        private class CapturingListener : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();

            public override void Write(string message)
            {
                Text.Append(message);
            }

            public override void WriteLine(string message)
            {
                Text.AppendLine(message);
            }
        }

        [Fact]
        public void ErrorLineReachesTheTraceListenersWithItsTag()
        {
            CapturingListener listener = new CapturingListener();
            Trace.Listeners.Add(listener);
            try
            {
                Logger.Error("port lost");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Anchored at both ends, so the buffer must hold exactly one line: timestamp, the ERR
            // tag, then the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d:\d*: \[ERR\] port lost\r?\n$", listener.Text.ToString());
        }

        [Fact]
        public void EveryEntryReachesAWriterListener()
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                Logger.Info("first");
                Logger.Data("second");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The dot cannot cross a newline here, so the DAT entry must be the final line, right
            // after the INF line.
            Assert.Matches(@"\[INF\] first\r?\n.*\[DAT\] second\r?\n$", writer.ToString());
        }
    }
}
