/*
 * What the program asks of the desktop: start at logon (the current user's Run key on Windows, an
 * XDG autostart entry elsewhere; both start the program with --startup, which sends it to the
 * tray) and whether the shell wants quiet now (notifications suppressed, or a full-screen
 * Direct3D window owning the display). Off Windows nothing reports quiet or full screen.
 * Addresses open with the shell's handler on Windows and through xdg-open elsewhere, where
 * Mono's shell execute fails for every address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VelsaFen
{
    internal static class WindowsIntegration
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string EntryName = "VELSAFEN";

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        private static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        internal static void OpenAddress(string address)
        {
            if (Windows) Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("xdg-open", "\"" + address + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// Adds or removes the logon entry for exe. With verify, the entry is read back and a
        /// mismatch throws InvalidOperationException, so the settings save fails; the rollback
        /// passes false.
        /// </summary>
        internal static void ConfigureStartup(bool enabled, string exe, bool verify = true)
        {
            string command = "\"" + exe + "\" --startup";
            if (Windows)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enabled) key.SetValue(EntryName, command);
                    else key.DeleteValue(EntryName, false);
                    if (verify && (enabled ? (key.GetValue(EntryName) as string) != command : key.GetValue(EntryName) != null))
                        throw new InvalidOperationException("Не удалось изменить автозапуск VELSAFEN.");
                }
                return;
            }
            string path = AutostartPath();
            if (enabled)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "[Desktop Entry]\nType=Application\nName=VELSAFEN\nExec=mono " + command + "\nX-GNOME-Autostart-enabled=true\n");
            }
            else if (File.Exists(path)) File.Delete(path);
            if (verify && File.Exists(path) != enabled)
                throw new InvalidOperationException("Не удалось изменить автозапуск VELSAFEN.");
        }

        /// <summary>
        /// $XDG_CONFIG_HOME/autostart/velsafen.desktop, with ~/.config as the default.
        /// </summary>
        private static string AutostartPath()
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config))
                config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(Path.Combine(config, "autostart"), "velsafen.desktop");
        }

        /// <summary>
        /// True while the shell is busy, presenting, in quiet time, running a full-screen
        /// Direct3D game or a full-screen app.
        /// </summary>
        internal static bool SuppressNotifications()
        {
            int state = NotificationState();
            return state == 2 || state == 3 || state == 4 || state == 6 || state == 7;
        }

        internal static bool ExclusiveFullscreen()
        {
            return NotificationState() == 3;
        }

        /// <summary>
        /// The shell's QUERY_USER_NOTIFICATION_STATE, or 0 where there is no such shell.
        /// </summary>
        private static int NotificationState()
        {
            if (!Windows) return 0;
            try
            {
                int state;
                return SHQueryUserNotificationState(out state) == 0 ? state : 0;
            }
            catch (DllNotFoundException) { return 0; }
            catch (EntryPointNotFoundException) { return 0; }
        }
    }
}
