/*
 * Installs a downloaded update. Prepare takes the release zip from the update cache, checks its
 * hash again and unpacks the installer inside it, reporting progress; Launch starts that installer
 * silently, and the installer starts the app again after it has finished. NoReparsePoints and Hash
 * are the checks every update and cache path goes through: no link or junction on the way to a
 * file, and the lowercase SHA-256 the release names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    internal static class UpdateInstaller
    {
        /// <summary>
        /// Inno Setup switches: no prompts and no reboot, close the running app. RESTARTARGS is
        /// handed to the app the installer starts at the end, spelt like the app's own switch, so
        /// the restarted app knows it was updated and does not connect on its own.
        /// </summary>
        internal const string Switches = "/SP- /SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTARGS=\"--updated-off\"";

        /// <summary>
        /// Walks from the path up to its root. A part that does not exist yet is allowed, so the
        /// check can run before a file is created; an existing part that is a link throws.
        /// </summary>
        internal static void NoReparsePoints(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Путь " + current + " перенаправлен ссылкой; операция остановлена.");
            }
        }

        internal static string Hash(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Takes the package from the update cache, where ServerClient.CacheRelease put it; unless
        /// the caller has just verified it, its hash is checked again. The installer is the one
        /// .exe at the top of the zip; it is unpacked next to the cache, under the release hash,
        /// and its path returned.
        /// </summary>
        internal static Task<string> Prepare(ReleaseInfo release, bool verified, Action<int> progress, CancellationToken token)
        {
            string zip = Path.Combine(Storage.Folder, "updates", "downloads", release.Hash + ".zip");
            return Task.Run(() =>
            {
                NoReparsePoints(zip);
                if (!File.Exists(zip) || (!verified && Hash(zip) != release.Hash)) throw new CryptographicException("Обновление повреждено. Скачайте его заново.");
                using (var archive = new ZipArchive(File.OpenRead(zip), ZipArchiveMode.Read))
                {
                    var entries = archive.Entries.Where(e => e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (entries.Length != 1 || entries[0].FullName != entries[0].Name || entries[0].Name.Length == 0)
                        throw new InvalidDataException("В обновлении нет установщика.");
                    string folder = Path.Combine(Storage.Folder, "updates", release.Hash);
                    string installer = Path.Combine(folder, entries[0].Name);
                    NoReparsePoints(installer);
                    Directory.CreateDirectory(folder);
                    long total = Math.Max(1, entries[0].Length), done = 0;
                    using (var source = entries[0].Open())
                    using (var target = new FileStream(installer, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920]; int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            target.Write(buffer, 0, read); done += read;
                            if (progress != null) progress((int)Math.Min(100, done * 100 / total));
                        }
                    }
                    return installer;
                }
            }, token);
        }

        /// <summary>
        /// Only starts the installer; the caller exits the app right after, so the installer can
        /// replace its files. A failure to start throws, and the app stays open.
        /// </summary>
        internal static Task Launch(string installer, CancellationToken token)
        {
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                NoReparsePoints(installer);
                if (!File.Exists(installer)) throw new FileNotFoundException("Установщик обновления не найден.", installer);
                var start = new ProcessStartInfo(installer, Switches) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installer) };
                using (var process = Process.Start(start))
                    if (process == null) throw new InvalidOperationException("Не удалось запустить установщик обновления.");
            }, token);
        }
    }
}
