/*
 * Holds a user's entry and exit choice, reading a null entry as the automatic marker and a null
 * exit as empty, meaning any exit. Matches filters endpoints by that choice, Validate throws when
 * a chosen value fits no endpoint in the current configuration, and SaveTo writes both values into
 * preferences.
 */
using System;
using System.Linq;

namespace VelsaFen;

// The user's chosen entry/exit preference for the Boost route selectors.
internal sealed class BoostRoutePreference
{
    internal const string Automatic = "@auto";
    internal readonly string Entry;
    internal readonly string Exit;
    internal bool CompareRegions => Entry == Automatic && Exit.Length == 0;
    internal bool IsAutomatic => Entry == Automatic || Exit.Length == 0;

    internal BoostRoutePreference(string entry, string exit)
    {
        Entry = entry ?? Automatic;
        Exit = exit ?? "";
    }

    internal void SaveTo(Preferences preferences)
    {
        preferences.BoostEntryPreference = Entry;
        preferences.BoostExitPreference = Exit;
    }

    internal bool Matches(BoostEndpoint endpoint)
    {
        return (Entry == Automatic || (endpoint.EntryId ?? "") == Entry) &&
               (Exit.Length == 0 || AutoRoutePicker.Exit(endpoint) == Exit);
    }

    internal void Validate(BoostConfiguration config)
    {
        if (Entry != Automatic && Entry.Length > 0 && !config.Endpoints.Any(e => AutoRoutePicker.IsExit(e, Entry)))
            throw new InvalidOperationException("Выбранный вход недоступен. Обновите серверы.");
        if (Exit.Length > 0 && !config.Endpoints.Any(e => AutoRoutePicker.IsExit(e, Exit)))
            throw new InvalidOperationException("Выбранный выход недоступен. Обновите серверы.");
    }
}
