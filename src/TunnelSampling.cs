/*
 * Measures one tunnel by taking several delay samples in a row: the median delay, the jitter
 * between samples and the number of failed samples make its Measurement. A tunnel where every
 * sample fails has no measurement.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    internal static class TunnelSampling {
        internal const int Samples = 3;
        internal static async Task<Measurement> Measure(string tag, Func<CancellationToken, Task<int?>> sample, CancellationToken token) {
            var values = new List<double>();
            for (int i = 0; i < Samples; i++) {
                token.ThrowIfCancellationRequested();
                int? delay = await sample(token).ConfigureAwait(false);
                if (delay.HasValue) values.Add(delay.Value);
            }
            if (values.Count == 0) return null;
            BoostPathSample path = BoostPathSample.From(tag, values, Samples);
            return new Measurement { Tag = tag, Milliseconds = path.Delay.Value, Jitter = path.Jitter, Failed = Samples - values.Count };
        }
    }
}
