/*
 * Probes connectivity and reports a result code or boolean instead of throwing, except when the
 * caller's token is cancelled. Resolve and UdpThroughSocks both send queries built by Question and
 * check replies with ParseDns. Blocking sockets are closed from cancellation registrations, so
 * timeouts unblock them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
internal static class NetworkChecks {
    /// <summary>
    /// Header: two random ID bytes, byte 2 = 1 asks for recursion, and byte 5 = 1 means one
    /// question. The name becomes length-prefixed labels, then a zero byte, type 1 (A) or 28 (AAAA)
    /// and class 1, so "a.bc" gives 1,a,2,b,c,0,0,1,0,1.
    /// </summary>
    internal static byte[] Question(string domain, bool ipv6 = false) {
        domain = Preferences.NormalizeDomain(domain);
        var m = new List<byte>(new byte[12]);
        byte[] id = Guid.NewGuid().ToByteArray(), b; m[0]=id[0]; m[1]=id[1]; m[2]=1; m[5]=1;
        foreach (string x in domain.Split('.')) { b=System.Text.Encoding.ASCII.GetBytes(x); m.Add((byte)b.Length); m.AddRange(b); }
        m.AddRange(new byte[] {0,0,(byte)(ipv6?28:1),0,1}); return m.ToArray();
    }
    private static int U16(byte[] b,int p) { if (p<0||p+2>b.Length) throw new FormatException(); return b[p]*256+b[p+1]; }
    /// <summary>
    /// A zero byte ends the name. A byte with both top bits set is a two-byte compression pointer
    /// that also ends it and is not followed. The 128-label cap stops malformed input from looping.
    /// </summary>
    private static void SkipName(byte[] b, ref int p) {
        for (int jumps=0;jumps<128;jumps++) { if (p>=b.Length) throw new FormatException(); byte x=b[p++]; if (x==0) return; if ((x&192)==192) { if (p>=b.Length) throw new FormatException(); p++; return; } if (x>63||p+x>b.Length) throw new FormatException(); p+=x; }
        throw new FormatException();
    }
    /// <summary>
    /// Throws FormatException unless the reply has the query's ID, the response bit set, the
    /// truncation bit clear, and exactly one question identical to the one sent.
    /// </summary>
    internal static DnsAnswer ParseDns(byte[] data, byte[] query) {
        if (data.Length<12||data[0]!=query[0]||data[1]!=query[1]||(data[2]&128)==0||(data[2]&2)!=0||U16(data,4)!=1) throw new FormatException();
        int p=12; SkipName(data,ref p); p+=4;
        if (p!=query.Length || !data.Skip(12).Take(p-12).SequenceEqual(query.Skip(12))) throw new FormatException();
        int code=data[3]&15;
        if (code==3) return new DnsAnswer{Code="nxdomain"};
        if (code!=0) return new DnsAnswer{Code="dns"};
        var list=new List<IPAddress>();
        // At most 128 records are read. Each is a name, then type, class, a four-byte TTL and the
        // data length at offset 8, hence the ten-byte step.
        for (int i=0;i<Math.Min(128,U16(data,6));i++) {
            SkipName(data,ref p); int type=U16(data,p), cls=U16(data,p+2), len=U16(data,p+8); p+=10;
            if (p+len>data.Length) throw new FormatException();
            if (cls==1 && ((type==1&&len==4)||(type==28&&len==16))) {
                var a=new IPAddress(data.Skip(p).Take(len).ToArray());
                // One synthetic address makes the whole answer synthetic and drops the addresses
                // already collected.
                if (SyntheticAddresses.Contains(a.ToString())) return new DnsAnswer{Code="synthetic"};
                list.Add(a);
            }
            p+=len;
        }
        return new DnsAnswer{Code="ok",Addresses=list.Distinct().ToArray()};
    }
    /// <summary>
    /// ipv6 only changes the record type; the socket is always IPv4 to loopback. The exchange is
    /// capped at 7.5 s. A cancelled caller token is rethrown, and other failures become timeout or
    /// dns.
    /// </summary>
    internal static async Task<DnsAnswer> Resolve(int port, string domain, CancellationToken token, bool ipv6=false) {
        if (port<=0) return new DnsAnswer{Code="not_running"};
        using (var limit=CancellationTokenSource.CreateLinkedTokenSource(token)) {
            limit.CancelAfter(7500);
            try { return await Task.Run(() => {
                byte[] q=Question(domain,ipv6); using(var s=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp)) using (limit.Token.Register(s.Close)) {
                limit.Token.ThrowIfCancellationRequested(); s.ReceiveTimeout=7000; s.Connect(IPAddress.Loopback,port); s.Send(q); byte[] r=new byte[4096]; int n=s.Receive(r); return ParseDns(r.Take(n).ToArray(),q);
                }
            }, limit.Token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); return new DnsAnswer{Code=limit.IsCancellationRequested?"timeout":"dns"}; }
        }
    }
    /// <summary>
    /// Returns true on the first TCP connect to port 443 that finishes within 1.2 s. It tries at
    /// most the first two adapters, with two hosts each, and gives false if listing adapters fails.
    /// </summary>
    internal static async Task<bool> DirectInternet(CancellationToken token) => await Task.Run(()=>{ DirectLatency.Adapter[] adapters; try { adapters=DirectLatency.Adapters(); } catch { return false; }; foreach(var a in adapters.Take(2)) foreach(string host in new[]{"1.1.1.1","8.8.8.8"}) { token.ThrowIfCancellationRequested(); try { using(var s=DirectLatency.Bound(a,SocketType.Stream,ProtocolType.Tcp)) using (token.Register(s.Close)) { var r=s.BeginConnect(IPAddress.Parse(host),443,null,null); if (r.AsyncWaitHandle.WaitOne(1200)) using (r.AsyncWaitHandle) { s.EndConnect(r); return true; } } } catch { token.ThrowIfCancellationRequested(); } }
        return false;
    }, token).ConfigureAwait(false);
    /// <summary>
    /// Loops because a read may return fewer bytes than asked; end of stream throws IOException.
    /// </summary>
    private static byte[] Read(NetworkStream stream, int n) { var b=new byte[n]; int p=0; while(p<n){int c=stream.Read(b,p,n-p); if (c==0) throw new IOException(); p+=c;} return b; }
    internal static async Task<bool> UdpThroughSocks(int port, string password, CancellationToken token) {
        return await Task.Run(() => {
            using (var limit=CancellationTokenSource.CreateLinkedTokenSource(token)) { limit.CancelAfter(8500);
            try { using(var control=new TcpClient(AddressFamily.InterNetwork))
            using (limit.Token.Register(control.Close)) { limit.Token.ThrowIfCancellationRequested();
                control.Connect(IPAddress.Loopback, port);
                var stream=control.GetStream(); stream.ReadTimeout=2500; stream.WriteTimeout=2500;
                stream.Write(new byte[]{5,1,2},0,3);
                if (!Read(stream,2).SequenceEqual(new byte[]{5,2})) return false;
                // Lengths are single bytes, so a password over 255 UTF-8 bytes fails.
                byte[] user=System.Text.Encoding.ASCII.GetBytes("velsafen"), pass=System.Text.Encoding.UTF8.GetBytes(password); if (pass.Length>255) return false;
                var authRequest=new List<byte>{1,(byte)user.Length}; authRequest.AddRange(user); authRequest.Add((byte)pass.Length); authRequest.AddRange(pass);
                stream.Write(authRequest.ToArray(),0,authRequest.Count); if (!Read(stream,2).SequenceEqual(new byte[]{1,0})) return false;
                using (var udp=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp))
                using (limit.Token.Register(udp.Close)) {
                udp.Bind(new IPEndPoint(IPAddress.Loopback,0)); udp.ReceiveTimeout=2200;
                // The local UDP port goes in big-endian order, so 50000 becomes 195,80.
                int bound=((IPEndPoint)udp.LocalEndPoint).Port; byte[] assoc={5,3,0,1,127,0,0,1,0,0}; assoc[8]=(byte)(bound>>8); assoc[9]=(byte)bound;
                stream.Write(assoc,0,assoc.Length);
                var rep=Read(stream,4); if (rep[0]!=5||rep[1]!=0||rep[2]!=0||rep[3]!=1) return false;
                // An all-zero relay address means the proxy's own address, which is loopback here;
                // any relay that is not loopback is rejected.
                var a=Read(stream,6); var ip=new IPAddress(a.Take(4).ToArray()); if (ip.Equals(IPAddress.Any)) ip=IPAddress.Loopback; if (!IPAddress.IsLoopback(ip)) return false;
                udp.Connect(ip, U16(a,4));
                foreach(string server in new[]{"1.1.1.1","8.8.8.8"}) {
                    limit.Token.ThrowIfCancellationRequested();
                    byte[] q=Question("www.microsoft.com",false);
                    var udpPacket=new List<byte>{0,0,0,1}; udpPacket.AddRange(IPAddress.Parse(server).GetAddressBytes()); udpPacket.AddRange(new byte[]{0,53}); udpPacket.AddRange(q);
                    udp.Send(udpPacket.ToArray());
                    // A reply must hold the 10-byte SOCKS header plus a 12-byte DNS header and
                    // name the same server and port 53 before it is parsed.
                    try { byte[] buffer=new byte[4096]; int n=udp.Receive(buffer); if (n>=22&&buffer[0]==0&&buffer[1]==0&&buffer[2]==0&&buffer[3]==1&&U16(buffer,8)==53&&buffer.Skip(4).Take(4).SequenceEqual(IPAddress.Parse(server).GetAddressBytes()) && ParseDns(buffer.Skip(10).Take(n-10).ToArray(),q).Responded) return true; }
                    catch (SocketException) { limit.Token.ThrowIfCancellationRequested(); }
                }
            } } } catch { token.ThrowIfCancellationRequested(); } }
            return false;
        }, token).ConfigureAwait(false);
    }
}
}
