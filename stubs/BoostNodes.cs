// Stand-in for the BOOST relay nodes' node-local UDP services. On every BOOST exit's own
// address (world.json boost Endpoints with an empty EntryId: their Host) it runs the probe service on UDP 19119 and
// the multipath exit on UDP 19120 (BoostExit.cs), each answering from the socket it listens on. The engine stand-in
// delivers a BOOST outbound's 127.0.0.1:19119/19120 to <exit address>:19119/19120.
// 19119: IBT1/IBR1 are echoed; IBH1 answers the node's own link measurements to the other exits (IBT1 echoes it
// sends every 10 s from its address, kept in one-minute windows); IBL1 answers those windows for one exit; the JSON
// target probe times 4 DNS queries from the node's address to <target>:53 (the world's DNS answers at 1.1.1.1 and
// 8.8.8.8): delay = median reply time, loss = share unanswered; a target that serves no DNS gets delay null, loss 100.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelsaFen.Stubs
{
    static class BoostNodes
    {
        // Starts UDP 19119 and 19120 on every BOOST exit's own address.
        public static void Start(WorldData data)
        {
            var exits = data.BoostEndpoints.Where(e => string.IsNullOrEmpty(e["EntryId"] as string)).ToList();
            var nodes = exits.Select(e => new BoostProbeNode((string)e["Id"], IPAddress.Parse((string)e["Host"]))).ToList();
            foreach (var e in exits) new BoostExit(IPAddress.Parse((string)e["Host"]), Convert.FromBase64String((string)e["MultipathKey"])).Start();
            foreach (var node in nodes) node.Start(nodes.Where(n => n != node).ToList());
        }

        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        internal static void Loop(string name, Action body)
        {
            new Thread(() => { while (true) try { body(); } catch (Exception ex) when (!(ex is ThreadAbortException)) { Console.Error.WriteLine("boost " + name + ": " + ex.Message); } }) { IsBackground = true, Name = name }.Start();
        }
    }

    // One exit's probe service on <address>:19119 and its measurements of the links to the other exits.
    sealed class BoostProbeNode
    {
        internal readonly string Id;
        internal readonly IPAddress Address;
        readonly UdpClient socket;
        // peer exit id → unix minute → RTT samples in arrival order (NaN = lost)
        readonly Dictionary<string, SortedDictionary<long, List<double>>> links = new Dictionary<string, SortedDictionary<long, List<double>>>();

        internal BoostProbeNode(string id, IPAddress address)
        {
            Id = id; Address = address;
            socket = new UdpClient(new IPEndPoint(address, 19119));
        }

        internal void Start(List<BoostProbeNode> peers)
        {
            BoostNodes.Loop("probe " + Id, () =>
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = socket.Receive(ref remote);
                if (data.Length > 0 && data[0] == '{') { var from = remote; new Thread(() => { try { Send(Target(data), from); } catch (Exception ex) { Console.Error.WriteLine("boost target " + Id + ": " + ex.Message); } }) { IsBackground = true }.Start(); }
                else Send(Answer(data), remote);
            });
            BoostNodes.Loop("links " + Id, () => { try { foreach (var peer in peers) Measure(peer); } finally { Thread.Sleep(10000); } });
        }

        void Send(byte[] reply, IPEndPoint to)
        {
            if (reply != null) lock (socket) socket.Send(reply, reply.Length, to);
        }

        byte[] Answer(byte[] data)
        {
            string magic = data.Length >= 20 ? Encoding.ASCII.GetString(data, 0, 4) : "";
            if (magic == "IBT1" || magic == "IBR1") return data;
            object body;
            lock (links)
            {
                if (magic == "IBH1")
                    body = new Dictionary<string, object> { ["time"] = BoostNodes.Now, ["links"] = links.Where(l => Recent(l.Value).Any()).ToDictionary(l => l.Key, l => Row(Recent(l.Value).SelectMany(w => w.Value).ToList(), Recent(l.Value).Count())) };
                else if (magic == "IBL1")
                {
                    string exit = Encoding.ASCII.GetString(data, 20, data.Length - 20).TrimEnd('\0');
                    var rows = links.TryGetValue(exit, out var windows) ? Recent(windows).Reverse().Take(20).Reverse().Select(w => new object[] { w.Key * 60 }.Concat(Row(w.Value, 1).Take(4)).ToArray()).ToList() : new List<object[]>();
                    body = new Dictionary<string, object> { ["rows"] = rows };
                }
                else return null;
            }
            return data.Take(20).Concat(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body))).ToArray();
        }

        static IEnumerable<KeyValuePair<long, List<double>>> Recent(SortedDictionary<long, List<double>> windows) => windows.Where(w => w.Key > BoostNodes.Now / 60 - 60);

        // [median, jitter, loss, p95, windows] of samples in arrival order (NaN = lost); integers, null without replies.
        static object[] Row(List<double> samples, int windows)
        {
            var got = samples.Where(s => !double.IsNaN(s)).ToList();
            var sorted = got.OrderBy(s => s).ToList();
            int loss = (int)Math.Round(100.0 * (samples.Count - got.Count) / Math.Max(1, samples.Count));
            if (got.Count == 0) return new object[] { null, null, loss, null, windows };
            double jitter = got.Count < 2 ? 0 : got.Zip(got.Skip(1), (a, b) => Math.Abs(b - a)).Average();
            return new object[] { (int)Math.Round(sorted[sorted.Count / 2]), (int)Math.Round(jitter), loss, (int)Math.Round(sorted[Math.Max(0, (int)Math.Ceiling(0.95 * sorted.Count) - 1)]), windows };
        }

        // Five IBT1 echoes from this node's address to the peer's 19119, 700 ms each, 25 ms apart.
        void Measure(BoostProbeNode peer)
        {
            var samples = new List<double>();
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(Address, 0)); s.Connect(peer.Address, 19119); s.ReceiveTimeout = 700;
                for (int i = 0; i < 5; i++)
                {
                    var nonce = new byte[32]; Encoding.ASCII.GetBytes("IBT1").CopyTo(nonce, 0); Guid.NewGuid().ToByteArray().CopyTo(nonce, 4); Guid.NewGuid().ToByteArray().Take(12).ToArray().CopyTo(nonce, 20);
                    var watch = Stopwatch.StartNew(); s.Send(nonce); double rtt = double.NaN; var buf = new byte[2048];
                    try { while (watch.ElapsedMilliseconds < 700) { int n = s.Receive(buf); if (n == 32 && buf.Take(32).SequenceEqual(nonce)) { rtt = watch.Elapsed.TotalMilliseconds; break; } } } catch (SocketException) { }
                    samples.Add(rtt); Thread.Sleep(25);
                }
            }
            lock (links)
            {
                if (!links.TryGetValue(peer.Id, out var windows)) links[peer.Id] = windows = new SortedDictionary<long, List<double>>();
                long minute = BoostNodes.Now / 60;
                if (!windows.TryGetValue(minute, out var list)) windows[minute] = list = new List<double>();
                list.AddRange(samples);
                foreach (long old in windows.Keys.Where(k => k <= minute - 60).ToList()) windows.Remove(old);
            }
        }

        // The target probe: {"v":2,"id":…,"target":"a.b.c.d"} → the same id and target with delay and loss measured by
        // 4 DNS queries from this node's address to target:53 (800 ms each).
        byte[] Target(byte[] data)
        {
            Dictionary<string, object> request;
            try { request = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(data)); } catch { return null; }
            if (!request.TryGetValue("target", out var t) || !IPAddress.TryParse(t as string ?? "", out var target) || target.AddressFamily != AddressFamily.InterNetwork) return null;
            var times = new List<double>();
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(Address, 0)); s.Connect(target, 53); s.ReceiveTimeout = 800;
                for (int i = 0; i < 4; i++)
                {
                    var query = new List<byte> { (byte)(i + 1), (byte)Environment.TickCount, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
                    foreach (string label in "cloudflare-dns.com".Split('.')) { query.Add((byte)label.Length); query.AddRange(Encoding.ASCII.GetBytes(label)); }
                    query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
                    var watch = Stopwatch.StartNew(); var buf = new byte[2048];
                    try
                    {
                        s.Send(query.ToArray());
                        while (watch.ElapsedMilliseconds < 800) { int n = s.Receive(buf); if (n >= 12 && buf[0] == query[0] && buf[1] == query[1] && (buf[2] & 0x80) != 0) { times.Add(watch.Elapsed.TotalMilliseconds); break; } }
                    }
                    catch (SocketException) { }
                }
            }
            var sorted = times.OrderBy(x => x).ToList();
            var reply = new Dictionary<string, object>
            {
                ["id"] = request.TryGetValue("id", out var id) ? id : null,
                ["target"] = t,
                ["delay"] = sorted.Count > 0 ? (object)(int)Math.Round(sorted[sorted.Count / 2]) : null,
                ["loss"] = (4 - times.Count) * 25
            };
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
        }
    }
}
