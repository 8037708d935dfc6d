// Stand-in for the maker's releases (part of the service stand-in): the world's release (world.json "release") as a
// zip holding one installer, a copy of this program named VELSAFEN-<version>-setup.exe (Installer.cs plays it), its
// description signed with the private half of stubs/release-key.xml (res/server.json holds the public half), and
// its download with Range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelsaFen.Stubs
{
    sealed partial class Service
    {
        Dictionary<string, object> release;
        string releasePath, releaseVersion;
        byte[] package;

        void BuildRelease()
        {
            var info = data.Section("release");
            releaseVersion = (string)info["version"];
            using (var zip = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry("VELSAFEN-" + releaseVersion + "-setup.exe").Open())
                {
                    byte[] exe = File.ReadAllBytes(typeof(Service).Assembly.Location);
                    entry.Write(exe, 0, exe.Length);
                }
                package = zip.ToArray();
            }
            string sha;
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            releasePath = "/downloads/VELSAFEN-" + releaseVersion + "-" + sha.Substring(0, 16) + ".zip";
            string signed = releaseVersion + "\n" + sha + "\n" + package.Length.ToString(CultureInfo.InvariantCulture) + "\n" + releasePath;
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(data.Folder, "release-key.xml")));
                signature = rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            release = new Dictionary<string, object> {
                { "version", releaseVersion }, { "path", releasePath }, { "sha256", sha }, { "size", package.Length },
                { "notes", info["notes"] }, { "signature", Convert.ToBase64String(signature) },
                { "history", new[] { new Dictionary<string, object> { { "version", releaseVersion }, { "notes", info["notes"] }, { "published", info["published"] } } } } };
        }

        // GET the package: whole (200) or from "Range: bytes=N-" / "bytes=N-M" on (206 with Content-Range).
        HttpReply Download(HttpRequest r)
        {
            Keep("downloads", new Dictionary<string, object> { { "path", r.Path }, { "range", r.Header("Range") } });
            // Only one range of the form bytes=N- or bytes=N-M is honoured; a suffix range such as
            // bytes=-500, a list of ranges or any other unit fails the match and gets the whole
            // package with 200. A last byte past the end is clamped, so bytes=10-99999 on a
            // 1000-byte package yields 10-999/1000.
            Match range = Regex.Match(r.Header("Range") ?? "", @"^bytes=(\d+)-(\d*)$");
            if (!range.Success) return HttpReply.Bytes(200, package, "application/zip");
            long from = long.Parse(range.Groups[1].Value), to = range.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), package.Length - 1) : package.Length - 1;
            if (from > to)
            {
                var refused = HttpReply.Bytes(416, new byte[0], null);
                refused.Headers["Content-Range"] = "bytes */" + package.Length;
                return refused;
            }
            var reply = HttpReply.Bytes(206, package.Skip((int)from).Take((int)(to - from + 1)).ToArray(), "application/zip");
            reply.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + package.Length;
            return reply;
        }
    }
}
