/*
 * Gathers the timing constants and decision helpers that keep a tunnel stable. They choose which
 * server tags to rank, check whether a refreshed subscription still has the current server, keep
 * tags across a refresh, and build keys that detect network or profile changes. Classify picks a
 * failure cause, and RecreateRouter and RecreateWorker map that cause to a restart. RecoveryBudget
 * limits how often repairs run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VelsaFen {
    internal static class ConnectionStability {
        internal static readonly TimeSpan HealthInterval = TimeSpan.FromSeconds(15);
        internal static readonly TimeSpan RankingInterval = TimeSpan.FromMinutes(3);
        internal static readonly TimeSpan FailureConfirmationWindow = TimeSpan.FromMinutes(2);
        internal const int FailureConfirmationCount = 4;

        /// <summary>
        /// The challenger comes first if it is among the alternatives, then at most one more in
        /// round-robin order from cursor, then current. With alternatives a,b,c, challenger c and
        /// cursor 1, the sequence c,b,c,a dedupes to c,b, giving c,b,current.
        /// </summary>
        internal static string[] RankingTags(string current, string[] alternatives, string challenger, int cursor) {
            if (alternatives.Length == 0) return new[] { current };
            var sample = alternatives.Where(t => t == challenger).Concat(Enumerable.Range(0, alternatives.Length).Select(i => alternatives[(cursor + i) % alternatives.Length])).Distinct().Take(2);
            return sample.Concat(new[] { current }).ToArray();
        }

        internal static bool CurrentUnchanged(Node current, Subscription refreshed) {
            return current != null && refreshed.Nodes.Any(n => ServerChoice.Key(n) == ServerChoice.Key(current));
        }

        /// <summary>
        /// Servers whose key matches an old node keep the old tag, and new ones get "updated-" plus
        /// their key. The tag is set both inside the outbound and on the Node, so the two agree.
        /// </summary>
        internal static Subscription PreserveTags(Subscription refreshed, Subscription previous) {
            var result = new Subscription { Excluded = refreshed.Excluded, Unsupported = refreshed.Unsupported };
            foreach (var node in refreshed.Nodes) {
                var key = ServerChoice.Key(node);
                var old = previous.Nodes.FirstOrDefault(p => ServerChoice.Key(p) == key);
                var outbound = Json.Read(Json.Write(node.Outbound));
                var tag = old == null ? "updated-" + key : old.Tag;
                outbound["tag"] = tag;
                result.Nodes.Add(new Node { Name = node.Name, Tag = tag, Outbound = outbound });
            }
            return result;
        }

        /// <summary>
        /// Only the interface's IPv4 addresses are included, while gateways and DNS servers of both
        /// families are. Each list is sorted, so enumeration order does not change the key.
        /// </summary>
        internal static string InterfaceKey(string id, IEnumerable<IPAddress> addresses, IEnumerable<IPAddress> gateways, IEnumerable<IPAddress> dns) {
            return id + ":" + string.Join(",", addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).OrderBy(a => a)) + ":"
                + string.Join(",", gateways.Select(a => a.ToString()).OrderBy(a => a)) + ":" + string.Join(",", dns.Select(a => a.ToString()).OrderBy(a => a));
        }

        internal static string ProfileKey(Subscription sub) {
            // Each outbound is serialized without its tag and with its keys sorted, and the lines
            // are sorted ordinally. The key therefore ignores tags and node order.
            return string.Join("\n", sub.Nodes.Select(n => Json.Write(n.Outbound.Where(p => p.Key != "tag").OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value))).OrderBy(s => s, StringComparer.Ordinal));
        }
    }

    internal enum RecoveryCause { None, Offline, Server, Router, Worker, Dns, Unconfirmed }

    internal static class RecoveryDecision {
        internal static bool RecreateRouter(RecoveryCause cause) { return cause == RecoveryCause.Router; }
        internal static bool RecreateWorker(RecoveryCause cause) { return cause == RecoveryCause.Server || cause == RecoveryCause.Worker || cause == RecoveryCause.Dns; }
        /// <summary>
        /// Checks run in priority order: a down router or worker comes first, then no network.
        /// Fewer than two failures stay Unconfirmed. A responding worker with a silent DNS means
        /// Dns. A responding worker, or a failed direct check, stays Unconfirmed, so Server needs a
        /// silent worker while direct works.
        /// </summary>
        internal static RecoveryCause Classify(bool network, bool router, bool worker, bool direct, bool workerResponded, bool dnsResponded, int failures) {
            if (!router) return RecoveryCause.Router;
            if (!worker) return RecoveryCause.Worker;
            if (!network) return RecoveryCause.Offline;
            if (failures < 2) return RecoveryCause.Unconfirmed;
            if (workerResponded && !dnsResponded) return RecoveryCause.Dns;
            if (workerResponded) return RecoveryCause.Unconfirmed;
            if (!direct) return RecoveryCause.Unconfirmed;
            return RecoveryCause.Server;
        }
    }

    internal sealed class RecoveryBudget {
        /// <summary>
        /// Holds the times of accepted repairs, oldest first. Entries ten minutes old are dropped
        /// before each check, and refused calls are not recorded. With repairs at minutes 0, 2 and
        /// 4, a call at 9 is refused, but at 10 the first expires and the repair is allowed.
        /// </summary>
        private readonly Queue<DateTime> attempts = new Queue<DateTime>();
        internal bool TryRepair(DateTime now) {
            while (attempts.Count > 0 && now - attempts.Peek() >= TimeSpan.FromMinutes(10)) attempts.Dequeue();
            if (attempts.Count >= 3) return false;
            attempts.Enqueue(now);
            return true;
        }
    }
}
