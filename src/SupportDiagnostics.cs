/*
 * Builds a diagnostic report for support by running a fixed sequence of checks and storing each
 * result as a `SupportCheck` on one `SupportReport`. `Collect` first gathers machine context, then
 * runs probes for core file hashes, internet, DNS, the control server, the clock, the live path,
 * the subscription and every node. Each probe passes through `Probe`, which gives it its own
 * timeout, maps any exception to a short code through `ErrorCode` and `Classify`, and reports a
 * progress line. Log lines sent to `Observe` are kept in a shared, locked queue, and `Collect`
 * attaches those from the last fifteen minutes as the report's errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace VelsaFen{
/// <summary>
/// Maps free text to a short error code, testing in a fixed order so the first match wins. For
/// example, "dns lookup timed out" returns "timeout", because the timeout test runs before the
/// generic "dns"/"lookup" test. Text that matches nothing, including null or empty text, returns
/// "network".
/// </summary>
internal static class SupportDiagnostics{internal static readonly string SavedPath=Path.Combine(Storage.Folder,"diagnostic-report.json");static readonly object sync=new object();static readonly Queue<ReportEvent> recent=new Queue<ReportEvent>();internal static string Classify(string text){string t=(text??"").ToLowerInvariant();if(t.Contains("no such host")||t.Contains("nxdomain")||t.Contains("hostnotfound"))return "dns";if(t.Contains("refused"))return "refused";if(t.Contains("reset"))return "reset";if(t.Contains("timeout")||t.Contains("timed out")||t.Contains("timedout")||t.Contains("deadline"))return "timeout";if(t.Contains("tls")||t.Contains("certificate"))return "tls";if(t.Contains("dns")||t.Contains("lookup"))return "dns";if(t.Contains("permission")||t.Contains("accessdenied"))return "permission";return "network";}
/// <summary>
/// Records only log lines up to 8000 characters that contain a whole-word level marker. The queue
/// keeps at most 100 events and drops the oldest first. The time is stored as a round-trip string
/// so that `Recent` can parse it back.
/// </summary>
internal static void Observe(string raw,string source,ReportContext context){if(string.IsNullOrEmpty(raw)||raw.Length>8000||!Regex.IsMatch(raw,@"\b(ERROR|WARN|FATAL|Warning|Error)\b"))return;lock(sync){var at=DateTime.UtcNow.ToString("o");recent.Enqueue(new ReportEvent{at=at,last_at=at,code=Classify(raw),source=source,phase=context.Phase,router=context.Router,worker=context.Worker,scope="unknown",detail=null});while(recent.Count>100)recent.Dequeue();}}
/// <summary>
/// Returns a copy of the events whose timestamp falls within the last 15 minutes, taken under the
/// same lock that `Observe` uses.
/// </summary>
internal static List<ReportEvent> Recent(){lock(sync)return recent.Where(e=>DateTime.Parse(e.at).ToUniversalTime()>DateTime.UtcNow.AddMinutes(-15)).ToList();}
[DllImport("winhttp.dll",SetLastError=true)] static extern bool WinHttpGetDefaultProxyConfiguration(out ProxyInfo info);[DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr value);
/// <summary>
/// A failed native call, or any exception, gives "unknown". Access type 1 is reported as "direct"
/// and any other type as "configured". The native proxy and bypass strings are freed in every case.
/// </summary>
static string WinHttpProxy(){ProxyInfo info=new ProxyInfo();try{return WinHttpGetDefaultProxyConfiguration(out info)?(info.type==1?"direct":"configured"):"unknown";}catch{return "unknown";}finally{if(info.proxy!=IntPtr.Zero)GlobalFree(info.proxy);if(info.bypass!=IntPtr.Zero)GlobalFree(info.bypass);}}
/// <summary>
/// Each source is read inside its own try block, so one failure leaves its default value and the
/// report is still built. The user proxy counts as "configured" when ProxyEnable is nonzero or an
/// AutoConfigURL is set. Only interfaces that are up and not loopback are counted, and DNS servers
/// and interface types are de-duplicated and capped at 16. `dns_servers` must stay a `string[]`,
/// because `Collect` casts it back to that type.
/// </summary>
internal static Dictionary<string,object>Context(ReportContext state){var proxy="unknown";try{using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))proxy=key==null?"unknown":((Convert.ToInt32(key.GetValue("ProxyEnable",0))!=0||!string.IsNullOrEmpty(Convert.ToString(key.GetValue("AutoConfigURL","")))?"configured":"direct"));}catch{}bool admin=false;try{using(var id=WindowsIdentity.GetCurrent())admin=new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);}catch{}var dns=new List<string>();var network=new List<string>();try{foreach(var n in NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback)){network.Add(n.NetworkInterfaceType.ToString());dns.AddRange(n.GetIPProperties().DnsAddresses.Select(a=>a.ToString()));}}catch{}var clients=new List<string>();foreach(var name in new[]{"v2rayN","v2ray","Hiddify","Clash","ClashWin","nekoray","nekobox","openvpn","wireguard","GoodbyeDPI","winws"}){try{var p=Process.GetProcessesByName(name);if(p.Length>0)clients.Add(name);foreach(var x in p)x.Dispose();}catch{}}string mode="unknown";try{mode=DeveloperProxy.Load().Mode;}catch{}return Json.Obj("os_version",Environment.OSVersion.Version.ToString(),"os_64bit",Environment.Is64BitOperatingSystem,"process_64bit",Environment.Is64BitProcess,"admin",admin,"vpn_phase",state.Phase,"router",state.Router,"worker",state.Worker,"developer_mode",mode,"winhttp_proxy",WinHttpProxy(),"user_proxy",proxy,"dns_servers",dns.Distinct().Take(16).ToArray(),"network_types",network.Distinct().Take(16).ToArray(),"other_clients",clients.ToArray());}
/// <summary>
/// Races the task against a delay. On a timeout, the wrapped task keeps running, its fault is
/// observed, and the method throws `OperationCanceledException` if the caller's token was cancelled
/// or `TimeoutException` otherwise. On success, the delay is cancelled before the task's result is
/// awaited.
/// </summary>
internal static async Task<T>Bounded<T>(Task<T> task,int ms,CancellationToken token){using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token)){var delay=Task.Delay(ms,timeout.Token);if(await Task.WhenAny(task,delay)!=task){ObserveFault(task);token.ThrowIfCancellationRequested();throw new TimeoutException();}timeout.Cancel();return await task;}}
/// <summary>
/// Reads the exception of a faulted, abandoned task so that it is never left unobserved.
/// </summary>
static void ObserveFault(Task task){task.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}
/// <summary>
/// Socket errors are classified by their enum name, so `TimedOut` gives "timeout",
/// `ConnectionRefused` gives "refused" and `HostNotFound` gives "dns". Any other unrecognised
/// exception is checked through its inner exception before falling back to "network".
/// </summary>
static string ErrorCode(Exception ex){var socket=ex as System.Net.Sockets.SocketException;if(socket!=null)return Classify(socket.SocketErrorCode.ToString());if(ex is TimeoutException||ex is OperationCanceledException)return "timeout";if(ex is AccessRevokedException)return "access";if(ex is UnauthorizedAccessException)return "permission";if(ex is FormatException)return "dns";if(ex.InnerException!=null)return ErrorCode(ex.InnerException);return "network";}
/// <summary>
/// "ok" becomes status ok, the codes "not_running", "limit" and "intercepted" become skipped, and
/// everything else becomes failed. The duration is clamped to the range 0 to 180000 ms.
/// </summary>
internal static SupportCheck Result(string kind,string target,string code,int elapsed=0,string[]addresses=null){return new SupportCheck{kind=kind,target=target,status=code=="ok"?"ok":code=="not_running"||code=="limit"||code=="intercepted"?"skipped":"failed",code=code,duration_ms=Math.Max(0,Math.Min(180000,elapsed)),addresses=addresses??new string[0]};}
/// <summary>
/// Appends the check to the report, then reports a marked line: ✓ for ok, — for skipped and ! for
/// failed, followed by a readable suffix for the code. Unknown codes are shown as raw text.
/// </summary>
static void Add(SupportReport report,Action<string>progress,SupportCheck check){report.checks.Add(check);string suffix=check.code=="ok"?"ответ получен":check.code=="timeout"?"время ожидания истекло":check.code=="refused"?"соединение отклонено":check.code=="dns"?"ошибка DNS":check.code=="not_running"?"не запущен":check.code=="intercepted"?"ответ виртуального DNS; внешний DNS отдельно не проверен":check.code=="limit"?"проверка ограничена по времени или числу серверов":"ошибка: "+check.code;progress((check.status=="ok"?"✓ ":check.status=="skipped"?"— ":"! ")+check.kind+" · "+check.target+" · "+suffix);}
/// <summary>
/// Each probe gets its own time limit, linked to the caller's token. If the caller's token is
/// cancelled, the exception propagates, which lets `Collect`'s overall budget stop the run.
/// Otherwise a failure becomes a check, coded "timeout" if the local limit fired and by `ErrorCode`
/// otherwise. The duration is always overwritten with the measured time.
/// </summary>
static async Task Probe(SupportReport report,Action<string>progress,string kind,string target,Func<CancellationToken,Task<SupportCheck>>action,CancellationToken token,int ms=8000){Stopwatch clock=Stopwatch.StartNew();CancellationTokenSource limited=CancellationTokenSource.CreateLinkedTokenSource(token);SupportCheck check;try{limited.CancelAfter(ms);check=await action(limited.Token);}catch(Exception ex){token.ThrowIfCancellationRequested();check=Result(kind,target,limited.IsCancellationRequested?"timeout":ErrorCode(ex));}finally{limited.Dispose();}check.duration_ms=(int)Math.Min(180000,clock.ElapsedMilliseconds);Add(report,progress,check);}
/// <summary>
/// Bypasses any proxy and reads only the response headers. A non-success status gives the code
/// "http", and the target recorded is the URL's host.
/// </summary>
static async Task<SupportCheck>Http(string kind,string url,CancellationToken token){using(var handler=new HttpClientHandler{UseProxy=false})using(var client=new HttpClient(handler)){client.Timeout=TimeSpan.FromSeconds(7);using(var response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token))return Result(kind,new Uri(url).Host,response.IsSuccessStatusCode?"ok":"http");}}
/// <summary>
/// An answer found in `SyntheticAddresses` is marked "intercepted" (shown as skipped) rather than
/// "ok".
/// </summary>
internal static SupportCheck DnsResult(string server,IPAddress address){return Result("dns",server,SyntheticAddresses.Contains(address.ToString())?"intercepted":"ok",0,new[]{address.ToString()});}
/// <summary>
/// Sends one standard DNS query over UDP port 53: a random ID, the recursion flag, and one question
/// for the A record of the fixed name. The registration closes the socket on cancellation so that a
/// blocking `Receive` is released. The answer and the original query are both passed to `ParseDns`.
/// </summary>
static async Task<SupportCheck>DnsProbe(string server,CancellationToken token){return await Task.Run(()=>{var query=new List<byte>(new byte[12]);byte[]id=Guid.NewGuid().ToByteArray();query[0]=id[0];query[1]=id[1];query[2]=1;query[5]=1;foreach(string label in "www.microsoft.com".Split('.')){query.Add((byte)label.Length);query.AddRange(Encoding.ASCII.GetBytes(label));}query.AddRange(new byte[]{0,0,1,0,1});using(Socket socket=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp))using(token.Register(()=>socket.Close())){socket.ReceiveTimeout=3000;socket.SendTimeout=3000;socket.Connect(IPAddress.Parse(server),53);socket.Send(query.ToArray());byte[]buffer=new byte[4096];int count=socket.Receive(buffer);IPAddress address=DirectLatency.ParseDns(buffer.Take(count).ToArray(),query.ToArray(),true);return DnsResult(server,address);}},token);}
/// <summary>
/// Looks in the "core" folder next to the application. Only xray.exe falls back to the storage
/// folder. The file's SHA-256, as hex, is compared case-insensitively with the bundled resource and
/// gives "ok" or "integrity".
/// </summary>
static async Task<SupportCheck>CoreFile(string name,string resource,CancellationToken token){return await Task.Run(()=>{string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"core",name);if(name=="xray.exe"&&!File.Exists(path))path=Path.Combine(Storage.Folder,name);if(!File.Exists(path))return Result("core",name,"missing");using(var sha=System.Security.Cryptography.SHA256.Create())using(var stream=File.OpenRead(path))return Result("core",name,BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").Equals(Storage.Resource(resource),StringComparison.OrdinalIgnoreCase)?"ok":"integrity");},token);}
internal static async Task<SupportReport> Collect(ReportContext state,Func<CancellationToken,Task<int?>> livePath,Action<string>progress,CancellationToken token){var report=new SupportReport();report.context=await Task.Run(()=>Context(state),token);Stopwatch started=Stopwatch.StartNew();progress("Проверяем сеть и VPN. Отчёт будет отправлен в поддержку сразу после проверки.");using(var budget=CancellationTokenSource.CreateLinkedTokenSource(token)){budget.CancelAfter(TimeSpan.FromMinutes(3));CancellationToken limited=budget.Token;try{foreach(var pair in new[]{new[]{"sing-box.exe","core.sha256"},new[]{"xray.exe","xray.sha256"}})await Probe(report,progress,"core",pair[0],t=>CoreFile(pair[0],pair[1],t),limited);await Probe(report,progress,"internet","www.microsoft.com",t=>Http("internet","https://www.microsoft.com/favicon.ico",t),limited);await Probe(report,progress,"dns","system",async t=>{IPAddress[] addresses=await Bounded(Dns.GetHostAddressesAsync("www.microsoft.com"),4000,t);return Result("dns","system",addresses.Length>0?"ok":"dns",0,addresses.Take(8).Select(x=>x.ToString()).ToArray());},limited);foreach(string server in ((string[])report.context["dns_servers"]).Where(x=>{IPAddress ip;return IPAddress.TryParse(x,out ip)&&ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork;}).Take(2).Concat(new[]{"1.1.1.1"}).Distinct())await Probe(report,progress,"dns",server,t=>DnsProbe(server,t),limited,4000);string origin=(string)Json.Read(Storage.Resource("server.json"))["origin"];await Probe(report,progress,"control",new Uri(origin).Host,async t=>{using(var handler=new HttpClientHandler{UseProxy=false})using(var client=new HttpClient(handler)){client.Timeout=TimeSpan.FromSeconds(7);using(var response=await client.GetAsync(origin.TrimEnd('/')+"/health",HttpCompletionOption.ResponseHeadersRead,t)){if(response.Headers.Date.HasValue)Add(report,progress,Result("clock",new Uri(origin).Host,Math.Abs((DateTimeOffset.UtcNow-response.Headers.Date.Value).TotalSeconds)<=120?"ok":"clock_skew"));return Result("control",new Uri(origin).Host,response.IsSuccessStatusCode?"ok":"http");}}},limited);if(livePath!=null)await Probe(report,progress,"live_path","router",async t=>Result("live_path","router",await livePath(t)==null?"network":"ok"),limited,18000);else Add(report,progress,Result("live_path","router","not_running"));Subscription sub=null;await Probe(report,progress,"subscription","velsafen",async t=>{sub=await Storage.LoadSubscription(t,_=>{},null,false);return Result("subscription","velsafen",sub.Nodes.Count>0?"ok":"empty");},limited,26000);if(sub!=null){Node[] nodes=sub.Nodes.Where(n=>!Subscription.IsManualExcluded(n.Name)).Take(16).ToArray();if(sub.Nodes.Count(n=>!Subscription.IsManualExcluded(n.Name))>16)Add(report,progress,Result("tunnel","remaining","limit"));bool sites=false;foreach(Node node in nodes){string host=Convert.ToString(node.Outbound["server"]);int port=Convert.ToInt32(node.Outbound["server_port"]);string target=host+":"+port;await Probe(report,progress,"tcp",target,async t=>{using(TcpClient client=new TcpClient())using(t.Register(()=>client.Close()))await Bounded(client.ConnectAsync(host,port).ContinueWith(task=>{task.GetAwaiter().GetResult();return true;}),4000,t);return Result("tcp",target,"ok");},limited,5000);using(Core core=new Core("probe",true)){await Probe(report,progress,"tunnel",target,async t=>{await core.Start(sub,node.Tag,false,Core.GetLocalDns(),t,0);int? delay=await core.Delay(node.Tag,t);return Result("tunnel",target,delay.HasValue?"ok":(core.LastProbeError??Classify(core.DiagnosticLog)));},limited,18000);if(!sites&&core.Alive&&report.checks.Last().status=="ok"){string[]urls={"https://discord.com/api/v10/gateway","https://telegram.org/","https://www.youtube.com/generate_204"};foreach(string url in urls)await Probe(report,progress,"service",new Uri(url).Host,async t=>{int? delay=await core.DelayUrl(node.Tag,url,t,4000);return Result("service",new Uri(url).Host,delay.HasValue?"ok":(core.LastProbeError??Classify(core.DiagnosticLog)));},limited,7000);sites=true;}}}}}catch(OperationCanceledException){token.ThrowIfCancellationRequested();Add(report,progress,Result("budget","remaining","limit"));}catch(Exception ex){Add(report,progress,Result("collection","local",ErrorCode(ex)));}}report.errors=Recent();report.duration_ms=(int)Math.Min(240000,started.ElapsedMilliseconds);return report;}
/// <summary>
/// Creates the storage folder first so the write has a place to go, then writes the report as JSON
/// through `RouteCatalog.WriteAtomic`.
/// </summary>
internal static void Save(SupportReport report){Directory.CreateDirectory(Storage.Folder);RouteCatalog.WriteAtomic(SavedPath,Json.Write(report));}
/// <summary>
/// Ensures the client identity before posting. Delivery counts as confirmed only when the response
/// echoes the same `report_id`, and anything else throws.
/// </summary>
internal static async Task Send(SupportReport report,CancellationToken token){await ServerClient.Shared.EnsureIdentity(token);var response=await ServerClient.Shared.Send("/api/v1/diagnostic-reports",report,token);if(!response.ContainsKey("report_id")||Convert.ToString(response["report_id"])!=report.report_id)throw new InvalidOperationException("Сервер не подтвердил получение отчёта.");}
/// <summary>
/// Sequential layout matching the native proxy structure. The two pointers refer to native strings
/// that `WinHttpProxy` releases with `GlobalFree`.
/// </summary>
[StructLayout(LayoutKind.Sequential)]struct ProxyInfo{public int type;public IntPtr proxy;public IntPtr bypass;}
}
}
