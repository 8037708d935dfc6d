/*
 * The application's event log. Each line is kept in memory for the log window and appended to
 * events.log in the program's data folder; both hold the same redacted text, so passwords, keys,
 * tokens and proxy links never reach the screen, the clipboard or the disk. Changed is raised on
 * the writing thread after every write or clear; windows marshal it themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VelsaFen
{
    internal static class AppLog
    {
        internal static readonly string LogPath = Path.Combine(Storage.Folder, "events.log");

        /// <summary>
        /// Raised from whatever thread wrote or cleared the log.
        /// </summary>
        internal static event Action Changed;

        private static readonly object sync = new object();
        private static readonly List<string> lines = new List<string>();
        /// <summary>
        /// The window shows the newest 2000 lines; above 1 MiB the file restarts from them.
        /// </summary>
        private const int MaxLines = 2000;
        private const long MaxFileBytes = 1 << 20;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private static readonly Regex ProxyLink = new Regex(
            @"\b(vless|vmess|trojan|ssr?|hysteria2?|hy2|tuic|wireguard|socks5?)://[^\s""'<>]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex UrlCredentials = new Regex(
            @"\b(https?://)[^/\s:@""']+:[^/\s@""']+@", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(
            @"\b(Bearer|Basic)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Secret = new Regex(
            @"(""?\b(?:password|passwd|pass|pwd|token|access_token|refresh_token|secret|key|private_?key|public_?key|pbk|auth|authorization|uuid|id_token|sid)""?\s*[:=]\s*""?)([^\s""&,;}]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Masks proxy links whole, credentials inside http(s) links, Bearer/Basic values and
        /// the value of any password, key or token field (key=value, key: value or JSON).
        /// </summary>
        internal static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = ProxyLink.Replace(text, "$1://***");
            text = UrlCredentials.Replace(text, "$1***@");
            text = Bearer.Replace(text, "$1 ***");
            return Secret.Replace(text, "$1***");
        }

        internal static void Write(string source, string text)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + Redact(source) + " · " +
                Redact(text ?? "").Replace("\r", " ").Replace("\n", " ");
            lock (sync)
            {
                lines.Add(line);
                if (lines.Count > MaxLines) lines.RemoveRange(0, lines.Count - MaxLines);
                Append(line);
            }
            Raise();
        }

        internal static void WriteException(string source, Exception exception)
        {
            Write(source, "Ошибка: " + exception.GetType().Name + ": " + exception.Message);
        }

        /// <summary>
        /// Receives every output line of the network core; only the error lines are kept.
        /// </summary>
        internal static void CoreError(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            foreach (string mark in new[] { "error", "fatal", "failed", "panic" })
            {
                if (line.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Write("Сетевое ядро", line.Trim());
                    return;
                }
            }
        }

        /// <summary>
        /// The text the log window and the copy action show: a two-line header, a blank line,
        /// then one "HH:mm:ss  Источник · текст" line per event, oldest first.
        /// </summary>
        internal static string Snapshot()
        {
            StringBuilder text = new StringBuilder("VELSAFEN " + AppVersion.Current + "\r\nЖурнал событий приложения\r\n\r\n");
            lock (sync)
            {
                text.Append(string.Join("\r\n", lines));
            }
            return text.ToString();
        }

        internal static void Clear()
        {
            lock (sync)
            {
                lines.Clear();
                try { File.Delete(LogPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            Raise();
        }

        /// <summary>
        /// A log that cannot be written (read-only folder, locked file) must not break the job
        /// that wrote it: the line stays in memory.
        /// </summary>
        private static void Append(string line)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                FileInfo file = new FileInfo(LogPath);
                if (file.Exists && file.Length > MaxFileBytes)
                    File.WriteAllText(LogPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, Utf8);
                else
                    File.AppendAllText(LogPath, line + Environment.NewLine, Utf8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Raise()
        {
            Action handler = Changed;
            if (handler != null) handler();
        }
    }
}
