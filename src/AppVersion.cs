/*
 * The version that SubscriptionSources names: its download user agent and its diagnostic
 * reports read it (and the log's copy header).
 */
namespace VelsaFen
{
    internal static class AppVersion
    {
        internal const string Current = "2.5.13";
    }
}
