/*
 * Saves and reloads the last match report, and tracks whether the ordinary route failed on the
 * current network.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelsaFen
{
    internal static class MatchReports
    {
        static readonly object gate = new object(); static string FileName { get { return Path.Combine(Storage.Folder, "last-boost-match.json"); } }
        /// <summary>
        /// The report is written to a temporary file and then swapped in, so a reader never sees a
        /// half-written file. IO and access errors are ignored.
        /// </summary>
        internal static void Save(object report) { lock (gate) { var temp = FileName + ".tmp"; try { Directory.CreateDirectory(Storage.Folder); File.WriteAllText(temp, Json.Write(report)); if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        internal static Dictionary<string, object> Read() { lock (gate) { try { return Json.Read(File.ReadAllText(FileName)); } catch { return null; } } }
        internal static object ReadSession(string title, DateTime started)
        {
            var value = Read(); object game, ended; DateTimeOffset when;
            // The report is returned only if its game matches and it ended no earlier than the
            // given start.
            return value != null && value.TryGetValue("game", out game) && Equals(game, title) && value.TryGetValue("ended", out ended) && DateTimeOffset.TryParse(Convert.ToString(ended), out when) && when.UtcDateTime >= started ? value : null;
        }
    }

    internal sealed class ReserveAvailability
    {
        string failedNetwork; int generation;
        internal int Begin() { lock (this) { failedNetwork = null; return ++generation; } }
        /// <summary>
        /// A result is ignored if a newer Begin call has happened. A failure is recorded only when
        /// the ordinary route failed and the network is still the current one.
        /// </summary>
        internal void Complete(int check, string network, string current, bool ordinaryWorks) { lock (this) { if (check == generation) failedNetwork = !ordinaryWorks && network == current ? network : null; } }
        /// <summary>
        /// Switching to a different network clears the recorded failure.
        /// </summary>
        internal bool Available(string network) { lock (this) { if (network != failedNetwork) failedNetwork = null; return !string.IsNullOrEmpty(failedNetwork); } }
    }
}
