/*
 * The server list of a subscription. Parse reads the service's profile payload, vless:// lines
 * either plain or wrapped in base64, into nodes whose outbound is a sing-box VLESS outbound with a
 * unique tag. Entries that cannot be used are counted as unsupported. The name rules decide which
 * servers are hidden everywhere, which are left out of the automatic choice and which are
 * anti-jam servers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VelsaFen
{
    public sealed class Subscription
    {
        public List<Node> Nodes = new List<Node>();
        /// <summary>Rejected vless entries; SubscriptionSources adds the lines of other schemes.</summary>
        public int Unsupported;
        /// <summary>Nodes whose names IsManualExcluded hides; they stay in Nodes.</summary>
        public int Excluded;
        public bool Offline { get; set; }

        /// <summary>
        /// Service notes that providers list as servers: remaining days, traffic, expiry and
        /// renewal hints. They are not servers, so they are hidden everywhere.
        /// </summary>
        static readonly Regex manual = new Regex("Осталось|Остаток|Трафик|Истекает|Истёк|Истек|Продл|Обнов[иу]те|Подписка|Expire|Traffic|Remaining|Renew|Days? left|t\\.me/|@\\w+bot", RegexOptions.IgnoreCase);
        static readonly Regex antiJam = new Regex("Обход|Anti.?jam|глушил|Белы[ейх] спис|White.?list", RegexOptions.IgnoreCase);
        static readonly string[] transports = { "tcp", "raw", "ws", "grpc", "httpupgrade" };

        internal static bool IsManualExcluded(string name) { return string.IsNullOrWhiteSpace(name) || manual.IsMatch(name); }
        internal static bool IsAntiJam(string name) { return antiJam.IsMatch(name ?? ""); }
        /// <summary>
        /// Left out of the automatic choice but still selectable by hand: the hidden notes,
        /// anti-jam servers and servers whose exit stays in Russia.
        /// </summary>
        internal static bool IsExcluded(string name) { return IsManualExcluded(name) || IsAntiJam(name) || ServerChoice.ExitCountry(name) == "RU"; }

        internal bool Contains(string serverKey) { return Nodes.Any(n => ServerChoice.Key(n) == serverKey); }

        /// <summary>
        /// With strict set, text without a single usable vless entry throws, so a broken profile is
        /// never saved; otherwise it gives an empty list. Tags are "node-1", "node-2"… in payload
        /// order.
        /// </summary>
        internal static Subscription Parse(string text, bool strict)
        {
            var result = new Subscription();
            var lines = Lines(text ?? "");
            foreach (var line in lines.Where(l => l.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)))
            {
                var node = Vless(line, "node-" + (result.Nodes.Count + 1));
                if (node == null) { result.Unsupported++; continue; }
                if (IsManualExcluded(node.Name)) result.Excluded++;
                result.Nodes.Add(node);
            }
            if (strict && result.Nodes.Count == 0)
                throw new InvalidOperationException(lines.Length == 0 ? "Подписка пуста." : "В подписке нет поддерживаемых серверов VLESS.");
            return result;
        }

        /// <summary>
        /// Text with no "://" is read as base64 (standard or URL-safe, padding optional); text that
        /// decodes to nothing readable gives no lines.
        /// </summary>
        static string[] Lines(string text)
        {
            text = text.Trim();
            if (text.Length > 0 && !text.Contains("://"))
            {
                var packed = Regex.Replace(text, "\\s", "").Replace('-', '+').Replace('_', '/').TrimEnd('=');
                try { text = Encoding.UTF8.GetString(Convert.FromBase64String(packed + new string('=', (4 - packed.Length % 4) % 4))); }
                catch (FormatException) { return new string[0]; }
            }
            return text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
        }

        /// <summary>
        /// vless://uuid@host:port?query#name. Returns null for a bad id, address or port, an
        /// encryption other than none, a transport or security the cores here do not take, or
        /// REALITY without a public key.
        /// </summary>
        static Node Vless(string line, string tag)
        {
            string rest = line.Substring("vless://".Length), fragment = "", query = "";
            int at = rest.IndexOf('#'); if (at >= 0) { fragment = rest.Substring(at + 1); rest = rest.Substring(0, at); }
            at = rest.IndexOf('?'); if (at >= 0) { query = rest.Substring(at + 1); rest = rest.Substring(0, at); }
            rest = rest.TrimEnd('/');
            at = rest.LastIndexOf('@'); if (at <= 0) return null;
            string uuid = Unescape(rest.Substring(0, at)), address = rest.Substring(at + 1);
            Guid id; if (!Guid.TryParse(uuid, out id)) return null;
            var hostPort = Regex.Match(address, "^(?:\\[([0-9A-Fa-f:.]+)\\]|([^:\\[\\]]+)):(\\d{1,5})$");
            int port; if (!hostPort.Success || !int.TryParse(hostPort.Groups[3].Value, out port) || port < 1 || port > 65535) return null;
            string server = hostPort.Groups[1].Success ? hostPort.Groups[1].Value : hostPort.Groups[2].Value;

            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.Split('&').Where(s => s.Length > 0))
            {
                int eq = pair.IndexOf('=');
                parameters[Unescape(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Unescape(pair.Substring(eq + 1));
            }
            Func<string, string> value = k => parameters.ContainsKey(k) ? parameters[k] : "";
            string type = value("type").ToLowerInvariant(), security = value("security").ToLowerInvariant(), encryption = value("encryption").ToLowerInvariant();
            if (type.Length == 0) type = "tcp";
            if (!transports.Contains(type) || (encryption.Length > 0 && encryption != "none") || (value("headerType").Length > 0 && value("headerType") != "none")) return null;
            if (security != "" && security != "none" && security != "tls" && security != "reality") return null;
            if (security == "reality" && value("pbk").Length == 0) return null;

            var outbound = Json.Obj("type", "vless", "tag", tag, "server", server, "server_port", port, "uuid", uuid);
            if (value("flow").Length > 0) outbound["flow"] = value("flow");
            if (security == "tls" || security == "reality")
            {
                var tls = Json.Obj("enabled", true);
                if (value("sni").Length > 0) tls["server_name"] = value("sni");
                // sing-box accepts REALITY only over uTLS, so REALITY without fp gets "chrome".
                string fingerprint = value("fp").Length > 0 ? value("fp") : security == "reality" ? "chrome" : "";
                if (fingerprint.Length > 0) tls["utls"] = Json.Obj("enabled", true, "fingerprint", fingerprint);
                if (security == "reality") tls["reality"] = Json.Obj("enabled", true, "public_key", value("pbk"), "short_id", value("sid"));
                outbound["tls"] = tls;
            }
            // Plain TCP ("tcp" or "raw") has no sing-box transport block.
            if (type == "ws")
            {
                var ws = Json.Obj("type", "ws", "path", value("path").Length > 0 ? value("path") : "/");
                if (value("host").Length > 0) ws["headers"] = Json.Obj("Host", value("host"));
                outbound["transport"] = ws;
            }
            else if (type == "grpc") outbound["transport"] = Json.Obj("type", "grpc", "service_name", value("serviceName"));
            else if (type == "httpupgrade") outbound["transport"] = Json.Obj("type", "httpupgrade", "path", value("path").Length > 0 ? value("path") : "/", "host", value("host"));

            string name = Unescape(fragment).Trim();
            return new Node { Name = name.Length > 0 ? name : server + ":" + port, Tag = tag, Outbound = outbound };
        }

        static string Unescape(string value) { try { return Uri.UnescapeDataString(value); } catch (UriFormatException) { return value; } }
    }
}
