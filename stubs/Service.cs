// Stand-in for the maker's HTTPS service: service.example, its reserve host 203.0.113.10:8443 and authority.example.
// Enrolment keeps each device's public key; sign-in codes complete when a test's own call confirms them (the Telegram
// bot's part); access and profile answer "not paid" until a test's own call marks the device paid; signed proofs,
// diagnostics, heartbeat and reports; the world's release signed with stubs/release-key.xml (published only by a
// test's own call, as the maker would publish it) and its download with Range. The test-only calls live under /_world/ on service.example and exist only here; /_world/arrived also lists
// the download requests (kind "downloads": path and Range).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace VelsaFen.Stubs
{
    sealed partial class Service
    {
        sealed class Device
        {
            public string Id, Modulus, Exponent;
            public bool Linked;
            public long PaidUntil;   // 0: never paid
        }

        sealed class Code
        {
            public string Value, State = "pending";
            public Device Device;
            public long Expires;
        }

        readonly WorldData data;
        readonly object sync = new object();
        readonly Dictionary<string, Device> byKey = new Dictionary<string, Device>(), byId = new Dictionary<string, Device>(), byToken = new Dictionary<string, Device>();
        readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
        readonly Dictionary<string, List<object>> arrived = new Dictionary<string, List<object>>();
        readonly Dictionary<string, int> refusals = new Dictionary<string, int>();
        bool published;

        public Service(WorldData data)
        {
            this.data = data;
            BuildRelease();
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        static HttpReply Empty(int status) => HttpReply.Json(status, new Dictionary<string, object>());

        // The reply to a request for service.example, authority.example or 203.0.113.10:8443; null when not its own.
        public HttpReply Handle(HttpRequest r)
        {
            bool reserve = r.Host == "203.0.113.10" && r.Port == 8443;
            if (r.Host != "service.example" && r.Host != "authority.example" && !reserve) return null;
            try
            {
                lock (sync) return Route(r, reserve);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("service: " + r.Method + " " + r.Path + ": " + error);
                return HttpReply.Json(400, new Dictionary<string, object> { { "error", error.Message } });
            }
        }

        HttpReply Route(HttpRequest r, bool reserve)
        {
            string route = r.Method + " " + r.Path;
            if (r.Host == "authority.example")
                return route == "POST /bridge/reserve/profile" ? Proof(r, "profile") : Empty(404);
            if (route == "GET /health") return Empty(200);
            // Until a test's own call publishes the world's release (the maker's part), there is none ("0.0.0").
            if (route == "GET /api/v1/release") return HttpReply.Json(200, published ? release : new Dictionary<string, object> { { "version", "0.0.0" } });
            if (r.Method == "GET" && r.Path == releasePath) return Download(r);
            if (route == "GET /download") return HttpReply.Text(200, "<!doctype html><title>VELSAFEN</title><a href=\"" + releasePath + "\">VELSAFEN " + releaseVersion + "</a>", "text/html; charset=utf-8");
            if (reserve)
            {
                if (route == "POST /api/v2/access") return Proof(r, "access");
                if (route == "POST /api/v2/profile") return Proof(r, "profile");
                return Empty(404);
            }
            if (r.Path.StartsWith("/_world/", StringComparison.Ordinal)) return World(r, route);
            if (route == "POST /api/v1/enroll") return Enroll(r.Json());
            if (r.Method != "POST" || !r.Path.StartsWith("/api/", StringComparison.Ordinal)) return Empty(404);

            // Every other call carries the device's bearer: an unknown token is 401 (the client enrols again).
            string bearer = r.Header("Authorization") ?? "";
            if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !byToken.TryGetValue(bearer.Substring(7), out Device device)) return Empty(401);
            var body = r.Json();
            switch (r.Path)
            {
                case "/api/v2/auth/start": return Start(device);
                case "/api/v2/auth/poll": return Poll(device, body);
                case "/api/v2/auth/cancel":
                    Keep("auth-cancel", body);
                    if (codes.TryGetValue(Convert.ToString(body["code"]), out Code c) && c.Device == device && c.State == "pending") c.State = "cancelled";
                    return Empty(200);
                case "/api/v2/access": return Envelope(device, Record(device, (string)body["nonce"], false, false));
                case "/api/v2/profile": return Envelope(device, Record(device, (string)body["nonce"], true, false));
                case "/api/v2/diagnostics": Keep("diagnostics", body); return Envelope(device, Diagnostics((string)body["nonce"]));
                case "/api/v1/heartbeat": Keep("heartbeat", body); return Empty(200);
                case "/api/v1/diagnostic-reports":
                    if (Refused("diagnostic-reports")) return Empty(503);
                    Keep("diagnostic-reports", body);
                    return HttpReply.Json(200, new Dictionary<string, object> { { "report_id", body["report_id"] } });
                case "/api/v1/error-reports":
                    if (Refused("error-reports")) return Empty(503);
                    Keep("error-reports", Unpack((string)body["archive"]));
                    return Empty(200);
                case "/api/v2/logout":
                    Keep("logout", body);
                    device.Linked = false;
                    return Empty(200);
            }
            return Empty(404);
        }

        // POST /api/v1/enroll {modulus, exponent}: the same public key keeps its device id; each enrolment adds a token.
        HttpReply Enroll(Dictionary<string, object> body)
        {
            string modulus = (string)body["modulus"], exponent = (string)body["exponent"];
            if (Convert.FromBase64String(modulus).Length < 128) return Empty(400);
            if (!byKey.TryGetValue(modulus, out Device device))
            {
                device = new Device { Id = Hex(8), Modulus = modulus, Exponent = exponent };
                byKey[modulus] = device; byId[device.Id] = device;
            }
            string token = Hex(24);
            byToken[token] = device;
            return Envelope(device, new Dictionary<string, object> { { "id", device.Id }, { "token", token } });
        }

        HttpReply Start(Device device)
        {
            var code = new Code { Value = Hex(5), Device = device, Expires = Now + 300 };
            codes[code.Value] = code;
            string bot = new Uri(Plan("bot_url")).AbsolutePath.Trim('/');
            string url = "https://t.me/" + bot + "?start=" + code.Value;
            return HttpReply.Json(200, new Dictionary<string, object> {
                { "code", code.Value }, { "url", url }, { "qr_png", Convert.ToBase64String(Qr(url)) }, { "expires", code.Expires } });
        }

        HttpReply Poll(Device device, Dictionary<string, object> body)
        {
            string state = "expired";
            if (codes.TryGetValue(Convert.ToString(body["code"]), out Code code))
                state = code.Device != device ? "rejected" : code.State == "pending" && code.Expires <= Now ? "expired" : code.State;
            return HttpReply.Json(200, new Dictionary<string, object> { { "state", state } });
        }

        static byte[] Qr(string text)
        {
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var qr = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M))
                return new QRCoder.PngByteQRCode(qr).GetGraphic(6);
        }

        string Plan(string key) => Convert.ToString(data.Section("plan")[key], CultureInfo.InvariantCulture);

        // The access record (active only while linked and paid; a profile adds the payload and BOOST when active).
        Dictionary<string, object> Record(Device device, string nonce, bool profile, bool reserve)
        {
            long now = Now;
            bool active = device.Linked && device.PaidUntil > now;
            var record = new Dictionary<string, object> {
                { "nonce", nonce }, { "issued", now }, { "active", active }, { "linked", device.Linked },
                { "binding", "plan-" + device.Id }, { "title", Plan("title") }, { "device_limit", data.Section("plan")["device_limit"] },
                { "bot_url", Plan("bot_url") } };
            if (device.PaidUntil > 0) record["expires"] = device.PaidUntil;
            if (active)
            {
                record["lease_until"] = Math.Min(now + 3600, device.PaidUntil);
                record["message"] = "Доступ оплачен.";
                if (profile)
                {
                    record["payload"] = Payload();
                    record["boost"] = data.Section("boost");
                }
            }
            else record["message"] = !device.Linked ? "Войдите через Telegram, чтобы получить доступ." : device.PaidUntil > 0 ? "Подписка закончилась. Продлите её в Telegram." : "Доступ не оплачен. Оплатите подписку в Telegram.";
            if (reserve) record["reserve"] = true;
            return record;
        }

        // The world's VLESS nodes as subscription lines.
        string Payload()
        {
            return string.Join("\n", data.Nodes.Select(n => "vless://" + n["uuid"] + "@" + n["address"] + ":" + Convert.ToString(n["port"], CultureInfo.InvariantCulture)
                + "?type=tcp&security=none&encryption=none#" + Uri.EscapeDataString((string)n["name"]))) + "\n";
        }

        // Each node's penalty from whether the world reaches it now (a TCP connect within a second): 0, or the most
        // (150) for a node that does not answer; the message names the nodes that do not.
        Dictionary<string, object> Diagnostics(string nonce)
        {
            long now = Now;
            var nodes = data.Nodes.ToList();
            var down = nodes.Where(n => !Reached((string)n["address"], Convert.ToInt32(n["port"]))).ToList();
            string message = down.Count == 0 ? "Серверы сервиса работают. Проверьте интернет или выберите другой сервер."
                : down.Count == nodes.Count ? "Серверы сервиса не отвечают. Попробуйте позже."
                : "Не отвечают серверы: " + string.Join(", ", down.Select(n => (string)n["name"])) + ". Выберите другой сервер.";
            return new Dictionary<string, object> {
                { "nonce", nonce }, { "issued", now }, { "message", message },
                { "node_penalties", nodes.ToDictionary(n => (string)n["address"], n => (object)(down.Contains(n) ? 150 : 0)) }, { "node_metrics_until", now + 900 } };
        }

        static bool Reached(string address, int port)
        {
            using (var client = new System.Net.Sockets.TcpClient())
                try { return client.ConnectAsync(address, port).Wait(1000); }
                catch { return false; }
        }

        // A signed proof (reserve host, authority): {device, nonce, issued, signature} signed by the device's own key.
        HttpReply Proof(HttpRequest r, string operation)
        {
            var body = r.Json();
            string id = Convert.ToString(body["device"]), nonce = Convert.ToString(body["nonce"]);
            long issued = Convert.ToInt64(body["issued"]);
            if (!byId.TryGetValue(id, out Device device)) return Empty(401);
            string signed = "VELSAFEN-RESERVE-1\n" + operation + "\n" + id + "\n" + nonce + "\n" + issued.ToString(CultureInfo.InvariantCulture);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(device.Modulus), Exponent = Convert.FromBase64String(device.Exponent) });
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String((string)body["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    || Math.Abs(issued - Now) > 300) return Empty(401);
            }
            return Envelope(device, Record(device, nonce, operation == "profile", true));
        }

        // The reply envelope: a 64-byte secret wrapped with RSA-OAEP-SHA256 for the device key; AES-256-CBC; HMAC-SHA256 of iv‖data.
        static HttpReply Envelope(Device device, Dictionary<string, object> plain)
        {
            byte[] secret = new byte[64], iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(secret); random.GetBytes(iv); }
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            oaep.Init(true, new RsaKeyParameters(false, new BigInteger(1, Convert.FromBase64String(device.Modulus)), new BigInteger(1, Convert.FromBase64String(device.Exponent))));
            byte[] key = oaep.ProcessBlock(secret, 0, secret.Length), encrypted, mac;
            using (var aes = Aes.Create())
            {
                aes.Key = secret.Take(32).ToArray(); aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                byte[] text = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(plain));
                using (var encryptor = aes.CreateEncryptor()) encrypted = encryptor.TransformFinalBlock(text, 0, text.Length);
            }
            using (var hmac = new HMACSHA256(secret.Skip(32).ToArray())) mac = hmac.ComputeHash(iv.Concat(encrypted).ToArray());
            return HttpReply.Json(200, new Dictionary<string, object> {
                { "key", Convert.ToBase64String(key) }, { "iv", Convert.ToBase64String(iv) },
                { "data", Convert.ToBase64String(encrypted) }, { "mac", Convert.ToBase64String(mac) } });
        }

        // An error report's archive: base64 of gzip of the report JSON.
        static object Unpack(string archive)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(archive)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
                return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
        }

        void Keep(string kind, object body)
        {
            if (!arrived.TryGetValue(kind, out List<object> list)) arrived[kind] = list = new List<object>();
            list.Add(body);
        }

        bool Refused(string kind)
        {
            if (!refusals.TryGetValue(kind, out int left) || left <= 0) return false;
            refusals[kind] = left - 1;
            return true;
        }

        // The test-only calls: mark a device paid, confirm a sign-in code (the bot's part), read what arrived, refuse the
        // next N, publish the release or take it back.
        HttpReply World(HttpRequest r, string route)
        {
            switch (route)
            {
                case "POST /_world/paid":
                    {
                        if (!byId.TryGetValue(Convert.ToString(r.Json()["device"]), out Device device)) return Empty(404);
                        device.PaidUntil = Now + Convert.ToInt64(data.Section("plan")["days"]) * 86400;
                        return HttpReply.Json(200, new Dictionary<string, object> { { "device", device.Id }, { "expires", device.PaidUntil } });
                    }
                case "POST /_world/confirm":
                    {
                        if (!codes.TryGetValue(Convert.ToString(r.Json()["code"]), out Code code) || code.State != "pending" || code.Expires <= Now) return Empty(404);
                        code.State = "complete";
                        code.Device.Linked = true;
                        return HttpReply.Json(200, new Dictionary<string, object> { { "device", code.Device.Id } });
                    }
                case "GET /_world/arrived":
                    return HttpReply.Json(200, arrived.TryGetValue(r.Arg("kind") ?? "", out List<object> list) ? list.ToArray() : new object[0]);
                case "POST /_world/release":
                    published = Convert.ToBoolean(r.Json()["published"]);
                    return Empty(200);
                case "POST /_world/refuse":
                    {
                        var body = r.Json();
                        refusals[Convert.ToString(body["kind"])] = Convert.ToInt32(body["count"]);
                        return Empty(200);
                    }
            }
            return Empty(404);
        }
    }
}
