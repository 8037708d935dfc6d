// Stand-in for the internet endpoints the program probes: generate_204, the Cloudflare traces, ipify,
// Microsoft's favicon, the Discord/Telegram/YouTube checks, the route catalog's two lists (stubs/catalog-*.json),
// Steam covers, DNS over HTTPS on 1.1.1.1, and 200 for any host's "/" (route checks send HEAD to user targets).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace VelsaFen.Stubs
{
    sealed class WorldInternet
    {
        readonly WorldData data;
        readonly byte[] cover;
        readonly byte[] icon;
        const string Catalog = "/MetaCubeX/meta-rules-dat/sing/geo/";

        public WorldInternet(WorldData data)
        {
            this.data = data;
            cover = Cover();
            icon = Icon();
        }

        public HttpReply Handle(HttpRequest request)
        {
            string host = request.Host, path = request.Path;
            if ((host == "www.gstatic.com" || host == "www.youtube.com") && path == "/generate_204")
                return HttpReply.Text(204, "");
            if ((host == "www.cloudflare.com" || host == "1.1.1.1") && path == "/cdn-cgi/trace")
                return HttpReply.Text(200, Trace(request));
            if (host == "api.ipify.org" && path == "/")
                return HttpReply.Text(200, Caller(request));
            if (host == "www.microsoft.com" && path == "/favicon.ico")
                return HttpReply.Bytes(200, icon, "image/x-icon");
            if (host == "discord.com" && path == "/api/v10/gateway")
                return HttpReply.Text(200, "{\"url\":\"wss://gateway.discord.gg\"}", "application/json");
            if (host == "telegram.org" && path == "/")
                return HttpReply.Text(200, "<!DOCTYPE html><html><head><title>Telegram</title></head><body>Telegram</body></html>", "text/html; charset=utf-8");
            if (host == "raw.githubusercontent.com" && path == Catalog + "geosite/category-ru.json")
                return HttpReply.Bytes(200, File.ReadAllBytes(Path.Combine(data.Folder, "catalog-ru-domains.json")), "text/plain; charset=utf-8");
            if (host == "raw.githubusercontent.com" && path == Catalog + "geoip/ru.json")
                return HttpReply.Bytes(200, File.ReadAllBytes(Path.Combine(data.Folder, "catalog-ru-addresses.json")), "text/plain; charset=utf-8");
            if (host == "shared.fastly.steamstatic.com" && path.StartsWith("/store_item_assets/steam/apps/") && path.EndsWith("/library_600x900.jpg"))
                return HttpReply.Bytes(200, cover, "image/jpeg");
            if ((host == "1.1.1.1" || host == "cloudflare-dns.com" || host == "8.8.8.8" || host == "dns.google") && path == "/dns-query")
                return DnsOverHttps(request);
            if (host == "discord.com" && path == "/app")
                return HttpReply.Text(200, "<!DOCTYPE html><html><body>Discord</body></html>", "text/html; charset=utf-8");
            if (path == "/")
                return HttpReply.Text(200, "<!DOCTYPE html><html><body>" + WebUtility.HtmlEncode(host) + "</body></html>", "text/html; charset=utf-8");
            return HttpReply.Text(404, "not found");
        }

        // The caller's public address: its source address, or the user's own adapter address when it came from the
        // namespace without a bound source (then the kernel picks the destination address itself).
        string Caller(HttpRequest request)
        {
            var remote = request.Remote.Address;
            if (remote.Equals(request.Local.Address) || IPAddress.IsLoopback(remote)) return data.AdapterAddress;
            return remote.ToString();
        }

        string Trace(HttpRequest request)
        {
            string ip = Caller(request);
            bool named = !IPAddress.TryParse(request.Host, out _);
            long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            string country = data.Country(ip);
            return "fl=29f1\nh=" + request.Host + "\nip=" + ip + "\nts=" + (ts / 1000) + "." + (ts % 1000).ToString("000") +
                "\nvisit_scheme=https\nuag=" + (request.Header("User-Agent") ?? "") + "\ncolo=" + (country == "RU" ? "DME" : "AMS") +
                "\nhttp=http/1.1\nloc=" + country + "\ntls=TLSv1.2\nsni=" + (named ? "plaintext" : "off") + "\nwarp=off\ngateway=off\n";
        }

        HttpReply DnsOverHttps(HttpRequest request)
        {
            byte[] query;
            if (request.Method == "POST") query = request.Body;
            else
            {
                string b64 = (request.Arg("dns") ?? "").Replace('-', '+').Replace('_', '/');
                query = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
            }
            var answer = World.Dns(query, "doh " + request.Remote.Address);
            return answer == null ? HttpReply.Text(400, "bad query") : HttpReply.Bytes(200, answer, "application/dns-message");
        }

        // A portrait game cover (300x450), as Steam's library_600x900.jpg is.
        static byte[] Cover()
        {
            using (var bitmap = new Bitmap(300, 450))
            using (var g = Graphics.FromImage(bitmap))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 300, 450), Color.FromArgb(30, 60, 120), Color.FromArgb(200, 60, 40), 90f))
            using (var output = new MemoryStream())
            {
                g.FillRectangle(brush, 0, 0, 300, 450);
                g.FillEllipse(Brushes.Gold, 90, 160, 120, 120);
                bitmap.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        // A 16x16 32-bit icon file, one colour.
        static byte[] Icon()
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);                       // ICONDIR: one image
            w.Write((byte)16); w.Write((byte)16); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(40 + 16 * 16 * 4 + 16 * 4); w.Write(22);
            w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32);   // BITMAPINFOHEADER (height doubled)
            w.Write(0); w.Write(16 * 16 * 4); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            for (int i = 0; i < 16 * 16; i++) w.Write(unchecked((int)0xFF00A4EF));
            w.Write(new byte[16 * 4]);                                                      // AND mask
            w.Flush();
            return o.ToArray();
        }
    }
}
