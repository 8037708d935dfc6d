/*
 * Scans for installed games in the background and picks an automatic tunnel route for a game.
 * Scans are throttled by the shared homeGameScanning flag and nextHomeGameScan time, and the
 * result is applied to the form. Route selection in web preview returns one fixed candidate with
 * simulated progress steps. Otherwise it first re-measures a recently remembered route, then opens
 * probes over all eligible endpoints, ranks candidates with a light pass and widens to a full pass
 * if needed. Each candidate must pass a TCP and UDP check before RouteMemory.Verified stores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace VelsaFen {
 public sealed partial class MainForm : Form {
   async Task ScanHomeApplications() {
    // The flag and next-scan time are set before the first await, so a repeat call on the UI
    // thread within 2 seconds, or during a scan, returns at once.
    if(previewMode || homeGameScanning || DateTime.UtcNow<nextHomeGameScan) return;
    homeGameScanning=true; nextHomeGameScan=DateTime.UtcNow.AddSeconds(2d);
    try {
     try {
      var settings=(vpn.AppliedPreferences ?? preferences).Clone();
      // Each path maps to its app's image, ignoring case; a duplicate path makes ToDictionary
      // throw, which ends in the catch below.
      Dictionary<string,string> images=homeApplications.SelectMany(app=>app.Paths.Select(path=>new{Path=path,app.Image}))
       .ToDictionary(app=>app.Path,app=>app.Image,StringComparer.OrdinalIgnoreCase);
      // Detection runs on the thread pool, and the continuation applies the result only if the
      // form still exists.
      HomeApplicationSnapshot snapshot=await Task.Run(()=>DetectHomeApplications(settings,images));
      if(!IsDisposed) ApplyHomeApplications(snapshot,null);
     } catch {
      // Any failure during detection applies an empty snapshot instead of the detected one.
      if(!IsDisposed) ApplyHomeApplications(new HomeApplicationSnapshot(),null);
     }
    } finally { homeGameScanning=false; }
   }
   /// <summary>
   /// Reads the running programs into the home-screen snapshot, then fills in their icons, reusing
   /// the images already known by path.
   /// </summary>
   HomeApplicationSnapshot DetectHomeApplications(Preferences settings,Dictionary<string,string> images) {
    HomeApplicationSnapshot snapshot=HomeApplicationSnapshot.Capture(RunningApplications.Read(),settings,homeGames);
    LoadHomeApplicationIcons(snapshot,images);
    return snapshot;
   }
   private async Task<AutoRouteChoice> SelectAutoRouteAsync(string game, BoostConfiguration config,
    string exit, CancellationToken token, bool multipath, Action<object> progress) {
    Action<object> noop=value=>{return;};
    // With a null progress, report discards values, but status still reaches AutoRouteProgress.
    Action<object> report=progress??noop;
    Action<string> status=value=>{AutoRouteProgress(value);report(new{phase="status",message=value});};
    exit=exit??"";
    // An empty exit means any exit; a named one must match at least one endpoint through IsExit.
    if(exit.Length>0 && !config.Endpoints.Any(e=>AutoRoutePicker.IsExit(e,exit)))throw new InvalidOperationException("Выбранный выход недоступен. Обновите серверы.");
    if(WebPreview) {
     // Preview picks the first eligible endpoint, else the matching one with EntryId preview-ru,
     // else any matching endpoint.
     BoostEndpoint cand=config.Endpoints.FirstOrDefault(e=>AutoRoutePicker.Eligible(e,exit))??
      config.Endpoints.Where(e=>AutoRoutePicker.MatchesExit(e,exit)).FirstOrDefault(e=>e.EntryId=="preview-ru")??
      config.Endpoints.Where(e=>AutoRoutePicker.MatchesExit(e,exit)).FirstOrDefault();
     if(cand==null) throw new InvalidOperationException("Нет доступных маршрутов к выбранному выходу.");
     if(progress!=null) {report(new{phase="measure",route=cand.Id,status="checking"});await Task.Delay(350,token);}
     // A synthetic sample of ten readings of 65 stands in for measurement, and the delays run only
     // when progress is observed.
     BoostPathSample sample=BoostPathSample.From(cand.Id, Enumerable.Repeat(65d,10).ToList(),10);
     report(new{phase="confirm",route=cand.Id,status="ready",sample});
     // В веб-превью выбор маршрута виден пользователю как пошаговая процедура.
     if(progress!=null) {
      report(new{phase="connectivity",route=cand.Id,status="checking",message="Проверяем передачу данных…"});
      await Task.Delay(350,token);
     }
     return new AutoRouteChoice{Endpoint=cand,Sample=sample,Tested=24};
    }
    string country=exit.Length==0?null:config.Endpoints.First(e=>e.Id==exit).Country;
    string[] targets=RouteMemory.Targets(game,country);
    // This key is passed to both Recent and Verified, so it ties a remembered route to the network
    // state, configuration, exit, multipath flag and reserve adapter.
    string key=NetworkSnapshot.Read()+"|"+config.Key()+"|"+exit+"|"+multipath+"|"+preferences.BoostReserveAdapter;
    AutoRouteChoice[] candidates=null; bool full=false;
    BoostPathSample remembered=RouteMemory.Recent(game,key,SteamLibraryState.Now);
    BoostEndpoint rem=remembered==null?null:config.Endpoints.FirstOrDefault(e=>e.Id==remembered.Id && AutoRoutePicker.Eligible(e,exit));
    if(rem!=null) {
     status("Быстро проверяем недавний маршрут…");
     var egress=new[]{rem}; string main=await AutoRouteProbes.MainAdapter(multipath?preferences.BoostReserveAdapter:null,token);
     using(var probes=await AutoRouteProbes.Open(egress,token,main)) {
      BoostPathSample s=await BoostRouteDiscovery.Observe(probes.Measure,report)(rem,4,700,25,token);
      // The remembered route is kept if its new cost is within max(15, 20%) of the old: an old
      // cost of 50 allows 65, and 200 allows 240.
      if(s.Usable && s.Cost <= remembered.Cost+Math.Max(15d,remembered.Cost*.20)) {
       var choice=new AutoRouteChoice{Endpoint=rem,Sample=s,Tested=1};
       if(await CheckAutoRoute(probes,choice,token,report)) {RouteMemory.Verified(game,key,s,SteamLibraryState.Now);return choice;}
      }
     }
    }
    using(var probes=await AutoRouteProbes.OpenSelection(config,
     config.Endpoints.Where(e=>exit.Length==0 || AutoRoutePicker.Eligible(e,exit)),
     token,multipath?preferences.BoostReserveAdapter:null)) {
     var measure=BoostRouteDiscovery.Observe(probes.Measure,report);
     try {
      // The light pass, with true as its last argument, throws InvalidOperationException when
      // quick paths fail; full is then set so the retry loop does not widen a second time.
      candidates=await AutoRoutePicker.Select(config,exit,targets,
       RouteMemory.LastRoute(game),
       measure,probes.Target,status,token,multipath,true);
     } catch(InvalidOperationException) {
      full=true;token.ThrowIfCancellationRequested();status("Быстрые пути не ответили. Расширяем проверку…");
     }
     if(candidates==null) candidates=await AutoRoutePicker.Select(config,exit,targets,
      RouteMemory.LastRoute(game),
      measure,
      probes.Target,status,
      token,multipath,false);
     // There are at most two rounds: first the current list, then one full reselection if the list
     // was not already full.
     for(int attempt=0;attempt<2;attempt++) {
      foreach(var choice in candidates) {
       token.ThrowIfCancellationRequested();
       status("Проверяем подключение: "+choice.Endpoint.Name);
       if(await CheckAutoRoute(probes,choice,token,report)) {RouteMemory.Verified(game,key,choice.Sample,SteamLibraryState.Now);return choice;}
      }
      if(attempt==0 && !full) {
       full=true;status("Расширяем проверку подключения…");
       candidates=await AutoRoutePicker.Select(config,exit,targets,
        RouteMemory.LastRoute(game),
        measure,probes.Target,
        status,token,multipath,false);
      } else break;
     }
    }
    // Reached when no candidate in either round passed the connectivity check.
    throw new InvalidOperationException("Подобранные маршруты не прошли проверку подключения. Попробуйте ещё раз или выберите путь вручную.");
   }
   async Task<bool> CheckAutoRoute(AutoRouteProbes probes,AutoRouteChoice choice,CancellationToken token,Action<object> report) {
    report(new{phase="connectivity",route=choice.Endpoint.Id,status="checking",message="Проверяем передачу данных…"});
    // The linked source caps the check at 14000 ms while still honouring the caller's
    // cancellation.
    bool ok=false; using(var preflight=CancellationTokenSource.CreateLinkedTokenSource(token)) {
     preflight.CancelAfter(14000);
     try {
      BoostConnectivity result=await probes.Connectivity(choice.Endpoint,preflight.Token);
      // Only the caller's token rethrows; a timeout or probe error just counts as failure, and
      // success needs both tcp and udp.
      token.ThrowIfCancellationRequested();ok=result.tcp && result.udp;
     } catch {token.ThrowIfCancellationRequested();}
    }
    report(new{phase="connectivity",route=choice.Endpoint.Id,status=ok?"selected":"unavailable"});
    return ok;
   }
 }
}
