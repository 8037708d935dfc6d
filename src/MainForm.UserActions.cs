/*
 * Handles two user actions on the main form: saving edited preferences and pressing the connection
 * button. Saving may first pick a BOOST game route, then applies startup registration and overlay
 * hotkeys, commits the preferences, and pushes routing changes to the tunnel in place, as idle
 * routes, or by a reconnect. The shared changingPreferences, stopping and connectionPreparation
 * fields make each action refuse to run or cancel while the other is in progress. The connection
 * button cancels a pending launch or preparation, stops an active tunnel, or checks subscription
 * access, with an optional Telegram login, before calling vpn.Connect.
 */
using System;
using System.Drawing.Drawing2D;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelsaFen {
 public sealed partial class MainForm:Form {
  /// <summary>
  /// Failures inside the main try block are shown through WebNotice, but exceptions raised before
  /// it, such as the stop check, validation or route choice, reach the caller.
  /// </summary>
  async Task SavePreferencesAsync(Preferences next,bool applyStartup,bool boostOperation){
   if(boostStopping&&!boostOperation)throw new InvalidOperationException("Дождитесь отключения BOOST.");
   ValidateBoostEdit(next,boostOperation);
   // A new route is chosen only for ordinary saves with BOOST games when auto-select is on or no
   // route is stored, and only if no game session is reserved.
   if(!boostOperation&&next.HasBoostGames&&(next.BoostAutoSelect||string.IsNullOrEmpty(next.BoostRoute))){
    AdoptActiveBoost();
    var selectionChanged=!boostGameSession.Reserved&&(string.IsNullOrEmpty(next.BoostRoute)
     ||GameRouteMemory.Key(next)!=GameRouteMemory.Key(preferences)||next.BoostAutoSelect!=preferences.BoostAutoSelect
     ||next.BoostAutoExit!=preferences.BoostAutoExit||next.BoostMultipath!=preferences.BoostMultipath);
    if(selectionChanged){
     ValidateBoostEdit(next,false);
     changingPreferences=true;
     try{
      BoostConfiguration boost=await GetBoost(false);
      using(var resolveCancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){
       // Route choice is cancelled after 180 seconds or when the form's lifetime ends.
       resolveCancel.CancelAfter(180000);
       var selectedRoute=await SelectAutoRouteAsync(GameRouteMemory.Key(next),boost,next.BoostAutoExit,resolveCancel.Token,next.BoostMultipath,null);
       // Auto-select is forced on so the saved preferences match the route just chosen.
       next.BoostRoute=selectedRoute.Endpoint.Id;next.BoostRouteName=selectedRoute.Endpoint.Name;next.BoostAutoSelect=true;
       activeAutoRoute=selectedRoute;
      }
     } finally{changingPreferences=false;boostLaunchMessage="";}
    }
   }
   next=Preferences.Parse(next.Serialize(),false);
   bool sourceChanged=next.SubscriptionSource!=preferences.SubscriptionSource;
   // A new subscription source clears the preferred server. The server catalog and pings are
   // dropped further down for the same change.
   if(sourceChanged){next.PreferredServer="";next.PreferredServerName="";}
   changingPreferences=true;settingsLink.Enabled=false;
   bool autoStartChanged=next.AutoStart!=preferences.AutoStart;
   bool modeChanged=next.ConnectionMode!=preferences.ConnectionMode;
   bool recoveryChanged=next.AutoRecover!=preferences.AutoRecover;
   // routeChanged also counts BOOST settings that the VPN reports as still needing to be applied.
   bool routeChanged=next.RoutingKey()!=preferences.RoutingKey() || next.PreferredServer!=preferences.PreferredServer
    || next.DpiKey()!=preferences.DpiKey() || next.NetworkKey()!=preferences.NetworkKey() || vpn.BoostNeedsApply(next,BotAccess.Shared.CachedBoost);
   var previous=preferences;var boostOnlyChanged=false;var startupApplied=false;
   try{
    ValidateBoostEdit(next,boostOperation); // Main side pages can enable BOOST without returning to the subscription page.
    if(next.ConnectionMode=="dpi")DpiEngine.ValidateRuntime();
    // startupApplied lets the catch block undo the startup change.
    if(autoStartChanged||(applyStartup&&next.AutoStart)){await Task.Run(()=>WindowsIntegration.ConfigureStartup(next.AutoStart,Application.ExecutablePath));startupApplied=true;}
    // A false result means the hotkey is taken. Throwing here leaves preferences unsaved.
    if(overlay!=null&&!overlay.Apply(next))throw new InvalidOperationException("Это сочетание клавиш уже занято. Выберите другое в настройках оверлея.");
    bool boostTurnedOff=preferences.HasBoostGames&&!next.HasBoostGames;
    // BOOST is stripped and the route cleared on both sides, so fastPathChanged is true only when
    // non-BOOST routing, server, network or DPI settings differ.
    var oldWithoutBoost=WithoutBoost(preferences);oldWithoutBoost.BoostRoute="";
    var newWithoutBoost=WithoutBoost(next);newWithoutBoost.BoostRoute="";
    bool fastPathChanged=oldWithoutBoost.RoutingKey()!=newWithoutBoost.RoutingKey()||preferences.PreferredServer!=next.PreferredServer
     ||preferences.NetworkKey()!=next.NetworkKey()||preferences.DpiKey()!=next.DpiKey();
    // BOOST may be opened for the first time while a BOOST tunnel is active.
    if(!preferences.HasBoostGames&&next.HasBoostGames)vpn.AllowBoost();next.Save();preferences=next;ErrorReports.Configure(preferences);if(next.HasBoostGames)StartBoostLearning();
    if(sourceChanged){
     if(serverPingCycle!=null)serverPingCycle.Cancel();
     serverCatalog=null;directPings.Clear();subscriptionResult="";
    }
    if(recoveryChanged)AppLog.Write("Настройки",next.AutoRecover?"Автовосстановление включено.":"Автовосстановление выключено.");
    if(IsDisposed||exiting)return;RefreshServices();
    if(modeChanged&&!vpn.Active)UpdateState("off");
    // Turning BOOST off disables it in the tunnel first. A reconnect or idle-route apply follows
    // only if non-BOOST routing also changed.
    if(boostTurnedOff){
     await vpn.DisableBoost(next,lifetime.Token);
     boostGameSession.Clear();
     if(fastPathChanged){
      if(vpn.Active)vpn.RequestReconnect();
      else if(vpn.RouterAlive)await vpn.ApplyIdleRoutes(next,lifetime.Token);
     }
    }else{
     boostOnlyChanged=routeChanged&&!fastPathChanged&&vpn.CanApplyBoost(next,BotAccess.Shared.CachedBoost);
     if(boostOnlyChanged)await vpn.ApplyBoostInPlace(next,lifetime.Token);
     if(!boostOnlyChanged&&routeChanged&&!vpn.Active&&vpn.RouterAlive)
      await vpn.ApplyIdleRoutes(next,lifetime.Token); // apply pending routes right away, without a server roundtrip
     // This groups as
     // (!boostOnlyChanged&&routeChanged)||(recoveryChanged&&next.AutoRecover&&phase=="error"). For
     // example, enabling auto-recovery while in the error phase reconnects an active tunnel even
     // with no route change.
     if(!boostOnlyChanged&&routeChanged||recoveryChanged&&next.AutoRecover&&phase=="error"){
      if(vpn.Active)vpn.RequestReconnect();
     }
    }
   }catch(Exception ex){
    // Only a failed in-place BOOST apply restores and re-saves the previous preferences. Other
    // failures keep the committed ones.
    if(boostOnlyChanged){
     preferences=previous;try{preferences.Save();}catch{}
    }
    // Re-applies hotkeys from whichever preferences are current after the rollback.
    if(overlay!=null)overlay.Apply(preferences);
    if(startupApplied&&autoStartChanged){try{WindowsIntegration.ConfigureStartup(preferences.AutoStart,Application.ExecutablePath,false);}catch{}}
    WebNotice(ex is InvalidOperationException?ex.Message:"Не удалось сохранить настройки. Проверьте доступ к папке программы и службе планировщика Windows.");
   } finally{changingPreferences=false;if(!IsDisposed&&!exiting)settingsLink.Enabled=true;}
  }
  async Task ConnectionButtonAsync(bool interactive){
   if(interactive)userConnectionIntent=true;
   if(boostLaunchCycle!=null){boostLaunchCycle.Cancel();return;} // cancels a pending BOOST launch; it is not a VPN disconnect
   if(previewMode){UpdateState(phase=="connected"?"off":"connected","",42);return;}
   // Presses are ignored until a UI is ready and while a stop, exit, download or settings save is
   // running.
   if(!(webReady||nativeReady||previewMode)||stopping||exiting||downloading||changingPreferences) return;
   CancelDeferredExit();
   // A press during preparation cancels it, closes any open login and returns to off.
   if(connectionPreparation!=null){
    connectionPreparation.Cancel();
    if(loginCycle!=null)loginCycle.Cancel();
    if(loginResult!=null){loginResult.TrySetResult(false);WebSend("loginClose",new {});}
    UpdateState("off");return;
   }
   // stopping blocks re-entry until Stop completes.
   if(vpn.Active&&!vpn.CanRetry||phase=="connected"||phase=="degraded"){
    stopping=true;visual.Enabled=false;
    try{await vpn.Stop();}finally{stopping=false;if(!IsDisposed)visual.Enabled=true;}
    return;
   }
   using(var cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) try{
    // Exposed so a second press can cancel this preparation. It is cleared in finally.
    connectionPreparation=cancel;
    UpdateState("busy","Получаем подписку и список серверов…");
    var access=BotAccess.Shared;
    bool ok;
    // An initial access check already in flight is reused. WhenAny against a token-bound task lets
    // a press abandon the wait without cancelling that check.
    var pendingAccess=initialAccess;
    if(pendingAccess==null)ok=await access.EnsureConnectionAccess(cancel.Token);
    else{
     var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
     using(cancel.Token.Register(()=>cancelled.TrySetCanceled())){
      await Task.WhenAny(pendingAccess,cancelled.Task);
      cancel.Token.ThrowIfCancellationRequested();
      ok=await pendingAccess;
     }
    }
    cancel.Token.ThrowIfCancellationRequested();
    // Login is offered only on user presses. A declined login returns to off without an error.
    if(!ok&&access.LoginRequired&&interactive){
     UpdateState("busy","Подтвердите вход в Telegram…");
     ok=await LoginAndStart();
     cancel.Token.ThrowIfCancellationRequested();
     if(!ok){UpdateState("off");return;}
    }
    if(!ok){UpdateState("error",access.HasExpired?"Срок подписки закончился. Продлите её в аккаунте.":access.Message);return;}
    if(IsDisposed||exiting)return;
    RefreshAccessCard();
    vpn.Connect();
   } catch(OperationCanceledException){if(!IsDisposed&&!exiting)UpdateState("off");}
   catch(Exception ex){if(!IsDisposed&&!exiting)UpdateState("error",ex is InvalidOperationException?ex.Message:"Не удалось получить подписку. Проверьте интернет и повторите попытку.");}
   finally{
    connectionPreparation=null;
    if(!IsDisposed&&!exiting){RefreshAccessCard();WebSend("state",WebState());}
   }
  }
 }
}
