/*
 * Opens a Telegram web link in the default shell handler after checking that it is safe to open.
 */
using System;
using System.Diagnostics;

namespace VelsaFen;

internal static class TelegramLink
{
    internal static void Open(string value)
    {
        Uri target;
        // Only an absolute https URI whose host is exactly t.me gets through; null, relative, http
        // or subdomain values throw, and the message tells the user to update the login code.
        if (!Uri.TryCreate(value, UriKind.Absolute, out target)
            || target.Scheme != Uri.UriSchemeHttps || target.Host != "t.me")
        {
            throw new InvalidOperationException("Не удалось открыть Telegram. Обновите код входа.");
        }
        WindowsIntegration.OpenAddress(target.AbsoluteUri);
    }
}
