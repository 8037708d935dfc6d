/*
 * Turns the list of running programs into home-screen cards: grouped games, cards for messaging
 * services such as Discord and Telegram, and cards for other programs grouped by desktop family.
 * Capture keeps one entry per path and asks the detector for games among the non-service programs.
 * It then adds the service cards and finally the family cards. A covered set of paths makes sure
 * no path appears on two cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelsaFen;

internal sealed class HomeApplication
{
    internal string Title;
    internal string Service;
    internal string Image;
    internal string[] Paths;
    internal bool Game;
}

internal sealed class HomeApplicationSnapshot
{
    internal HomeApplication[] Applications = new HomeApplication[0];
    internal GameTarget Game;
    internal string[] DiscordPaths = new string[0];
    internal HomeApplicationSnapshot() { }
    /// <summary>
    /// A snapshot over cards already on screen. Cards of the named services are marked as such,
    /// so their icons are not loaded from the program file.
    /// </summary>
    internal HomeApplicationSnapshot(HomeApplication[] applications, string[] services = null)
    {
        Applications = applications;
        foreach (HomeApplication app in applications.Where(app => app.Service == null && services != null && services.Contains(ServiceName(app.Paths[0]))))
            app.Service = ServiceName(app.Paths[0]);
        DiscordPaths = applications.SelectMany(app => app.Paths).Where(IsDiscord).ToArray();
    }
    /// <summary>
    /// Common Windows tools are hidden from the cards unless the user has put their path in one of
    /// the settings lists; names are compared without case.
    /// </summary>
    private static readonly HashSet<string> WindowsUtilities = new HashSet<string>(new[] {
        "calc.exe", "Calculator.exe", "CalculatorApp.exe", "SystemSettings.exe",
        "control.exe", "mmc.exe", "Taskmgr.exe", "regedit.exe", "notepad.exe",
        "mspaint.exe", "SnippingTool.exe", "ScreenClippingHost.exe", "msinfo32.exe",
        "perfmon.exe", "resmon.exe", "cleanmgr.exe", "charmap.exe", "Magnify.exe",
        "osk.exe", "Narrator.exe", "SystemPropertiesAdvanced.exe", "optionalfeatures.exe",
        "winver.exe"
    }, StringComparer.OrdinalIgnoreCase);

    internal static bool IsDiscord(string path)
    {
        string name = Path.GetFileName(path);
        return new[] { "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps known messaging clients by file name alone, so Discord's PTB and Canary builds all
    /// become Discord; any other program gives null, which Capture treats as not a service.
    /// </summary>
    internal static string ServiceName(string path)
    {
        if (IsDiscord(path)) return "Discord";
        return Path.GetFileName(path).Equals("Telegram.exe", StringComparison.OrdinalIgnoreCase)
            ? "Telegram"
            : null;
    }

    internal static HomeApplicationSnapshot Capture(IEnumerable<RunningApplication> applications, Preferences settings,
        GameDetector detector)
    {
        // Every path named in any of the four settings lists; it keeps hidden utilities and
        // windowless programs that the user has chosen.
        HashSet<string> configured = new HashSet<string>(settings.Applications.Concat(settings.DirectApplications)
            .Concat(settings.DirectGames).Concat(settings.BoostApplications), StringComparer.OrdinalIgnoreCase);
        // Drops this app's own processes and Explorer, then keeps one entry per path, compared
        // without case, preferring an instance with a window: two processes of one path where only
        // the second has a window yield the second.
        RunningApplication[] apps = applications
            .Where(app => !new[] { "VELSAFEN.exe", "VELSAFEN.Check.exe", "explorer.exe" }
                .Contains(Path.GetFileName(app.Path), StringComparer.OrdinalIgnoreCase))
            .Where(app => !WindowsUtilities.Contains(Path.GetFileName(app.Path)) || configured.Contains(app.Path))
            .GroupBy(app => app.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(app => app.HasWindow) ?? group.First()).ToArray();
        // Service paths are kept out of game detection, so Discord or Telegram never becomes a
        // game card.
        GameTarget[] games = detector.FindRunningGames(settings, apps.Where(app => ServiceName(app.Path) == null));
        // Games whose titles match without regard to case merge into one card that lists all their
        // paths.
        List<HomeApplication> result = games.GroupBy(game => game.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group => new HomeApplication {
                Title = group.Key,
                Game = true,
                Paths = group.Select(game => game.Path).ToArray()
            }).ToList();
        foreach (IGrouping<string, RunningApplication> service in apps
            .Where(app => ServiceName(app.Path) != null).GroupBy(app => ServiceName(app.Path)))
            result.Add(new HomeApplication {
                Title = service.Key,
                Service = service.Key,
                Paths = service.Select(app => app.Path).ToArray()
            });
        HashSet<string> covered = new HashSet<string>(
            result.SelectMany(card => card.Paths), StringComparer.OrdinalIgnoreCase);
        // The filter is lazy, so programs swept into an earlier family card are skipped when the
        // loop reaches them; a program starts a card only if it has a window or is configured.
        foreach (RunningApplication item in apps.Where(app => !covered.Contains(app.Path) &&
            (app.HasWindow || configured.Contains(app.Path))))
        {
            string family = RunningApplications.DesktopFamily(item.Path);
            // Windowless helpers of the same desktop family join the card here; paths are sorted,
            // and the first program met in apps order gives the title.
            string[] paths = apps.Where(next => !covered.Contains(next.Path) &&
                RunningApplications.DesktopFamily(next.Path).Equals(family, StringComparison.OrdinalIgnoreCase))
                .Select(next => next.Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
            if (paths.Length == 0) continue;
            result.Add(new HomeApplication { Title = item.Name, Paths = paths });
            covered.UnionWith(paths);
        }
        // Game is the first detected game, or null when none was found; DiscordPaths lists every
        // Discord build that is running.
        return new HomeApplicationSnapshot {
            Applications = result.ToArray(),
            Game = games.FirstOrDefault(),
            DiscordPaths = apps.Where(app => IsDiscord(app.Path)).Select(app => app.Path).ToArray()
        };
    }
}
