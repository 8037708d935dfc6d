using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    internal static class HttpsProbe
    {
        // Off Windows the host's curl and /dev/null stand where curl.exe and NUL do.
        internal static readonly string Curl = Environment.OSVersion.Platform == PlatformID.Win32NT ? "curl.exe" : "curl";
        internal static readonly string Discard = Environment.OSVersion.Platform == PlatformID.Win32NT ? "NUL" : "/dev/null";

        /// <summary>
        /// True only when curl exited with 35 or 60, stderr mentions schannel, names no
        /// revoked-certificate marker and does name an offline-revocation marker, so a genuinely
        /// revoked certificate is never retried.
        /// </summary>
        internal static bool RevocationOffline(Attempt result)
        {
            if (result == null || (result.ExitCode != 35 && result.ExitCode != 60)) return false;
            // Lowercased so every token match ignores case; a null Error becomes empty and then
            // fails the schannel check.
            string error = (result.Error ?? "").ToLowerInvariant();
            if (!error.Contains("schannel")) return false;
            // Revoked markers take precedence over the offline ones, so stderr containing both
            // kinds yields false and no retry.
            if (error.Contains("cert_e_revoked") ||
                error.Contains("crypt_e_revoked") ||
                error.Contains("0x800b010c") ||
                error.Contains("0x80092010")) return false;
            return error.Contains("crypt_e_revocation_offline") ||
                   error.Contains("0x80092013");
        }

        /// <summary>
        /// Both attempts share one linked token that is cancelled budgetMs after start, so the
        /// retry can only use time the first attempt left over.
        /// </summary>
        internal static async Task<Attempt> Run(
            Func<bool, int, CancellationToken, Task<Attempt>> execute,
            int budgetMs,
            CancellationToken token)
        {
            Stopwatch timer = Stopwatch.StartNew();
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                linked.CancelAfter(budgetMs);
                Attempt normal = await execute(false, budgetMs, linked.Token);
                // If the caller cancelled during the first attempt, this throws instead of
                // retrying or returning a result.
                token.ThrowIfCancellationRequested();
                if (!RevocationOffline(normal)) return normal;

                // Remaining time is passed to the retry; for example, a 5000 ms budget with 4200
                // ms elapsed leaves 800 ms, while less than 250 ms or an expired deadline returns
                // the first result unchanged.
                int fallbackMs = budgetMs - (int)timer.ElapsedMilliseconds;
                if (fallbackMs < 250 || linked.IsCancellationRequested) return normal;
                return await execute(true, fallbackMs, linked.Token);
            }
        }

        /// <summary>
        /// Resolves hostnames at the proxy via --socks5-hostname and authenticates as user velsafen
        /// with the given password. The body goes to NUL, and stdout carries only "status|total
        /// seconds" for ParseOutput. The connect timeout and the total timeout get the same value.
        /// </summary>
        internal static string Arguments(int port, string password, string url,
            bool bestEffort, int ms, bool head = false)
        {
            // Uses seconds with at most three decimals, floored at 0.25: ms 1500 gives "1.5" and
            // ms 100 gives "0.25". Invariant culture keeps a comma decimal separator away from
            // curl.
            string seconds = Math.Max(0.25, ms / 1000.0)
                .ToString("0.###", CultureInfo.InvariantCulture);
            return "--silent --show-error --noproxy \"\" --socks5-hostname 127.0.0.1:" +
                   port + " --proxy-user " + Quote("velsafen:" + password) +
                   " --connect-timeout " + seconds +
                   " --max-time " + seconds +
                   (bestEffort ? " --ssl-revoke-best-effort" : "") +
                   (head ? " --head" : "") +
                   " -o " + Discard + " -w \"%{http_code}|%{time_total}\" " + Quote(url);
        }

        /// <summary>
        /// Quotes one argument for the Windows command line. Backslashes stay literal unless a
        /// quote follows; then they are doubled and one more escapes the quote. Trailing
        /// backslashes are doubled before the closing quote. For example, a\"b becomes "a\\\"b",
        /// and null becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                // Backslashes are held back until the next character shows whether they need
                // doubling.
                if (c == '\\') { slashes++; continue; }
                builder.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                builder.Append(c);
                slashes = 0;
            }
            builder.Append('\\', slashes * 2).Append('"');
            return builder.ToString();
        }

        internal sealed class Attempt
        {
            internal int ExitCode;
            internal int? Milliseconds;
            internal string HttpCode = "";
            internal string Error = "";
            /// <summary>
            /// Requires exit 0 and a three-digit status from 200 to 499, so a 4xx response still
            /// counts as the site being reachable.
            /// </summary>
            internal bool Success
            {
                get
                {
                    return ExitCode == 0 && HttpCode.Length == 3 &&
                        HttpCode[0] >= '2' && HttpCode[0] <= '4' &&
                        HttpCode[1] >= '0' && HttpCode[1] <= '9' &&
                        HttpCode[2] >= '0' && HttpCode[2] <= '9';
                }
            }
            internal string ErrorCode
            {
                get
                {
                    if (Success) return "ok";
                    // Categories are tested in order. "http" means curl finished but the status
                    // fell outside 2xx–4xx, for example 503. Anything unlisted, including exit 0
                    // with a malformed status, is "network".
                    if (ExitCode == 35 || ExitCode == 51 || ExitCode == 58 ||
                        ExitCode == 60 || ExitCode == 77 || ExitCode == 83 ||
                        ExitCode == 90 || ExitCode == 91) return "tls";
                    if (ExitCode == 5 || ExitCode == 6) return "dns";
                    if (ExitCode == 28) return "timeout";
                    if (ExitCode == 0 && HttpCode.Length == 3) return "http";
                    return "network";
                }
            }
        }

        /// <summary>
        /// Split always yields at least one element, so empty output gives HttpCode "". The time is
        /// accepted only from 0 to 180 seconds and is rounded up to whole milliseconds, minimum 1:
        /// 0.1234 gives 124 and 0.0004 gives 1. Otherwise Milliseconds stays null.
        /// </summary>
        internal static Attempt ParseOutput(int exitCode, string output, string error)
        {
            string[] parts = (output ?? "").Trim().Split('|');
            var attempt = new Attempt { ExitCode = exitCode, HttpCode = parts[0], Error = error };
            double elapsed;
            if (parts.Length == 2 &&
                double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out elapsed) &&
                elapsed >= 0 && elapsed <= 180 && !double.IsNaN(elapsed))
            {
                attempt.Milliseconds = Math.Max(1, (int)Math.Ceiling(elapsed * 1000));
            }
            return attempt;
        }

        internal static Task<Attempt> Execute(int port, string password,
            string url, bool bestEffort, int ms, CancellationToken token,
            bool head = false)
        {
            return Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                var info = new ProcessStartInfo(Curl,
                    Arguments(port, password, url, bestEffort, ms, head))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var process = new Process { StartInfo = info })
                {
                    process.Start();
                    // Both streams are drained asynchronously before waiting, so a full pipe
                    // cannot stall curl while the loop waits for it to exit.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    try
                    {
                        // Polls every 50 ms so cancellation is noticed while curl runs; the throw
                        // falls through to the finally block, which kills the process.
                        while (!process.WaitForExit(50))
                            token.ThrowIfCancellationRequested();
                        // Catches cancellation that arrived just as the process exited.
                        token.ThrowIfCancellationRequested();
                        int exit = process.ExitCode;
                        string outputText = await output;
                        string errorText = await error;
                        return ParseOutput(exit, outputText, errorText);
                    }
                    finally
                    {
                        // Runs on every exit path, including cancellation and exceptions, so curl
                        // is not left running. Errors from Kill, such as the process exiting in
                        // the meantime, are ignored.
                        if (!process.HasExited)
                        {
                            try { process.Kill(); process.WaitForExit(1000); }
                            catch { }
                        }
                    }
                }
            }, token);
        }
    }
}
