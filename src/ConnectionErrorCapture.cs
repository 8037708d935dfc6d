/*
 * Reads sing-box and Xray log lines and picks out the connections that failed. A failure line
 * gives a short detail naming the destination that could not be reached (a domain or an address
 * with its port); other lines give null. Lines that only open a connection are remembered per core
 * and connection id, so a later failure of that connection that names no destination still gets
 * one. LastScope tells whether the last failed destination was on this computer or its network
 * ("local"), elsewhere ("remote") or unknown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace VelsaFen
{
    internal sealed class ConnectionErrorCapture
    {
        /// <summary>Connection ids per core are kept for the last 256 connections only.</summary>
        const int Remembered = 256;
        static readonly Regex failure = new Regex("connection refused|refused|timed? ?out|deadline exceeded|no such host|lookup .* (?:failed|no such)|dns: .*failed|connection reset|network is unreachable|no route to host|handshake|unexpected EOF|failed to (?:dial|connect|process outbound|find an available destination)|open outbound connection|all retry attempts failed|certificate", RegexOptions.IgnoreCase);
        /// <summary>Closing or cancelling a connection on purpose is no failure.</summary>
        static readonly Regex benign = new Regex("context canceled|use of closed network connection|operation was canceled|connection closed|io: read/write on closed pipe", RegexOptions.IgnoreCase);
        /// <summary>sing-box writes "[id 12ms]" and Xray "[id]" after the level.</summary>
        static readonly Regex connection = new Regex("\\[(\\d{3,})(?:\\s[^\\]]*)?\\]");
        static readonly Regex[] destinations =
        {
            new Regex("(?:(?:in|out)bound (?:packet )?connection to|(?:TCP|UDP) Connect request to|request to|tunneling request to)\\s+(?:tcp:|udp:)?(\\S+?:\\d{1,5})\\b", RegexOptions.IgnoreCase),
            new Regex("dial (?:tcp|udp)[46]? (\\S+?:\\d{1,5}):", RegexOptions.IgnoreCase),
            new Regex("lookup ([A-Za-z0-9.-]+\\.[A-Za-z]{2,})", RegexOptions.IgnoreCase),
            new Regex("(?:accepted|to) (?:tcp|udp):(\\S+?:\\d{1,5})\\b", RegexOptions.IgnoreCase)
        };
        readonly Dictionary<string, string> opened = new Dictionary<string, string>();
        readonly Queue<string> order = new Queue<string>();

        internal string LastScope { get; private set; }

        internal ConnectionErrorCapture() { LastScope = "unknown"; }

        internal string Observe(string source, string raw, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var id = connection.Match(raw);
            string key = id.Success ? (source ?? "") + "|" + id.Groups[1].Value : null;
            string destination = Destination(raw);
            if (!failure.IsMatch(raw) || benign.IsMatch(raw))
            {
                if (key != null && destination != null) Remember(key, destination);
                return null;
            }
            // The destination the connection was opened for names it better than the address its
            // core dialled, which may be the VPN server.
            string known = null;
            if (key != null && opened.TryGetValue(key, out known)) destination = known;
            LastScope = Scope(destination);
            return destination ?? "unknown";
        }

        static string Destination(string raw)
        {
            foreach (var pattern in destinations)
            {
                var match = pattern.Match(raw);
                if (match.Success) return match.Groups[1].Value.Trim('[', ']', '"', '\'', ',');
            }
            return null;
        }

        void Remember(string key, string destination)
        {
            if (!opened.ContainsKey(key)) { order.Enqueue(key); if (order.Count > Remembered) opened.Remove(order.Dequeue()); }
            opened[key] = destination;
        }

        /// <summary>
        /// Loopback, private, link-local and carrier-grade addresses and "localhost" count as
        /// local; any other named destination as remote.
        /// </summary>
        static string Scope(string destination)
        {
            if (destination == null) return "unknown";
            string host = destination;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon) host = host.Substring(0, colon);
            else if (host.StartsWith("[") && host.Contains("]:")) host = host.Substring(1, host.IndexOf("]:") - 1);
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return "local";
            IPAddress address;
            if (!IPAddress.TryParse(host, out address)) return "remote";
            if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal) return "local";
            byte[] b = address.GetAddressBytes();
            if (b.Length == 4 && (b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] < 128))) return "local";
            if (b.Length == 16 && (b[0] & 0xfe) == 0xfc) return "local";
            return "remote";
        }
    }
}
