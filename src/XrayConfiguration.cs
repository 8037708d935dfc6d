/*
 * Turns a chosen node's outbound settings into a local tunnel configuration: a password-protected
 * SOCKS listener on the loopback address feeding a single VLESS outbound. At startup, candidate
 * nodes are measured with at most four in flight, either through a supplied measurement or through
 * a short-lived probe core, and each result is written to the node history. Preferred nodes from
 * the history are tried first, then the remaining eligible ones, and the history is saved however
 * the selection ends. It also holds the build version, project links and the activity and recovery
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen
{
    /// <summary>
    /// Builds the Xray JSON configuration for a sing-box-style node dictionary.
    /// </summary>
    static class XrayConfiguration
    {
        /// <summary>
        /// Returns null for anything that isn't a string-keyed object dictionary, so a missing
        /// section can be passed on and Text and Number fall back.
        /// </summary>
        static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Falls back only when the map is null, the key is absent or its value is null; an empty
        /// string present in the map comes back empty, not as the fallback.
        /// </summary>
        static string Text(Dictionary<string, object> map, string key, string fallback = "")
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value);
        }

        /// <summary>
        /// A missing key yields 0, which Build rejects as a port below 1; a present value that
        /// isn't numeric makes Convert.ToInt32 throw.
        /// </summary>
        static int Number(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value)) return 0;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Requires server, server_port and uuid in the outbound and throws
        /// InvalidOperationException otherwise; the transport and tls sections are optional and
        /// default to plain TCP with no security layer.
        /// </summary>
        internal static Dictionary<string, object> Build(Node node, int port, string password)
        {
            if (node == null || node.Outbound == null) throw new InvalidOperationException("Выбранный сервер не содержит VLESS-конфигурацию.");
            var o = node.Outbound;
            string server = Text(o, "server"), uuid = Text(o, "uuid");
            int portNumber = Number(o, "server_port");
            if (string.IsNullOrWhiteSpace(server) || portNumber < 1 || string.IsNullOrWhiteSpace(uuid))
                throw new InvalidOperationException("В выбранном сервере отсутствуют адрес, порт или идентификатор VLESS.");

            var user = Json.Obj("id", uuid, "encryption", "none");
            var flow = Text(o, "flow");
            // Flow is added only when non-blank, so other nodes get a user entry with just id and
            // encryption.
            if (!string.IsNullOrWhiteSpace(flow)) user["flow"] = flow;

            var stream = Json.Obj("network", "tcp");
            var transport = Map(o.ContainsKey("transport") ? o["transport"] : null);
            var type = Text(transport, "type", "tcp");
            // Only "raw" is renamed; any other unrecognised type is passed through as the network
            // name with no settings block.
            if (type == "raw") type = "tcp";
            stream["network"] = type;
            if (type == "ws")
            {
                var ws = Json.Obj("path", Text(transport, "path", "/"));
                var headers = Map(transport != null && transport.ContainsKey("headers") ? transport["headers"] : null);
                // Headers are copied only when present and non-empty.
                if (headers != null && headers.Count > 0) ws["headers"] = headers;
                stream["wsSettings"] = ws;
            }
            else if (type == "grpc")
                stream["grpcSettings"] = Json.Obj("serviceName", Text(transport, "service_name"));
            else if (type == "httpupgrade")
                stream["httpupgradeSettings"] = Json.Obj("path", Text(transport, "path", "/"), "host", Text(transport, "host"));

            var tls = Map(o.ContainsKey("tls") ? o["tls"] : null);
            // Compares the text form, so a boolean true, which converts to "True", and the string
            // "true" both enable TLS.
            var tlsEnabled = tls != null && string.Equals(Text(tls, "enabled"), "True", StringComparison.OrdinalIgnoreCase);
            if (tlsEnabled)
            {
                // Without a server_name key the server address is used; an empty server_name stays
                // empty.
                var tlsSettings = Json.Obj("serverName", Text(tls, "server_name", server));
                var utls = Map(tls.ContainsKey("utls") ? tls["utls"] : null);
                var fingerprint = Text(utls, "fingerprint");
                if (!string.IsNullOrWhiteSpace(fingerprint)) tlsSettings["fingerprint"] = fingerprint;
                var reality = Map(tls.ContainsKey("reality") ? tls["reality"] : null);
                if (reality != null && string.Equals(Text(reality, "enabled"), "True", StringComparison.OrdinalIgnoreCase))
                {
                    tlsSettings["publicKey"] = Text(reality, "public_key");
                    tlsSettings["shortId"] = Text(reality, "short_id");
                    stream["security"] = "reality";
                    // REALITY reuses the same settings object, adds publicKey and shortId, and
                    // files it under realitySettings instead of tlsSettings.
                    stream["realitySettings"] = tlsSettings;
                }
                else
                {
                    stream["security"] = "tls";
                    stream["tlsSettings"] = tlsSettings;
                }
            }

            var outbound = Json.Obj("protocol", "vless",
                "settings", Json.Obj("vnext", new[] { Json.Obj("address", server, "port", portNumber,
                    "users", new[] { user }) }),
                "streamSettings", stream);
            return Json.Obj(
                "log", Json.Obj("loglevel", "warning"),
                "inbounds", new[] { Json.Obj("listen", "127.0.0.1", "port", port, "protocol", "socks",
                    "settings", Json.Obj("auth", "password",
                        "accounts", new[] { Json.Obj("user", "velsafen", "pass", password), },
                        "udp", true)) },
                "outbounds", new[] { outbound },
                "routing", Json.Obj("domainStrategy", "AsIs", "rules", new object[0]));
        }
    }

    static class XrayStartupSelection
    {
        /// <summary>Bounds concurrent node measurements.</summary>
        static readonly SemaphoreSlim probeSlots = new SemaphoreSlim(4);

        /// <summary>
        /// Measures a node through the supplied measurement, or through a transient Xray process.
        /// </summary>
        internal static async Task<Measurement> MeasureNode(Subscription sub, Node node, string dns, CancellationToken token, Func<Node, CancellationToken, Task<int?>> measure = null)
        {
            // The slots are shared by every caller in the process, so no more than four
            // measurements run at once; a cancelled wait throws before the try, so no untaken slot
            // is released.
            await probeSlots.WaitAsync(token);
            try
            {
                if (measure != null)
                {
                    var measurement = await TunnelSampling.Measure(node.Tag, ct => measure(node, ct), token);
                    // The load penalty is looked up by the outbound's server address and attached
                    // only to a non-null result.
                    if (measurement != null) measurement.LoadPenalty = BotAccess.Shared.NodePenalty(Convert.ToString(node.Outbound["server"]));
                    return measurement;
                }
                // Without a supplied measurement, a probe core is started for this node alone and
                // disposed when the measurement returns or throws, before the slot is freed.
                using (var core = new Core("probe", true))
                {
                    await core.Start(sub, node.Tag, false, dns, token);
                    var measurement = await core.MeasureNode(node.Tag, token, 2500);
                    if (measurement != null) measurement.LoadPenalty = BotAccess.Shared.NodePenalty(Convert.ToString(node.Outbound["server"]));
                    return measurement;
                }
            }
            finally { probeSlots.Release(); }
        }

        /// <summary>
        /// Selects an Xray startup candidate only after its full measured path passes a tunnel probe.
        /// </summary>
        internal static async Task<Measurement> Choose(
            Subscription sub,
            string dns,
            CancellationToken token,
            NodeHistory history = null,
            Func<Node, CancellationToken, Task<int?>> measure = null)
        {
            // This second limit of four belongs to one selection and is disposed with it; each
            // validated call still also passes through the shared limit in MeasureNode.
            using (var slots = new SemaphoreSlim(4))
            {
                Func<string, CancellationToken, Task<Measurement>> validated = async (tag, ct) =>
                {
                    await slots.WaitAsync(ct);
                    try
                    {
                        var node = sub.Nodes.First(n => n.Tag == tag);
                        Measurement measurement = null;
                        try
                        {
                            measurement = await MeasureNode(sub, node, dns, ct, measure);
                            // Checking cancellation here keeps results that arrive after
                            // cancellation out of the history.
                            ct.ThrowIfCancellationRequested();
                            if (history != null)
                            {
                                history.Record(tag, measurement, DateTime.UtcNow, false);
                                history.Adjust(measurement, DateTime.UtcNow);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception exception)
                        {
                            // An exception raised once cancellation is requested is turned into
                            // cancellation instead of being recorded as a failed node.
                            ct.ThrowIfCancellationRequested();
                            AppLog.Write("Автовыбор", "Не удалось проверить кандидата через Xray: " + exception.GetType().Name);
                            // A failure is recorded as a null measurement, and null is returned so
                            // the selection can move on to other candidates.
                            if (history != null) history.Record(tag, null, DateTime.UtcNow, false);
                            measurement = null;
                        }
                        return measurement;
                    }
                    finally { slots.Release(); }
                };
                try
                {
                    // Without history every node is ranked in subscription order and nothing is
                    // preferred; with history, Eligible decides which tags take part.
                    var ranking = history == null ? sub.Nodes.Select(n => n.Tag).ToArray() : history.Eligible(sub.Nodes.Select(n => n.Tag), DateTime.UtcNow);
                    var preferred = history == null ? new string[0] : history.Preferred(ranking, DateTime.UtcNow);
                    // Example: with ranking A, B, C and preferred B, only B is tried first; if
                    // that yields null, A and C are tried. An empty preferred list skips the first
                    // pass.
                    var selected = preferred.Length == 0 ? null : await StartupSelection.Choose(preferred, null, validated, token, 450);
                    // Otherwise fall back to the rest of the eligible ranking.
                    return selected ?? await StartupSelection.Choose(ranking.Except(preferred), null, validated, token, 450);
                }
                finally
                {
                    // Saving in finally keeps recorded results even when selection is cancelled or
                    // throws.
                    if (history != null) history.Save();
                }
            }
        }
    }

    /// <summary>
    /// Absent is the default value, so an unset BoostGameActivity reads as Absent.
    /// </summary>
    enum BoostGameActivity
    {
        Absent,
        SteamRunning,
        Executable
    }

    public static class BuildInfo
    {
        /// <summary>
        /// As a public const, the value is copied into any referencing assembly when that assembly
        /// is compiled.
        /// </summary>
        public const string Version = "2.5.13";
    }

    static class ProjectLinks
    {
        /// <summary>Telegram news channel.</summary>
        internal const string News = "https://t.me/example_news";
        internal const string Installer = "https://downloads.example/download";
    }

#if REPEAT
    /// <summary>
    /// Unconfirmed is the default value, so an unassigned cause reads as Unconfirmed.
    /// </summary>
    enum RecoveryCause
    {
        Unconfirmed,
        Offline,
        Router,
        Worker,
        Dns,
        Server
    }
#endif
}
