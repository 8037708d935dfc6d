/*
 * Turns raw latency samples for a route into median delay, jitter and loss percentage, then
 * decides whether the route is usable and gives it a cost to rank against other routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace VelsaFen
{
    internal sealed class BoostPathSample
    {
        public string Id { get; set; }
        public int? Delay { get; set; }
        public int Loss { get; set; }
        public int Jitter { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public LinkHistory History { get; set; }
        /// <summary>
        /// A route needs a delay, at least three replies and no more than 25 percent loss.
        /// </summary>
        internal bool Usable { get { return Delay.HasValue && Received >= 3 && Loss <= 25; } }
        /// <summary>
        /// Example: delay 40, jitter 4, loss 2 and no history gives 40 + 6 + 24 = 70; a route with
        /// no delay sorts last.
        /// </summary>
        internal double Cost { get { return Delay.HasValue ? Delay.Value + Jitter * 1.5 + Loss * 12 + (History == null ? 0 : History.Penalty) : double.PositiveInfinity; } }
        internal static BoostPathSample From(string id, List<double> values, int sent)
        {
            double[] ordered = values.OrderBy(v => v).ToArray();
            // The median uses the sorted copy, but jitter uses arrival order: for [10, 30, 20] the
            // delay is 20 and the jitter is (20 + 10) / 2 = 15.
            return new BoostPathSample { Id = id, Delay = ordered.Length == 0 ? (int?)null : (int)Math.Round(ordered.Length % 2 == 0 ? (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2 : ordered[ordered.Length / 2]), Sent = sent, Received = values.Count, Loss = (int)Math.Round(100.0 * (sent - values.Count) / sent), Jitter = values.Count < 2 ? 0 : (int)Math.Round(values.Skip(1).Select((v, i) => Math.Abs(v - values[i])).Average()) };
        }
    }

    internal sealed class GameTargetSample
    {
        public string Target { get; set; }
        public int? Delay { get; set; }
        public int Loss { get; set; }
    }
}
