// The world's plain data (stubs/world.json): the adapter, every host name and fixed address the program names,
// the countries of addresses, the VPN nodes of the profile, the BOOST endpoints, the account relays, the release
// and the plan. stubs/run passes its path in STUBS_WORLD to everything it starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace VelsaFen.Stubs
{
    sealed class WorldData
    {
        public Dictionary<string, object> Raw;
        public string Folder;   // the folder of world.json (stubs/)

        public static WorldData Load(string path = null)
        {
            path = path ?? Environment.GetEnvironmentVariable("STUBS_WORLD");
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("STUBS_WORLD is not set");
            var raw = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
            return new WorldData { Raw = raw, Folder = Path.GetDirectoryName(Path.GetFullPath(path)) };
        }

        public Dictionary<string, object> Section(string name) => (Dictionary<string, object>)Raw[name];

        public IEnumerable<Dictionary<string, object>> List(string name) => ((IEnumerable)Raw[name]).Cast<Dictionary<string, object>>();

        public Dictionary<string, string> Hosts => Section("hosts").ToDictionary(p => p.Key, p => (string)p.Value, StringComparer.OrdinalIgnoreCase);

        public string AdapterAddress => (string)Section("adapter")["address"];

        public IEnumerable<Dictionary<string, object>> Nodes => List("nodes");

        public IEnumerable<Dictionary<string, object>> BoostEndpoints => ((IEnumerable)Section("boost")["Endpoints"]).Cast<Dictionary<string, object>>();

        // The country of an address in the world ("" when the world does not know it).
        public string Country(string address)
        {
            var c = Section("countries");
            return c.TryGetValue(address ?? "", out var v) ? (string)v : "";
        }

        // The address a host name stands for, or the name itself when it is an address.
        public string Resolve(string host)
        {
            if (System.Net.IPAddress.TryParse(host, out _)) return host;
            return Hosts.TryGetValue(host ?? "", out var a) ? a : null;
        }

        // Every address the namespace's adapter carries: its own, the fixed ones, the hosts', the nodes' and the BOOST hosts'.
        public IEnumerable<string> Addresses()
        {
            var all = new List<string> { AdapterAddress };
            all.AddRange(((IEnumerable)Raw["fixed"]).Cast<string>());
            all.AddRange(Hosts.Values);
            all.AddRange(Nodes.Select(n => (string)n["address"]));
            all.AddRange(BoostEndpoints.Select(e => (string)e["Host"]));
            return all.Distinct();
        }
    }
}
