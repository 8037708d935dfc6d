/*
 * The version of this build, in one place: the heartbeat, the update check, error and support
 * reports and the download user agent all read it.
 */
namespace VelsaFen
{
    internal static class AppVersion
    {
        internal const string Current = "2.5.13";
    }
}
