/*
 * Captures the request id and the endpoint's id, entry, exit, host and port at check time. Apply
 * then finds the endpoint again by id in a fresh configuration and throws unless every captured
 * value still matches. On success it returns a clone of the current preferences pinned to that
 * route, with automatic selection and the automatic exit cleared.
 */
using System;
using System.Linq;

namespace VelsaFen;

// Binds an explicit apply to one latency check and one immutable endpoint shape. A newer
// check, edited route, or new endpoint set is rejected instead of silently changing what
// the user was shown.
internal sealed class VerifiedBoostRoute
{
    private readonly string request;
    private readonly string route;
    private readonly string entry;
    private readonly string exit;
    private readonly string host;
    private readonly int port;

    internal VerifiedBoostRoute(string requestId, BoostEndpoint endpoint)
    {
        request = requestId;
        route = endpoint.Id;
        entry = endpoint.EntryId ?? "";
        exit = AutoRoutePicker.Exit(endpoint);
        host = endpoint.Host;
        port = endpoint.Port;
    }

    internal Preferences Apply(string requestId, string routeId, BoostConfiguration config,
                               Preferences current, bool preview = false)
    {
        var selected = config.Endpoints.FirstOrDefault(e => e.Id == route);
        // Preview skips only the Ready check, so an endpoint that is not ready can be previewed
        // but not applied.
        if (requestId != request || routeId != route || selected == null ||
            (!preview && !selected.Ready) ||
            (selected.EntryId ?? "") != entry ||
            AutoRoutePicker.Exit(selected) != exit ||
            selected.Host != host || selected.Port != port)
            throw new InvalidOperationException("Результат проверки устарел. Проверьте маршрут ещё раз.");
        var next = current.Clone();
        next.BoostRoute = selected.Id;
        next.BoostRouteName = selected.Name;
        next.BoostAutoSelect = false;
        next.BoostAutoExit = "";
        new BoostRoutePreference(selected.EntryId ?? "", AutoRoutePicker.Exit(selected)).SaveTo(next);
        return next;
    }
}
