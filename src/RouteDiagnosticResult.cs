/*
 * Plain holders for one route diagnostic: the rule verdict, named checks and observed connections.
 * RouteDiagnosticResult.Text flattens them into CRLF-separated text for copying.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace VelsaFen
{
    internal sealed class RouteExplanation
    {
        public string route, reason;
        internal RouteExplanation(string value, string why) { route = value; reason = why; }
    }
    internal sealed class RouteObservation
    {
        public string host, protocol, route, rule, source, destination, inbound, started;
        public long? uploadBytes, downloadBytes;
        /// <summary>
        /// A missing byte count prints as a dash instead of zero, keeping "unknown" distinct from
        /// "nothing sent".
        /// </summary>
        internal string Traffic()
        {
            return "↑ " + (uploadBytes.HasValue ? uploadBytes.Value.ToString() : "—") + " / ↓ " + (downloadBytes.HasValue ? downloadBytes.Value.ToString() : "—") + " байт";
        }
    }
    internal sealed class RouteCheck
    {
        public string title, status, detail;
        internal RouteCheck(string name, string state, string text) { title = name; status = state; detail = text; }
    }
    internal sealed class RouteDiagnosticResult
    {
        public string kind, target, server, created, route, reason, note;
        public List<RouteCheck> checks = new List<RouteCheck>();
        public List<RouteObservation> connections = new List<RouteObservation>();
        /// <summary>
        /// Lines for the header, creation time, target, rule route with its reason, and note come
        /// first. Then a blank line precedes the checks, one "title: detail" line each, with status
        /// left out. Another blank line precedes the connections, two lines each. Empty lists leave
        /// only those blank lines.
        /// </summary>
        internal string Text()
        {
            return "VELSAFEN · проверка маршрута\r\n" + created + "\r\n" + target + "\r\nПо правилам: " + RouteDiagnostics.RouteName(route) + " · " + reason + "\r\n" + note + "\r\n\r\n" + string.Join("\r\n", checks.Select(delegate(RouteCheck c) { return c.title + ": " + c.detail; }).ToArray()) + "\r\n\r\n" + string.Join("\r\n", connections.Select(delegate(RouteObservation c) { return c.host + " · " + c.protocol + " · " + RouteDiagnostics.RouteName(c.route) + " · " + c.rule + "\r\n" + c.source + " → " + c.destination + " · " + c.Traffic() + " · " + c.inbound + " · начало: " + c.started; }).ToArray());
        }
    }
}
