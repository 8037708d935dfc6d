/*
 * Repairs a Discord installation that no longer starts or connects. Discover finds the install
 * folder, data folder and newest executable of a channel (stable, ptb or canary). Run closes that
 * Discord, moves its caches into a dated backup folder beside them and starts it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelsaFen {
    internal static class DiscordRecovery {
        /// <summary>Cache folders Discord rebuilds on its next start.</summary>
        static readonly string[] Caches = { "Cache", "Code Cache", "GPUCache", "DawnCache" };

        internal static DiscordRecoveryPlan Discover(string channel) {
            string suffix = channel == "ptb" ? "PTB" : channel == "canary" ? "Canary" : "";
            if (suffix == "" && channel != "stable") throw new InvalidOperationException("Неизвестная версия Discord.");
            var plan = new DiscordRecoveryPlan { Channel = channel, Title = suffix == "" ? "Discord" : "Discord " + suffix,
                InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord" + suffix),
                DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "discord" + suffix.ToLowerInvariant()) };
            // Each update installs into its own app-<version> folder; the highest version is the live one.
            if (Directory.Exists(plan.InstallRoot)) {
                plan.Executable = Directory.GetDirectories(plan.InstallRoot, "app-*")
                    .Select(folder => new { folder, version = Version.TryParse(Path.GetFileName(folder).Substring(4), out Version v) ? v : null })
                    .Where(x => x.version != null).OrderByDescending(x => x.version)
                    .Select(x => Path.Combine(x.folder, "Discord" + suffix + ".exe")).FirstOrDefault(File.Exists);
            }
            return plan;
        }

        internal static Task<object> Run(string channel) {
            return Task.Run(() => {
                DiscordRecoveryPlan plan = Discover(channel);
                if (plan.Executable == null) throw new InvalidOperationException(plan.Title + " не найден на этом компьютере.");
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(plan.Executable))) using (process) {
                    try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
                }
                string backup = Path.Combine(plan.DataRoot, "velsafen-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                foreach (string name in Caches.Where(name => Directory.Exists(Path.Combine(plan.DataRoot, name)))) {
                    Directory.CreateDirectory(backup);
                    Directory.Move(Path.Combine(plan.DataRoot, name), Path.Combine(backup, name));
                }
                bool restarted;
                using (Process started = Process.Start(new ProcessStartInfo(plan.Executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(plan.Executable) })) restarted = started != null;
                return (object)new { title = plan.Title, backup = Directory.Exists(backup) ? backup : null, restarted };
            });
        }
    }
}
