/*
 * Checks whether a Boost location carries traffic by running a throwaway core. The core has a
 * local password-protected mixed proxy whose only outbound is the location, bound to the first
 * adapter that DirectLatency reports. TCP counts as working when the core measures a delay for the
 * endpoint's tag, and UDP is tested separately through the proxy port.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen;

/// <summary>
/// Probe result: tcp is true exactly when delay has a value, and route holds the endpoint's name.
/// </summary>
internal sealed class BoostConnectivity
{
    public bool tcp;
    public bool udp;
    public int? delay;
    public string route;
}

internal static class BoostProbe
{
    internal static async Task<BoostConnectivity> Run(BoostEndpoint endpoint, CancellationToken token)
    {
        // Throws before any adapter lookup or core start when the endpoint is null or not ready.
        if (endpoint == null || !endpoint.Ready) throw new InvalidOperationException("Сервис пока не выдал доступ к выбранной локации Boost.");
        int port = Core.FreePort();
        // A new random password for each probe means only this probe holds the credentials for its
        // inbound.
        string password = Guid.NewGuid().ToString("N"); var adapters = await Task.Run(() => DirectLatency.Adapters(), token);
        var adapter = adapters.FirstOrDefault();
        if (adapter == null) throw new InvalidOperationException("Не найден активный сетевой адаптер.");
        // Binding the outbound to the adapter's name sends probe traffic out through that
        // interface.
        var outbound = endpoint.Outbound(); outbound["bind_interface"] = adapter.Name;
        // The using block disposes the core whether the probe returns or throws.
        using (Core core = new Core("boost-probe", false))
        {
            await core.StartConfig((api, key) => Json.Obj(
                "log", Json.Obj("level", "error"),
                "inbounds", new[] { Json.Obj("type", "mixed", "tag", "probe", "listen", "127.0.0.1",
                    "listen_port", port, "users", new[] { Json.Obj("username", "velsafen", "password", password) }) },
                "outbounds", new object[] { outbound },
                "dns", Json.Obj("servers", new[] { Json.Obj("type", "local", "tag", "local") }),
                "route", Json.Obj("final", endpoint.Tag, "default_domain_resolver", "local"),
                "experimental", Json.Obj("clash_api", Json.Obj("external_controller", "127.0.0.1:" + api, "secret", key))
            ), false, token);
            int? delay = await core.Delay(endpoint.Tag, token);
            bool udp = await NetworkChecks.UdpThroughSocks(port, password, token);
            return new BoostConnectivity { tcp = delay != null, udp = udp, delay = delay, route = endpoint.Name };
        }
    }
}
