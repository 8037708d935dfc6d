/*
 * Decides whether a given executable is the installed copy. It reads the app's uninstall registry
 * entry and compares the path against VELSAFEN.exe inside the install folder recorded there.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace VelsaFen
{
    internal static class InstallationStatus
    {
        private const string UninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{67D1A244-AD72-497A-A169-912E74D13933}_is1";

        /// <summary>
        /// Full paths are compared case-insensitively. An empty or relative folder, or any path
        /// exception, yields false instead of throwing.
        /// </summary>
        internal static bool Matches(string executable, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
                return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(executable),
                    Path.GetFullPath(Path.Combine(folder, "VELSAFEN.exe")),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (SecurityException) { return false; }
        }

        /// <summary>
        /// Checks the machine hive, then the user hive, each in its 64-bit and 32-bit view, because
        /// the entry can live under any of them. The first entry whose install location or app path
        /// matches wins. Keys that cannot be read are skipped, and non-string values become null
        /// and fail Matches.
        /// </summary>
        internal static bool IsInstalled(string executable)
        {
            RegistryHive[] hives = {
                RegistryHive.LocalMachine, RegistryHive.CurrentUser
            };
            RegistryView[] views = {
                RegistryView.Registry64, RegistryView.Registry32
            };
            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = baseKey.OpenSubKey(UninstallKey))
                        {
                            if (key == null) continue;
                            if (Matches(executable, key.GetValue("InstallLocation") as string) ||
                                Matches(executable, key.GetValue("Inno Setup: App Path") as string))
                                return true;
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (SecurityException) { }
                }
            }
            return false;
        }
    }
}
