/*
 * Stores a route's measured link statistics and reduces them to one penalty for route scoring.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;

namespace VelsaFen
{
    sealed class LinkHistory
    {
        public int? Median { get; set; }
        public int? Jitter { get; set; }
        public int Loss { get; set; }
        public int? P95 { get; set; }
        public int Windows { get; set; }
        public long Updated { get; set; }

        // Штраф балла для пула маршрутов: потеря и плохие пики важнее исторической
        // медианы; пока окон меньше трёх, штраф пропорционально ослаблен.
        internal double Penalty
        {
            get
            {
                // Missing values count as 0, and loss up to 2 is free; e.g. Loss 5, Jitter 10, P95
                // 80, Median 40 gives 6 + 5 + 4.5 = 15.5.
                double p = Math.Min(45, Math.Max(0, Loss - 2) * 2 +
                                    Math.Min(15, (Jitter ?? 0) * .5) +
                                    Math.Max(0, (P95 ?? 0) - (Median ?? 0) - 10) * .15);
                // One window keeps a third; three or more keep all.
                return p * Math.Min(1, Windows / 3.0);
            }
        }
    }
}
