/*
 * Rebuilds lost data packets from XOR parity pairs and tracks the round-trip health of a network
 * path. PacketPairs groups an odd sequence with the next even one. It builds a parity packet once
 * both halves are present, or recovers the missing half once a parity packet and one half are
 * present. PathHealth smooths reply times and also decides whether the mobile reserve should carry
 * traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace VelsaFen
{
    internal sealed class RepairPacket { internal ulong Sequence; internal byte[] Body; internal bool Parity; }
    internal sealed class PacketPairs
    {
        /// <summary>
        /// Milliseconds from the Stopwatch counter; multiplying before dividing keeps sub-tick
        /// precision.
        /// </summary>
        internal static long Now { get { return System.Diagnostics.Stopwatch.GetTimestamp() * 1000L / System.Diagnostics.Stopwatch.Frequency; } }
        private sealed class Group { internal long At; internal byte[] Odd, Even, Repair; }
        private readonly Dictionary<ulong, Group> groups = new Dictionary<ulong, Group>();
        /// <summary>
        /// Returns a new parity packet, a recovered data packet, or null when there is nothing to
        /// emit yet. Groups are keyed by the odd sequence, so 7 and 8 share group 7.
        /// </summary>
        internal RepairPacket Add(ulong seq, byte[] body, bool repair, long now)
        {
            if (seq == 0 || body.Length > (repair ? 964 : 960)) return null;
            var id = repair || seq % 2 == 1 ? seq : seq - 1;
            if (id % 2 != 1) return null;
            // A repair body is a 4-byte header holding two 2-byte lengths (odd, then even),
            // followed by the XOR of both bodies padded to the longer length.
            if (repair && (body.Length < 4 || body.Length - 4 != Math.Max((int)MultipathWire.Get(body, 0, 2), (int)MultipathWire.Get(body, 2, 2)))) return null;
            foreach (var old in groups.Where(p => now - p.Value.At > 180).Select(p => p.Key).ToArray()) groups.Remove(old);
            // At most four groups are held; the oldest is evicted to make room.
            Group g; if (!groups.TryGetValue(id, out g)) { if (groups.Count >= 4) groups.Remove(groups.OrderBy(p => p.Value.At).First().Key); groups[id] = g = new Group { At = now }; }
            if (repair) g.Repair = body; else if (seq == id) g.Odd = body; else g.Even = body;
            // Once both halves are present, the group is dropped and a parity packet is emitted;
            // any repair already stored is discarded.
            if (g.Odd != null && g.Even != null)
            {
                groups.Remove(id);
                var parity = new byte[4 + Math.Max(g.Odd.Length, g.Even.Length)];
                MultipathWire.Put(parity, 0, (ulong)g.Odd.Length, 2); MultipathWire.Put(parity, 2, (ulong)g.Even.Length, 2);
                for (var i = 4; i < parity.Length; i++) parity[i] = (byte)((i - 4 < g.Odd.Length ? g.Odd[i - 4] : 0) ^ (i - 4 < g.Even.Length ? g.Even[i - 4] : 0));
                return new RepairPacket { Sequence = id, Body = parity, Parity = true };
            }
            if (g.Repair == null || (g.Odd == null && g.Even == null)) return null;
            // If odd 7 is missing, `missing` is 0: the even length is checked at offset 2, the odd length
            // is read at offset 0, and the result keeps sequence 7. If even 8 is missing, `missing` is 1
            // and the result is sequence 8.
            var present = g.Odd ?? g.Even; var missing = g.Odd == null ? 0 : 1; if ((int)MultipathWire.Get(g.Repair, 2 * (1 - missing), 2) != present.Length) return null;
            var rebuilt = new byte[(int)MultipathWire.Get(g.Repair, missing * 2, 2)];
            for (var i = 0; i < rebuilt.Length; i++) rebuilt[i] = (byte)(g.Repair[i + 4] ^ (i < present.Length ? present[i] : 0));
            groups.Remove(id); return new RepairPacket { Sequence = id + (ulong)missing, Body = rebuilt };
        }
    }
    internal sealed class PathHealth
    {
        internal int Good, Missed, Replies, Pings; internal double Rtt, Jitter, Peak; internal bool Stable;
        internal void Timeout() { Missed++; Good = 0; Stable = false; }
        /// <summary>
        /// The reserve is used only when it is up and budget remains, either because main is down
        /// or because it is already in use and main has not recovered.
        /// </summary>
        internal static bool UseMobile(bool already, bool main, bool reserve, bool recovered, bool budgetLeft)
        {
            return reserve && budgetLeft && (!main || (already && !recovered));
        }
        internal void Reply(double ms)
        {
            // Rtt is updated before the threshold is taken. For example, with Rtt 100 and a reply
            // of 150, delta is 50, Rtt becomes 110 and the threshold is 49.5, so the path becomes
            // unstable. Five calm replies in a row make it stable again.
            var delta = Replies == 0 ? 0 : Math.Abs(ms - Rtt); Rtt = Replies == 0 ? ms : .8 * Rtt + .2 * ms; Jitter = .8 * Jitter + .2 * delta; Peak = Math.Max(Peak, ms); Replies++;
            if (delta > Math.Max(30, Rtt * .45) || Jitter > 20) { Good = 0; Stable = false; }
            else if (++Good >= 5) Stable = true;
        }
        /// <summary>
        /// Jitter stays null until two replies arrive, because the first reply always adds a delta
        /// of 0.
        /// </summary>
        internal object View() { return new { rtt = Replies != 0 ? (int?)Math.Round(Rtt) : null, jitter = Replies >= 2 ? (int?)Math.Round(Jitter) : null, missed = Missed, replies = Replies, peak = Replies != 0 ? (int?)Math.Round(Peak) : null }; }
    }
}
