/*
 * Caches an update package named after its release hash. The package is downloaded through a
 * caller-supplied delegate into a ".part" file and moved to the final name only after its length
 * and hash match the release. A semaphore serialises calls within this process, and an exclusive
 * lock file keeps other processes out. Transfer fits that delegate: it resumes with Range
 * requests, checks status, Content-Range and Content-Length against the release size, and aborts
 * stalled reads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    static class ResumableUpdate
    {
        /// <summary>
        /// One permit, so only one Cache call in this process runs at a time; Cache's finally
        /// releases it.
        /// </summary>
        static readonly SemaphoreSlim writer = new SemaphoreSlim(1);

        internal static async Task<string> Cache(string directory, ReleaseInfo release,
            Action<int> progress, Func<string, Action<int>, CancellationToken, Task> download,
            CancellationToken token)
        {
            // Awaited before the try, so a cancelled wait never reaches the finally and never
            // releases a permit it doesn't hold.
            await writer.WaitAsync(token);
            FileStream marker = null;
            try
            {
                string final = Path.Combine(directory, release.Hash + ".zip");
                string part = final + ".part";
                UpdateInstaller.NoReparsePoints(final);
                UpdateInstaller.NoReparsePoints(part);
                Directory.CreateDirectory(directory);
                // The lock file is opened with DeleteOnClose, so disposing it in the finally also
                // removes it.
                marker = await LockFile(final + ".lock", token);
                if (await Verified(final, release, token)) { if (progress != null) progress(100); return final; }
                if (File.Exists(final)) File.Delete(final);
                // A part file at full size that fails verification can't be resumed and is
                // discarded; a shorter one is kept so the download continues from it.
                if (File.Exists(part) && new FileInfo(part).Length >= release.Size
                    && !await Verified(part, release, token)) File.Delete(part);
                if (!File.Exists(part) || new FileInfo(part).Length < release.Size)
                    await download(part, progress, token);
                token.ThrowIfCancellationRequested();
                if (!await Verified(part, release, token)) { File.Delete(part); throw new CryptographicException("Обновление повреждено."); }
                // Moved only after verification, so the final name always holds a package whose
                // length and hash have matched.
                File.Move(part, final);
                PruneOldDownloads(directory, final);
                if (progress != null) progress(100);
                return final;
            }
            finally
            {
                if (marker != null) marker.Dispose();
                writer.Release();
            }
        }

        /// <summary>
        /// Every I/O failure is swallowed, so pruning never fails an update that has already been
        /// cached.
        /// </summary>
        static void PruneOldDownloads(string directory, string current)
        {
            try
            {
                DateTime cutoff = DateTime.UtcNow.AddDays(-7);
                foreach (string item in Directory.EnumerateFiles(directory, "*.zip*"))
                {
                    string name = Path.GetFileName(item);
                    // Only a name of 64 lowercase hex digits plus ".zip" or ".zip.part" qualifies;
                    // other wildcard matches, recent files and reparse points are left alone.
                    if (item == current || !Regex.IsMatch(name, @"^[a-f0-9]{64}\.zip(?:\.part)?$")
                        || File.GetLastWriteTimeUtc(item) >= cutoff
                        || (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) continue;
                    try { File.Delete(item); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Polls until the lock file opens exclusively, so a second process waits here instead of
        /// failing.
        /// </summary>
        static async Task<FileStream> LockFile(string path, CancellationToken token)
        {
            UpdateInstaller.NoReparsePoints(path);
            for (;;)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                        1, FileOptions.DeleteOnClose);
                }
                catch (IOException error)
                {
                    // Only the low-word codes 32 and 33 lead to a retry after 200 ms; any other
                    // IOException propagates.
                    int code = error.HResult & 0xffff;
                    if (code != 32 && code != 33) throw;
                }
                await Task.Delay(200, token);
            }
        }

        /// <summary>
        /// Hashing runs on the thread pool, and the length check short-circuits, so a file of the
        /// wrong size is never hashed.
        /// </summary>
        static Task<bool> Verified(string file, ReleaseInfo release, CancellationToken token)
        {
            return Task.Run(delegate
            {
                return File.Exists(file) && new FileInfo(file).Length == release.Size
                    && UpdateInstaller.Hash(file) == release.Hash;
            }, token);
        }

        internal static async Task Transfer(HttpClient client, Uri address, ReleaseInfo release, string part,
            Action<int> progress, CancellationToken token)
        {
            int last = -1;
            // Each pass is one request from the current part length; a 206 whose range ends before
            // the last byte leaves expected below Size, and the next pass requests the rest.
            while (true)
            {
                token.ThrowIfCancellationRequested();
                long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (existing == release.Size) break;
                // A part file longer than the release can't be a prefix of it, so it restarts from
                // zero.
                if (existing > release.Size) { File.Delete(part); existing = 0; }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address))
                {
                    if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                    using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // Six seconds for headers, then 20 seconds for each read, renewed after
                        // every chunk.
                        attempt.CancelAfter(6000);
                        using (HttpResponseMessage response =
                            await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token))
                        {
                            attempt.CancelAfter(20000);
                            long expected = release.Size;
                            bool partial = response.StatusCode == HttpStatusCode.PartialContent;
                            if (partial)
                            {
                                ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                                // With 1000 bytes on disk and Size 5000, "bytes 1000-4999/5000" is
                                // accepted and gives expected 5000.
                                if (range == null || range.Unit != "bytes" || range.From != existing
                                    || !range.To.HasValue || range.To.Value < existing
                                    || range.To.Value >= release.Size || !range.Length.HasValue
                                    || range.Length.Value != release.Size)
                                    throw new HttpRequestException("Некорректный диапазон обновления.");
                                expected = range.To.Value + 1;
                            }
                            else if (response.StatusCode == HttpStatusCode.OK) existing = 0;
                            else throw new HttpRequestException("Файл обновления недоступен.");
                            // For a 200, existing was reset to zero and FileMode.Create truncates
                            // the file; any Content-Length must equal expected minus existing,
                            // 4000 in the range example.
                            long? length = response.Content.Headers.ContentLength;
                            if (length.HasValue && length.Value != expected - existing)
                                throw new HttpRequestException("Размер ответа не совпал с описанием выпуска.");
                            // Disposing the response unblocks a read that ignores the timeout; the
                            // ObjectDisposedException then becomes a cancellation if the caller
                            // cancelled, or an interrupted-download error.
                            CancellationTokenRegistration abort = attempt.Token.Register(delegate { response.Dispose(); });
                            try
                            {
                                using (Stream input = await response.Content.ReadAsStreamAsync())
                                using (FileStream output = new FileStream(part, partial ? FileMode.OpenOrCreate : FileMode.Create,
                                    FileAccess.Write, FileShare.None, 65536, true))
                                {
                                    output.Position = existing;
                                    byte[] buffer = new byte[65536];
                                    while (existing < expected)
                                    {
                                        int count;
                                        try { count = await input.ReadAsync(buffer, 0,
                                            (int)Math.Min(buffer.Length, expected - existing), attempt.Token); }
                                        catch (ObjectDisposedException) { token.ThrowIfCancellationRequested(); throw new HttpRequestException("Загрузка прервалась."); }
                                        // A read of zero before expected means the server closed
                                        // early; the bytes written so far remain on disk for the
                                        // next attempt.
                                        if (count == 0) throw new HttpRequestException("Загрузка прервалась.");
                                        await output.WriteAsync(buffer, 0, count, token);
                                        existing += count;
                                        attempt.CancelAfter(20000);
                                        // Percent of the whole release, e.g. 2500 of 5000 bytes
                                        // gives 50; it is reported only when it changes.
                                        int percent = (int)(existing * 100 / release.Size);
                                        if (progress != null && percent != last) { last = percent; progress(percent); }
                                    }
                                }
                            }
                            finally { abort.Dispose(); }
                        }
                    }
                }
            }
            // On a mismatch the whole part file is deleted, so a later call starts from zero.
            if (!await Verified(part, release, token)) { File.Delete(part); throw new CryptographicException("Контрольная сумма обновления не совпала."); }
        }
    }
}
