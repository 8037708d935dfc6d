// Stand-in for core/sing-box.exe and core/xray.exe: `run -c <config>`.
// Reads the config the program wrote, serves its inbounds (EngineNet.cs), routes by its rules and rule-set files,
// answers the clash API (sing-box only) and carries traffic "through a node" by binding sockets to the node's address.
// Exits when killed or when its parent process is gone.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VelsaFen.Stubs
{
    // One relayed connection or UDP destination as /connections lists it.
    sealed class Flow
    {
        public string Id = Guid.NewGuid().ToString();
        public string Inbound = "", InboundType = "", Network = "tcp", Host = "";
        public IPAddress Ip;
        public int Port;
        public IPEndPoint Source;
        public string[] Chains = new string[0];
        public string Rule = "";
        public DateTime Start = DateTime.UtcNow;
        public long Up, Down;
        public Action Close = () => { };
    }

    static partial class Engine
    {
        static readonly Dictionary<string, Dictionary<string, object>> outbounds = new Dictionary<string, Dictionary<string, object>>();
        static readonly ConcurrentDictionary<string, string> now = new ConcurrentDictionary<string, string>();
        static readonly List<Dictionary<string, object>> rules = new List<Dictionary<string, object>>();
        static readonly Dictionary<string, RuleSet> sets = new Dictionary<string, RuleSet>();
        internal static readonly ConcurrentDictionary<string, Flow> flows = new ConcurrentDictionary<string, Flow>();
        static readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string final = "", secret = "";

        public static int Run(string name, string[] args)
        {
            int c = Array.IndexOf(args, "-c");
            if (args.Length < 3 || args[0] != "run" || c < 0 || c + 1 >= args.Length) { Console.Error.WriteLine("usage: " + name + " run -c <config>"); return 2; }
            // Only the one file after the first -c is read here, while sing-box can merge several
            // -c files and -C directories.
            var config = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(args[c + 1]));
            WatchParent();
            try { if (name == "xray") LoadXray(config); else LoadSingBox(config); }
            catch (SocketException e) { Console.Error.WriteLine("FATAL[0000] start service: " + e.Message); return 1; }
            Console.WriteLine(name + " stand-in running: " + string.Join(", ", outbounds.Keys));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // Polls the parent every second: the engine ends with the program that started it.
        static void WatchParent()
        {
            int Parent() { string s = File.ReadAllText("/proc/self/stat"); return int.Parse(s.Substring(s.LastIndexOf(')') + 2).Split(' ')[1]); }
            if (!File.Exists("/proc/self/stat")) return;
            int first = Parent();
            new Thread(() => { while (true) { Thread.Sleep(1000); if (Parent() != first || !Directory.Exists("/proc/" + first)) Environment.Exit(0); } }) { IsBackground = true }.Start();
        }

        internal static string S(object o) => o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        internal static IEnumerable<object> L(object o) => o == null ? new object[0] : o is string || !(o is IEnumerable) ? new[] { o } : ((IEnumerable)o).Cast<object>();
        static Dictionary<string, object> D(object o) => o as Dictionary<string, object> ?? new Dictionary<string, object>();

        static void LoadSingBox(Dictionary<string, object> config)
        {
            foreach (var o in L(config.ContainsKey("outbounds") ? config["outbounds"] : null).Select(D))
            {
                outbounds[S(o["tag"])] = o;
                if (S(o["type"]) == "selector" || S(o["type"]) == "urltest") now[S(o["tag"])] = S(o.ContainsKey("default") ? o["default"] : L(o["outbounds"]).First());
            }
            var route = D(config.ContainsKey("route") ? config["route"] : null);
            foreach (var set in L(route.ContainsKey("rule_set") ? route["rule_set"] : null).Select(D)) sets[S(set["tag"])] = new RuleSet(set);
            rules.AddRange(L(route.ContainsKey("rules") ? route["rules"] : null).Select(D));
            // When route.final is missing, this stub takes the first outbound that is not a
            // selector, or "direct" if there is none, while sing-box takes the first outbound
            // whatever its type.
            final = S(route.ContainsKey("final") ? route["final"] : null) ?? outbounds.Keys.FirstOrDefault(t => S(outbounds[t]["type"]) != "selector") ?? "direct";
            if (!outbounds.ContainsKey("direct") && final == "direct") outbounds["direct"] = new Dictionary<string, object> { ["type"] = "direct", ["tag"] = "direct" };
            foreach (var i in L(config.ContainsKey("inbounds") ? config["inbounds"] : null).Select(D))
            {
                string type = S(i["type"]), tag = S(i.ContainsKey("tag") ? i["tag"] : type);
                if (!i.ContainsKey("listen_port")) continue;   // tun: accepted and ignored, no device is made
                var at = new IPEndPoint(IPAddress.Parse(S(i.ContainsKey("listen") ? i["listen"] : "127.0.0.1")), Convert.ToInt32(i["listen_port"]));
                var users = L(i.ContainsKey("users") ? i["users"] : null).Select(D).ToDictionary(u => S(u["username"]), u => S(u["password"]));
                if (type == "mixed" || type == "socks" || type == "http") Listen(tag, type, at, users);
                else if (type == "direct") ServeDns(tag, at);
            }
            var clash = D(D(config.ContainsKey("experimental") ? config["experimental"] : null).TryGetValue("clash_api", out var api) ? api : null);
            if (clash.ContainsKey("external_controller"))
            {
                secret = S(clash.ContainsKey("secret") ? clash["secret"] : "") ?? "";
                string ec = S(clash["external_controller"]);
                ServeApi(new IPEndPoint(IPAddress.Parse(ec.Substring(0, ec.LastIndexOf(':'))), int.Parse(ec.Substring(ec.LastIndexOf(':') + 1))));
            }
        }

        // Xray: one socks inbound (which also serves HTTP proxy requests) and one vless outbound to vnext.
        static void LoadXray(Dictionary<string, object> config)
        {
            foreach (var h in D(D(config.ContainsKey("dns") ? config["dns"] : null).TryGetValue("hosts", out var hs) ? hs : null)) hosts[h.Key] = S(L(h.Value).First());
            // Only the first outbound and its first vnext server are read, and inbound settings
            // other than accounts are left out, while xray serves every outbound. xray's routing
            // section is never read: final is always "proxy", so all traffic goes to that one
            // outbound.
            var vnext = D(L(D(D(L(config["outbounds"]).First())["settings"])["vnext"]).First());
            outbounds["proxy"] = new Dictionary<string, object> { ["type"] = "vless", ["tag"] = "proxy", ["server"] = vnext["address"], ["server_port"] = vnext["port"] };
            final = "proxy";
            foreach (var i in L(config["inbounds"]).Select(D))
            {
                var settings = D(i.ContainsKey("settings") ? i["settings"] : null);
                var users = L(settings.ContainsKey("accounts") ? settings["accounts"] : null).Select(D).ToDictionary(u => S(u["user"]), u => S(u["pass"]));
                Listen(S(i.ContainsKey("tag") ? i["tag"] : "socks"), "mixed", new IPEndPoint(IPAddress.Parse(S(i.ContainsKey("listen") ? i["listen"] : "127.0.0.1")), Convert.ToInt32(i["port"])), users);
            }
        }

        // The outbound path of a route target: the final outbound first, then the selectors that led to it.
        internal static string[] Chain(string tag)
        {
            var chain = new List<string>();
            while (tag != null && now.TryGetValue(tag, out var next) && chain.Count < 8) { chain.Insert(0, tag); tag = next; }
            chain.Insert(0, tag);
            return chain.ToArray();
        }

        internal static Dictionary<string, object> Outbound(string tag) => tag != null && outbounds.TryGetValue(tag, out var o) ? o : new Dictionary<string, object> { ["type"] = tag == "direct" ? "direct" : "block", ["tag"] = tag ?? "" };

        // Walks the route rules in order; returns the outbound tag ("" = reject) and sets the flow's chains and rule.
        internal static string Route(Flow f)
        {
            foreach (var r in rules)
            {
                if (!Match(r, f)) continue;
                string action = S(r.TryGetValue("action", out var a) ? a : "route");
                if (action == "resolve" && f.Ip == null) f.Ip = Resolve(f.Host);
                if (action == "route" || action == "reject")
                {
                    string tag = action == "route" ? S(r["outbound"]) : "";
                    f.Rule = string.Join(" ", r.Where(p => !new[] { "action", "outbound" }.Contains(p.Key)).Select(p => p.Key + "=[" + string.Join(" ", L(p.Value).Select(S)) + "]")) + " => " + (action == "route" ? "route(" + tag + ")" : "reject");
                    f.Chains = tag == "" ? new string[0] : Chain(tag);
                    return tag;
                }
                // sniff, hijack-dns and the other actions pass on to the next rule
            }
            f.Rule = "final";
            f.Chains = Chain(final);
            return final;
        }

        static readonly string[] notConditions = { "action", "outbound", "server", "strategy", "sniffer", "timeout", "invert", "type", "mode", "rules", "rcode", "override_address", "override_port", "method", "no_drop" };
        static readonly string[] addressItems = { "domain", "domain_suffix", "domain_keyword", "domain_regex", "ip_cidr", "ip_is_private" };

        // sing-box's rule: the address items are or-ed together, every other item and-ed, "invert" flips the result.
        internal static bool Match(Dictionary<string, object> r, Flow f)
        {
            bool result;
            if (S(r.TryGetValue("type", out var t) ? t : null) == "logical")
            {
                var subs = L(r["rules"]).Select(D);
                result = S(r["mode"]) == "or" ? subs.Any(x => Match(x, f)) : subs.All(x => Match(x, f));
            }
            else
            {
                var items = r.Where(p => !notConditions.Contains(p.Key)).ToList();
                var address = items.Where(p => addressItems.Contains(p.Key)).ToList();
                result = (address.Count == 0 || address.Any(p => Item(p.Key, p.Value, f))) && items.Where(p => !addressItems.Contains(p.Key)).All(p => Item(p.Key, p.Value, f));
            }
            return r.TryGetValue("invert", out var inv) && inv is bool b && b ? !result : result;
        }

        static bool Item(string key, object value, Flow f)
        {
            var values = L(value).Select(S).ToList();
            string host = (f.Host ?? "").ToLowerInvariant();
            switch (key)
            {
                case "inbound": return values.Contains(f.Inbound);
                case "network": return values.Contains(f.Network);
                case "port": return values.Contains(f.Port.ToString(CultureInfo.InvariantCulture));
                case "domain": return host != "" && values.Any(v => v.ToLowerInvariant() == host);
                case "domain_suffix": return host != "" && values.Select(v => v.ToLowerInvariant()).Any(v => v.StartsWith(".") ? host.EndsWith(v) : host == v || host.EndsWith("." + v));
                case "domain_keyword": return host != "" && values.Any(v => host.Contains(v.ToLowerInvariant()));
                case "domain_regex": return host != "" && values.Any(v => Regex.IsMatch(host, v));
                case "ip_cidr": return f.Ip != null && values.Any(v => InCidr(f.Ip, v));
                case "source_ip_cidr": return f.Source != null && values.Any(v => InCidr(f.Source.Address, v));
                case "ip_is_private": return f.Ip != null && Private(f.Ip) == (value is bool p && p);
                case "rule_set": return values.Any(v => sets.TryGetValue(v, out var set) && set.Rules().Any(x => Match(x, f)));
                case "process_path_regex": return values.Any(v => Regex.IsMatch("", v)); // no process is known: processPath ""
                case "process_path": case "process_name": return values.Contains("");
                default: return false;
            }
        }

        static bool Private(IPAddress ip) => new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8", "169.254.0.0/16", "fc00::/7", "fe80::/10", "::1/128" }.Any(c => InCidr(ip, c));

        internal static bool InCidr(IPAddress ip, string cidr)
        {
            int slash = cidr.IndexOf('/');
            if (!IPAddress.TryParse(slash < 0 ? cidr : cidr.Substring(0, slash), out var net)) return false;
            byte[] a = ip.GetAddressBytes(), n = net.GetAddressBytes();
            if (a.Length != n.Length) return false;
            int bits = slash < 0 ? a.Length * 8 : int.Parse(cidr.Substring(slash + 1));
            for (int i = 0; i < a.Length; i++)
            {
                int take = Math.Max(0, Math.Min(8, bits - i * 8));
                int mask = take == 0 ? 0 : 0xFF << (8 - take) & 0xFF;
                if ((a[i] & mask) != (n[i] & mask)) return false;
            }
            return true;
        }

        // A name through the namespace's resolver (its hosts file, then 1.1.1.1); IPv4 first. xray's dns.hosts first.
        internal static IPAddress Resolve(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            if (hosts.TryGetValue(host, out var mapped)) host = mapped;
            if (IPAddress.TryParse(host, out var ip)) return ip;
            try { var all = Dns.GetHostAddresses(host); return all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault(); }
            catch (SocketException) { return null; }
        }

        // A rule-set file (local, source format) read again whenever its text changes; or inline rules.
        sealed class RuleSet
        {
            readonly string path;
            string text;
            DateTime checkedAt;
            List<Dictionary<string, object>> parsed = new List<Dictionary<string, object>>();

            public RuleSet(Dictionary<string, object> set)
            {
                // Only inline rules or a local rule-set file in source (JSON) format are read,
                // while sing-box also reads binary rule-sets and downloads remote ones.
                if (set.ContainsKey("rules")) parsed = L(set["rules"]).Select(D).ToList();
                else path = S(set["path"]);
            }

            public List<Dictionary<string, object>> Rules()
            {
                lock (this)
                {
                    if (path == null || (DateTime.UtcNow - checkedAt).TotalMilliseconds < 200) return parsed;
                    checkedAt = DateTime.UtcNow;
                    try
                    {
                        string now = File.ReadAllText(path);
                        if (now != text) { parsed = L(D(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(now))["rules"]).Select(D).ToList(); text = now; }
                    }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                    return parsed;
                }
            }
        }

        // The clash API: /version, /proxies/{name}[/delay], /connections, behind the Bearer secret. Keeps connections alive.
        static void ServeApi(IPEndPoint at)
        {
            Accept(Bind(at), s =>
            {
                using (var stream = new NetworkStream(s, true))
                    while (true)
                    {
                        var head = ReadHead(stream, -1);
                        if (head == null) return;
                        int length = int.TryParse(Header(head, "Content-Length"), out var n) ? n : 0;
                        byte[] body = ReadExactly(stream, length);
                        string[] line = head[0].Split(' ');
                        int status; object reply;
                        if (secret != "" && Header(head, "Authorization") != "Bearer " + secret) { status = 401; reply = new { message = "Unauthorized" }; }
                        else Api(line[0], line.Length > 1 ? line[1] : "/", Encoding.UTF8.GetString(body), out status, out reply);
                        byte[] text = reply == null ? new byte[0] : Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(reply));
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status < 300 ? "OK" : "Error") + "\r\nContent-Type: application/json\r\nContent-Length: " + text.Length + "\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                        stream.Write(text, 0, text.Length);
                    }
            });
        }

        static void Api(string method, string target, string body, out int status, out object reply)
        {
            string path = target.Split('?')[0], query = target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "";
            string Arg(string name) => query.Split('&').Where(p => p.StartsWith(name + "=")).Select(p => Uri.UnescapeDataString(p.Substring(name.Length + 1))).FirstOrDefault();
            string[] parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            status = 200; reply = null;
            // The version string is fixed, unlike sing-box, which reports its own version.
            if (path == "/version") reply = new { version = "sing-box stand-in", premium = false, meta = true };
            else if (path == "/connections" && method == "GET")
                reply = new Dictionary<string, object>
                {
                    ["downloadTotal"] = flows.Values.Sum(f => f.Down), ["uploadTotal"] = flows.Values.Sum(f => f.Up), ["memory"] = 0,
                    ["connections"] = flows.Values.OrderBy(f => f.Start).Select(f => new Dictionary<string, object>
                    {
                        ["id"] = f.Id, ["upload"] = f.Up, ["download"] = f.Down, ["start"] = f.Start.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        ["chains"] = f.Chains, ["rule"] = f.Rule, ["rulePayload"] = "",
                        ["metadata"] = new Dictionary<string, object>
                        {
                            ["network"] = f.Network, ["type"] = f.InboundType + "/" + f.Inbound, ["sourceIP"] = f.Source?.Address.ToString() ?? "", ["sourcePort"] = f.Source?.Port.ToString() ?? "",
                            ["destinationIP"] = f.Ip?.ToString() ?? "", ["destinationPort"] = f.Port.ToString(), ["host"] = f.Host ?? "", ["dnsMode"] = "normal", ["processPath"] = ""
                        }
                    }).ToArray()
                };
            else if (parts.Length == 2 && parts[0] == "proxies" && outbounds.ContainsKey(parts[1]))
            {
                var o = outbounds[parts[1]];
                bool selector = now.ContainsKey(parts[1]);
                if (method == "PUT")
                {
                    string name = S(D(new JavaScriptSerializer().DeserializeObject(body)).TryGetValue("name", out var v) ? v : null);
                    if (!selector || !L(o["outbounds"]).Select(S).Contains(name)) { status = 400; reply = new { message = "Selector update error: not found" }; return; }
                    if (now[parts[1]] != name && o.TryGetValue("interrupt_exist_connections", out var cut) && cut is bool b && b)
                        foreach (var f in flows.Values.Where(f => f.Chains.Contains(parts[1]))) f.Close();
                    now[parts[1]] = name;
                    status = 204;
                }
                else reply = new Dictionary<string, object> { ["name"] = parts[1], ["type"] = selector ? "Selector" : S(o["type"]), ["now"] = selector ? now[parts[1]] : "", ["all"] = selector ? L(o["outbounds"]).Select(S).ToArray() : new string[0], ["history"] = new object[0] };
            }
            else if (parts.Length == 3 && parts[0] == "proxies" && parts[2] == "delay" && outbounds.ContainsKey(parts[1]))
            {
                int timeout = int.TryParse(Arg("timeout"), out var ms) ? ms : 5000;
                var watch = Stopwatch.StartNew();
                var probe = Task.Factory.StartNew(() => Fetch(Chain(parts[1])[0], new Uri(Arg("url") ?? "https://www.gstatic.com/generate_204")), TaskCreationOptions.LongRunning);
                try { probe.Wait(timeout); } catch (AggregateException) { }
                if (!probe.IsCompleted) { status = 504; reply = new { message = "Timeout" }; }
                else if (probe.IsFaulted || probe.Result <= 0) { status = 503; reply = new { message = "An error occurred in the delay test: " + probe.Exception?.GetBaseException().Message }; }
                else reply = new { delay = Math.Max(1, (int)watch.ElapsedMilliseconds) };
            }
            else { status = 404; reply = new { message = "Resource not found" }; }
        }

        // GET url through the named outbound (TLS for https, with the system's trust); returns the HTTP status.
        static int Fetch(string tag, Uri url)
        {
            var f = new Flow { Inbound = "", Host = IPAddress.TryParse(url.Host, out _) ? "" : url.Host, Ip = IPAddress.TryParse(url.Host, out var ip) ? ip : null, Port = url.Port };
            using (var socket = Dial(Outbound(tag), f))
            {
                socket.ReceiveTimeout = 15000;
                Stream stream = new NetworkStream(socket, false);
                if (url.Scheme == "https")
                {
                    var tls = new SslStream(stream, false);
                    // Only TLS 1.2 is offered, while sing-box's Go TLS client also negotiates TLS
                    // 1.3.
                    tls.AuthenticateAsClient(url.Host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                    stream = tls;
                }
                byte[] get = Encoding.ASCII.GetBytes("GET " + url.PathAndQuery + " HTTP/1.1\r\nHost: " + url.Host + "\r\nUser-Agent: sing-box\r\nConnection: close\r\n\r\n");
                stream.Write(get, 0, get.Length);
                var head = ReadHead(stream, -1);
                stream.Dispose();
                return head == null ? 0 : int.Parse(head[0].Split(' ')[1]);
            }
        }
    }
}
