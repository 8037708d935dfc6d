/*
 * Detects loss from sequence gaps and counts which of two paths delivered each packet first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelsaFen
{
    internal sealed class SequenceGaps
    {
        readonly Dictionary<ulong, long> waiting = new Dictionary<ulong, long>();
        ulong high;
        internal bool Observe(ulong seq, long now)
        {
            waiting.Remove(seq);
            // Only forward jumps of up to 16 mark the skipped sequences as waiting, and at most 16
            // entries are held. A larger jump moves high without marking anything.
            if (high > 0 && seq > high && seq - high <= 16) for (var gap = high + 1; gap < seq && waiting.Count < 16; gap++) waiting[gap] = now;
            high = Math.Max(high, seq);
            var expired = waiting.Where(p => now - p.Value > 180).Select(p => p.Key).ToArray();
            foreach (var key in expired) waiting.Remove(key);
            // True when some gap waited longer than 180 without being filled.
            return expired.Length > 0;
        }
    }
    internal sealed class ArrivalCounters
    {
        sealed class Seen { internal long Stamp, Micro; internal int Path; internal Tuple<ulong, ulong> Key; internal bool Sampled; }
        readonly Queue<Seen> queue = new Queue<Seen>(); readonly Dictionary<Tuple<ulong, ulong>, Seen> recent = new Dictionary<Tuple<ulong, ulong>, Seen>();
        internal long Both, ReserveSamples, ReserveWins, LeadUs; internal readonly long[] First = new long[2];
        /// <summary>
        /// Keeps a 1000-unit window of at most 512 entries. Sampled path-1 entries are counted as
        /// they leave.
        /// </summary>
        internal void Expire(long now) { while (queue.Count > 0 && (now - queue.Peek().Stamp > 1000 || queue.Count > 512)) { var old = queue.Dequeue(); recent.Remove(old.Key); if (old.Sampled && old.Path == 1) ReserveSamples++; } }
        internal void Observe(ulong flow, ulong seq, int path, bool already, long now, bool sampled = false) { Expire(now);
            var micro = (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1000000.0 / System.Diagnostics.Stopwatch.Frequency)); var key = Tuple.Create(flow, seq); Seen old;
            // A second arrival on the other path counts once: it records the microsecond lead, and
            // Path 2 blocks further counting for that entry.
            if (recent.TryGetValue(key, out old)) { if (old.Path < 2 && old.Path != path) { Both++; if (old.Path == 1) ReserveWins++; LeadUs += Math.Max(0, micro - old.Micro); old.Path = 2; } return; }
            if (already) return; First[path]++; var item = new Seen { Stamp = now, Micro = micro, Path = path, Key = key, Sampled = sampled }; recent[key] = item; queue.Enqueue(item);
        }
    }
}
