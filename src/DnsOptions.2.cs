/*
 * The rest of DnsOptions: the direct DNS choice of the preferences, "auto" without preferences.
 */
namespace VelsaFen {
    internal static partial class DnsOptions {
        internal static string DirectMode(Preferences preferences) { return preferences?.DirectDnsMode ?? "auto"; }
    }
}
