// Stand-in for a BOOST exit's multipath service on node-local UDP 19120, on the exit's own address.
// Frames: "IBM1", fragment length, kind, path, count, index, 16-byte session, flow, sequence (42 B, big-endian), the
// AES-256-CTR fragment (key Kd, counter from the tag) and a 16-byte tag (HMAC-SHA256 under Kt over the direction byte,
// the header and the plain fragment); Kt/Kd = HMAC-SHA256(MultipathKey, "IBM1 tag"/"IBM1 data"). One session per
// session id across both paths, each path answered at the UDP source it last came from. Kinds: 1 ping → 2 pong (same
// seq), 3 data → forwarded once to its target from a UDP socket on the exit's address, target replies → 4 data on the
// paths in the policy's mask (both before a policy; one seq for both copies), 5 close, 6 policy → 7 metrics (89 B, seq =
// the policy's), 8 parity → a lost data packet rebuilt from its pair (and parity sent down on the other path under FEC).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VelsaFen.Stubs
{
    sealed class BoostExit
    {
        const int Head = 42, TagSize = 16, Chunk = 1000;
        readonly IPAddress address;
        readonly byte[] kt, kd;
        readonly UdpClient socket;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        // The exit's counters in metrics slots: 0 frames up, 1 data packets delivered, 2 duplicates, 3 parity up,
        // 4 rebuilt from parity, 5 datagrams to targets, 6 replies from targets, 7 frames down, 8 sequences missing up
        // (a rise opens the client's protection window), 9 bytes up, 10 bytes down.
        sealed class Session
        {
            internal byte[] Id;
            internal readonly IPEndPoint[] Paths = new IPEndPoint[2];
            internal int Flags = -1;   // the last policy's flags byte; -1 before any policy
            internal DateTime Last = DateTime.UtcNow;
            internal readonly ulong[] Stats = new ulong[11];
            internal readonly Dictionary<ulong, Flow> Flows = new Dictionary<ulong, Flow>();
            internal readonly Dictionary<string, byte[][]> Parts = new Dictionary<string, byte[][]>();
        }

        sealed class Flow
        {
            internal ulong Id, Highest, Down;
            internal UdpClient Socket;
            internal IPEndPoint Target;
            internal readonly HashSet<ulong> Seen = new HashSet<ulong>();
            internal readonly Dictionary<ulong, byte[][]> Pairs = new Dictionary<ulong, byte[][]>();   // odd seq → odd, even, parity
            internal byte[] DownOdd;
            internal DateTime Last = DateTime.UtcNow;
        }

        internal BoostExit(IPAddress address, byte[] key)
        {
            this.address = address;
            using (var h = new HMACSHA256(key)) { kt = h.ComputeHash(Encoding.ASCII.GetBytes("IBM1 tag")); kd = h.ComputeHash(Encoding.ASCII.GetBytes("IBM1 data")); }
            socket = new UdpClient(new IPEndPoint(address, 19120));
        }

        internal void Start()
        {
            BoostNodes.Loop("multipath " + address, () =>
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = socket.Receive(ref remote);
                var f = Decode(data);
                if (f != null) lock (sessions) Handle(f, remote, data.Length);
            });
        }

        sealed class Frame { internal byte Kind, Path; internal int Count, Index; internal byte[] Session; internal ulong Flow, Seq; internal byte[] Payload; }

        void Handle(Frame f, IPEndPoint remote, int size)
        {
            if (f.Path > 1) return;
            string key = Convert.ToBase64String(f.Session);
            foreach (var old in sessions.Where(p => DateTime.UtcNow - p.Value.Last > TimeSpan.FromSeconds(120)).ToList()) Close(old.Key);
            if (!sessions.TryGetValue(key, out var s)) sessions[key] = s = new Session { Id = f.Session };
            s.Last = DateTime.UtcNow; s.Paths[f.Path] = remote; s.Stats[0]++; s.Stats[9] += (ulong)size;
            foreach (var idle in s.Flows.Values.Where(x => DateTime.UtcNow - x.Last > TimeSpan.FromSeconds(90)).ToList()) { idle.Socket.Close(); s.Flows.Remove(idle.Id); }
            switch (f.Kind)
            {
                case 1: Send(s, f.Path, 2, 0, f.Seq, new byte[0]); break;
                case 3:
                    if (f.Flow == 0) return;
                    byte[] payload = f.Payload;
                    if (f.Count > 1)
                    {
                        string part = f.Flow + "/" + f.Seq;
                        if (!s.Parts.TryGetValue(part, out var parts)) { if (s.Parts.Count >= 128) s.Parts.Clear(); s.Parts[part] = parts = new byte[f.Count][]; }
                        if (parts.Length != f.Count) return;
                        parts[f.Index] = f.Payload;
                        if (parts.Any(p => p == null)) return;
                        s.Parts.Remove(part); payload = parts.SelectMany(p => p).ToArray();
                    }
                    Deliver(s, f.Flow, f.Seq, payload, false);
                    break;
                case 5:
                    s.Paths[f.Path] = null;
                    if (s.Paths.All(p => p == null)) Close(key);
                    break;
                case 6:
                    if (f.Payload.Length < 2 || f.Payload[0] != 1) return;
                    s.Flags = f.Payload[1];
                    var metrics = new byte[89]; metrics[0] = 1;
                    for (int i = 0; i < 11; i++) Put(metrics, 1 + i * 8, s.Stats[i], 8);
                    Send(s, f.Path, 7, 0, f.Seq, metrics);
                    break;
                case 8:
                    if (f.Flow == 0 || f.Count != 1 || f.Seq % 2 != 1 || f.Payload.Length < 4) return;
                    s.Stats[3]++;
                    if (s.Flows.TryGetValue(f.Flow, out var flow)) Pair(s, flow, f.Seq, f.Payload, 2);
                    break;
            }
        }

        // A data packet (SOCKS address ‖ datagram) of a flow, taken once per sequence and sent to its target.
        void Deliver(Session s, ulong id, ulong seq, byte[] payload, bool rebuilt)
        {
            if (!s.Flows.TryGetValue(id, out var flow))
            {
                if (payload.Length < 7 || (payload[0] != 1 && payload[0] != 4) || payload.Length < (payload[0] == 1 ? 7 : 19) || s.Flows.Count >= 128) return;
                int n = payload[0] == 1 ? 4 : 16;
                var target = new IPEndPoint(new IPAddress(payload.Skip(1).Take(n).ToArray()), payload[1 + n] * 256 + payload[2 + n]);
                var udp = target.AddressFamily == AddressFamily.InterNetwork ? new UdpClient(new IPEndPoint(address, 0)) : new UdpClient(AddressFamily.InterNetworkV6);
                s.Flows[id] = flow = new Flow { Id = id, Socket = udp, Target = target };
                Listen(s, flow);
            }
            if (flow.Seen.Contains(seq) || (flow.Highest > 2048 && seq < flow.Highest - 2048)) { s.Stats[2]++; return; }
            flow.Seen.Add(seq); flow.Last = DateTime.UtcNow; s.Stats[rebuilt ? 4 : 1]++;
            if (seq > flow.Highest + 1) s.Stats[8] += seq - flow.Highest - 1;
            if (seq > flow.Highest) { flow.Highest = seq; flow.Seen.RemoveWhere(x => x + 2048 < seq); }
            int length = payload[0] == 1 ? 7 : 19;
            if (payload.Length >= length && !rebuilt) Pair(s, flow, seq, payload, seq % 2 == 1 ? 0 : 1);
            if (payload.Length < length) return;
            try { flow.Socket.Send(payload.Skip(length).ToArray(), payload.Length - length, flow.Target); s.Stats[5]++; } catch (SocketException) { }
        }

        // FEC up: pairs are (odd, odd+1); a parity [lenOdd u16][lenEven u16] ‖ XOR rebuilds the half that is missing.
        void Pair(Session s, Flow flow, ulong seq, byte[] body, int slot)
        {
            ulong odd = slot == 2 || seq % 2 == 1 ? seq : seq - 1;
            if (!flow.Pairs.TryGetValue(odd, out var g)) { if (flow.Pairs.Count >= 8) flow.Pairs.Remove(flow.Pairs.Keys.Min()); flow.Pairs[odd] = g = new byte[3][]; }
            g[slot] = body;
            if (g[2] == null || (g[0] == null) == (g[1] == null)) return;
            int have = g[0] != null ? 0 : 1, missing = 1 - have;
            if ((int)Get(g[2], have * 2, 2) != g[have].Length) return;
            var rebuilt = new byte[(int)Get(g[2], missing * 2, 2)];
            if (rebuilt.Length > g[2].Length - 4) return;
            for (int i = 0; i < rebuilt.Length; i++) rebuilt[i] = (byte)(g[2][4 + i] ^ (i < g[have].Length ? g[have][i] : 0));
            flow.Pairs.Remove(odd);
            Deliver(s, flow.Id, odd + (ulong)missing, rebuilt, true);
        }

        // The target's replies to a flow go back as kind 4 on the paths in the mask (both before a policy, in
        // duplicate mode or when the mask is empty), one sequence for both copies; under FEC a parity of each
        // pair goes on the other path.
        void Listen(Session s, Flow flow)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = flow.Socket.Receive(ref from);
                        lock (sessions)
                        {
                            s.Stats[6]++; flow.Last = DateTime.UtcNow;
                            ulong seq = ++flow.Down;
                            int mask = s.Flags < 0 || (s.Flags & 1) == 0 ? 3 : (s.Flags >> 3) & 3;
                            if (mask == 0) mask = 3;
                            for (byte path = 0; path < 2; path++) if ((mask & (1 << path)) != 0) Send(s, path, 4, flow.Id, seq, reply);
                            if (s.Flags >= 0 && (s.Flags & 2) != 0 && mask != 3 && reply.Length <= 960)
                            {
                                if (seq % 2 == 1) flow.DownOdd = reply;
                                else if (flow.DownOdd != null)
                                {
                                    byte[] a = flow.DownOdd, b = reply, parity = new byte[4 + Math.Max(a.Length, b.Length)];
                                    Put(parity, 0, (ulong)a.Length, 2); Put(parity, 2, (ulong)b.Length, 2);
                                    for (int i = 4; i < parity.Length; i++) parity[i] = (byte)((i - 4 < a.Length ? a[i - 4] : 0) ^ (i - 4 < b.Length ? b[i - 4] : 0));
                                    Send(s, (byte)(mask == 1 ? 1 : 0), 8, flow.Id, seq - 1, parity); flow.DownOdd = null;
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }   // the socket was closed with its flow or session
            }) { IsBackground = true }.Start();
        }

        void Close(string key)
        {
            foreach (var flow in sessions[key].Flows.Values) flow.Socket.Close();
            sessions.Remove(key);
        }

        void Send(Session s, byte path, byte kind, ulong flow, ulong seq, byte[] payload)
        {
            var to = s.Paths[path];
            if (to == null) return;
            foreach (var frame in Encode(kind, path, s.Id, flow, seq, payload))
            {
                try { socket.Send(frame, frame.Length, to); s.Stats[7]++; s.Stats[10] += (ulong)frame.Length; } catch (SocketException) { }
            }
        }

        IEnumerable<byte[]> Encode(byte kind, byte path, byte[] session, ulong flow, ulong seq, byte[] payload)
        {
            int count = Math.Max(1, (payload.Length + Chunk - 1) / Chunk);
            for (int index = 0; index < count && count <= 255; index++)
            {
                int offset = index * Chunk, size = Math.Min(Chunk, payload.Length - offset);
                var frame = new byte[Head + size + TagSize];
                Encoding.ASCII.GetBytes("IBM1").CopyTo(frame, 0); Put(frame, 4, (ulong)size, 2);
                frame[6] = kind; frame[7] = path; frame[8] = (byte)count; frame[9] = (byte)index;
                session.CopyTo(frame, 10); Put(frame, 26, flow, 8); Put(frame, 34, seq, 8);
                Array.Copy(payload, offset, frame, Head, size);
                byte[] tag = Tag(1, frame, size);
                Crypt(tag, frame, size);
                tag.CopyTo(frame, Head + size);
                yield return frame;
            }
        }

        // Null unless data is one whole frame from a client (direction 0) with an authentic tag.
        Frame Decode(byte[] data)
        {
            if (data.Length < Head + TagSize || Encoding.ASCII.GetString(data, 0, 4) != "IBM1") return null;
            int size = (int)Get(data, 4, 2), count = data[8], index = data[9];
            if (size > Chunk || data.Length != Head + size + TagSize || count == 0 || index >= count) return null;
            var frame = (byte[])data.Clone();
            var tag = data.Skip(Head + size).Take(TagSize).ToArray();
            Crypt(tag, frame, size);
            var expected = Tag(0, frame, size);
            int difference = 0;
            for (int i = 0; i < TagSize; i++) difference |= expected[i] ^ tag[i];
            if (difference != 0) return null;
            return new Frame { Kind = frame[6], Path = frame[7], Count = count, Index = index, Session = frame.Skip(10).Take(16).ToArray(), Flow = Get(frame, 26, 8), Seq = Get(frame, 34, 8), Payload = frame.Skip(Head).Take(size).ToArray() };
        }

        byte[] Tag(byte direction, byte[] frame, int size)
        {
            using (var h = new HMACSHA256(kt))
            {
                h.TransformBlock(new[] { direction }, 0, 1, null, 0);
                h.TransformFinalBlock(frame, 0, Head + size);
                return h.Hash.Take(TagSize).ToArray();
            }
        }

        // AES-256-CTR in place over the fragment; the counter block starts at the tag, a 128-bit big-endian number.
        void Crypt(byte[] tag, byte[] frame, int size)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = kd;
                using (var block = aes.CreateEncryptor())
                {
                    var counter = (byte[])tag.Clone(); var stream = new byte[16];
                    for (int done = 0; done < size; done += 16)
                    {
                        block.TransformBlock(counter, 0, 16, stream, 0);
                        for (int i = 0; i < 16 && done + i < size; i++) frame[Head + done + i] ^= stream[i];
                        for (int i = 15; i >= 0 && ++counter[i] == 0; i--) { }
                    }
                }
            }
        }

        static ulong Get(byte[] b, int off, int len) { ulong v = 0; for (int i = 0; i < len; i++) v = v << 8 | b[off + i]; return v; }

        static void Put(byte[] b, int off, ulong v, int len) { for (int i = len - 1; i >= 0; i--) { b[off + i] = (byte)v; v >>= 8; } }
    }
}
