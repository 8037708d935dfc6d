// Stand-in for the network the program talks to: one process (started by stubs/run inside its namespace) that serves,
// on the addresses of stubs/world.json, the maker's service (Service), the internet endpoints (WorldInternet), DNS on
// 1.1.1.1:53 and 8.8.8.8:53, a TCP listener at every VPN node and the BOOST node services (BoostNodes).
// `stubs.exe addresses [hosts|adapter]` prints the addresses, the hosts table or the adapter for stubs/run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen.Stubs
{
    static class World
    {
        static WorldData data;
        static X509Certificate2 certificate;
        static Service service;
        static WorldInternet internet;
        static HashSet<string> serviceHosts;
        static HashSet<string> relays;
        static readonly object logGate = new object();

        public static int Addresses(string[] args)
        {
            var world = WorldData.Load();
            string mode = args.Length > 1 ? args[1] : "";
            if (mode == "hosts")
                foreach (var h in world.Hosts) Console.WriteLine(h.Value + " " + h.Key);
            else if (mode == "adapter")
            {
                var a = world.Section("adapter");
                Console.WriteLine(a["name"] + " " + a["address"] + " " + a["prefix"] + " " + a["gateway"]);
            }
            else
                foreach (string address in world.Addresses()) Console.WriteLine(address);
            return 0;
        }

        public static int Run(string[] args)
        {
            data = WorldData.Load();
            string run = Environment.GetEnvironmentVariable("STUBS_RUN");
            if (string.IsNullOrEmpty(run)) throw new InvalidOperationException("STUBS_RUN is not set");
            certificate = new X509Certificate2(Path.Combine(run, "world.p12"), "stubs", X509KeyStorageFlags.Exportable);
            internet = new WorldInternet(data);
            service = new Service(data);
            serviceHosts = new HashSet<string>(new[] { "service.example", "authority.example" });
            relays = new HashSet<string>(data.List("relays").Select(r => r["host"] + ":" + r["port"]));

            var fixedAddresses = ((System.Collections.IEnumerable)data.Raw["fixed"]).Cast<string>();
            foreach (string address in data.Hosts.Values.Concat(fixedAddresses).Distinct())
                Listen(address, 443, true);
            foreach (string relay in relays)
            {
                var parts = relay.Split(':');
                Listen(parts[0], int.Parse(parts[1]), true);
            }
            foreach (var node in data.Nodes)
                ListenEmpty((string)node["address"], Convert.ToInt32(node["port"]));
            foreach (string address in new[] { "1.1.1.1", "8.8.8.8" })
                ServeDns(address);
            BoostNodes.Start(data);

            File.WriteAllText(Path.Combine(run, "world.ready"), DateTime.UtcNow.ToString("o"));
            Log("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        internal static void Log(string line)
        {
            lock (logGate) Console.Out.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + line);
        }

        static TcpListener Bind(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start(100);
            return listener;
        }

        static void Listen(string address, int port, bool tls)
        {
            var listener = Bind(address, port);
            Task.Run(async () => {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception e) { Log("accept " + address + ":" + port + ": " + e.Message); continue; }
                    var _ = Task.Run(() => Serve(client, tls));
                }
            });
        }

        // A VPN node: the program only measures how long a TCP connect takes.
        static void ListenEmpty(string address, int port)
        {
            var listener = Bind(address, port);
            Task.Run(async () => {
                while (true)
                {
                    try { (await listener.AcceptTcpClientAsync()).Close(); }
                    catch (Exception e) { Log("node " + address + ":" + port + ": " + e.Message); }
                }
            });
        }

        static void Serve(TcpClient client, bool tls)
        {
            string what = "?";
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    // Only one request is read per connection, and Write always sends Connection:
                    // close, so unlike an HTTP/1.1 server that keeps connections alive, every
                    // request here needs its own TCP connection and, on TLS ports, its own
                    // handshake.
                    var request = Read(stream, client);
                    if (request == null) return;
                    what = request.Method + " " + (tls ? "https://" : "http://") + request.Host + ":" + request.Port + request.Path + (request.Query.Length > 0 ? "?" + request.Query : "");
                    HttpReply reply;
                    try { reply = Dispatch(request); }
                    catch (Exception e) { Log("handler " + what + ": " + e); reply = HttpReply.Text(500, e.Message); }
                    Write(stream, request, reply);
                    Log(request.Remote.Address + " " + what + " -> " + reply.Status + " " + reply.Body.Length);
                }
            }
            catch (Exception e)
            {
                Log("connection " + what + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        static HttpReply Dispatch(HttpRequest request)
        {
            if (serviceHosts.Contains(request.Host) || relays.Contains(request.Local.Address + ":" + request.Port))
                return service.Handle(request) ?? HttpReply.Text(404, "not found");
            return internet.Handle(request);
        }

        static HttpRequest Read(Stream stream, TcpClient client)
        {
            var head = new MemoryStream();
            int b, matched = 0;
            while (matched < 4)
            {
                b = stream.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                matched = (b == (matched % 2 == 0 ? '\r' : '\n')) ? matched + 1 : (b == '\r' ? 1 : 0);
                if (head.Length > 65536) throw new InvalidDataException("header too long");
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 3) throw new InvalidDataException("bad request line: " + lines[0]);
            var request = new HttpRequest {
                Method = first[0].ToUpperInvariant(),
                Remote = (IPEndPoint)client.Client.RemoteEndPoint,
                Local = (IPEndPoint)client.Client.LocalEndPoint
            };
            request.Port = request.Local.Port;
            string target = first[1];
            if (target.StartsWith("http://") || target.StartsWith("https://")) target = new Uri(target).PathAndQuery;
            int q = target.IndexOf('?');
            request.Path = q < 0 ? target : target.Substring(0, q);
            request.Query = q < 0 ? "" : target.Substring(q + 1);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string host = request.Header("Host") ?? request.Local.Address.ToString();
            if (host.StartsWith("[")) host = host.Substring(1, host.IndexOf(']') - 1);
            else if (host.Contains(":")) host = host.Substring(0, host.LastIndexOf(':'));
            request.Host = host.ToLowerInvariant();

            if (string.Equals(request.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(go, 0, go.Length);
                stream.Flush();
            }
            var body = new MemoryStream();
            if (long.TryParse(request.Header("Content-Length"), out long length))
                Copy(stream, body, length);
            else if ((request.Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    string size = ReadLine(stream).Split(';')[0].Trim();
                    long n = Convert.ToInt64(size, 16);
                    if (n == 0) { while (ReadLine(stream).Length > 0) { } break; }
                    Copy(stream, body, n);
                    ReadLine(stream);
                }
            }
            request.Body = body.ToArray();
            return request;
        }

        static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[16384];
            while (count > 0)
            {
                int n = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0) throw new EndOfStreamException();
                to.Write(buffer, 0, n);
                count -= n;
            }
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') line.Append((char)b);
            if (b < 0) throw new EndOfStreamException();
            return line.ToString();
        }

        static readonly Dictionary<int, string> reasons = new Dictionary<int, string> {
            { 200, "OK" }, { 204, "No Content" }, { 206, "Partial Content" }, { 301, "Moved Permanently" }, { 302, "Found" },
            { 304, "Not Modified" }, { 400, "Bad Request" }, { 401, "Unauthorized" }, { 403, "Forbidden" }, { 404, "Not Found" },
            { 405, "Method Not Allowed" }, { 409, "Conflict" }, { 410, "Gone" }, { 416, "Range Not Satisfiable" },
            { 429, "Too Many Requests" }, { 500, "Internal Server Error" }, { 503, "Service Unavailable" }
        };

        static void Write(Stream stream, HttpRequest request, HttpReply reply)
        {
            bool noBody = request.Method == "HEAD" || reply.Status == 204 || reply.Status == 304;
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(reply.Status).Append(' ').Append(reasons.TryGetValue(reply.Status, out var r) ? r : "Status").Append("\r\n");
            head.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
            foreach (var h in reply.Headers)
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Date", StringComparison.OrdinalIgnoreCase))
                    head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            if (reply.Status != 204 && reply.Status != 304) head.Append("Content-Length: ").Append(reply.Body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            if (!noBody) stream.Write(reply.Body, 0, reply.Body.Length);
            stream.Flush();
        }

        static void ServeDns(string address)
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(address), 53));
            Task.Run(async () => {
                while (true)
                {
                    try
                    {
                        var got = await udp.ReceiveAsync();
                        var answer = Dns(got.Buffer, got.RemoteEndPoint.ToString());
                        if (answer != null) await udp.SendAsync(answer, answer.Length, got.RemoteEndPoint);
                    }
                    catch (Exception e) { Log("dns " + address + ": " + e.Message); }
                }
            });
        }

        // One DNS answer: the query's ID and question echoed; A records from the hosts table, NXDOMAIN for unknown names.
        internal static byte[] Dns(byte[] query, string from)
        {
            if (query.Length < 12 || (query[2] & 0x80) != 0) return null;
            int qd = query[4] << 8 | query[5];
            if (qd < 1) return null;
            int i = 12;
            var labels = new List<string>();
            while (i < query.Length && query[i] != 0)
            {
                int n = query[i];
                if (n > 63 || i + 1 + n > query.Length) return null;
                labels.Add(Encoding.ASCII.GetString(query, i + 1, n));
                i += 1 + n;
            }
            if (i + 5 > query.Length) return null;
            int end = i + 5;
            int type = query[i + 1] << 8 | query[i + 2];
            string name = string.Join(".", labels).ToLowerInvariant();
            data.Hosts.TryGetValue(name, out string address);
            bool known = address != null;
            bool answer = known && type == 1;
            var reply = new MemoryStream();
            reply.Write(query, 0, 2);
            reply.WriteByte((byte)(0x80 | (query[2] & 0x79)));        // QR, the query's opcode and RD
            reply.WriteByte((byte)(0x80 | (known ? 0 : 3)));           // RA, NOERROR or NXDOMAIN
            // QDCOUNT is always 1 and only the first question is echoed, whatever count the query
            // held. There is never an authority or additional section.
            reply.Write(new byte[] { 0, 1, 0, (byte)(answer ? 1 : 0), 0, 0, 0, 0 }, 0, 8);
            reply.Write(query, 12, end - 12);
            if (answer)
            {
                // The answer's name is a pointer back to the question at offset 12, and its TTL is
                // always 60 seconds.
                reply.Write(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }, 0, 12);
                reply.Write(IPAddress.Parse(address).GetAddressBytes(), 0, 4);
            }
            Log(from + " dns " + name + " type " + type + " -> " + (answer ? address : known ? "no data" : "NXDOMAIN"));
            return reply.ToArray();
        }
    }
}
