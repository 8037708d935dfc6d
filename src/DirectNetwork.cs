/*
 * Builds resolver settings for a local direct lookup listener and measures TCP connect latency to
 * a server over each physical adapter. DirectDns.Add appends to caller-owned lists: an inbound on
 * a free loopback UDP port, a route that hijacks that inbound's queries, upstream servers, and
 * lookup rules in the order they are tried. DirectLatency finds the qualifying adapters. It
 * resolves the host with a hand-built query sent through each adapter's own resolvers. It then
 * times connects over sockets bound to that adapter, so the measurement stays off the tunnel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.IO.Pipes;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;

namespace VelsaFen {
internal static class DirectDns{
 internal const string Inbound="direct-resolver";
 internal static void Add(List<object> inbounds,List<object> servers,List<object> dnsRules,List<object> routes,string mode="auto"){
  DnsOptions.Validate(mode,true);
  int Port;
  // Binding to port 0 makes the system pick a free port; the client is closed at once, so only the
  // number is kept for the listener.
  using(UdpClient C=new UdpClient(new IPEndPoint(IPAddress.Loopback,0))){
   Port=((IPEndPoint)C.Client.LocalEndPoint).Port;
  }
  inbounds.Add(Json.Obj("type","direct","tag",Inbound,"listen","127.0.0.1","listen_port",Port,"network","udp"));
  // Inserts at index 1 so the hijack rule sits right after the first existing route, or at index 0
  // when the list is empty.
  routes.Insert(Math.Min(1,routes.Count),Json.Obj("inbound",new[]{Inbound},"action","hijack-dns"));
  servers.Add(Json.Obj("type","udp","tag","dns-direct","server","127.0.0.1","server_port",Port));
  servers.Add(Json.Obj("type","local","tag","dns-system","prefer_go",true));
  // In auto mode both public resolvers are added, in order; system mode adds none; any other
  // validated mode adds just the chosen resolver.
  if(mode=="auto"){ servers.Add(DnsOptions.Server("cloudflare","dns-direct-cf",false)); servers.Add(DnsOptions.Server("google","dns-direct-google",false)); }
  else if(mode!="system") servers.Add(DnsOptions.Server(mode,"dns-direct-chosen",false));
  int RuleId=0;
  // Local names are matched by suffix, or by the regex for a single label such as "printer" or
  // "printer.". They go only to the system resolver and never reach the public fallbacks.
  foreach(Dictionary<string,object> Rule in new[]{Json.Obj("domain_suffix",new[]{"local","lan","home.arpa","in-addr.arpa","ip6.arpa"}),Json.Obj("domain_regex",new[]{"^[^.]+\\.?$"})}){
   string Tag="lan-answer-"+(RuleId++);Rule["inbound"]=new[]{Inbound};
   Dictionary<string,object> Evaluate=new Dictionary<string,object>(Rule);Evaluate["action"]="evaluate";Evaluate["server"]="dns-system";Evaluate["tag"]=Tag;Evaluate["timeout"]="3s";dnsRules.Add(Evaluate);
   // The system answer is returned when its rcode is NOERROR or NXDOMAIN; any other outcome falls
   // to the SERVFAIL rule below.
   foreach(string Rcode in new[]{"NOERROR","NXDOMAIN"}){Dictionary<string,object> Respond=new Dictionary<string,object>(Rule);Respond["match_response"]=Tag;Respond["response_rcode"]=Rcode;Respond["action"]="respond";dnsRules.Add(Respond);}
   Dictionary<string,object> Fail=new Dictionary<string,object>(Rule);Fail["action"]="predefined";Fail["rcode"]="SERVFAIL";dnsRules.Add(Fail);
  }
  // The system resolver gets 1s in auto mode, where fallbacks follow, and 3s in system mode, where
  // it is the last try.
  if(mode=="auto"||mode=="system")Evaluate(dnsRules,"dns-system",mode=="auto"?"1s":"3s");
  if(mode=="auto"){Evaluate(dnsRules,"dns-direct-cf","2s");Evaluate(dnsRules,"dns-direct-google","3s");}
  else if(mode!="system")Evaluate(dnsRules,"dns-direct-chosen","3s");
  // Reached only when no earlier rule responded, so every query gets an answer.
  dnsRules.Add(Json.Obj("inbound",new[]{Inbound},"action","predefined","rcode","SERVFAIL"));
 }
 /// <summary>
 /// Answers NOERROR only if no address falls in SyntheticAddresses.Ranges, and passes NXDOMAIN
 /// straight through. For example, when the system resolver returns a synthetic address in auto
 /// mode, the query moves on to the next resolver.
 /// </summary>
 static void Evaluate(List<object> rules,string server,string timeout){rules.Add(Json.Obj("inbound",new[]{Inbound},"action","evaluate","server",server,"timeout",timeout));rules.Add(Json.Obj("type","logical","mode","and","rules",new object[]{Json.Obj("inbound",new[]{Inbound}),Json.Obj("match_response",true,"response_rcode","NOERROR"),Json.Obj("match_response",true,"ip_cidr",SyntheticAddresses.Ranges,"invert",true)},"action","respond"));rules.Add(Json.Obj("inbound",new[]{Inbound},"match_response",true,"response_rcode","NXDOMAIN","action","respond"));}
}
internal static class DirectLatency{
 internal sealed class Adapter{internal int Index;internal string Name;internal IPAddress Address;internal IPAddress[] Dns;}
 /// <summary>
 /// Only adapters whose PNP device ID starts with one of these bus prefixes count as hardware; a
 /// null ID never matches.
 /// </summary>
 internal static bool HardwareBus(string pnp){return new[]{@"PCI\",@"USB\",@"PCMCIA\",@"ACPI\",@"VMBUS\",@"BTH\"}.Any(prefix=>(pnp??"").StartsWith(prefix,StringComparison.OrdinalIgnoreCase));}
 internal static Adapter[] Adapters(){
  HashSet<int> Physical=new HashSet<int>();bool Windows=Environment.OSVersion.Platform==PlatformID.Win32NT;
  // WMI exists only on Windows; elsewhere every up IPv4 adapter with a gateway counts.
  if(Windows)using(ManagementObjectSearcher Search=new ManagementObjectSearcher("SELECT InterfaceIndex,PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True AND NetEnabled=True"))using(ManagementObjectCollection Found=Search.Get())foreach(ManagementObject Item in Found) using(Item){
   if(Item["InterfaceIndex"]!=null&&HardwareBus(Convert.ToString(Item["PNPDeviceID"])))Physical.Add(Convert.ToInt32(Item["InterfaceIndex"]));
  }
  List<Adapter> Result=new List<Adapter>();
  foreach(NetworkInterface Interface in NetworkInterface.GetAllNetworkInterfaces()){
   // Skips interfaces that are down, have no IPv4, or are named VELSAFEN.
   if(Interface.OperationalStatus!=OperationalStatus.Up||!Interface.Supports(NetworkInterfaceComponent.IPv4)||Interface.Name.Equals("VELSAFEN",StringComparison.OrdinalIgnoreCase))continue;
   IPInterfaceProperties Properties=Interface.GetIPProperties();IPv4InterfaceProperties V4=Properties.GetIPv4Properties();if(V4==null||Windows&&!Physical.Contains(V4.Index))continue;
   if(!Properties.GatewayAddresses.Any(g=>g.Address.AddressFamily==AddressFamily.InterNetwork&&!g.Address.Equals(IPAddress.Any)))continue;
   IPAddress Address=Properties.UnicastAddresses.Select(x=>x.Address).FirstOrDefault(a=>a.AddressFamily==AddressFamily.InterNetwork&&!a.ToString().StartsWith("169.254."));
   // Keeps at most two IPv4 resolvers, excluding loopback. An empty list makes Resolve fail for
   // that adapter.
   if(Address!=null)Result.Add(new Adapter{Index=V4.Index,Name=Interface.Name,Address=Address,Dns=Properties.DnsAddresses.Where(a=>a.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a)).Take(2).ToArray()});
  }
  return Result.ToArray();
 }
 internal static Socket Bound(Adapter a,SocketType type,ProtocolType protocol){Socket Result=new Socket(AddressFamily.InterNetwork,type,protocol);
  // On Windows the option value is the adapter index in network byte order; binding to the
  // adapter address pins the source. On failure the socket is disposed before the exception propagates.
  try{if(Environment.OSVersion.Platform==PlatformID.Win32NT)Result.SetSocketOption(SocketOptionLevel.IP,(SocketOptionName)31,IPAddress.HostToNetworkOrder(a.Index));Result.Bind(new IPEndPoint(a.Address,0));return Result;}catch{Result.Dispose();throw;}}
 /// <summary>
 /// Accepts IPv4 only, rejecting loopback, first octet 0, first octet 224 or higher, and 198.18.x.x
 /// or 198.19.x.x.
 /// </summary>
 static bool Real(IPAddress ip){byte[] b=ip.GetAddressBytes();return b.Length==4&&!IPAddress.IsLoopback(ip)&&b[0]!=0&&b[0]<224&&!(b[0]==198&&(b[1]==18||b[1]==19));}
 static int U16(byte[] b,int p){if(p+2>b.Length)throw new FormatException();return b[p]<<8|b[p+1];}
 /// <summary>
 /// A compression pointer ends the name after its two bytes. The hop cap and the bounds checks make
 /// malformed input throw instead of looping or overreading.
 /// </summary>
 static void SkipName(byte[] b,ref int p){for(int hops=0;hops<128;hops++){if(p>=b.Length)throw new FormatException();int n=b[p++];if(n==0)return;if((n&0xc0)==0xc0){if(p>=b.Length)throw new FormatException();p++;return;}if(n>63||p+n>b.Length)throw new FormatException();p+=n;}throw new FormatException();}
 /// <summary>
 /// Requires a matching ID, the response bit set, the truncation bit clear, rcode zero and exactly
 /// one question.
 /// </summary>
 internal static IPAddress ParseDns(byte[] b,byte[] request,bool allowSynthetic=false){if(b.Length<12||b[0]!=request[0]||b[1]!=request[1]||(b[2]&0x80)==0||(b[2]&0x02)!=0||(b[3]&0x0f)!=0||U16(b,4)!=1)throw new FormatException();
  // The echoed question must equal the request byte for byte. The answer count is capped at 64.
  int p=12;SkipName(b,ref p);p+=4;if(p!=request.Length||!b.Take(p).Skip(12).SequenceEqual(request.Skip(12)))throw new FormatException();int answers=Math.Min(64,U16(b,6));
  for(int i=0;i<answers;i++){SkipName(b,ref p);int type=U16(b,p),klass=U16(b,p+2),size=U16(b,p+8);p+=10;if(p+size>b.Length)throw new FormatException();
   // Returns the first class-IN A record with a four-byte address that passes Real, or that is
   // synthetic when allowed. If none qualifies, the loop ends in a FormatException.
   if(type==1&&klass==1&&size==4){IPAddress ip=new IPAddress(b.Skip(p).Take(4).ToArray());if(Real(ip)||(allowSynthetic&&SyntheticAddresses.Contains(ip.ToString())))return ip;}
   p+=size;}
  throw new FormatException();
 }
 internal static IPAddress Resolve(Adapter a,string host,CancellationToken token){IPAddress Direct;if(IPAddress.TryParse(host,out Direct)){if(!Real(Direct))throw new InvalidOperationException("Адрес не поддерживается");return Direct;}
  // The ID comes from two random Guid bytes. Byte 2 set to 1 requests recursion, and byte 5 set to
  // 1 gives one question.
  List<byte> Query=new List<byte>(new byte[12]);byte[] Id=Guid.NewGuid().ToByteArray();Query[0]=Id[0];Query[1]=Id[1];Query[2]=1;Query[5]=1;
  // Labels are IDN-converted after trimming the trailing dot; "a..b" yields an empty label and
  // throws.
  foreach(string Part in new IdnMapping().GetAscii(host).TrimEnd('.').Split('.')){byte[] Text=System.Text.Encoding.ASCII.GetBytes(Part);if(Text.Length==0||Text.Length>63)throw new FormatException();Query.Add((byte)Text.Length);Query.AddRange(Text);}
  Query.AddRange(new byte[]{0,0,1,0,1});byte[] Packet=Query.ToArray();
  // Resolvers are tried in order. Each failure is swallowed unless cancellation caused it, and
  // cancelling closes the socket to break a blocked receive.
  foreach(IPAddress Server in a.Dns){token.ThrowIfCancellationRequested();try{using(Socket S=Bound(a,SocketType.Dgram,ProtocolType.Udp))using(token.Register(S.Close)){S.ReceiveTimeout=1500;S.SendTimeout=1500;S.Connect(Server,53);S.Send(Packet);byte[] R=new byte[4096];int n=S.Receive(R);return ParseDns(R.Take(n).ToArray(),Packet);}}catch{token.ThrowIfCancellationRequested();}}
  throw new InvalidOperationException("DNS не ответил напрямую");}
 internal static int? Measure(Node node,Adapter[] adapters,CancellationToken token){var Values=new List<int>();
  foreach(Adapter A in adapters){token.ThrowIfCancellationRequested();try{IPAddress Host=Resolve(A,Convert.ToString(node.Outbound["server"]),token);var Current=new List<int>();
    // Makes three connect attempts, each waited for up to 1800 ms. A timeout skips the sample, and
    // any elapsed time is recorded as at least 1 ms. A pending connect's wait handle is left open,
    // since Mono sets it when the closed socket's connect ends.
    for(int i=0;i<3;i++){token.ThrowIfCancellationRequested();try{using(Socket S=Bound(A,SocketType.Stream,ProtocolType.Tcp))using(token.Register(S.Close)){Stopwatch W=Stopwatch.StartNew();IAsyncResult Async=S.BeginConnect(Host,Convert.ToInt32(node.Outbound["server_port"]),null,null);{WaitHandle H=Async.AsyncWaitHandle;if(!H.WaitOne(1800))continue;using(H)S.EndConnect(Async);Current.Add(Math.Max(1,(int)W.ElapsedMilliseconds));}}}catch{token.ThrowIfCancellationRequested();}}
    // Needs two samples and takes the upper median: [40,55,90] gives 55, and [40,55] gives 55.
    if(Current.Count>=2){Current.Sort();Values.Add(Current[Current.Count/2]);}}catch{token.ThrowIfCancellationRequested();}}
  // Returns the fastest adapter's median, or null when no adapter produced one.
  return Values.Count==0?null:new int?(Values.Min());}
}
/// <summary>
/// Holds five string fields and has no behaviour of its own.
/// </summary>
internal sealed class DiscordRecoveryPlan{ internal string Channel,Title,InstallRoot,DataRoot,Executable;}
}
