/*
 * IpRouting strictly parses user-entered IP addresses and CIDR ranges and rewrites them into one
 * canonical form. It turns preferences into ordered route rules, both as dictionaries for the rule
 * list and as an explanation for a single address. Rules is the only source of ordering and is
 * shared by Explain and AddRules, so explanations follow the same precedence as the emitted rules.
 * LocalNetworkForm edits a clone of Preferences. On confirm it parses the text boxes with Split,
 * runs IpRouting.Validate and keeps the result only if validation passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VelsaFen
{
    internal static class IpRouting
    {
        internal static readonly string[] LocalDomains = { "local", "lan", "home.arpa" };
        internal static readonly string[] LanRanges = {
            "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "fc00::/7"
        };
        /// <summary>
        /// Loopback, link-local, multicast and broadcast ranges, which Explain reports as direct
        /// before any user rule is consulted.
        /// </summary>
        internal static readonly string[] HostRanges = {
            "127.0.0.0/8", "169.254.0.0/16", "224.0.0.0/4", "255.255.255.255/32",
            "::1/128", "fe80::/10", "ff00::/8"
        };

        internal static bool TryAddress(string value, out IPAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(value) || value != value.Trim() ||
                value.Contains("%") || value.Contains("[") || value.Contains("]"))
                return false;
            if (value.Contains(":"))
                return IPAddress.TryParse(value, out address) &&
                    address.AddressFamily == AddressFamily.InterNetworkV6 &&
                    !address.IsIPv4MappedToIPv6;
            string[] octets = value.Split('.');
            return octets.Length == 4 && octets.All(p =>
            {
                byte n;
                return p.Length > 0 && p.Length <= 3 && (p.Length == 1 || p[0] != '0') &&
                    p.All(c => c >= '0' && c <= '9') && byte.TryParse(p, out n);
            }) && IPAddress.TryParse(value, out address);
        }

        internal static string Normalize(string value)
        {
            string[] parts = (value ?? "").Trim().Split('/');
            IPAddress address;
            if (parts.Length > 2 || !TryAddress(parts[0], out address))
                throw new InvalidOperationException(
                    "Введите IP или подсеть, например 192.168.1.10, 192.168.1.0/24 или fd00::/8.");
            byte[] b = address.GetAddressBytes();
            int max = b.Length * 8;
            int prefix = max;
            if (parts.Length == 2)
            {
                // The digits-only test rejects forms like "+24" or " 24" that int.TryParse alone
                // would accept.
                if (!parts[1].All(c => c >= '0' && c <= '9') ||
                    !int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > max)
                    throw new InvalidOperationException(
                        "Неверная маска подсети: для IPv4 — от 0 до 32, для IPv6 — от 0 до 128.");
            }
            int bits = prefix;
            for (int i = 0; i < b.Length; i++)
            {
                // bits drops by 8 per byte, so bytes inside the prefix keep every bit, bytes past
                // it become zero, and the boundary byte keeps its top bits. For /20 the third byte
                // is masked with 0xFF << 4, which keeps its top four bits.
                b[i] = (byte)(b[i] & (bits >= 8 ? 0xFF : bits <= 0 ? 0 : 0xFF << (8 - bits)));
                bits -= 8;
            }
            return new IPAddress(b) + "/" + prefix;
        }

        internal static List<string> NormalizeList(IEnumerable<string> values)
        {
            var list = (values ?? new string[0]).Select(Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count > 200)
                throw new InvalidOperationException(
                    "Можно добавить до 200 IP и подсетей в каждый список.");
            return list;
        }

        /// <summary>
        /// Changes p in place: a null route becomes "direct" and both lists are replaced by their
        /// normalized forms. It throws only when the same canonical range appears in both lists.
        /// Overlapping ranges with different prefixes are allowed, and Rules ordering settles which
        /// one applies.
        /// </summary>
        internal static void Validate(Preferences p)
        {
            p.LocalNetworkRoute = p.LocalNetworkRoute ?? "direct";
            if (p.LocalNetworkRoute != "direct" && p.LocalNetworkRoute != "vpn")
                throw new InvalidOperationException(
                    "Выберите маршрут локальной сети: напрямую или через VPN.");
            p.DirectIpRanges = NormalizeList(p.DirectIpRanges);
            p.VpnIpRanges = NormalizeList(p.VpnIpRanges);
            if (p.DirectIpRanges.Intersect(p.VpnIpRanges,
                    StringComparer.OrdinalIgnoreCase).Any())
                throw new InvalidOperationException(
                    "Одинаковая IP-подсеть указана и напрямую, и через VPN. " +
                    "Оставьте для неё один маршрут.");
        }

        /// <summary>
        /// The longest prefix comes first so the more specific range wins, and ties are ordered by
        /// ordinal text to keep the order stable. This relies on every key having the single slash
        /// that Normalize adds.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Rules(Preferences p)
        {
            return p.DirectIpRanges.Select(v => new KeyValuePair<string, string>(v, "direct"))
                .Concat(p.VpnIpRanges.Select(v => new KeyValuePair<string, string>(v, "vpn")))
                .OrderByDescending(v => int.Parse(v.Key.Split('/')[1]))
                .ThenBy(v => v.Key, StringComparer.Ordinal);
        }

        internal static bool Contains(IEnumerable<string> ranges, IPAddress ip)
        {
            return ranges.Any(c => RouteDiagnostics.InCidr(ip, c));
        }

        /// <summary>
        /// Precedence: host ranges first, then user rules, then LAN ranges outside
        /// SyntheticAddresses.Ranges; null when none of these applies.
        /// </summary>
        internal static RouteExplanation Explain(Preferences p, IPAddress ip)
        {
            if (Contains(HostRanges, ip)) return new RouteExplanation(
                "direct", "Адрес этого компьютера или служебной локальной связи.");
            foreach (KeyValuePair<string, string> rule in Rules(p))
                if (RouteDiagnostics.InCidr(ip, rule.Key))
                    return new RouteExplanation(rule.Value,
                        "Ваше правило для IP / подсети " + rule.Key + ".");
            if (Contains(LanRanges, ip) && !Contains(SyntheticAddresses.Ranges, ip))
                return new RouteExplanation(
                    p.LocalNetworkRoute, "Настройка локальной сети.");
            return null;
        }

        /// <summary>
        /// Appends one route rule per user range, in the same order Rules produces.
        /// </summary>
        internal static void AddRules(List<object> rules, Preferences p)
        {
            foreach (KeyValuePair<string, string> rule in Rules(p))
                rules.Add(Json.Obj(
                    "ip_cidr", new[] { rule.Key }, "action", "route", "outbound", rule.Value));
        }

        /// <summary>
        /// A single AND rule matching LAN ranges but not SyntheticAddresses.Ranges, which mirrors
        /// the third step of Explain.
        /// </summary>
        internal static object LanRule(Preferences p)
        {
            return Json.Obj(
                "type", "logical", "mode", "and", "rules",
                new object[] {
                    Json.Obj("ip_cidr", LanRanges),
                    Json.Obj("ip_cidr", SyntheticAddresses.Ranges, "invert", true)
                },
                "action", "route", "outbound", p.LocalNetworkRoute);
        }
    }

    internal sealed class LocalNetworkForm : SettingsDialog
    {
        internal Preferences Result { get; private set; }
        internal LocalNetworkForm(Preferences preferences)
            : base("Локальная сеть и IP",
                "Адреса и подсети для прямого подключения или VPN.",
                "НАСТРОЙКИ")
        {
            // The dialog works on a clone, so closing without confirming leaves the caller's
            // preferences untouched.
            Result = preferences.Clone();
            Caption("Локальная сеть", 28, 132, 504, 26, 11f,
                Theme.Text, true);
            var route = new ComboBox {
                Location = new Point(28, 165), Size = new Size(504, 30),
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "Маршрут локальной сети"
            };
            route.Items.AddRange(new object[] { "Напрямую", "Через VPN" });
            // Any stored value other than "vpn" shows the direct option.
            route.SelectedIndex = Result.LocalNetworkRoute == "vpn" ? 1 : 0;
            Controls.Add(route);
            Caption(
"10.x, 172.16–31.x, 192.168.x и IPv6 fc00::/7. Для доступа через VPN " +
"сервер должен иметь доступ к нужной сети.",
                28, 207, 504, 48, 9f, Theme.Muted, false);
            Caption("IP и подсети — напрямую", 28, 266, 504, 25, 11f,
                Theme.Text, true);
            TextBox direct = Input(299, Result.DirectIpRanges, "IP и подсети напрямую");
            Caption("IP и подсети — через VPN", 28, 405, 504, 25, 11f,
                Theme.Text, true);
            TextBox vpn = Input(438, Result.VpnIpRanges, "IP и подсети через VPN");
            Caption(
"По одному в строке: 192.168.1.10, 192.168.1.0/24, fd00::/8.\n" +
"Точная подсеть важнее широкой. Правила приложений и сайтов — выше IP. " +
"Адреса этого ПК и служебная локальная связь остаются напрямую.",
                28, 548, 504, 77, 9f, Theme.Muted, false);
            // Builds a fresh clone, then validates it, which also normalizes it. Result is set and
            // the dialog closes with OK only after that. A validation error shows its message and
            // keeps the dialog open.
            Footer("Готово", delegate
            {
                try
                {
                    Preferences next = Result.Clone();
                    next.LocalNetworkRoute = route.SelectedIndex == 1 ? "vpn" : "direct";
                    next.DirectIpRanges = Split(direct.Text);
                    next.VpnIpRanges = Split(vpn.Text);
                    IpRouting.Validate(next);
                    Result = next;
                    DialogResult = DialogResult.OK;
                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show(this, ex.Message, "VELSAFEN");
                }
            });
        }
        private TextBox Input(int y, List<string> values, string name)
        {
            // Values are shown one per line, and the text is capped at 12000 characters.
            var box = new TextBox {
                Location = new Point(28, y), Size = new Size(504, 94),
                Multiline = true, AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Theme.Surface,
                ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = name,
                Text = string.Join(Environment.NewLine, values), MaxLength = 12000
            };
            Controls.Add(box);
            return box;
        }
        internal static List<string> Split(string text)
        {
            return text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
