/*
 * Sink for the output lines of the network engines. Each engine instance has its own source id,
 * so lines of engines running at the same time stay apart in the trace.
 */
using System.Diagnostics;

namespace VelsaFen {
    internal static class NetworkTrace {
        internal static void Observe(string source, string line) { Trace.WriteLine(source + " " + line, "VELSAFEN network"); }
    }
}
