/*
 * Holds per-game routing data as plain settable properties: each profile lists the remote
 * endpoints seen for a game and records the last chosen route with its timestamps and launch
 * details; Targets always starts as an empty list.
 */
using System.Collections.Generic;

namespace VelsaFen
{
    internal sealed class GameRouteTarget
    {
        public string Address { get; set; }
        public string Country { get; set; }
        public long Seen { get; set; }
        public long Bytes { get; set; }
        public string Protocol { get; set; }
    }

    internal sealed class GameRouteProfile
    {
        public List<GameRouteTarget> Targets { get; set; }
        public string LastRoute { get; set; }
        public long SelectedAt { get; set; }
        public string LaunchContext { get; set; }
        public long VerifiedAt { get; set; }
        public BoostPathSample LaunchSample { get; set; }
        public GameRouteProfile() { Targets = new List<GameRouteTarget>(); }
    }
}
