/*
 * Runs the local routing engine and keeps its rule-set files, selectors and optional multipath
 * worker in step. Start writes the rule files into a private folder, then builds the engine
 * config, adding boost selectors, a policy-check inbound and a health inbound, and records the DNS
 * resolver ports it finds. Later calls switch selectors through the engine and read the selection
 * back, throwing when it does not match. Boost rule changes run one at a time under a semaphore
 * and are confirmed by probing a marker port through the policy-check inbound. Dispose stops the
 * engine, then releases the marker, the worker and the rule files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
 sealed class RoutingGuard : IDisposable {
  /// <summary>
  /// Ports are reserved once per instance. The two DNS ports stay zero until the config callback in
  /// Start fills them.
  /// </summary>
  readonly int multipathPort=Core.FreePort(), policyPort=Core.FreePort(); int vpnDnsPort,directDnsPort; BoostPolicyMarker policyMarker; BoostMultipath multipath; bool multipathRequested;
  /// <summary>
  /// Credential for the boost-dual-worker SOCKS outbound. The multipath worker is started with the
  /// same value, so the two match.
  /// </summary>
  readonly string multipathPassword=Guid.NewGuid().ToString("N");
  void ConfigureBoostSlots(Dictionary<string,object> config) {
   // Returns at once unless boost locations are ready, so boost-dual, boost-udp and the
   // policy-check inbound exist only when BoostReady is true.
   if(!BoostReady)return;var outs=((System.Collections.IEnumerable)config["outbounds"]).Cast<object>().ToList();
   outs.Add(Json.Obj("type","socks","tag","boost-dual-worker","server","127.0.0.1","server_port",multipathPort,"version","5","username","velsafen","password",multipathPassword));
   // Both selectors start on their single-path choice. SetBoostRoute and DisableBoost switch them
   // at run time.
   outs.Add(Json.Obj("type","selector","tag","boost-dual","outbounds",new[]{"boost-dual-worker","boost-disabled"},"default","boost-disabled","interrupt_exist_connections",true));
   outs.Add(Json.Obj("type","selector","tag","boost-udp","outbounds",new[]{"boost","boost-dual"},"default","boost","interrupt_exist_connections",true));config["outbounds"]=outs.ToArray();
   // Needs a rule that already routes to boost. Otherwise FindIndex returns -1 and the Insert
   // below throws ArgumentOutOfRangeException.
   var rules=(List<object>)((Dictionary<string,object>)config["route"])["rules"];var index=rules.FindIndex(item=>{var rule=(Dictionary<string,object>)item;return rule.ContainsKey("outbound") && Convert.ToString(rule["outbound"])=="boost";});
   // Placed ahead of the first boost rule, so UDP traffic matching user-boost reaches boost-udp
   // before the general boost rule catches it.
   rules.Insert(index,Json.Obj("rule_set",new[]{"user-boost"},"network","udp","action","route","outbound","boost-udp"));
   // The second insert goes in front of the first. For the policy-check inbound, a user-boost
   // match therefore goes direct and anything else is rejected, so a probe gets through only once
   // the engine has loaded a user-boost set containing the marker's port.
   rules.Insert(0,Json.Obj("inbound",new[]{"boost-policy-check"},"action","reject"));rules.Insert(0,Json.Obj("inbound",new[]{"boost-policy-check"},"rule_set",new[]{"user-boost"},"action","route","outbound","direct"));
   var ins=((System.Collections.IEnumerable)config["inbounds"]).Cast<object>().ToList();ins.Add(Json.Obj("type","socks","tag","boost-policy-check","listen","127.0.0.1","listen_port",policyPort,"users",new[]{Json.Obj("username","velsafen","password",Password)}));config["inbounds"]=ins;
  }
  /// <summary>
  /// The extra rule adds the marker's local TCP port to user-boost, and that port is what
  /// ApplyBoostRules probes.
  /// </summary>
  void WriteBoostRules(Preferences settings,BoostPolicyMarker marker) {var rules=BoostConfiguration.Rules(settings).ToList();if(marker!=null)rules.Add(Json.Obj("ip_cidr",new[]{"127.0.0.1/32"},"port",new[]{marker.Port},"network",new[]{"tcp"}));Write("user-boost",Json.Obj("version",2,"rules",rules.ToArray()));}
  internal async Task ApplyBoostRules(Preferences settings,CancellationToken token){
   await boostUpdates.WaitAsync(token);
   // An equal key means these rules are already confirmed. With boost locations not ready, the
   // file is written with the current marker and accepted without verification.
   try{var key=BoostConfiguration.RulesKey(settings);if(key==BoostRulesKey)return;if(!BoostReady){WriteBoostRules(settings,policyMarker);BoostRulesKey=key;return;}
    // Verification gets at most 6 seconds. On timeout, ThrowIfCancellationRequested or Task.Delay
    // raises OperationCanceledException and BoostRulesKey stays unchanged.
    using var verification=CancellationTokenSource.CreateLinkedTokenSource(token);verification.CancelAfter(6000);
    // A fresh marker has its own port, so a successful probe shows the new file was loaded and not
    // the old one.
    BoostPolicyMarker candidate=new BoostPolicyMarker();bool ok=false;
    try{
     WriteBoostRules(settings,candidate);
     while(Alive){
      verification.Token.ThrowIfCancellationRequested();
      // Each probe waits up to 700 ms, then the loop sleeps 75 ms. The loop also ends if the
      // engine stops running.
      if(await Core.ProxyDelay(policyPort,Password,"http://127.0.0.1:"+candidate.Port+"/boost-policy",verification.Token,700)!=null){ok=true;break;}
      await Task.Delay(75,verification.Token);
     }
     if(!ok)throw new InvalidOperationException("Не удалось подтвердить правила BOOST. VPN продолжает работать.");
     // The swap happens only after confirmation. Setting candidate to null keeps the finally block
     // from disposing the marker now in use, and the previous marker is released.
     var previous=policyMarker;policyMarker=candidate;candidate=null;BoostRulesKey=key;if(previous!=null)previous.Dispose();
    }finally{if(candidate!=null)candidate.Dispose();}
   }finally{boostUpdates.Release();}
  }
  internal async Task ConfigureBoost(Preferences settings,CancellationToken token){
   if(!BoostReady)throw new InvalidOperationException("Список локаций BOOST изменился. Обновите VPN-подключение перед запуском игры.");
   // A running worker is torn down first through DisableBoost, which also resets the selectors and
   // multipathRequested.
   if(multipath!=null){await DisableBoost(token);}
   multipathRequested=settings.HasBoostGames && settings.BoostMultipath;
   // Unlike in Start, the worker gets no bound adapter here (null is passed).
   if(multipathRequested)multipath=await BoostMultipath.StartOptional(t=>BoostMultipath.Start(settings.Boost,settings.BoostRoute,t,settings,null,multipathPort,multipathPassword),token);
  }
  internal bool HasMultipathWorker=>multipath!=null;
  internal void BeginGameReport(string title){if(multipath!=null)multipath.BeginGame(title);}
  internal void FinishGameReport(){if(multipath!=null)multipath.FinishGame();}
  /// <summary>
  /// Null when no second path was requested, a disabled placeholder when one was requested but no
  /// worker runs, otherwise the worker's own view.
  /// </summary>
  internal object MultipathState=>multipath==null?(!multipathRequested?null:(object)new {enabled=false,healthy=0,reason="Второй путь недоступен. Игра использует один проверенный маршрут."}):multipath.PublicView();
  readonly int healthPort=Core.FreePort(),boostHealthPort=Core.FreePort();
  internal readonly int Port;
  internal readonly string Password;
  internal int DiagnosticPort{get;private set;}
  internal bool UseTun{get;private set;}
  internal bool VpnEnabled{get;private set;}=true;
  internal string BoostKey{get;private set;}
  internal string BoostRulesKey{get;private set;}
  internal bool BoostReady{get;private set;}
  internal bool BoostEnabled{get;private set;}
  internal RouteCatalog Catalog{get;private set;}
  /// <summary>
  /// Rule-set files live in a folder unique to this instance, and Dispose removes it.
  /// </summary>
  readonly Core router=new Core("router",false);readonly GameDetector games=new GameDetector();readonly string folder=Path.Combine(Storage.Folder,"routing-"+Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Keeps ApplyBoostRules calls from overlapping their writes and verifications.
  /// </summary>
  readonly SemaphoreSlim boostUpdates=new SemaphoreSlim(1,1);
  /// <summary>
  /// Port and Password default to a free port and a random key. The vpn-worker outbound and
  /// CheckUdp connect to this local SOCKS endpoint.
  /// </summary>
  internal RoutingGuard(int port=0,string password=null){Port=port>0?port:Core.FreePort();Password=password??Guid.NewGuid().ToString("N");}
  internal bool Alive=>router.Alive;internal string DiagnosticLog=>router.DiagnosticLog;
  internal async Task Start(Preferences preferences,CancellationToken token,bool tun=true,int testPort=0){
   // Loads boost settings when they are missing, changing the caller's preferences. Setting
   // BoostRulesKey here makes Apply below write the boost rules without verification.
   UseTun=tun;if(preferences.Boost==null)preferences.Boost=BoostConfiguration.LoadForRouting();BoostKey=preferences.Boost.Key();BoostRulesKey=BoostConfiguration.RulesKey(preferences);BoostReady=preferences.Boost.ReadyFor(preferences.BoostRoute);
   // The reserve adapter is passed only when a second path is requested.
   multipathRequested=preferences.HasBoostGames && preferences.BoostMultipath;string mainAdapter=await AutoRouteProbes.MainAdapter(multipathRequested?preferences.BoostReserveAdapter:null,token);
   if(multipathRequested)multipath=await BoostMultipath.StartOptional(t=>BoostMultipath.Start(preferences.Boost,preferences.BoostRoute,t,preferences,mainAdapter,multipathPort,multipathPassword),token);
   // The marker must exist before Apply so that the first user-boost file includes its port.
   policyMarker=new BoostPolicyMarker();
   // Rule files are written before the engine starts because the sets returned by RuleSets point
   // at them.
   Apply(preferences);
   string dns=Core.GetLocalDns();
   // The vpn selector defaults to vpn-worker, and SetVpnEnabled switches it to direct.
   var outbounds=new List<object>{Json.Obj("type","selector","tag","vpn","outbounds",new[]{"vpn-worker","direct"},"default","vpn-worker","interrupt_exist_connections",true),
    Json.Obj("type","socks","tag","vpn-worker","server","127.0.0.1","server_port",Port,"version","5","username","velsafen","password",Password),Json.Obj("type","direct","tag","direct")};
   if(preferences.Developer!=null && preferences.Developer.Mode=="browsers")outbounds.Add(preferences.Developer.Outbound("dev-browser-proxy"));
   DiagnosticPort=testPort>0?testPort:Core.FreePort();
   await router.StartConfig(
    (apiPort,secret)=>{
     var config=SmartRouting.Build(apiPort,secret,tun,dns,outbounds.ToArray(),RuleSets(),DiagnosticPort,Password,preferences.Developer,healthPort,preferences);
     // Outbounds of the boost endpoints are bound to the main adapter, so their traffic leaves
     // through it.
     if(mainAdapter!=null){var bound=new HashSet<string>(preferences.Boost.Endpoints.Select(e=>e.Tag));foreach(var item in ((System.Collections.IEnumerable)config["outbounds"]).Cast<Dictionary<string,object>>()){if(bound.Contains(Convert.ToString(item["tag"])))item["bind_interface"]=mainAdapter;}}
     ConfigureBoostSlots(config);
     // Boost always starts switched off, whatever the built config chose. SetBoostRoute turns it
     // on later.
     foreach(var item in ((System.Collections.IEnumerable)config["outbounds"]).Cast<Dictionary<string,object>>()){if(Convert.ToString(item["tag"])=="boost")item["default"]="boost-disabled";}
     var routeRules=(List<object>)((Dictionary<string,object>)config["route"])["rules"];
     // Every insert goes to the front, so the final order is: resolve via dns-boost, then UDP to
     // boost-udp, then everything else to boost. Without ready boost, traffic on the health
     // inbound is rejected.
     if(BoostReady){routeRules.Insert(0,Json.Obj("inbound",new[]{"boost-health"},"action","route","outbound","boost"));routeRules.Insert(0,Json.Obj("inbound",new[]{"boost-health"},"network","udp","action","route","outbound","boost-udp"));routeRules.Insert(0,Json.Obj("inbound",new[]{"boost-health"},"action","resolve","server","dns-boost","strategy","prefer_ipv4"));}else routeRules.Insert(0,Json.Obj("inbound",new[]{"boost-health"},"action","reject"));
     ((List<object>)config["inbounds"]).Add(Json.Obj("type","mixed","tag","boost-health","listen","127.0.0.1","listen_port",boostHealthPort,"users",new[]{Json.Obj("username","velsafen","password",Password)}));
     foreach(var item in ((System.Collections.IEnumerable)config["inbounds"]).Cast<Dictionary<string,object>>()){
      // Resolver ports are known only from the built config, so Resolve uses port zero until this
      // callback has run.
      if(Convert.ToString(item["tag"])=="vpn-resolver")vpnDnsPort=Convert.ToInt32(item["listen_port"]);
      if(Convert.ToString(item["tag"])=="direct-resolver")directDnsPort=Convert.ToInt32(item["listen_port"]);
     }
     return config;},tun,token);
  }
  /// <summary>
  /// The selection is read back, and VpnEnabled changes only when it matches.
  /// </summary>
  internal async Task SetVpnEnabled(bool enabled,CancellationToken token){var key=enabled?"vpn-worker":"direct";await router.Select(key,token,"vpn");if(await router.Selected(token,"vpn")!=key)throw new InvalidOperationException("Не удалось подтвердить переключение VPN.");VpnEnabled=enabled;}
  internal async Task SetBoostRoute(Preferences settings,CancellationToken token){
   if(BoostReady){
    // With no boost games, boost is switched off instead of rerouted.
    if(!settings.HasBoostGames){await DisableBoost(token);}
    else{
     string target=settings.Boost.Endpoint(settings.BoostRoute).Tag;
     // Select is skipped when the endpoint is already chosen, but the read-back check runs in both
     // cases.
     if(await router.Selected(token,"boost")!=target)await router.Select(target,token,"boost");if(await router.Selected(token,"boost")!=target)throw new InvalidOperationException("Не удалось переключить маршрут Boost.");
     if(multipath!=null){
      // The worker was started for the primary route, so a different route is refused while it
      // runs.
      if(settings.BoostRoute!=multipath.Primary.Id)throw new InvalidOperationException("Для изменения Мультисвапа сначала отключите BOOST.");
      await router.Select("boost-dual-worker",token,"boost-dual");if(await router.Selected(token,"boost-dual")!="boost-dual-worker")throw new InvalidOperationException("Не удалось включить Мультисвап.");
     }
     // UDP traffic matching user-boost takes the dual path only when a worker exists.
     await router.Select(multipath==null?"boost":"boost-dual",token,"boost-udp");BoostEnabled=true;
    }
   }
  }
  internal async Task DisableBoost(CancellationToken token){
   if(BoostReady){
    // The selectors are moved off the worker first, so no traffic reaches it while it is sampled
    // and disposed.
    await router.Select("boost",token,"boost-udp");
    await router.Select("boost-disabled",token,"boost-dual");
   }
   if(multipath!=null){await multipath.FinalSample(token);multipath.Dispose();multipath=null;}
   // Of the three selectors, only the main boost selector is read back.
   if(BoostReady){await router.Select("boost-disabled",token,"boost");if(await router.Selected(token,"boost")!="boost-disabled")throw new InvalidOperationException("Не удалось подтвердить отключение Boost.");}
   BoostEnabled=false;
   multipathRequested=false;
  }
  internal async Task<int?> Delay(CancellationToken token)
  {
   // Three probe targets are tried in turn through the health port, with timeouts of 5, 5 and 3.5
   // seconds, and the first delay that returns is used.
   var delay=await Core.ProxyDelay(healthPort,Password,
    "https://www.gstatic.com/generate_204",token,5000);
   if(delay!=null)return delay;
   delay=await Core.ProxyDelay(healthPort,Password,
    "https://www.cloudflare.com/cdn-cgi/trace",token,5000);
   if(delay!=null)return delay;delay=await Core.ProxyDelay(healthPort,Password,
    "https://1.1.1.1/cdn-cgi/trace",token,3500);if(delay==null)return null;
      // A delay counts only if the VPN resolver also answers. Otherwise the result is null.
      var dns=await Resolve("www.microsoft.com",true,token);return dns.Responded?delay:null;
  }
  internal Task<int?> BrowserDelay(CancellationToken token){return router.Delay("dev-browser-proxy",token);}
  /// <summary>
  /// The UDP check through the boost-health inbound runs only after the boost outbound has
  /// answered.
  /// </summary>
  internal async Task<bool> CheckBoost(CancellationToken token){var delay=await router.Delay("boost",token);return delay!=null && await NetworkChecks.UdpThroughSocks(boostHealthPort,Password,token);}
  internal Task<string> ExitAddress(CancellationToken token){return ExitAddressProbe.Fetch(healthPort,Password,token);}
  /// <summary>
  /// The vpn flag picks which resolver port captured in Start is used. Both ports are zero before
  /// the config is built.
  /// </summary>
  internal Task<DnsAnswer> Resolve(string domain,bool vpn,CancellationToken token,bool ipv6=false){return NetworkChecks.Resolve(vpn?vpnDnsPort:directDnsPort,domain,token,ipv6);}
  /// <summary>
  /// CheckUdp tests the upstream SOCKS endpoint on Port directly, without going through the engine.
  /// </summary>
  internal Task<Dictionary<string,object>> Connections(CancellationToken token){return router.Connections(token);}internal Task<bool> CheckUdp(CancellationToken token){return NetworkChecks.UdpThroughSocks(Port,Password,token);}
  /// <summary>
  /// The paths match the ones Write uses, one source file per tag.
  /// </summary>
  internal List<object> RuleSets(){return new[]{"user-vpn","user-direct","user-boost","games","ru-domains","ru-addresses"}.Select(tag=>(object)Json.Obj("type","local","tag",tag,"format","source","path",Path.Combine(folder,tag+".json"))).ToList();}
  /// <summary>
  /// Unchanged text is not rewritten, so the file stays untouched. Changed text goes through
  /// RouteCatalog.WriteAtomic.
  /// </summary>
  void Write(string tag,object data){var path=Path.Combine(folder,tag+".json");var text=Json.Write(data);if(!File.Exists(path)||File.ReadAllText(path)!=text)RouteCatalog.WriteAtomic(path,text);}
  /// <summary>
  /// user-boost is rewritten only when its key is already the applied one, and a changed key is
  /// left for ApplyBoostRules to write and confirm. ru-domains holds the catalog's domain rules
  /// plus one suffix rule.
  /// </summary>
  internal void Apply(Preferences p){if(BoostRulesKey==BoostConfiguration.RulesKey(p))WriteBoostRules(p,policyMarker);var catalog=RouteCatalog.Load(null);Catalog=catalog;Write("user-vpn",Json.Obj("version",2,"rules",SmartRouting.Matches(p.Applications,p.VpnDomains)));Write("user-direct",Json.Obj("version",2,"rules",SmartRouting.Matches(p.DirectApplications,p.DirectDomains)));Write("games",Json.Obj("version",2,"rules",SmartRouting.NonEmpty(games.RoutingRules(p))));var domains=((System.Collections.IEnumerable)catalog.Domains["rules"]).Cast<object>().ToList();domains.Add(Json.Obj("domain_suffix",SmartRouting.RussianSuffixes));Write("ru-domains",Json.Obj("version",2,"rules",domains));Write("ru-addresses",catalog.Addresses);}
  /// <summary>
  /// The engine stops before the marker and worker are released. Errors while removing files or the
  /// folder are swallowed, and the non-recursive Directory.Delete fails if the folder still holds
  /// other files.
  /// </summary>
  public void Dispose(){router.Dispose();if(policyMarker!=null){policyMarker.Dispose();policyMarker=null;}if(multipath!=null){multipath.Dispose();multipath=null;}if(Directory.Exists(folder)){foreach(string file in Directory.GetFiles(folder,"*.json")){try{File.Delete(file);}catch{}}try{Directory.Delete(folder);}catch{}}}
 }
}
