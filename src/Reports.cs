/*
 * Records deduplicated error events in a capped queue, keeps the queue encrypted per user, and
 * sends one compressed report at most once an hour. ReportQueue holds the rules for adding,
 * expiring and batching events. ErrorReports wraps the queue in one lock, loads and saves the
 * state file, and turns raw connection messages into events. Configure must run first, because it
 * loads saved state only once and sets consent. Run then polls every 30 seconds, asks Prepare for
 * a report, sends it, and calls Complete with its id, so a pending report is cleared only after a
 * successful send.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;
namespace VelsaFen {
 /// <summary>
 /// The constructor starts count at 1 and sets every context field to "unknown", so events without
 /// a context still compare equal in Add.
 /// </summary>
 public sealed class ReportEvent { public string at{get;set;} public string code{get;set;} public string detail{get;set;} public int count{get;set;} public string last_at{get;set;} public string scope{get;set;} public string phase{get;set;} public string router{get;set;} public string worker{get;set;} public string source{get;set;} public ReportEvent(){count=1;scope=phase=router=worker=source="unknown";}}
 sealed class ReportContext { internal string Phase="unknown"; internal string Router="unknown"; internal string Worker="unknown";}
 public sealed class ErrorReport { public string report_id{get;set;} public string app_version{get;set;} public string created_utc{get;set;} public bool include_sites{get;set;} public System.Collections.Generic.List<ReportEvent> events{get;set;} public string geo_domains{get;set;} public string geo_addresses{get;set;}}
 /// <summary>
 /// Next starts one hour ahead, so a fresh state never reports before then. Pending survives failed
 /// sends and is retried before any new batch is built.
 /// </summary>
 public sealed class ReportState { public DateTime Next{get;set;} public ErrorReport Pending{get;set;} public System.Collections.Generic.List<ReportEvent> Events{get;set;} public string LastSent{get;set;} public ReportState(){Next=DateTime.UtcNow.AddHours(1);Events=new System.Collections.Generic.List<ReportEvent>();}}
 sealed class ReportQueue {
  internal bool Enabled, Sites; internal ReportState State=new ReportState();
  /// <summary>
  /// Turning consent off, or changing the sites choice, discards both the pending report and the
  /// queued events, so nothing collected under the old choice is sent. Re-enabling pushes the next
  /// send an hour out. Sites can only be true while enabled.
  /// </summary>
  internal void Configure(bool enabled,bool sites){ if(!enabled||Sites!=sites){State.Pending=null;State.Events.Clear();} if(!Enabled&&enabled)State.Next=DateTime.UtcNow.AddHours(1); Enabled=enabled;Sites=enabled&&sites; }
  /// <summary>
  /// Background events are local-scope or probe-sourced ones, and they are evicted first.
  /// </summary>
  static bool Background(ReportEvent e){return e.scope=="local"||e.source=="probe";}
  /// <summary>
  /// Events that carry a detail are refused unless site reporting is on. Events older than seven
  /// days are dropped on every call.
  /// </summary>
  internal bool Add(string code,string detail,DateTime now,string scope="unknown",ReportContext context=null,string source="unknown"){ if(!Enabled||(detail!=null&&!Sites))return false; State.Events.RemoveAll(e=>DateTime.Parse(e.at).ToUniversalTime()<now.AddDays(-7)); context=context??new ReportContext();
   // A repeat with the same code, detail, scope, context and source only raises the count, capped
   // at 1,000,000, and refreshes last_at. For example, a stored count of 0 becomes 2, because Max
   // lifts it to 1 first.
   ReportEvent old=State.Events.FirstOrDefault(e=>e.code==code&&e.detail==detail&&e.scope==scope&&e.phase==context.Phase&&e.router==context.Router&&e.worker==context.Worker&&e.source==source); if(old!=null){old.count=Math.Min(1000000,Math.Max(1,old.count)+1);old.last_at=now.ToString("o");return true;}
   var entry=new ReportEvent{at=now.ToString("o"),last_at=now.ToString("o"),code=code,detail=detail,scope=scope,phase=context.Phase,router=context.Router,worker=context.Worker,source=source};
   // At most five background events are kept, so a sixth replaces the oldest one.
   if(Background(entry)&&State.Events.Count(Background)>=5)State.Events.Remove(State.Events.First(Background));
   // Once 50 events are stored, the oldest background event is evicted, or else the oldest event.
   // A new background event is dropped rather than displacing a foreground one.
   if(State.Events.Count>=50){ var removable=State.Events.FirstOrDefault(Background); if(removable==null&&Background(entry))return false; State.Events.Remove(removable??State.Events[0]); }
   State.Events.Add(entry);return true; }
  /// <summary>
  /// Expiry runs even when reporting is disabled or the hour has not passed, and a pending report
  /// older than seven days is abandoned. The next send time moves an hour on whether or not a
  /// report results.
  /// </summary>
  internal ErrorReport Prepare(DateTime now){ State.Events.RemoveAll(e=>DateTime.Parse(e.at).ToUniversalTime()<now.AddDays(-7)); if(State.Pending!=null&&DateTime.Parse(State.Pending.created_utc).ToUniversalTime()<now.AddDays(-7))State.Pending=null; if(!Enabled||now<State.Next)return null;State.Next=now.AddHours(1);
   // A new report is built only when nothing is pending. It takes the event list itself, and the
   // queue starts a fresh list, so later events go into the next report.
   if(State.Pending==null&&State.Events.Count>0){State.Pending=new ErrorReport{report_id=Guid.NewGuid().ToString("N"),app_version=AppVersion.Current,created_utc=now.ToString("o"),include_sites=Sites,events=State.Events};
   State.Events=new System.Collections.Generic.List<ReportEvent>();} return State.Pending; }
  /// <summary>
  /// Only a matching id clears the pending report, so completing a stale report does nothing.
  /// </summary>
  internal void Complete(string id){if(State.Pending!=null&&State.Pending.report_id==id){State.Pending=null;State.LastSent=DateTime.UtcNow.ToString("o");}}
 }
 static class ErrorReports {
  static readonly object sync=new object();
  static readonly ReportQueue queue=new ReportQueue();
  static readonly string file=Path.Combine(Storage.Folder,"error-reports.bin");
  static bool loaded; static DateTime nextPersist;
  static ConnectionErrorCapture capture=new ConnectionErrorCapture();
  static System.Threading.CancellationTokenSource consent=new System.Threading.CancellationTokenSource();
  internal static Func<ReportContext> ContextProvider;
  /// <summary>
  /// State is read from disk only on the first call and only when consent is on. Files of 128 KiB
  /// or more are ignored, and any read, decrypt or parse failure starts with empty state. Without
  /// site consent, loaded detailed events and a pending site report are dropped.
  /// </summary>
  internal static void Configure(Preferences p){ lock(sync){ bool enabled=p.ErrorReportsAsked&&p.ErrorReportsEnabled,sites=enabled&&p.ErrorReportsSites; if(!loaded){loaded=true;queue.Enabled=enabled;queue.Sites=sites; try{if(enabled&&new FileInfo(file).Length<131072)queue.State=new JavaScriptSerializer().Deserialize<ReportState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)))??new ReportState();}catch{queue.State=new ReportState();} if(!sites){if(queue.State.Pending!=null&&queue.State.Pending.include_sites)queue.State.Pending=null;queue.State.Events.RemoveAll(e=>e.detail!=null);}}
   // A consent change cancels any send in progress through the consent token and resets the
   // capture's history.
   if(queue.Enabled!=enabled||queue.Sites!=sites){consent.Cancel();consent.Dispose();consent=new System.Threading.CancellationTokenSource();capture=new ConnectionErrorCapture();} queue.Configure(enabled,sites);Save();}}
  /// <summary>
  /// Non-forced saves run at most once every 15 seconds. When reporting is disabled the file is
  /// deleted instead of written. Write errors are ignored.
  /// </summary>
  static void Save(bool force=true){if(!force&&DateTime.UtcNow<nextPersist)return;nextPersist=DateTime.UtcNow.AddSeconds(15);try{if(!queue.Enabled){if(File.Exists(file))File.Delete(file);return;}
    // The data is encrypted with DPAPI for the current user and written to a temp file first, so
    // the existing file is only replaced by a complete one.
    Directory.CreateDirectory(Storage.Folder);byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(queue.State)),null,DataProtectionScope.CurrentUser);string temp=file+".tmp";File.WriteAllBytes(temp,data);
    if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}catch{}}
  /// <summary>
  /// Shows one of three states: reporting off, waiting for the first send, or the last send time in
  /// local time.
  /// </summary>
  internal static string Status{get{lock(sync)return !queue.Enabled?"Автоматическая отправка выключена.":queue.State.LastSent==null?"Отправка раз в час, только при новых ошибках.":"Последний отчёт: "+DateTime.Parse(queue.State.LastSent).ToLocalTime().ToString("dd.MM HH:mm")+". Хранится 7 дней.";}}
  /// <summary>
  /// A missing or throwing provider yields an all-"unknown" context instead of an exception.
  /// </summary>
  static ReportContext Context(){try{return ContextProvider==null?new ReportContext():ContextProvider();}catch{return new ReportContext();}}
  internal static void Record(string code){lock(sync)if(queue.Enabled&&queue.Add(code,null,DateTime.UtcNow,context:Context(),source:"app"))Save(false);}
  /// <summary>
  /// Support diagnostics see every message, even when reporting is off.
  /// </summary>
  internal static void Observe(string source,string raw,string role="unknown"){SupportDiagnostics.Observe(raw,role,Context());
   // Without site consent, a new capture is made on every call, so no history is kept and only a
   // coarse code is stored. The code is dns, timeout, refused, tls or network, checked in that
   // order, so "dns lookup timed out" gives dns. With consent, the capture's detail is stored
   // under the code "site".
   ConnectionErrorCapture c;string detail;lock(sync){if(!queue.Enabled)return;c=queue.Sites?capture:new ConnectionErrorCapture();detail=c.Observe(source,raw,DateTime.UtcNow);if(detail==null)return;string r=raw.ToLowerInvariant();var coarseCode=r.Contains("dns")||r.Contains("lookup")?"dns":r.Contains("timeout")||r.Contains("timed out")||r.Contains("deadline exceeded")?"timeout":r.Contains("refused")?"refused":r.Contains("tls")||r.Contains("certificate")?"tls":"network";if(queue.Add(queue.Sites?"site":coarseCode,queue.Sites?detail:null,DateTime.UtcNow,c.LastScope,Context(),role))Save(false);}}
  /// <summary>
  /// Fills in a missing last_at and non-positive counts, then serializes the report to JSON, gzips
  /// it and returns base64. The GZipStream leaves the MemoryStream open and is disposed before
  /// ToArray, so the compressed data is complete.
  /// </summary>
  internal static string Pack(ErrorReport report){foreach(var e in report.events){if(e.last_at==null)e.last_at=e.at;if(e.count<1)e.count=1;}var json=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(report));using(var m=new MemoryStream()){using(var g=new GZipStream(m,CompressionMode.Compress,true))g.Write(json,0,json.Length);return Convert.ToBase64String(m.ToArray());}}
  /// <summary>
  /// The report is prepared and state is saved under the lock. Sending happens outside the lock, so
  /// recording is not blocked during the network call.
  /// </summary>
  internal static async Task Run(CancellationToken lifetime){while(!lifetime.IsCancellationRequested){try{await Task.Delay(TimeSpan.FromSeconds(30),lifetime);}catch(OperationCanceledException){return;}ErrorReport report;CancellationToken consentLifetime;lock(sync){report=queue.Prepare(DateTime.UtcNow);consentLifetime=consent.Token;Save();}if(report==null)continue;
   // The send is cancelled either by app shutdown or by a consent change. The report carries
   // 12-character fingerprints of the current route domains and addresses.
   try{using(var token=CancellationTokenSource.CreateLinkedTokenSource(lifetime,consentLifetime)){var route=RouteCatalog.Load(null);report.geo_domains=RouteCatalog.Fingerprint(route.Domains).Substring(0,12);report.geo_addresses=RouteCatalog.Fingerprint(route.Addresses).Substring(0,12);await ServerClient.Shared.EnsureIdentity(token.Token);
    // Cancellation is silent. Any other failure leaves the report pending, and it is retried when
    // Prepare next allows, an hour later.
    token.Token.ThrowIfCancellationRequested();await ServerClient.Shared.Send("/api/v1/error-reports",Json.Obj("archive",Pack(report)),token.Token,true,null);lock(sync){queue.Complete(report.report_id);Save();}AppLog.Write("Отчёты","Отчёт об ошибках отправлен. Хранение: 7 дней.");}}catch(OperationCanceledException){}catch{AppLog.Write("Отчёты","Не удалось отправить отчёт. Повторим через час.");}}}
 }
}
