/*
 * Starts a local tunnel core with one password-protected SOCKS listener on loopback for each ready
 * route, then runs probes through those listeners. Each listener is routed to its route's
 * outbound, and every outbound is bound to one network adapter. Open or OpenSelection builds an
 * instance, and Start assigns loopback ports and launches the core. RecoverIfNeeded rebuilds the
 * core when it has died or the network snapshot has changed, and a semaphore lets only one rebuild
 * run at a time. The probes (Measure, Target, Readiness, LoadLinks and Timeline) run over the
 * nested SOCKS5 UDP channel and match replies by echoed bytes; link history loaded by LoadLinks is
 * attached to later results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
 sealed class AutoRouteProbes:IDisposable {
  /// <summary>
  /// Guards the core and network fields, so a swap in Start, RecoverIfNeeded or Dispose is never
  /// seen half-done.
  /// </summary>
  private readonly object lifecycle=new Object();
 /// <summary>
 /// Lets only one RecoverIfNeeded run at a time, so two callers cannot both tear down and restart
 /// the core.
 /// </summary>
 private readonly SemaphoreSlim restart=new SemaphoreSlim(1,1);
  /// <summary>
  /// Cancelled by Dispose, so a Start still running afterwards throws instead of publishing a core
  /// nobody will dispose.
  /// </summary>
  private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  /// <summary>
  /// Once an endpoint id has a port, later Starts reuse it, so port numbers handed out through
  /// SocksPort stay valid across restarts.
  /// </summary>
  private readonly Dictionary<String,Int32> ports=new Dictionary<String,Int32>(StringComparer.Ordinal);
  /// <summary>
  /// One random password for every inbound of this instance; the username is always the fixed value
  /// used in Start and SocksUdp.
  /// </summary>
  private readonly String password=Guid.NewGuid().ToString("N");
  /// <summary>
  /// Keyed by route Id and filled only by LoadLinks; Measure and Readiness read it.
  /// </summary>
  private readonly ConcurrentDictionary<String,LinkHistory> history=new ConcurrentDictionary<String,LinkHistory>(StringComparer.Ordinal);
  private Core core;
  private BoostEndpoint[] endpoints;
  private NetworkChangeTracker network;
  private String boundAdapter;
  /// <summary>
  /// The dictionary indexer throws KeyNotFoundException for an id that never got a listener, for
  /// example one that was not ready when Start ran.
  /// </summary>
  internal Int32 SocksPort(String id) { return ports[id]; }
  internal String SocksPassword { get { return password; } }

  internal static async Task<AutoRouteProbes> Open(IEnumerable<BoostEndpoint> endpoints,CancellationToken token,String adapter=null) {
   // The endpoints are copied into an array once, so every restart rebuilds the same listener set.
   var instance=new AutoRouteProbes(); instance.endpoints=endpoints.ToArray(); instance.boundAdapter=adapter;
   try { await instance.Start(instance.endpoints,token); return instance; } catch { instance.Dispose(); throw; }
  }
  internal Boolean Alive { get { lock(lifecycle) return core!=null&&core.Alive; } }
  /// <summary>
  /// Returns true only when the core was actually rebuilt; the linked token also stops a wait once
  /// the instance is disposed.
  /// </summary>
  internal async Task<Boolean> RecoverIfNeeded(CancellationToken token) {
   using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token,lifetime.Token)) {
    await restart.WaitAsync(linked.Token);
    try {
     linked.Token.ThrowIfCancellationRequested();
     var current=NetworkSnapshot.Read();
     // An empty snapshot is treated as having no network, so nothing is restarted.
     if(String.IsNullOrEmpty(current)) return false;
     if(Alive) {
      // A live core is rebuilt only when no adapter is pinned and the tracker reports a change;
      // with a pinned adapter, a live core is never rebuilt.
      if(boundAdapter!=null||network==null||!network.Changed(current,DateTime.UtcNow)) return false;
     }
     // The old core is detached under the lock but disposed outside it, so Alive callers are not
     // blocked during disposal.
     Core stale; lock(lifecycle){ stale=core; core=null; } if(stale!=null) stale.Dispose();
     await Start(endpoints,linked.Token);
     return true;
    } finally { restart.Release(); }
   }
  }
  async Task Start(IEnumerable<BoostEndpoint> endpoints,CancellationToken token) {
   // Takes the first adapter listed, or the first whose name equals boundAdapter exactly when one
   // is pinned.
   var adapter=(await Task.Run(()=>DirectLatency.Adapters(),token)).FirstOrDefault(a=>boundAdapter==null||a.Name==boundAdapter);
   if(adapter==null) throw new InvalidOperationException("Не найден активный сетевой адаптер для автоподбора.");
   // Only ready endpoints with probe port 19119 get a listener, so SocksPort works only for these
   // ids.
   var ready=endpoints.Where(e=>e.Ready && e.ProbePort==19119).ToArray();
   var sockets=new List<Socket>();
   var inbounds=new List<Object>(); var outbounds=new List<Object>(); var rules=new List<Object>();
   try{
    foreach(var e in ready) {
     Int32 port;
     if(!ports.TryGetValue(e.Id,out port)) {
      // Binding to port 0 makes the OS pick a free loopback port; the socket is closed in the
      // finally so the core can bind that port itself.
      var probe=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp); sockets.Add(probe); probe.Bind(new IPEndPoint(IPAddress.Loopback,0)); port=((IPEndPoint)probe.LocalEndPoint).Port; ports[e.Id]=port;
     }
    var tag="auto-"+e.Id;
    inbounds.Add(Json.Obj("type","socks","tag",tag,"listen","127.0.0.1","listen_port",port,"users",new[]{Json.Obj("username","velsafen","password",password)}));
    var route=e.Outbound();
    route["bind_interface"]=adapter.Name;
    outbounds.Add(route);
    // Each rule sends traffic from one inbound tag to the endpoint's own outbound Tag.
    rules.Add(Json.Obj("inbound",new[]{tag},"action","route","outbound",e.Tag));
   }
  } finally { foreach(var probe in sockets) probe.Dispose(); }
   // Checked after the loop, so an empty ready set still runs the empty finally before throwing.
   if(ready.Length==0) throw new InvalidOperationException("Нет серверов с поддержкой автоподбора. Обновите список серверов.");
   // This block outbound is the route's final target, so traffic matching no inbound rule is
   // dropped.
   outbounds.Add(Json.Obj("type","block","tag","auto-closed"));
   var started=new Core("boost-auto",false);
   try {
    // StartConfig calls this factory with the API port and secret, which become the external
    // controller settings.
    Func<Int32,String,Dictionary<String,Object>> config=(api,key)=>Json.Obj(
     "log",Json.Obj("level","error"),
 "inbounds",inbounds.ToArray(),
 "outbounds",outbounds.ToArray(),
 "dns",Json.Obj("servers",new[]{Json.Obj("type","local","tag","local")}),
     "route",Json.Obj("rules",rules.ToArray(),"final","auto-closed","default_domain_resolver","local"),
     "experimental",Json.Obj("clash_api",Json.Obj("external_controller","127.0.0.1:"+api,"secret",key)));
    await started.StartConfig(config,false,token);
    // Cancellation is checked under the lock: if Dispose ran during startup, lifetime is already
    // cancelled, so this throws and the catch disposes the new core. The network tracker restarts
    // from the current snapshot.
    lock(lifecycle){ token.ThrowIfCancellationRequested(); lifetime.Token.ThrowIfCancellationRequested(); core=started; network=new NetworkChangeTracker(NetworkSnapshot.Read()); }
   } catch { started.Dispose(); throw; }
  }
  /// <summary>
  /// A SOCKS5 UDP ASSOCIATE client; the TCP control connection must stay open for as long as the
  /// association is used.
  /// </summary>
  internal class SocksUdp:IDisposable {
   private readonly TcpClient control=new TcpClient(AddressFamily.InterNetwork);
   private readonly Socket udp=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
   private readonly CancellationToken token;
   private readonly CancellationTokenRegistration cancellation;
   private readonly Byte[] header;
   /// <summary>
   /// Loops until exactly count bytes arrive; a zero-byte read means the peer closed the stream and
   /// raises IOException.
   /// </summary>
   static Byte[] Read(NetworkStream s,Int32 count) { var r=new Byte[count]; var o=0; while(o<count) { var n=s.Read(r,o,count-o); if(n==0) throw new IOException(); o+=n; } return r; }
   internal SocksUdp(Int32 port,String password,Int32 targetPort,CancellationToken token) {
    this.token=token;
    // Closing both sockets on cancel makes blocking Read or Receive calls fail, and the callers
    // then rethrow as cancellation.
    cancellation=token.Register(()=>{ control.Close(); udp.Close(); });
    try {
    token.ThrowIfCancellationRequested();
    control.Connect(IPAddress.Loopback,port); var s=control.GetStream(); s.ReadTimeout=1800; s.WriteTimeout=1800;
    // Greeting for version 5 that offers only method 2 (username/password); any other reply ends
    // the setup.
    s.Write(new Byte[]{5,1,2},0,3); if(!Read(s,2).SequenceEqual(new Byte[]{5,2})) throw new IOException();
    var user=Encoding.ASCII.GetBytes("velsafen"); var pass=Encoding.UTF8.GetBytes(password);
    // Username/password sub-negotiation version 1, with each field prefixed by a one-byte length;
    // a status of 0 means success.
    var auth=new List<Byte>{1,(Byte)user.Length}; auth.AddRange(user); auth.Add((Byte)pass.Length); auth.AddRange(pass);
    s.Write(auth.ToArray(),0,auth.Count); if(!Read(s,2).SequenceEqual(new Byte[]{1,0})) throw new IOException();
    udp.Bind(new IPEndPoint(IPAddress.Loopback,0)); Int32 bound=((IPEndPoint)udp.LocalEndPoint).Port;
    Byte[] request={5,3,0,1,127,0,0,1,0,0}; request[8]=(Byte)(bound>>8); request[9]=(Byte)bound;
    s.Write(request,0,request.Length); var head=Read(s,4); if(!head.SequenceEqual(new Byte[]{5,0,0,1})) throw new IOException();
    var rest=Read(s,6); var endpoint=new IPAddress(rest.Take(4).ToArray());
    if(Equals(endpoint,IPAddress.Any)) endpoint=IPAddress.Loopback;
    // Only a loopback relay is accepted.
    if(!IPAddress.IsLoopback(endpoint)) throw new IOException();
    udp.Connect(endpoint,rest[4]*256+rest[5]);
    header=new Byte[]{0,0,0,1,127,0,0,1,0,0}; header[8]=(Byte)(targetPort>>8); header[9]=(Byte)targetPort;
    } catch { Dispose(); throw; }
   }
   /// <summary>
   /// Sends once, then keeps receiving until the timeout, lowering ReceiveTimeout to the time left.
   /// Datagrams with the wrong prefix, or rejected by match, are skipped. It returns null on
   /// timeout or socket error unless the token was cancelled.
   /// </summary>
   internal Byte[] Exchange(Byte[] payload,Int32 timeout,Func<Byte[],Boolean> match) {
    token.ThrowIfCancellationRequested();
    udp.Send(header.Concat(payload).ToArray()); var start=Stopwatch.StartNew();
    while(start.ElapsedMilliseconds<timeout) { udp.ReceiveTimeout=Math.Max(1,timeout-(Int32)start.ElapsedMilliseconds); var buf=new Byte[2048]; Int32 size;
     try { size=udp.Receive(buf); } catch(SocketException) { token.ThrowIfCancellationRequested(); return null; }
     if(size<header.Length||!buf.Take(header.Length).SequenceEqual(header)) continue; var item=buf.Skip(header.Length).Take(size-header.Length).ToArray();
     if(match(item)) return item;
    }
    return null;
   }
   /// <summary>
   /// The registration is disposed first, so a late cancel does not touch sockets that are being
   /// closed.
   /// </summary>
   public void Dispose() { cancellation.Dispose(); control.Close(); udp.Dispose(); }
   /// <summary>
   /// Raw use of a long-lived association (MultipathChannel): Send may run on another thread while
   /// Receive waits up to 200 ms. Receive returns the body after the header, or null on timeout or
   /// a datagram from another address; other socket errors throw.
   /// </summary>
   internal void Send(Byte[] payload) { udp.Send(header.Concat(payload).ToArray()); }
   internal Byte[] Receive() {
    udp.ReceiveTimeout=200; var buf=new Byte[65536]; Int32 size;
    try { size=udp.Receive(buf); } catch(SocketException e) when(e.SocketErrorCode==SocketError.TimedOut||e.SocketErrorCode==SocketError.WouldBlock) { return null; }
    if(size<header.Length||!buf.Take(header.Length).SequenceEqual(header)) return null;
    return buf.Skip(header.Length).Take(size-header.Length).ToArray();
   }
   /// <summary>
   /// Sends all sizes back to back, each with its own Guid at offset 4, then collects the echoes.
   /// Each matched echo gives a pair of size and round trip in ms; unanswered sizes are simply
   /// missing from the result.
   /// </summary>
   internal List<Tuple<Int32,Double>> Burst(Int32[] sizes,Int32 timeout) {
    var sent=new Dictionary<Guid,Tuple<Byte[],Int64>>(); var result=new List<Tuple<Int32,Double>>(); var watch=Stopwatch.StartNew();
    foreach(var size in sizes) {
     var payload=AutoRouteProbes.ProbeBytes("IBR1",size); var id=new Guid(payload.Skip(4).Take(16).ToArray()); sent[id]=Tuple.Create(payload,watch.ElapsedTicks);
     udp.Send(header.Concat(payload).ToArray());
    }
    while(sent.Count>0&&watch.ElapsedMilliseconds<timeout) {
     token.ThrowIfCancellationRequested();
     udp.ReceiveTimeout=Math.Max(1,timeout-(Int32)watch.ElapsedMilliseconds); var buf=new Byte[2048]; Int32 size;
     try { size=udp.Receive(buf); } catch(SocketException) { token.ThrowIfCancellationRequested(); break; }
     if(size<header.Length+20||!buf.Take(header.Length).SequenceEqual(header)) continue;
     var id=new Guid(buf.Skip(header.Length+4).Take(16).ToArray()); Tuple<Byte[],Int64> value;
     // An echo counts only if it has the exact sent length and matches the sent payload byte for
     // byte.
     if(!sent.TryGetValue(id,out value)||size!=header.Length+value.Item1.Length||!buf.Skip(header.Length).Take(value.Item1.Length).SequenceEqual(value.Item1)) continue;
     // Converts ticks to ms; for example, 30000 ticks at a frequency of 10,000,000 gives 3 ms.
     result.Add(Tuple.Create(value.Item1.Length,(watch.ElapsedTicks-value.Item2)*1000.0/Stopwatch.Frequency)); sent.Remove(id);
    }
    return result;
   }
  }
  /// <summary>
  /// Starting the loop at -1 adds one warm-up exchange that is neither counted as sent nor timed.
  /// </summary>
  internal Task<BoostPathSample> Measure(BoostEndpoint e,Int32 samples,Int32 timeout,Int32 spacing,CancellationToken token) {
   return Task.Run(()=> {
    var values=new List<Double>(); Int32 sent=0;
    using(var channel=new SocksUdp(ports[e.Id],password,e.ProbePort,token))
     for(Int32 i=-1;i<samples;i++) {
      token.ThrowIfCancellationRequested();
      // A 32-byte payload: magic at 0..3, a fresh Guid at 4..19 and 12 random bytes at 20..31, so
      // only the echo of this exact payload matches.
      var nonce=new Byte[32]; Encoding.ASCII.GetBytes("IBT1").CopyTo(nonce,0); var id=Guid.NewGuid(); id.ToByteArray().CopyTo(nonce,4);
      Guid.NewGuid().ToByteArray().Take(12).ToArray().CopyTo(nonce,20);
      var watch=Stopwatch.StartNew(); if(i>=0) sent++;
      try {
       var reply=channel.Exchange(nonce,timeout,p=>p.SequenceEqual(nonce));
       if(reply!=null&&i>=0) values.Add(watch.Elapsed.TotalMilliseconds);
      } catch(SocketException) { token.ThrowIfCancellationRequested(); }
      // If the first two counted attempts (i=0 and i=1) both got no reply, measuring stops early.
      if(i>=1&&values.Count==0) break;
      // Waits between counted samples, but not after the last one; WaitOne returns true on cancel,
      // which then throws.
      if(spacing>0&&i>=0&&i<samples-1&&token.WaitHandle.WaitOne(spacing)) token.ThrowIfCancellationRequested();
     }
    // Sent is passed as at least 1; stored history for the route, if any, is attached to the
    // sample.
    var result=BoostPathSample.From(e.Id,values,Math.Max(1,sent)); LinkHistory history; this.history.TryGetValue(e.Id,out history); result.History=history; return result;
   },token);
  }
  internal Task<GameTargetSample> Target(BoostEndpoint e,String target,CancellationToken token) {
   return Task.Run(()=> {
    // Only targets that GameRouteMemory.PublicAddress accepts are probed.
    if(!GameRouteMemory.PublicAddress(target)) throw new InvalidOperationException("Адрес игрового направления не поддерживается.");
    using(var channel=new SocksUdp(ports[e.Id],password,e.ProbePort,token)) {
     var id=Guid.NewGuid().ToString("N");
     var request=Encoding.UTF8.GetBytes(Json.Write(new{v=2,id=id,target=target}));
     // A reply is accepted only if it parses as JSON and echoes both the request id and the
     // target.
     var reply=channel.Exchange(request,5000,p=>{
      try { var parsed=Json.Read(Encoding.UTF8.GetString(p)); return Convert.ToString(parsed["id"])==id&&Convert.ToString(parsed["target"])==target; }
      catch { return false; }
     }); if(reply==null) return new GameTargetSample{Target=target,Loss=100};
     var data=Json.Read(Encoding.UTF8.GetString(reply)); Object valueObject;
     // A delay is kept only if it parses as an integer from 0 to 10000.
     var ok=data.TryGetValue("delay",out valueObject)&&valueObject!=null&&Int32.TryParse(Convert.ToString(valueObject),out var value)&&value>=0&&value<=10000;
     // A missing loss becomes 100, but a present value that does not parse becomes 0; the result
     // is then clamped to 0..100.
     Int32 loss; Int32.TryParse(Convert.ToString(data.ContainsKey("loss")?data["loss"]:100),out loss);
     return new GameTargetSample{Target=target,Delay=ok?(Int32?)Convert.ToInt32(valueObject):null,Loss=Math.Max(0,Math.Min(100,loss))};
    }
   },token);
  }
  internal async Task<BoostConnectivity> Connectivity(BoostEndpoint e,CancellationToken token) {
   // The HTTPS and UDP checks start together and are awaited as a pair; tcp is true whenever HTTPS
   // returned a delay.
   var https=Https(e,token); var udp=NetworkChecks.UdpThroughSocks(ports[e.Id],password,token);
   await Task.WhenAll(https,udp);
   return new BoostConnectivity{tcp=https.Result.HasValue,udp=udp.Result,delay=https.Result,route=e.Name};
  }
  async Task<Int32?> Https(BoostEndpoint e,CancellationToken token) {
    var delay=await Core.ProxyDelay(ports[e.Id],password,"https://www.gstatic.com/generate_204",token,5000);
   // The second URL is tried only when the first returned no delay.
   return delay??await Core.ProxyDelay(ports[e.Id],password,"https://www.cloudflare.com/cdn-cgi/trace",token,5000);
  }
  /// <summary>
  /// The lifetime token is cancelled first, so a Start still in flight fails instead of installing
  /// a core after this point.
  /// </summary>
  public void Dispose() { lifetime.Cancel(); Core instance; lock(lifecycle){ instance=core; core=null; } if(instance!=null) instance.Dispose(); }
  internal static async Task<String> MainAdapter(String reserve,CancellationToken token) {
   // With no reserve adapter, null is returned, so Open may use any adapter.
   if(String.IsNullOrWhiteSpace(reserve)) return null;
   // Picks the first adapter whose name differs from the reserve, ignoring case.
   var adapter=(await Task.Run(()=>DirectLatency.Adapters(),token)).FirstOrDefault(a=>!String.Equals(a.Name,reserve,StringComparison.OrdinalIgnoreCase));
   if(adapter==null) throw new InvalidOperationException("Доступен только резервный интернет. Для запуска подключите основной канал.");
   return adapter.Name;
  }
  internal static async Task<AutoRouteProbes> OpenSelection(BoostConfiguration config,IEnumerable<BoostEndpoint> chosen,CancellationToken token,String reserve=null) {
   // Group holds entry endpoints that have no EntryId of their own, are named as EntryId by a
   // chosen route, are ready and use probe port 19119. They get listeners too, so LoadLinks and
   // Timeline can reach them.
   var routes=chosen.ToArray(); var entries=new HashSet<String>(routes.Select(e=>e.EntryId).Where(id=>!String.IsNullOrEmpty(id))); var group=config.Endpoints.Where(e=>String.IsNullOrEmpty(e.EntryId)&&entries.Contains(e.Id)&&e.Ready&&e.ProbePort==19119).ToArray();
   var instance=await Open(routes.Concat(group).Distinct(),token,await MainAdapter(reserve,token));
   try {
    using(var limit=new SemaphoreSlim(4)) {
     // At most four LoadLinks calls run at once.
     await Task.WhenAll(group.Select(async e=> { await limit.WaitAsync(token); try { await Task.Run(()=>instance.LoadLinks(e,routes,token),token); } finally { limit.Release(); } }));
    }
   } catch { instance.Dispose(); throw; }
   return instance;
  }
  /// <summary>
  /// Magic goes in bytes 0..3 and a fresh Guid in 4..19, with the rest left zero, so size must be
  /// at least 20.
  /// </summary>
  private static Byte[] ProbeBytes(String magic,Int32 size) {
   var payload=new Byte[size]; Encoding.ASCII.GetBytes(magic).CopyTo(payload,0); Guid.NewGuid().ToByteArray().CopyTo(payload,4); return payload;
  }
  private void LoadLinks(BoostEndpoint entry,BoostEndpoint[] routes,CancellationToken token) {
   try {
    using(var channel=new SocksUdp(ports[entry.Id],password,19119,token)) {
     var request=ProbeBytes("IBH1",1380);
     // The reply must echo the 20-byte magic and Guid prefix; the JSON body starts after it.
     var reply=channel.Exchange(request,1400,b=>b.Length>20&&b.Take(20).SequenceEqual(request.Take(20)));
     if(reply==null) return;
     var data=Json.Read(Encoding.UTF8.GetString(reply,20,reply.Length-20));
     // Data more than 30 ahead of SteamLibraryState.Now or more than 600 behind it is ignored.
     var time=Convert.ToInt64(data["time"]); var age=SteamLibraryState.Now-time; if(age<-30||age>600) return;
     var links=(IDictionary<String,Object>)data["links"];
     foreach(var route in routes.Where(n=>n.EntryId==entry.Id)) {
      Object value;
      if(!links.TryGetValue(AutoRoutePicker.Exit(route),out value)) continue;
       // Links are keyed by AutoRoutePicker.Exit of each route served by this entry, and each row
       // must hold exactly five values.
       var row=((IEnumerable)value).Cast<Object>().ToArray(); if(row.Length!=5) continue;
        Func<Int32,Int32?> number=i=>row[i]==null?(Int32?)null:Convert.ToInt32(row[i]);
        // Row order is median, jitter, loss, p95, windows; a null loss becomes 100 and null
        // windows become 0, which the check below rejects.
        var result=new LinkHistory{Median=number(0),Jitter=number(1),Loss=number(2)??100,P95=number(3),Windows=number(4)??0,Updated=time};
       // Only loss in 0..100 and windows in 1..60 are stored; other rows leave any earlier history
       // in place.
       if(result.Loss>=0&&result.Loss<=100&&result.Windows>0&&result.Windows<=60) history[route.Id]=result;
     }
    }
  } catch { token.ThrowIfCancellationRequested(); }
  }
  internal async Task<Object> Readiness(BoostEndpoint endpoint,CancellationToken token) {
   var sizes=new[]{64,256,960,1200,1380};
   using(var channel=new SocksUdp(ports[endpoint.Id],password,19119,token)) {
    var test=ProbeBytes("IBR1",32);
    // A single 32-byte echo decides availability before any burst is sent.
    var alive=await Task.Run(()=>channel.Exchange(test,1600,p=>p.SequenceEqual(test))!=null,token);
    if(!alive) return new { available=false };
   }
   // Four separate associations each send two bursts of five sizes, 40 datagrams in all, which
   // matches sent=40 below.
   var groups=await Task.WhenAll(Enumerable.Range(0,4).Select(n=>Task.Run(()=> {
    var result=new List<Tuple<Int32,Double>>();
    using(var channel=new SocksUdp(ports[endpoint.Id],password,19119,token)) for(var set=0;set<2;set++) result.AddRange(channel.Burst(sizes,1600));
    return result;
   },token)));
   // Each size can get at most 8 echoes (4 associations times 2 bursts), which is why 8 is passed
   // as the count.
   var paths=sizes.Select(size=>new{size=size,sample=BoostPathSample.From(endpoint.Id,groups.SelectMany(g=>g).Where(t=>t.Item1==size).Select(t=>t.Item2).ToList(),8)}).ToArray();
   var received=groups.Sum(g=>g.Count); LinkHistory history; this.history.TryGetValue(endpoint.Id,out history);
   // The timeline is fetched only for routes that already have link history.
   var timeline=history==null?null:await Task.Run(()=>Timeline(endpoint,token),token);
   // Associations counts the channels that got at least one echo back.
   return new {available=true,sent=40,received=received,associations=groups.Count(g=>g.Count>0),sizes=paths,history=history,timeline=timeline};
  }
  private Object Timeline(BoostEndpoint endpoint,CancellationToken token) {
   try {
    // The query goes through the entry's listener, so a route whose entry has no port gets no
    // timeline.
    Int32 port; if(!ports.TryGetValue(endpoint.EntryId,out port)) return null;
    using(var channel=new SocksUdp(port,password,19119,token)) {
     // The route's exit name is written in ASCII from offset 20, over the zero bytes after the
     // Guid.
     var req=ProbeBytes("IBL1",1380); Encoding.ASCII.GetBytes(AutoRoutePicker.Exit(endpoint)).CopyTo(req,20);
     var reply=channel.Exchange(req,1500,b=>b.Length>20&&b.Take(20).SequenceEqual(req.Take(20)));
     if(reply==null) return null;
     var rows=(IEnumerable)Json.Read(Encoding.UTF8.GetString(reply,20,reply.Length-20))["rows"];
     // Keeps at most 20 five-field rows whose first value lies between SteamLibraryState.Now minus
     // 3900 and plus 30.
     return rows.Cast<IEnumerable>().Select(r=>r.Cast<Object>().ToArray())
      .Where(r=>r.Length==5 && Convert.ToInt64(r[0])<=SteamLibraryState.Now+30 && Convert.ToInt64(r[0])>=SteamLibraryState.Now-3900).Take(20).ToArray();
    }
   } catch { token.ThrowIfCancellationRequested(); return null; }
  }
 }
}
