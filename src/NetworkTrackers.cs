/*
 * Provides small helpers: a test for whether an address lies in the synthetic ranges, and two
 * trackers that turn repeated observations into a decision. NetworkChangeTracker reports a change
 * only after the same new network key has persisted for 15 seconds. TunnelFailureTracker confirms
 * a failure only after enough failures spread over a time window, and resets on success.
 */
using System;
using System.Windows.Forms;

namespace VelsaFen {
    internal static class SyntheticAddresses {
        internal const string IPv4 = "198.18.0.0/15";
        internal const string IPv6 = "2001:2::/48";
        internal const string LegacyIPv6 = "fc00::/18";
        internal static readonly string[] Ranges = { IPv4, IPv6, LegacyIPv6 };
        internal static bool Contains(string value) {
            System.Net.IPAddress address;
            // Brackets are trimmed so bracketed IPv6 literals parse, and unparsable input counts
            // as not synthetic.
            if (!System.Net.IPAddress.TryParse(value.Trim('[', ']'), out address)) return false;
            var bytes = address.GetAddressBytes();
            if (bytes.Length == 4) return bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19);
            // For the /48 the first six bytes must read 2001:0002:0000. For fc00::/18 the first
            // two bytes must be fc00 and the top two bits of the third byte zero.
            return (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0 && bytes[3] == 2 && bytes[4] == 0 && bytes[5] == 0)
                || (bytes[0] == 0xfc && bytes[1] == 0 && (bytes[2] & 0xc0) == 0);
        }
    }

    internal sealed class NetworkChangeTracker {
        private readonly string baseline;
        private string pending;
        private DateTime since;
        internal NetworkChangeTracker(string initial) { baseline = initial; }
        internal bool Changed(string current, DateTime now) {
            if (current == baseline) { pending = null; return false; }
            // A different new key restarts the 15-second wait, so a network that keeps flapping
            // between keys is never reported as changed.
            if (pending != current) { pending = current; since = now; return false; }
            return now - since >= TimeSpan.FromSeconds(15);
        }
    }

    internal sealed class TunnelFailureTracker {
        private readonly TimeSpan confirmationWindow;
        private readonly int minimumFailures;
        private DateTime? firstFailure;
        private int failures;

        internal TunnelFailureTracker(TimeSpan window, int minimum) {
            confirmationWindow = window;
            minimumFailures = minimum;
        }

        internal int Failures { get { return failures; } }

        internal bool Failed(DateTime now) {
            if (!firstFailure.HasValue) firstFailure = now;
            failures++;
            // Both conditions must hold. With 4 failures and a 2-minute window, four failures
            // within 30 seconds return false until a later failure comes at least 2 minutes after
            // the first.
            return failures >= minimumFailures && now - firstFailure.Value >= confirmationWindow;
        }

        internal void Succeeded() {
            firstFailure = null;
            failures = 0;
        }
    }
}
