/*
 * One measured BOOST route: the endpoint, its path sample and, when a game target was probed
 * through its exit, the delay of that leg. Score ranks the choices (lower is better) and
 * PublicView is what the page sees, without host, port or secrets.
 */
namespace VelsaFen
{
    internal sealed class AutoRouteChoice
    {
        internal BoostEndpoint Endpoint { get; set; }
        internal BoostPathSample Sample { get; set; }
        internal int Tested { get; set; }
        internal int? GameLeg { get; set; }
        internal string Target { get; set; }
        internal double Score { get { return Sample.Cost + (GameLeg ?? 0); } }

        internal object PublicView()
        {
            return new
            {
                route = Endpoint.Id,
                name = Endpoint.Name,
                entry = Endpoint.EntryId ?? "",
                country = Endpoint.Country ?? "",
                multipath = Endpoint.MultipathReady,
                sample = Sample,
                gameLeg = GameLeg,
                target = Target,
                tested = Tested,
                score = double.IsInfinity(Score) ? (double?)null : System.Math.Round(Score, 1)
            };
        }
    }
}
