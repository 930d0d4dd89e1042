/*
 * A trace listener that appends each Write message to a fixed log file and ignores WriteLine.
 */
using System.Diagnostics;
using System.IO;

namespace ZenneZa
{
    public class MyTraceListener : TraceListener{
        public override void Write(string message) {
            File.AppendAllText(@"d:\TelviZa 3442.log", message);
        }

        public override void WriteLine(string message) {
        }
    }
}
