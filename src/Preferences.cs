/*
 * Keeps the client's user settings as one Preferences object, and clears a game's region cache
 * before a boosted launch. Settings are normalized and checked by Parse, which Load, Clone and the
 * settings dialogs all pass through; Save writes them back atomically. PubgRegionCache walks the
 * game's local data folder breadth-first, collects every CohCache folder, and renames each one to
 * a timestamped backup beside it. Before each move it confirms again that the game is closed and
 * that the folder is still a real directory inside the root. ReportSettingsForm edits a clone of
 * the settings and hands the edited copy back through Result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.IO.Compression;
using WinForms = System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen {
/// <summary>
/// Plain settings bag serialized whole by JavaScriptSerializer, so every public read/write property
/// becomes a JSON field and must stay serializable; the constructor supplies the defaults that
/// Parse falls back to.
/// </summary>
public sealed class Preferences {
    internal DeveloperProxy Developer;
    internal BoostConfiguration Boost;

    public string SubscriptionSource { get; set; }
    public string DirectDnsMode { get; set; }
    public string VpnDnsMode { get; set; }
    public string ConnectionMode { get; set; }
    public string DpiStrategy { get; set; }
    public bool DpiYouTube { get; set; }
    public bool DpiDiscord { get; set; }
    public List<string> DpiDomains { get; set; }
    public List<string> DpiExcludedDomains { get; set; }
    public string BoostRoute { get; set; }
    public string BoostRouteName { get; set; }
    public bool BoostAutoSelect { get; set; }
    public bool BoostMultipath { get; set; }
    public string BoostProtection { get; set; }
    public string BoostReserveAdapter { get; set; }
    public int BoostReserveMiB { get; set; }
    public int BoostDefaultsVersion { get; set; }
    public string BoostAutoExit { get; set; }
    public string BoostEntryPreference { get; set; }
    public string BoostExitPreference { get; set; }
    public List<string> SavedBoostRoutes { get; set; }
    public List<string> BoostApplications { get; set; }
    public List<string> BoostSteamGames { get; set; }
    /// <summary>
    /// True when a boost target exists; after Parse at most one of the two lists is non-empty, and
    /// it holds at most one entry.
    /// </summary>
    internal bool HasBoostGames { get { return BoostApplications.Count > 0 || BoostSteamGames.Count > 0; } }
    public string PreferredServer { get; set; }
    public string PreferredServerName { get; set; }
    public bool Discord { get; set; }
    public bool Telegram { get; set; }
    public bool YouTube { get; set; }
    public bool ErrorReportsAsked { get; set; }
    public bool ErrorReportsEnabled { get; set; }
    public bool ErrorReportsSites { get; set; }
    public bool AutoStart { get; set; }
    public bool AutoConnect { get; set; }
    public bool AutoRecover { get; set; }
    public bool QuietMode { get; set; }

    public List<string> Applications { get; set; }
    public List<string> DirectApplications { get; set; }
    public List<string> VpnDomains { get; set; }
    public List<string> DirectDomains { get; set; }
    public List<string> DirectGames { get; set; }
    public bool AutoGames { get; set; }
    public string LocalNetworkRoute { get; set; }
    public List<string> DirectIpRanges { get; set; }
    public List<string> VpnIpRanges { get; set; }
    public bool OverlayEnabled { get; set; }
    public bool OverlayHotkeyEnabled { get; set; }
    public int OverlayKey { get; set; }
    public int OverlayModifiers { get; set; }
    public List<string> OverlayGames { get; set; }
    public List<string> OverlayExcluded { get; set; }

    /// <summary>
    /// Every list starts empty rather than null, so HasBoostGames and the key methods can read
    /// counts without null checks on a fresh instance.
    /// </summary>
    public Preferences() {
        BoostAutoSelect = BoostMultipath = true;
        BoostDefaultsVersion = 1;
        BoostProtection = "adaptive"; BoostReserveAdapter = ""; BoostReserveMiB = 64;
        BoostRoute = BoostRouteName = BoostAutoExit = "";
        BoostApplications = new List<string>();
        BoostSteamGames = new List<string>();
        SavedBoostRoutes = new List<string>();
        LocalNetworkRoute = "direct"; DirectIpRanges = new List<string>(); VpnIpRanges = new List<string>();
        SubscriptionSource = "meltenor"; DirectDnsMode = VpnDnsMode = "auto"; ConnectionMode = "vpn";
        DpiStrategy = "auto"; DpiYouTube = DpiDiscord = true;
        DpiDomains = new List<string>(); DpiExcludedDomains = new List<string>();
        Discord = Telegram = YouTube = AutoRecover = QuietMode = OverlayEnabled = OverlayHotkeyEnabled = true;
        // The default hotkey is Keys.O with modifier flags 2 | 4; Parse restores this exact pair
        // when the stored shortcut fails validation.
        OverlayKey = (int)Keys.O; OverlayModifiers = 2 | 4; Applications = new List<string>();
        OverlayGames = new List<string>(); OverlayExcluded = new List<string>();
        DirectApplications = new List<string>(); VpnDomains = new List<string>(); DirectDomains = new List<string>(); DirectGames = new List<string>(); AutoGames = true;
    }

    public bool HasRoutes { get { return true; } }
    /// <summary>
    /// Any name other than Discord or Telegram reads the YouTube flag, while SetService ignores
    /// unknown names, so the getter and setter only agree on these three names.
    /// </summary>
    public bool Service(string name) {
        if (name == "Discord") return Discord;
        if (name == "Telegram") return Telegram;
        return YouTube;
    }
    public void SetService(string name, bool enabled) {
        if (name == "Discord") Discord = enabled;
        else if (name == "Telegram") Telegram = enabled;
        else if (name == "YouTube") YouTube = enabled;
    }
    /// <summary>
    /// Round-trips through JSON and Parse, so the copy shares no lists with this instance and is
    /// re-normalized; it throws if the current values would fail Parse.
    /// </summary>
    public Preferences Clone() { var copy = Parse(Serialize()); copy.Developer = Developer; copy.Boost = Boost; return copy; }
    public string Serialize() {
        return new JavaScriptSerializer().Serialize(this);
    }

    /// <summary>
    /// Deserializes, then repairs or rejects each field; soft problems are reset to defaults, while
    /// bad connection mode, DPI strategy, boost ids or domains throw InvalidOperationException with
    /// a user-facing message.
    /// </summary>
    internal static Preferences Parse(string json, bool rejectConflicts = false) {
        Preferences settings = new JavaScriptSerializer().Deserialize<Preferences>(json) ?? new Preferences();
        var fields = Json.Read(json);
        // The raw field map tells a JSON that lacks BoostDefaultsVersion apart from one that
        // stores it; only the former gets auto-select, multipath and auto-exit forced back to
        // their defaults.
        if (fields == null || !fields.ContainsKey("BoostDefaultsVersion")) { settings.BoostAutoSelect = settings.BoostMultipath = true; settings.BoostAutoExit = ""; }
        settings.BoostDefaultsVersion = 1;
        if (settings.BoostProtection != "duplicate" && settings.BoostProtection != "fec") settings.BoostProtection = "adaptive";
        settings.BoostReserveAdapter = (settings.BoostReserveAdapter ?? "").Trim(); if (settings.BoostReserveAdapter.Length > 200) settings.BoostReserveAdapter = "";
        // Clamps the reserve to 1..1024, e.g. 0 becomes 1 and 5000 becomes 1024.
        settings.BoostReserveMiB = Math.Min(1024, Math.Max(1, settings.BoostReserveMiB));
        settings.SubscriptionSource = settings.SubscriptionSource ?? "meltenor";
        settings.DirectDnsMode = settings.DirectDnsMode ?? "auto"; settings.VpnDnsMode = settings.VpnDnsMode ?? "auto";
        // Only the meltenor source is kept; switching away from any other source also clears the
        // preferred server, since that server belonged to the old source.
        if (settings.SubscriptionSource != "meltenor") { settings.SubscriptionSource = "meltenor"; settings.PreferredServer = ""; settings.PreferredServerName = ""; }
        SubscriptionSources.Get(settings.SubscriptionSource);
        DnsOptions.Validate(settings.DirectDnsMode, true); DnsOptions.Validate(settings.VpnDnsMode, false);
        settings.ConnectionMode = settings.ConnectionMode ?? "vpn";
        settings.BoostRoute = settings.BoostRoute ?? "";
        settings.BoostRouteName = settings.BoostRouteName ?? "";
        settings.BoostAutoExit = settings.BoostAutoExit ?? "";
        if (settings.BoostAutoExit.Length > 0 && !Regex.IsMatch(settings.BoostAutoExit, @"^[a-zA-Z0-9_-]{1,60}$")) {
            throw new InvalidOperationException("Выберите выход Boost из списка сервиса.");
        }
        // Invalid ids are dropped here rather than rejected, duplicates are removed keeping first
        // order, and at most 40 survive.
        settings.SavedBoostRoutes = (settings.SavedBoostRoutes ?? new List<string>())
            .Where(id => id != null && Regex.IsMatch(id, @"^[a-zA-Z0-9_-]{1,60}$")).Distinct().Take(40).ToList();
        if (settings.BoostRoute.Length > 0 && !Regex.IsMatch(settings.BoostRoute, @"^[a-zA-Z0-9_-]{1,60}$")) {
            throw new InvalidOperationException("Выберите локацию Boost из списка сервиса.");
        }
        if (settings.BoostRouteName.Length > 100 || settings.BoostRouteName.Any(Char.IsControl)) {
            throw new InvalidOperationException("Некорректное название локации Boost.");
        }
        // NormalizeApplication throws on a bad path, so one invalid entry fails the whole Parse;
        // supporting processes are silently filtered out.
        settings.BoostApplications = (settings.BoostApplications ?? new List<string>())
            .Select(NormalizeApplication).Where(path => !GameDetector.IsSupportingProcess(path))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        settings.BoostSteamGames = (settings.BoostSteamGames ?? new List<string>())
            .Where(SteamLibrary.ValidId).Distinct().Take(500).ToList();
        // A Steam game outranks applications: with Steam ids ["10","20"] and any apps, the result
        // is Steam ["20"] and no apps; with no Steam ids and apps [a,b], only b remains.
        if (settings.BoostSteamGames.Count > 0) {
            settings.BoostSteamGames = new List<string> { settings.BoostSteamGames.Last() };
            settings.BoostApplications.Clear();
        } else if (settings.BoostApplications.Count > 1) {
            settings.BoostApplications = new List<string> { settings.BoostApplications.Last() };
        }
        settings.DpiStrategy = settings.DpiStrategy ?? "auto";
        if (settings.ConnectionMode != "vpn" && settings.ConnectionMode != "dpi")
            throw new InvalidOperationException("Неизвестный режим подключения.");
        if (!DpiConfiguration.Strategies.Contains(settings.DpiStrategy))
            throw new InvalidOperationException("Неизвестная стратегия DPI.");
        settings.DpiDomains = (settings.DpiDomains ?? new List<string>()).Select(NormalizeDomain).Distinct().Take(200).ToList();
        settings.DpiExcludedDomains = (settings.DpiExcludedDomains ?? new List<string>()).Select(NormalizeDomain).Distinct().Take(200).ToList();
        // DPI mode needs at least one host and one target after exclusions, checked only after the
        // domain lists are normalized.
        if (settings.ConnectionMode == "dpi" &&
            (DpiConfiguration.Hosts(settings).Length == 0 || DpiConfiguration.Targets(settings).Length == 0))
            throw new InvalidOperationException("Выберите сервис или добавьте домен для DPI. Проверьте исключения.");
        // A preferred server must be exactly 64 uppercase hex characters; anything else is cleared
        // instead of throwing.
        if (!String.IsNullOrEmpty(settings.PreferredServer) &&
            !Regex.IsMatch(settings.PreferredServer, @"^[A-F0-9]{64}$")) settings.PreferredServer = "";
        settings.Applications = (settings.Applications ?? new List<string>()).Select(NormalizeApplication).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        settings.DirectApplications = (settings.DirectApplications ?? new List<string>()).Select(NormalizeApplication).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        settings.DirectGames = (settings.DirectGames ?? new List<string>()).Select(NormalizeApplication).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        settings.VpnDomains = (settings.VpnDomains ?? new List<string>()).Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        settings.DirectDomains = (settings.DirectDomains ?? new List<string>()).Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        // Strict callers get an error when one app or domain sits on both the VPN and direct side;
        // otherwise the overlap is resolved below.
        if (rejectConflicts &&
            (settings.Applications.Intersect(settings.DirectApplications.Concat(settings.DirectGames),
                StringComparer.OrdinalIgnoreCase).Any() ||
             settings.VpnDomains.Intersect(settings.DirectDomains, StringComparer.OrdinalIgnoreCase).Any()))
            throw new InvalidOperationException("Одно обычное правило не может идти одновременно напрямую и через VPN. Выберите один маршрут; BOOST можно включить поверх него.");
        // VPN wins overlaps: an app in both Applications and DirectApplications is removed from
        // the direct list, and DirectGames also drops anything already in DirectApplications.
        settings.DirectApplications.RemoveAll(path => settings.Applications.Contains(path, StringComparer.OrdinalIgnoreCase));
        settings.DirectGames.RemoveAll(path => settings.Applications.Contains(path, StringComparer.OrdinalIgnoreCase) || settings.DirectApplications.Contains(path, StringComparer.OrdinalIgnoreCase));
        settings.DirectDomains.RemoveAll(domain => settings.VpnDomains.Contains(domain, StringComparer.OrdinalIgnoreCase));
        settings.OverlayGames = (settings.OverlayGames ?? new List<string>()).Select(NormalizeApplication).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        settings.OverlayExcluded = (settings.OverlayExcluded ?? new List<string>()).Select(NormalizeApplication).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        if (!GameOverlay.ValidShortcut(settings.OverlayModifiers, settings.OverlayKey)) {
            settings.OverlayModifiers = 2 | 4; settings.OverlayKey = (int)Keys.O;
        }
        IpRouting.Validate(settings); return settings;
    }
    /// <summary>
    /// Returns the full local path of a rooted .exe, throwing for relative, non-exe, network or
    /// self/core executables; comparison is case-insensitive throughout.
    /// </summary>
    public static string NormalizeApplication(string path) {
        if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
            !String.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выберите исполняемый файл приложения (.exe).");
        string full = Path.GetFullPath(path);
        // A full path starting with two backslashes is a network share; any colon after the drive
        // letter position is also refused, so "C:\Games\a.exe" passes but "C:\Games\a.exe:x" does
        // not.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Substring(2).Contains(":"))
            throw new InvalidOperationException("Выберите приложение на локальном диске.");
        string name = Path.GetFileName(full);
        if (String.Equals(name, "VELSAFEN.exe", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(name, "sing-box.exe", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(name, "xray.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("VELSAFEN и его сетевое ядро добавлять не нужно.");
        return full;
    }

    /// <summary>
    /// Trims, drops one trailing dot run and a leading "*.", lowercases and converts to ASCII, so
    /// "*.Example.COM." becomes "example.com".
    /// </summary>
    public static string NormalizeDomain(string value) {
        string domain = (value ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (domain.StartsWith("*.")) domain = domain.Substring(2);
        try { domain = new IdnMapping().GetAscii(domain); }
        catch { throw new InvalidOperationException("Введите домен, например example.com, без https:// и пути."); }
        IPAddress ignored;
        // Rejects names over 253 characters, with no dot or a leading dot, IP literals, and labels
        // that are empty, longer than 63, start or end with '-', or contain anything beyond a-z,
        // 0-9 and '-'.
        if (domain.Length > 253 || domain.IndexOf('.') < 1 || IPAddress.TryParse(domain, out ignored) ||
            !domain.Split('.').All(label => label.Length > 0 && label.Length <= 63 && label[0] != '-' && label[label.Length - 1] != '-' &&
                label.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')))
            throw new InvalidOperationException("Введите домен, например example.com, без https:// и пути.");
        return domain;
    }
    /// <summary>
    /// Serializes only the fields that affect routing, including the combined multipath flag, so
    /// two instances with equal keys agree on every routing-relevant value.
    /// </summary>
    public string RoutingKey() { return Json.Write(new object[] { Applications, DirectApplications, VpnDomains, DirectDomains, DirectGames, AutoGames, LocalNetworkRoute, DirectIpRanges, VpnIpRanges, HasBoostGames && BoostMultipath, BoostRoute, BoostApplications, BoostSteamGames }); }
    /// <summary>
    /// Same idea for DNS and network fields; LocalNetworkRoute and the IP ranges appear in both
    /// this key and RoutingKey.
    /// </summary>
    public string NetworkKey() { return Json.Write(new object[] { SubscriptionSource, DirectDnsMode, VpnDnsMode, LocalNetworkRoute, DirectIpRanges, VpnIpRanges }); }
    /// <summary>
    /// Captures the connection mode and every DPI field in one string.
    /// </summary>
    public string DpiKey() { return Json.Write(new object[] { ConnectionMode, DpiStrategy, DpiYouTube, DpiDiscord, DpiDomains, DpiExcludedDomains }); }
    /// <summary>
    /// Any read or validation failure yields fresh defaults rather than an exception, so a corrupt
    /// or rejected file never blocks startup.
    /// </summary>
    public static Preferences Load() {
        string path = Path.Combine(Storage.Folder, "preferences.json");
        try { return DesktopDefaults(File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new Preferences()); }
        catch { return new Preferences(); }
    }
    /// <summary>
    /// Applied to every loaded settings object: forces VPN mode and the meltenor source, clearing the
    /// preferred server when the source changes.
    /// </summary>
    internal static Preferences DesktopDefaults(Preferences settings) {
        settings.ConnectionMode = "vpn";
        if (settings.SubscriptionSource != "meltenor") { settings.SubscriptionSource = "meltenor"; settings.PreferredServer = ""; settings.PreferredServerName = ""; }
        return settings;
    }
    public void Save() {
        // The temporary name gets a random GUID suffix in the same folder, so concurrent saves do
        // not collide and File.Replace stays on one volume.
        string path = Path.Combine(Storage.Folder, "preferences.json"), temp = path + "." + Guid.NewGuid().ToString("N");
        try {
            File.WriteAllText(temp, Serialize(), new UTF8Encoding(false));
            // Replace the previous settings file in one step so a crash never
            // leaves a half-written file behind.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>
/// Backups counts the cache folders moved aside; zero or less reports the cache as already clean.
/// </summary>
internal sealed class PubgRegionResult {
    internal readonly int Backups;
    internal PubgRegionResult(int backups) { Backups = backups; }
    internal string Status { get { return Backups <= 0 ? "clean" : "reset"; } }
    internal string Message { get { return Backups <= 0 ? "Кэш региона уже чист" : "Кэш региона сброшен"; } }
    internal object PublicView() { return new { status = Status, message = Message }; }
}

internal static class PubgRegionCache {
    internal const string SteamId = "578080";
    /// <summary>
    /// Returns true as soon as any listed process name is found, disposing each Process handle even
    /// when it is not needed.
    /// </summary>
    internal static bool IsRunning() {
        foreach (string name in new[] { "TslGame", "TslGame_BE", "TslGame_ZK", "ExecPubg" }) {
            Process[] processes = Process.GetProcessesByName(name);
            bool running = processes.Length > 0;
            foreach (Process process in processes) process.Dispose();
            if (running) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns null only when the entry is missing; access and other I/O errors still propagate to
    /// the caller.
    /// </summary>
    private static FileAttributes? Attributes(string path) {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Re-throws a reparse-point finding with a message that explains why the reset stopped.
    /// </summary>
    private static void NoLinks(string path) {
        // UpdateInstaller performs the reparse-point scan without following links.
        try { UpdateInstaller.NoReparsePoints(path); }
        catch (InvalidOperationException e) { throw new InvalidOperationException("Папка кэша PUBG перенаправлена. Автоматический сброс остановлен, чтобы сохранить файлы.", e); }
    }
    /// <summary>
    /// The boundary gets a trailing separator so that a sibling such as "...\TslGameX" does not
    /// count as inside "...\TslGame"; the path must also be link-free and still be a directory.
    /// </summary>
    private static void SafeDirectory(string path, string root) {
        string full = Path.GetFullPath(path);
        string boundary = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (full != root && !full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Не удалось проверить папку кэша PUBG.");
        NoLinks(full);
        FileAttributes? attributes = Attributes(full);
        if (attributes == null || (attributes.Value & FileAttributes.Directory) == 0)
            throw new IOException("Cache directory changed");
    }
    /// <summary>
    /// Checks cancellation first, then refuses to continue while the game runs, because moving the
    /// cache under a running game is refused.
    /// </summary>
    private static void CheckStopped(Func<bool> running, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (running()) throw new InvalidOperationException("Закройте PUBG и повторите BOOST: кэш региона нужно сбросить до запуска игры.");
    }
    /// <summary>
    /// Returns null for any other Steam id so callers can tell "not applicable" from a result;
    /// cancellation propagates unchanged, while access and I/O errors become
    /// InvalidOperationException.
    /// </summary>
    internal static PubgRegionResult Prepare(string id, string localAppData, Func<bool> running, CancellationToken token) {
        if (id != SteamId) return null;
        CheckStopped(running, token);
        try {
            if (String.IsNullOrWhiteSpace(localAppData) || !Path.IsPathRooted(localAppData))
                throw new InvalidOperationException("Не удалось найти папку данных PUBG.");
            string root = Path.GetFullPath(Path.Combine(localAppData, "TslGame"));
            NoLinks(root);
            // A missing folder means there is nothing to reset.
            FileAttributes? rootState = Attributes(root);
            // Reached only after NoLinks has checked the root path.
            if (rootState == null) return new PubgRegionResult(0);
            SafeDirectory(root, root);
            // Breadth-first walk; inspected counts the root plus every queued subfolder.
            Queue<string> folders = new Queue<string>(); folders.Enqueue(root);
            List<string> caches = new List<string>(); int inspected = 1;
            while (folders.Count > 0) {
                token.ThrowIfCancellationRequested(); string folder = folders.Dequeue();
                SafeDirectory(folder, root);
                foreach (string entry in Directory.EnumerateFileSystemEntries(folder)) {
                    token.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(entry);
                    // Earlier backups, including this method's own "CohCache.bak-velsafen-..."
                    // folders, are skipped so repeated runs neither descend into nor move them
                    // again.
                    if (name.StartsWith("CohCache.bak-", StringComparison.OrdinalIgnoreCase)) continue;
                    FileAttributes? state = Attributes(entry);
                    // An entry listed a moment ago but now gone means the tree is changing
                    // underneath the walk, so the reset stops.
                    if (state == null) throw new IOException("Cache entry changed");
                    bool isCache = String.Equals(name, "CohCache", StringComparison.OrdinalIgnoreCase);
                    // A CohCache entry is collected but not descended into; if it is not a
                    // directory, SafeDirectory throws and the reset is aborted.
                    if (isCache) {
                        SafeDirectory(entry, root);
                        caches.Add(entry);
                    }
                    else if ((state.Value & FileAttributes.Directory) != 0 &&
                             (state.Value & FileAttributes.ReparsePoint) == 0) {
                        // Caps the walk at 1024 folders, so a very deep or wide tree stops with an
                        // error instead of running unbounded.
                        if (++inspected > 1024) throw new InvalidOperationException("Не удалось безопасно проверить кэш PUBG. Запуск остановлен.");
                        folders.Enqueue(entry);
                    }
                }
            }
            // Moves happen only after the whole walk succeeds, and each one re-checks that the
            // game is stopped and the folder unchanged just before renaming.
            foreach (string cache in caches) {
                CheckStopped(running, token); SafeDirectory(cache, root);
                // The UTC timestamp to milliseconds plus 8 random hex characters keeps backup
                // names unique even for several caches moved in one run.
                string backup = cache + ".bak-velsafen-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                if (!Path.GetFullPath(backup).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Не удалось проверить резервную папку PUBG.");
                Directory.Move(cache, backup);
            }
            // Reports how many folders were moved; zero means no CohCache was found.
            return new PubgRegionResult(caches.Count);
        } catch (UnauthorizedAccessException e) { throw new InvalidOperationException("Нет доступа к кэшу региона PUBG. Проверьте права на папку игры и повторите BOOST.", e); }
        catch (IOException e) { throw new InvalidOperationException("Не удалось сбросить кэш региона PUBG. Закройте игру и программы, использующие её файлы, затем повторите BOOST.", e); }
    }
}

/// <summary>
/// Diagnostics consent dialog; the caller reads Result only after an OK result, since edits go to a
/// clone and leave the passed preferences untouched.
/// </summary>
internal sealed class ReportSettingsForm : SettingsDialog {
    internal Preferences Result;
    internal ReportSettingsForm(Preferences preferences, bool first = false)
        : base("Помочь исправлять ошибки", "Вы сами выбираете, какие данные отправлять.", "ДИАГНОСТИКА") {
        Result = preferences.Clone();
        ToggleRow enabled = Toggle("Отправлять отчёты об ошибках", "Раз в час, если появились новые ошибки", 145, Result.ErrorReportsEnabled);
        ToggleRow sites = Toggle("Добавлять адреса проблемных сайтов", "Домены и IP помогут разобраться с доступностью сайтов", 225, Result.ErrorReportsSites);
        // The sites toggle follows the main toggle both initially and on every change, so it can
        // only be set while reports are on.
        sites.Enabled = enabled.Checked;
        enabled.CheckedChanged += delegate { sites.Enabled = enabled.Checked; };
        Caption("Что попадёт в отчёт", 28, 323, 504, 30, 13f, Theme.Text, true);
        Caption("Типы ошибок, повторы, время, состояние VPN\nи версии программы и списков. С отдельного разрешения —\nадреса неудачных подключений и их маршруты.", 28, 367, 504, 80, 10f, Theme.Muted, false);
        Caption("Пароли, ключи VPN, содержимое страниц и полный\n"
            + "журнал посещений не отправляются. Отчёты доступны\n"
            + "администратору VELSAFEN и удаляются через 7 дней.\n"
            + "Отправку можно выключить здесь в любой момент.", 28, 456, 504, 100, 10f, Theme.Muted, false);
        // On first run the note states the default; otherwise it shows the current report status
        // from ErrorReports.
        Caption(first ? "По умолчанию отправка выключена." : ErrorReports.Status, 28, 580, 504, 44, 9f, Theme.Muted, false);
        // Saving always marks consent as asked, and sites are stored as enabled only when reports
        // themselves are enabled, even if the disabled sites toggle was left checked.
        Footer(first ? "Продолжить" : "Сохранить", delegate {
            Result.ErrorReportsAsked = true;
            Result.ErrorReportsEnabled = enabled.Checked;
            Result.ErrorReportsSites = enabled.Checked && sites.Checked;
            DialogResult = DialogResult.OK;
        });
    }
}

}
