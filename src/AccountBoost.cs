using System.Collections.Generic;

namespace VelsaFen;

internal static class AccountBoost
{
    private const string RelayPassword = "<relay-password>";

    /// <summary>
    /// The tag becomes both the node's Tag and the outbound's "tag", so the node and its outbound
    /// always match; for example, id "nl" gives "account-boost-nl".
    /// </summary>
    private static Node Relay(string id, string host, string pin)
    {
        string tag = "account-boost-" + id;
        return new Node
        {
            Name = "BOOST · аккаунт", Tag = tag, Outbound = Json.Obj(
                "type", "hysteria2", "tag", tag, "server", host, "server_port", 8443,
                "password", RelayPassword, "obfs", Json.Obj("type", "salamander", "password", RelayPassword),
                "tls", Json.Obj("enabled", true, "server_name", "account-boost.velsafen.example",
                  "certificate_public_key_sha256", new[] { pin }))
        };
    }

    /// <summary>
    /// The relays are yielded lazily, in a fixed order, and each enumeration builds new Node
    /// objects.
    /// </summary>
    internal static IEnumerable<Node> Relays()
    {
        yield return Relay("moscow", "203.0.113.10", "M0i+ZWlEDzLpbdbroLp1JXw6q3C4QKw0Jv05gm+UMs4=");
        yield return Relay("nl", "203.0.113.20", "UdzHJZoJJUg0RsfUNtATpGz08v52DBhnI6cn5zHwPXg=");
    }
}
