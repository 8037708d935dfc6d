/*
 * Starts and supervises one bundled network engine per instance, either sing-box or Xray, chosen
 * in the constructor and fixed after that. Start checks the engine binary against an expected
 * SHA-256, writes a uniquely named session config, launches the process, and polls until the
 * engine answers. With sing-box, later calls (latency, selection, connections) go through the
 * engine's local HTTP control API using a random bearer secret. With Xray, they go through a local
 * password-protected proxy, and the selected tag is only tracked in memory. Dispose must follow
 * any Start: it kills the process, deletes the session file and flushes DNS if TUN was used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
public sealed class Core : IDisposable {
    /// <summary>
    /// Static so that every instance in the process shares it; it serializes extracting the Xray
    /// binary.
    /// </summary>
    static readonly object xraySync = new object();
    private readonly object diagnosticSync = new object();
    /// <summary>
    /// Unique per instance, so NetworkTrace and ErrorReports can tell apart output lines from
    /// engines running at the same time.
    /// </summary>
    private readonly string traceSource = Guid.NewGuid().ToString("N");
    /// <summary>
    /// First probe target for Delay and MeasureNode; if it yields no delay, a second fixed URL is
    /// tried.
    /// </summary>
    public const string ProbeUrl = "https://www.gstatic.com/generate_204";
    private readonly string reportRole;
    private readonly bool xrayMode;
    private int xrayProxyPort;
    private string xrayProxyPassword;
    private string xraySelected;
    public string LastError { get; private set; }
    internal string DiagnosticLog { get; private set; }
    internal string LastProbeError { get; private set; }
    Process process;
    ChildJob job;
    HttpClient api;
    string configPath;
    bool tun;
    /// <summary>
    /// Ints rather than bools so Interlocked and Volatile can update them across threads; 1 means
    /// set.
    /// </summary>
    int disposing;
    int exitRecorded;
    /// <summary>
    /// The role picks the process label in exit logs and is handed to ErrorReports; the xray flag
    /// decides which start, probe and select paths every later call takes.
    /// </summary>
    public Core(string role = "probe", bool xray = false) { reportRole = role; xrayMode = xray; }
    public bool Alive {
        get {
            Process current = process;
            if (current == null) return false;
            // HasExited throws InvalidOperationException when no process is associated; that is
            // treated as not alive. The first time death is seen, the exit is logged.
            try { if (!current.HasExited) return true; RecordExit(current); } catch (InvalidOperationException) { }
            return false;
        }
    }
    private void RecordExit(Process current) {
        // Logs at most one exit per instance, and none once Dispose has begun, so the deliberate
        // Kill is not reported as a crash.
        if (Volatile.Read(ref disposing) != 0 || Interlocked.Exchange(ref exitRecorded, 1) != 0) return;
        try {
            int code = current.ExitCode;
            string processName = reportRole == "vpn" ? "VPN-процесс" : reportRole == "router" ? "Маршрутизатор" : "Проверочный процесс";
            // The code is shown in decimal and as eight unsigned hex digits; for example -1
            // appears as 0xFFFFFFFF.
            AppLog.Write("Процессы", processName + " (" + (xrayMode ? "Xray" : "sing-box") + ") завершился. Код: " + code + " (0x" + ((uint)code).ToString("X8") + ").");
        } catch (InvalidOperationException) { }
    }
    [DllImport("dnsapi.dll")] static extern bool DnsFlushResolverCache();
    /// <summary>
    /// Handles both stdout and stderr lines and forwards each one to tracing, error reporting and
    /// the app log; a null line marks the end of a stream and is ignored.
    /// </summary>
    private void ObserveOutput(object sender, DataReceivedEventArgs e) {
        if (e.Data == null) return;
        NetworkTrace.Observe(traceSource, e.Data);
        ErrorReports.Observe(traceSource, e.Data, reportRole);
        AppLog.CoreError(e.Data);
        // Outside TUN mode, keeps a rolling tail of output under a lock: at 12050 characters the
        // oldest 50 are dropped, leaving the last 12000.
        if (!tun) { lock (diagnosticSync) { DiagnosticLog = (DiagnosticLog ?? "") + e.Data + "\n"; if (DiagnosticLog.Length > 12000) DiagnosticLog = DiagnosticLog.Substring(DiagnosticLog.Length - 12000); } }
        // Xray lines containing "failed" or "fatal", and sing-box lines containing "fatal",
        // overwrite LastError. The start loops then throw it if the process dies.
        if (xrayMode && e.Data.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 || xrayMode && e.Data.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0) LastError = "Ядро Xray не смогло установить соединение с выбранным сервером."; else if (!xrayMode && e.Data.IndexOf("fatal", StringComparison.OrdinalIgnoreCase) >= 0) LastError = "Ядро VPN не смогло запуститься. Проверьте права администратора и другие VPN.";
    }
    public static void FlushDns() { if (Environment.OSVersion.Platform == PlatformID.Win32NT) DnsFlushResolverCache(); }
    /// <summary>
    /// Binds loopback port 0 so the OS assigns a free port, reads it, and releases it for the
    /// engine to claim.
    /// </summary>
    public static int FreePort() { var l=new TcpListener(IPAddress.Loopback,0); l.Start(); int p=((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    public static string GetLocalDns() {
        foreach(var a in NetworkInterface.GetAllNetworkInterfaces()) {
            if(a.OperationalStatus!=OperationalStatus.Up || a.NetworkInterfaceType==NetworkInterfaceType.Loopback || a.Name=="VELSAFEN") continue;
            var p=a.GetIPProperties();
            if(!p.GatewayAddresses.Any(g=>!g.Address.Equals(IPAddress.Any))) continue;
            foreach(var d in p.DnsAddresses) if(d.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(d) && !d.ToString().StartsWith("172.29.217.")) return d.ToString();
        }
        return "1.1.1.1";
    }
    /// <summary>
    /// Runs before each sing-box launch; it throws if the file is missing or its SHA-256 hex
    /// (dashes removed, case ignored) differs from the bundled expected digest.
    /// </summary>
    static string Executable() {
        string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"core","sing-box.exe");
        if(!File.Exists(exe)) throw new InvalidOperationException("Не найден core\\sing-box.exe. Распакуйте всю папку программы.");
        using(var stream=File.OpenRead(exe))
        using(var sha=SHA256.Create()) {
            string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            if(!actual.Equals(Storage.Resource("core.sha256"),StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ядро VPN повреждено или заменено. Восстановите папку программы из архива.");
        }
        return exe;
    }
    /// <summary>
    /// Prefers a copy beside the app. Otherwise it uses one in Storage.Folder and extracts it from
    /// the embedded resource when that copy is absent or its hash does not match.
    /// </summary>
    private static string XrayExecutable() {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "xray.exe");
        if (!File.Exists(exe)) {
            exe = Path.Combine(Storage.Folder, "xray.exe");
            lock (xraySync) {
            bool usable;
            // A using over null is allowed, so a missing file simply yields usable false without
            // opening anything.
            using (var stream = File.Exists(exe) ? File.OpenRead(exe) : null)
            using (var sha = SHA256.Create())
            usable = stream != null && BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(Storage.Resource("xray.sha256"), StringComparison.OrdinalIgnoreCase);
            if (!usable) {
                // Writes to a uniquely named temp file and then replaces or moves it into place,
                // so the final path never holds a half-written binary.
                var temp = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("xray.bin"))
                {
                    if (source == null) throw new InvalidOperationException("В обновлении отсутствует компонент Xray. Повторите обновление.");
                    using (var target = File.Create(temp)) source.CopyTo(target);
                }
                if (File.Exists(exe)) File.Replace(temp, exe, null); else File.Move(temp, exe);
            }
            }
        }
        // Verifies again whichever copy was chosen, including one just extracted, so a mismatched
        // resource still fails here.
        using (var stream = File.OpenRead(exe))
        using (var sha = SHA256.Create()) {
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!actual.Equals(Storage.Resource("xray.sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ядро Xray повреждено или заменено. Переустановите обновление VELSAFEN.");
        }
        return exe;
    }
    public async Task Start(Subscription sub,string selected,bool useTun,string dns,CancellationToken token,int proxyPort=0,Preferences preferences=null,string proxyPassword=null)
    {
        // Xray ignores the TUN, DNS and preferences arguments; only the subscription, tag, port
        // and password reach it.
        if(xrayMode) { await StartXray(sub,selected,proxyPort,proxyPassword,token).ConfigureAwait(false); return; }
        await StartConfig((port,secret)=>Configuration.Build(sub,port,secret,selected,useTun,dns,proxyPort,preferences,proxyPassword),useTun,token).ConfigureAwait(false);
    }
    private async Task StartXray(Subscription sub, string selected, int proxyPort, string proxyPassword, CancellationToken token) {
        // Falls back to the first node when the tag is not found; xraySelected later records the
        // node actually used.
        var node = sub.Nodes.FirstOrDefault(n => n.Tag == selected) ?? sub.Nodes.FirstOrDefault();
        if (node == null) throw new InvalidOperationException("Не выбран VLESS-сервер.");
        string executable = await Task.Run(() => XrayExecutable(), token).ConfigureAwait(false);
        // A caller-supplied port and password are reused; otherwise a free port and a random
        // 32-hex password are generated.
        xrayProxyPort = proxyPort > 0 ? proxyPort : FreePort(); xrayProxyPassword = !string.IsNullOrEmpty(proxyPassword) ? proxyPassword : Guid.NewGuid().ToString("N"); xraySelected = node.Tag;
        configPath = Path.Combine(Storage.Folder, "xray-session-" + Guid.NewGuid().ToString("N") + ".json");
        var config = XrayConfiguration.Build(node, xrayProxyPort, xrayProxyPassword);
        // Runs after the config is built and before it is serialized, so anything it adds to the
        // config ends up in the written file.
        await Task.Run(() => TransportEgress.Configure(node, config, token), token).ConfigureAwait(false);
        File.WriteAllText(configPath, Json.Write(config), new UTF8Encoding(false));
        var info=new ProcessStartInfo(executable,"run -c \""+configPath+"\"") {
            WorkingDirectory=Path.GetDirectoryName(executable),
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true
        };
        try {
            process=new Process { StartInfo=info };
            process.ErrorDataReceived+=ObserveOutput; process.OutputDataReceived+=ObserveOutput;
            // Handlers are attached before Start so no line is lost, and asynchronous reading can
            // only begin once the process exists.
            process.Start(); job=new ChildJob(process); process.BeginErrorReadLine(); process.BeginOutputReadLine();
            // Up to 80 tries, 100 ms apart (about 8 s): each checks for cancellation and an early
            // exit, then tries a TCP connect to the proxy port. The first successful connect
            // counts as ready.
            for(int attempt=0;attempt<80;attempt++) { token.ThrowIfCancellationRequested(); if(!Alive) throw new InvalidOperationException(LastError??"Ядро Xray завершилось при запуске.");
                try { using(var probe=new TcpClient()) { probe.Connect("127.0.0.1",xrayProxyPort); return; } } catch(SocketException) { }
                await Task.Delay(100,token).ConfigureAwait(false);
            }
            throw new InvalidOperationException("Ядро Xray не открыло локальный прокси вовремя.");
        } catch { Dispose(); throw; }
    }
    internal async Task StartConfig(Func<int,string,Dictionary<string,object>> build,bool useTun,CancellationToken token)
    {
        // tun is set before anything can fail, so Dispose still flushes DNS and output is not
        // collected into DiagnosticLog during a TUN run.
        tun=useTun; string exe = await Task.Run(() => Executable(), token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); int port=FreePort();
        // Two GUIDs give a 64-hex-character bearer secret for the control API, which the build
        // callback writes into the config.
        string controlSecret=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
        configPath=Path.Combine(Storage.Folder,"session-"+Guid.NewGuid().ToString("N")+".json");
        // UTF-8 without a byte-order mark is used when writing the generated config.
        File.WriteAllText(configPath,Json.Write(build(port,controlSecret)),new UTF8Encoding(false));
        var info=new ProcessStartInfo(exe,"run -c \""+configPath+"\"") {
            WorkingDirectory=Path.GetDirectoryName(exe),
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true
        };
        try {
            process=new Process { StartInfo=info };
            process.ErrorDataReceived+=ObserveOutput; process.OutputDataReceived+=ObserveOutput;
            process.Start(); job=new ChildJob(process); process.BeginErrorReadLine(); process.BeginOutputReadLine();
            var handler=new HttpClientHandler { UseProxy=false };
            api=new HttpClient(handler) { BaseAddress=new Uri("http://127.0.0.1:"+port), Timeout=TimeSpan.FromSeconds(12) };
            api.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",controlSecret);
            // Polls /version up to 80 times with 150 ms pauses. The first success status means the
            // API is up; in TUN mode DNS is flushed at that point so stale entries are dropped.
            for(int i=0;i<80;i++)
            {
                token.ThrowIfCancellationRequested();
                if(!Alive) throw new InvalidOperationException(LastError??"Ядро VPN завершилось при запуске. Проверьте другие VPN и доступность сетевого адаптера.");
                try{using(var response=await api.GetAsync("/version",token).ConfigureAwait(false))if(response.IsSuccessStatusCode){
                    if(tun) FlushDns();
                    return;
                }}catch(HttpRequestException){}
                await Task.Delay(150,token).ConfigureAwait(false);
            }
            throw new InvalidOperationException("Ядро VPN не ответило вовремя.");
        } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Tries the primary probe URL and, only if that gives null, the second URL, each with a 6000
    /// ms timeout.
    /// </summary>
    public async Task<int?> Delay(string tag,CancellationToken token) { int? delay=await DelayUrl(tag,ProbeUrl,token,6000).ConfigureAwait(false); return delay.HasValue?delay:await DelayUrl(tag,"https://www.cloudflare.com/cdn-cgi/trace",token,6000).ConfigureAwait(false); }
    internal async Task<int?> DelayUrl(string tag,string url,CancellationToken token,int timeoutMs=6000) { if(xrayMode) return await DelayUrlXray(url,token,timeoutMs).ConfigureAwait(false);
        // Asks the engine to measure the proxy tag against the URL; tag and URL are escaped. A
        // missing "delay" field or a failure status gives null.
        try { using(var response=await api.GetAsync("/proxies/"+Uri.EscapeDataString(tag)+"/delay?timeout="+timeoutMs+"&url="+Uri.EscapeDataString(url),token).ConfigureAwait(false)) {
            if(!response.IsSuccessStatusCode)return null; object value; var data=Json.Read(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return data.TryGetValue("delay",out value)?Math.Max(1,Convert.ToInt32(value)):(int?)null;
        }} catch(Exception) { token.ThrowIfCancellationRequested(); return null; }
    }
    private async Task<int?> DelayUrlXray(string url,CancellationToken token,int timeoutMs) {
        // Clears the previous failure code first, so LastProbeError only describes this probe.
        LastProbeError = null; return await ProxyDelay(xrayProxyPort, xrayProxyPassword, url, token, timeoutMs, RecordProbeFailure).ConfigureAwait(false);
    }
    private void RecordProbeFailure(string code) { LastProbeError = code; }
    /// <summary>
    /// Measures HTTPS through the local proxy. Failures are reported to the callback as the probe's
    /// own code, "timeout" or "network", and null is returned. Cancellation of the caller's token
    /// is rethrown instead.
    /// </summary>
    internal static async Task<int?> ProxyDelay(int port, string password, string url, CancellationToken token, int timeoutMs, Action<string> failure = null) {
        Stopwatch timer = Stopwatch.StartNew();
        try {
            Func<bool, int, CancellationToken, Task<HttpsProbe.Attempt>> localRunner = async (bestEffort, remaining, ct) => {
                if (bestEffort) AppLog.Write("Проверка HTTPS", "Сервер проверки отзыва сертификата Windows недоступен. Повторяем проверку с обработкой недоступного списка отзыва.");
                return await HttpsProbe.Execute(port, password, url, bestEffort, remaining, ct, false).ConfigureAwait(false);
            };
            // The overall budget is the timeout plus 2000 ms, with a 3000 ms floor: 6000 gives
            // 8000, and 500 gives 3000.
            HttpsProbe.Attempt probe = await HttpsProbe.Run(localRunner, Math.Max(3000, timeoutMs + 2000), token).ConfigureAwait(false);
            if (!probe.Success) {
                if (failure != null) failure(probe.ErrorCode);
                return null;
            }
            // Uses the probe's own timing when present; otherwise the whole elapsed time including
            // retries, never below 1.
            return probe.Milliseconds ?? Math.Max(1, (int)timer.ElapsedMilliseconds);
        } catch (OperationCanceledException) {
            token.ThrowIfCancellationRequested(); if (failure != null) failure("timeout"); return null;
        } catch {
            token.ThrowIfCancellationRequested(); if (failure != null) failure("network"); return null;
        }
    }
    /// <summary>
    /// Lowest Score wins, with ties broken by Tag; returns null when nothing could be measured.
    /// </summary>
    public async Task<Measurement> Measure(Subscription sub,CancellationToken token)
    { return (await MeasureAll(sub,token).ConfigureAwait(false)).OrderBy(m=>m.Score).ThenBy(m=>m.Tag).FirstOrDefault(); }
    internal async Task<Measurement> MeasureStartup(Subscription sub,string preferred,CancellationToken token,NodeHistory history=null)
    {
        // Without history every tag is a candidate; otherwise history filters them, with no
        // current node to keep.
        string[] all=history==null?sub.Nodes.Select(n=>n.Tag).ToArray():history.Eligible(sub.Nodes.Select(n=>n.Tag),DateTime.UtcNow,null);
        Func<string,CancellationToken,Task<Measurement>> measure=async (tag,ct)=>
        {
            Measurement measurement=await MeasureNode(tag,ct).ConfigureAwait(false);
            if(history!=null){history.Record(tag,measurement,DateTime.UtcNow,false);history.Adjust(measurement,DateTime.UtcNow);}
            return measurement;
        };
        // Tags history already prefers are tried first. If one is chosen, history is saved and it
        // is returned; if not, those tags are removed so the main pass does not measure them
        // again.
        if(history!=null){string[] learned=history.Preferred(all,DateTime.UtcNow); if(learned.Length>0){ Measurement warm=await StartupSelection.Choose(learned,null,measure,token,450).ConfigureAwait(false); if(warm!=null){history.Save();return warm;} all=all.Except(learned).ToArray();} }
        Measurement result=await StartupSelection.Choose(all,preferred,measure,token,450).ConfigureAwait(false);
        if(history!=null) history.Save();
        return result;
    }
    internal async Task<Measurement> MeasureNode(string tag, CancellationToken token, int timeoutMs=2500) {
        Func<CancellationToken,Task<int?>> sample=async ct=>
        {
            using(var limited=CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Covers two sequential probes plus slack: the default 2500 gives 5500 ms.
                limited.CancelAfter(timeoutMs * 2 + 500);
                try { return await DelayUrl(tag,ProbeUrl,limited.Token,timeoutMs).ConfigureAwait(false) ?? await DelayUrl(tag,"https://www.cloudflare.com/cdn-cgi/trace",limited.Token,timeoutMs).ConfigureAwait(false); }
                catch(OperationCanceledException) { ct.ThrowIfCancellationRequested(); return null; }
            }
        };
        return await TunnelSampling.Measure(tag,sample,token).ConfigureAwait(false);
    }
    public async Task<List<Measurement>> MeasureAll(Subscription sub,CancellationToken token)
    { return await MeasureAll(sub,token,null,null).ConfigureAwait(false); }
    internal async Task<List<Measurement>> MeasureAll(Subscription sub,CancellationToken token,NodeHistory history,string current)
    {
        // Telemetry is refreshed first, so the NodePenalty values read below come after the
        // refresh.
        await BotAccess.Shared.RefreshNodeTelemetry(token).ConfigureAwait(false);
        if (xrayMode) {
            // Xray runs a single outbound, so only the currently selected tag is measured; no
            // delay yields an empty list.
            int? xrayDelay = await Delay(xraySelected, token).ConfigureAwait(false);
            if (xrayDelay == null) return new List<Measurement>();
            Measurement xray = new Measurement { Tag = xraySelected, Milliseconds = xrayDelay.Value };
            var xrayNode = sub.Nodes.FirstOrDefault(n => n.Tag == xraySelected);
            if (xrayNode != null) xray.LoadPenalty = BotAccess.Shared.NodePenalty(Convert.ToString(xrayNode.Outbound["server"]));
            if (history != null) { history.Record(xraySelected, xray, DateTime.UtcNow, false); history.Adjust(xray, DateTime.UtcNow); history.Save(); }
            return new List<Measurement> { xray };
        }
        string[] eligible=history==null?sub.Nodes.Select(n=>n.Tag).ToArray():history.Eligible(sub.Nodes.Select(n=>n.Tag),DateTime.UtcNow,current);
        // At most four nodes are measured at once; every task releases its slot in finally, even
        // when it throws.
        using(SemaphoreSlim throttle=new SemaphoreSlim(4))
        {
            Func<Node,Task<Measurement>> fullDelay=async node=>
            {
                await throttle.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    Measurement measurement=await MeasureNode(node.Tag,token).ConfigureAwait(false);
                    if(measurement!=null) measurement.LoadPenalty=BotAccess.Shared.NodePenalty(Convert.ToString(node.Outbound["server"]));
                    if(history!=null){history.Record(node.Tag,measurement,DateTime.UtcNow,false);history.Adjust(measurement,DateTime.UtcNow);}
                    return measurement;
                }
                finally { throttle.Release(); }
            };
            // Keeps subscription order while skipping tags history ruled out; null measurements
            // are dropped after history records them.
            Measurement[] results=await Task.WhenAll(sub.Nodes.Where(n=>eligible.Contains(n.Tag)).Select(fullDelay).ToArray()).ConfigureAwait(false);
            if(history!=null) history.Save();
            return results.Where(m=>m!=null).ToList();
        }
    }
    public async Task Select(string tag,CancellationToken token,string group="vpn")
    {
        // With Xray, only the tracked tag changes; the running engine keeps its configured node.
        if(xrayMode) { xraySelected=tag; return; }
        string payload=Json.Write(Json.Obj("name",tag));
        using(var content=new StringContent(payload,Encoding.UTF8,"application/json"))
        using(var response=await api.PutAsync("/proxies/"+Uri.EscapeDataString(group),content,token).ConfigureAwait(false)) response.EnsureSuccessStatusCode();
    }
    public async Task<string> Selected(CancellationToken token,string group="vpn")
    {
        if(xrayMode) return xraySelected;
        // Reads the group's "now" field, which holds its current member.
        using(var response=await api.GetAsync("/proxies/"+Uri.EscapeDataString(group),token).ConfigureAwait(false)) { response.EnsureSuccessStatusCode(); return (string)Json.Read(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["now"]; }
    }
    internal async Task<Dictionary<string,object>> Connections(CancellationToken token)
    {
        // Fails fast when no control API exists (Xray, or not started) or the engine has died.
        if(api == null || !Alive) throw new InvalidOperationException("Сетевое ядро не запущено.");
        using(var response=await api.GetAsync("/connections",token).ConfigureAwait(false)) {
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Bodies longer than 2,097,152 characters are refused before parsing.
            if(body.Length > 2097152) throw new InvalidOperationException("Слишком много соединений для одной проверки.");
            return Json.Read(body);
        }
    }
    public void Dispose() {
        Process current=process;
        // Logs a crash that happened before Dispose, since setting disposing next would suppress
        // it.
        try { if(current!=null && current.HasExited) RecordExit(current); } catch(InvalidOperationException) {}
        Interlocked.Exchange(ref disposing,1);
        CatalogTransport.Clear(this);
        if(api!=null){api.Dispose();api=null;}
        if(job!=null){job.Dispose();job=null;}
        // Kills a live engine and waits up to 2.5 s; errors while stopping are ignored so cleanup
        // continues.
        if(process!=null){try{if(!process.HasExited){process.Kill();process.WaitForExit(2500);}}catch{}process.Dispose();process=null;}
        // The session file holds the control secret or proxy password, so it is deleted on every
        // shutdown path.
        if(configPath!=null){try{File.Delete(configPath);}catch{}configPath=null;}
        // Resetting tun makes a second Dispose skip the flush.
        if(tun){FlushDns();tun=false;}
    }
}
}
