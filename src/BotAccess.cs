/*
 * Keeps one encrypted, per-user cache of the service's access record and server profile, and
 * answers every access, profile, Boost and node-penalty question from that dictionary. Refreshes
 * pass through a single gate; an "extra" profile refresh cancels and overrides an ordinary one,
 * and ordinary callers that arrive meanwhile wait on the extra task instead of fetching again. A
 * refresh that times out or fails to reach the network marks the instance offline and keeps
 * serving the cached record while it stays valid. Sign-in is a start, poll and cancel exchange for
 * a code, and logout clears the cache under the gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VelsaFen {
sealed class BotAccess {
  internal static readonly BotAccess Shared = new BotAccess();
  const string OfflineMessage = "Не удалось получить подписку. Проверьте интернет и повторите попытку.";
  /// <summary>
  /// gate lets only one fetch run at a time; refreshOrder guards ordinaryRefresh, extraRefresh and
  /// extraOwner, which are read and swapped from several async paths.
  /// </summary>
  readonly string cacheFile; readonly SemaphoreSlim gate = new SemaphoreSlim(1); readonly object refreshOrder = new object();
  CancellationTokenSource ordinaryRefresh; Task<bool> extraRefresh; CancellationToken extraOwner;
  /// <summary>
  /// An extra refresh counts as running only while its task is unfinished and its owner's token has
  /// not been cancelled, so a cancelled extra stops blocking ordinary refreshes.
  /// </summary>
  bool ExtraRunning { get { return extraRefresh != null && !extraRefresh.IsCompleted && !extraOwner.IsCancellationRequested; } }
  readonly Func<string, CancellationToken, Task<Dictionary<string,object>>> request;
  readonly Func<CancellationToken, Task<Dictionary<string,object>>> extraProfile;
  readonly Func<string> deviceId;
  Dictionary<string,object> cached; bool statusChecked;
  internal bool Checking { get { return cached == null && !statusChecked && !Offline; } }
  internal bool Offline { get; private set; }
  internal bool LastProfileViaBoost { get; private set; }
  internal static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds; } }
  /// <summary>
  /// Any missing key or wrong type throws and yields false. Example: issued=1000 gives a valid
  /// lease_until of 1001 to 4600, and that value must not exceed expires; issued may run up to 120
  /// seconds ahead of local time.
  /// </summary>
  internal static bool ValidCachedAccess(Dictionary<string,object> data, long now) {
    try { return data != null && (bool)data["active"] && (bool)data["linked"] && Convert.ToInt64(data["issued"]) > 0 && Convert.ToInt64(data["issued"]) <= now + 120 && Convert.ToInt64(data["expires"]) > now && Convert.ToInt64(data["lease_until"]) > Convert.ToInt64(data["issued"]) && Convert.ToInt64(data["lease_until"]) <= Convert.ToInt64(data["issued"]) + 3600 && Convert.ToInt64(data["lease_until"]) <= Convert.ToInt64(data["expires"]); }
    catch { return false; }
  }
  /// <summary>
  /// Adds the one check ValidCachedAccess leaves out, that the lease itself has not run out yet;
  /// fresh server data is judged with it.
  /// </summary>
  internal static bool ValidLease(Dictionary<string,object> data, long now) { return ValidCachedAccess(data, now) && Convert.ToInt64(data["lease_until"]) > now; }
  BotAccess() : this(Path.Combine(Storage.Folder, "bot-access.bin"), ServerClient.Shared.ProtectedRequest, () => ServerClient.Shared.DeviceId, ServerClient.Shared.ExtraProfile) { }
  internal BotAccess(string path, Func<string, CancellationToken, Task<Dictionary<string,object>>> send, Func<string> identity, Func<CancellationToken, Task<Dictionary<string,object>>> extra = null) {
    cacheFile = path; request = send; deviceId = identity; extraProfile = extra;
    try {
      // A missing, corrupt or undecryptable file leaves cached null, so the instance starts in the
      // Checking state.
      if (File.Exists(cacheFile)) cached = Json.Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(cacheFile), null, DataProtectionScope.CurrentUser)));
    } catch { cached = null; }
  }
  /// <summary>
  /// The stored device_id must be non-empty and equal the current identity, so a record saved under
  /// another identity grants nothing.
  /// </summary>
  internal bool Allowed { get { return ValidCachedAccess(cached, Now) && Text("device_id").Length > 0 && Text("device_id") == deviceId(); } }
  bool HasProfile { get { return !string.IsNullOrWhiteSpace(Text("payload")); } }
  internal string ReserveBinding { get { return Allowed ? deviceId() + "|" + Text("binding") : ""; } }
  /// <summary>
  /// The stored object is written back to JSON and deserialized to get a typed copy; a record
  /// without boost yields an empty configuration, while a parse or validation failure yields one
  /// marked unavailable.
  /// </summary>
  internal BoostConfiguration CachedBoost { get { try { if (!Allowed || !cached.ContainsKey("boost")) return new BoostConfiguration(); var parsed=new JavaScriptSerializer().Deserialize<BoostConfiguration>(Json.Write(cached["boost"])); parsed.Validate(); return parsed; } catch { return new BoostConfiguration { Status="unavailable" }; } } }
  internal async Task<BoostConfiguration> BoostProfile(bool force, CancellationToken token) {
    if (!await EnsureAccess(true, token)) throw new AccessRevokedException(Message.Length>0?Message:"Войдите через Telegram, чтобы получить локации Boost.");
    // Fetches again when forced or when the cache holds no usable Boost endpoints; the refresh may
    // return from offline fallback, so the result is rechecked below.
    if (force || cached==null || !cached.ContainsKey("boost") || CachedBoost.Endpoints.Count==0) { if (!await Refresh(true, token)) throw new AccessRevokedException(Message.Length>0?Message:"Войдите через Telegram, чтобы получить локации Boost."); }
    var parsed=CachedBoost; if (Offline && parsed.Endpoints.Count==0) parsed.Status="unavailable"; return parsed;
  }
  /// <summary>
  /// Due when there is no payload, or profile_saved is missing, in the future, or at least 3600
  /// seconds old; saved=Now-3599 is not yet due, Now-3600 is.
  /// </summary>
  internal bool ProfileRefreshDue { get { long saved; return !HasProfile || !long.TryParse(Text("profile_saved"), out saved) || saved>Now || Now-saved>=3600; } }
  /// <summary>
  /// Falls back to the issued time when profile_saved cannot be parsed.
  /// </summary>
  internal string ProfileDate { get { if (!Allowed || !HasProfile) return ""; long saved; if (!long.TryParse(Text("profile_saved"), out saved) && !long.TryParse(Text("issued"), out saved)) return ""; if (saved<=0 || saved>Now) return ""; var utc=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(saved); return utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"); } }
  internal bool LoginRequired { get { return !Offline && !Checking && !Allowed && !Linked && statusChecked; } }
  internal bool Linked { get { return cached!=null && cached.ContainsKey("linked") && (bool)cached["linked"]; } }
  internal string Title { get { return Text("title"); } }
  /// <summary>
  /// Checking takes priority, then the offline text when access can't be shown from cache, then the
  /// service's own message.
  /// </summary>
  internal string Message { get { return Checking ? "Получаем ваш тариф…" : Offline && !Allowed ? OfflineMessage : Text("message"); } }
  internal string DeviceText { get { int v; if (!int.TryParse(Text("device_limit"), out v)) return ""; return "До "+v+" устройств"+(Text("device_bonus")=="1"?" · +1 бесплатно за VELSAFEN":""); } }
  /// <summary>
  /// Penalties count only while node_metrics_until has not passed; values are clamped to 0..150, so
  /// 200 becomes 150 and -5 becomes 0, and any bad data gives 0.
  /// </summary>
  internal int NodePenalty(string address)
    {
      try { if(cached==null || !cached.ContainsKey("node_metrics_until") || Convert.ToInt64(cached["node_metrics_until"])<Now) return 0;
      var penalties=cached["node_penalties"] as Dictionary<string,object>; object value; return penalties!=null && penalties.TryGetValue(address,out value)?Math.Max(0,Math.Min(150,Convert.ToInt32(value))):0; }
      catch { return 0; }
    }
  internal async Task<string> ConnectionFailure(CancellationToken token)
    {
      // Penalties from the diagnostics reply update only the in-memory cache; they are not saved
      // to disk.
      try { var data=await request("/api/v2/diagnostics",token);
      if(data.ContainsKey("node_penalties") && cached!=null){ cached["node_penalties"]=data["node_penalties"]; cached["node_metrics_until"]=data["node_metrics_until"]; }
      return Convert.ToString(data["message"]); }
      catch { token.ThrowIfCancellationRequested(); return "Серверы не ответили. Проверьте интернет или откройте логи."; }
    }
  internal async Task RefreshNodeTelemetry(CancellationToken token)
    {
      // Skips the request while the current penalty window is still open, and does nothing with no
      // cache.
      if(cached==null) return; long until; if(long.TryParse(Text("node_metrics_until"), out until) && until>Now) return;
      await ConnectionFailure(token);
    }
  internal string BotUrl { get { return Text("bot_url").Length==0?"https://t.me/example_login_helper":Text("bot_url"); } }
  internal bool HasExpired { get { long value; return long.TryParse(Text("expires"), out value)&&value>0&&value<=Now; } }
  internal string ExpiryText { get { if(cached==null || !cached.ContainsKey("expires")) return Checking?"Проверяем тариф…":Offline?"Доступ пока не проверен":"Войдите через Telegram"; return "Доступ до "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(Convert.ToInt64(cached["expires"])).ToLocalTime().ToString("dd.MM.yyyy HH:mm"); } }
  /// <summary>
  /// Missing keys read as an empty string, which the properties above treat as absent.
  /// </summary>
  string Text(string key) { return cached==null || !cached.ContainsKey(key) ? "" : Convert.ToString(cached[key]); }
  void Save() {
    var encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(cached)), null, DataProtectionScope.CurrentUser);
    var temporary=cacheFile+"."+Guid.NewGuid().ToString("N");
    // The encrypted copy goes to a uniquely named temporary file first and then replaces the
    // cache, so a failed write never leaves a half-written cache; the finally removes the
    // temporary file if it is still there.
    try { Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)); File.WriteAllBytes(temporary,encrypted); if(File.Exists(cacheFile)) File.Replace(temporary,cacheFile,null); else File.Move(temporary,cacheFile); }
    finally { if(File.Exists(temporary)) File.Delete(temporary); }
  }
  internal void Forget() { cached=null; Offline=false; if(File.Exists(cacheFile)) File.Delete(cacheFile); }
  internal Task<bool> Refresh(bool profile, CancellationToken token)
    {
      // While an extra refresh runs, an ordinary request waits for its result instead of queueing
      // a fetch of its own.
      lock(refreshOrder) { if(ExtraRunning) return WaitExtra(extraRefresh,token); } return RefreshOrdered(profile,false,token);
    }
  internal Task<bool> RefreshExtra(CancellationToken token)
    {
      token.ThrowIfCancellationRequested();
      lock(refreshOrder)
        {
          if(ExtraRunning) return WaitExtra(extraRefresh,token);
          // extraOwner is the caller's token, so cancelling that caller also clears ExtraRunning.
          extraOwner=token; extraRefresh=StartExtra(token);
          // Cancelling the ordinary fetch frees the gate sooner for the extra one.
          if(ordinaryRefresh!=null) ordinaryRefresh.Cancel();
          return extraRefresh;
        }
    }
  /// <summary>
  /// Task.Yield makes this return at once, so extraRefresh is stored and the ordinary fetch
  /// cancelled before RefreshOrdered starts.
  /// </summary>
  async Task<bool> StartExtra(CancellationToken token) { await Task.Yield(); return await RefreshOrdered(true,true,token); }
  static async Task<bool> WaitExtra(Task<bool> active, CancellationToken token)
    {
      // The waiter stops when its own token fires and throws cancellation, but the shared task
      // keeps running for its owner.
      var stopped=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      using(token.Register(()=>stopped.TrySetResult(true))) { if(await Task.WhenAny(active,stopped.Task)!=active) token.ThrowIfCancellationRequested(); return await active; }
    }
  /// <summary>
  /// Offline fallback succeeds only when the cached record still grants access and, if a profile is
  /// needed, already holds one; otherwise it throws the offline message.
  /// </summary>
  bool OfflineAccess(bool profile) { Offline=true; if(Allowed && (!profile || HasProfile)) return true; throw new InvalidOperationException(OfflineMessage); }
  async Task<bool> RefreshOrdered(bool profile, bool extra, CancellationToken token)
    {
      Task<bool> concurrent=null;
      using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token) )
        {
          // Every fetch, including the wait for the gate, is limited to 50 seconds.
          linked.CancelAfter(TimeSpan.FromSeconds(50));
          var gateOwned=false; try { try { await gate.WaitAsync(linked.Token); gateOwned=true;
            // An ordinary fetch registers its linked source so RefreshExtra can cancel it; if an
            // extra refresh began while this one waited, it defers to that task.
            lock(refreshOrder) { if(!extra) { if(ExtraRunning) concurrent=extraRefresh; else ordinaryRefresh=linked; } } if(concurrent==null) return await FetchAndSave(profile,extra,linked.Token);
          } catch(OperationCanceledException) { token.ThrowIfCancellationRequested(); lock(refreshOrder) { if(!extra && ExtraRunning) concurrent=extraRefresh; } if(concurrent==null) { if(extra) throw new InvalidOperationException("Сервис не успел ответить. Попробуйте ещё раз."); return OfflineAccess(profile); } } }
          finally { lock(refreshOrder) { if(ordinaryRefresh==linked) ordinaryRefresh=null; } if(gateOwned) gate.Release(); }
        }
      return await WaitExtra(concurrent,token);
    }
  async Task<bool> FetchAndSave(bool profile, bool extra, CancellationToken token)
    {
      Dictionary<string,object> data=null;
      try
        {
          data=extra?await extraProfile(token):await request(profile?"/api/v2/profile":"/api/v2/access", token);
          token.ThrowIfCancellationRequested();
          if(profile && ValidLease(data,Now))
            {
              // A new binding means a different subscription, so the old cache and file are
              // dropped and none of their payload or Boost data is merged below.
              if(cached!=null && (!data.ContainsKey("binding") || Text("binding")!=Convert.ToString(data["binding"]))) Forget();
              object payload; if(!data.TryGetValue("payload",out payload) || !(payload is string)) throw new InvalidOperationException("Список серверов неполон.");
              // The payload is parsed before anything is stored, so a profile that fails to parse
              // is never saved.
              Subscription.Parse((string)payload,true);
            }
        }
      catch(AccessRevokedException) { statusChecked=true; Forget(); throw; }
      catch(CryptographicException) { Offline=true; throw; }
      catch(OperationCanceledException) { throw; }
      catch(Exception error)
        {
          // An extra refresh never falls back to the cache; its failures are reported as
          // InvalidOperationException after marking the instance offline.
          token.ThrowIfCancellationRequested(); if(extra) { Offline=true; if(error is InvalidOperationException) throw; throw new InvalidOperationException("Не удалось получить подписку. Проверьте подключение и повторите попытку.",error); }
          return OfflineAccess(profile);
        }
      if(data.ContainsKey("payload"))
        {
          data["profile_saved"]=Now;
          LastProfileViaBoost=data.ContainsKey("via_boost");
        }
      // A reserve reply for the same binding keeps the Boost data already cached.
      if(data.ContainsKey("reserve") && ValidLease(data,Now) && cached!=null && cached.ContainsKey("boost") && data.ContainsKey("binding") && Text("binding")==Convert.ToString(data["binding"])) data["boost"]=cached["boost"];
      // A lease-only reply for the same binding inherits the cached payload, its save time and
      // Boost data, so checking access does not discard the profile.
      if(ValidLease(data,Now) && cached!=null && HasProfile && data.ContainsKey("binding") && Text("binding")==Convert.ToString(data["binding"]) && !data.ContainsKey("payload"))
        {
          data["payload"]=cached["payload"];
          if(cached.ContainsKey("profile_saved")) data["profile_saved"]=cached["profile_saved"];
          if(cached.ContainsKey("boost")) data["boost"]=cached["boost"];
        }
      // Stamping the current identity here is what Allowed later compares against.
      data["device_id"]=deviceId();
      cached=data; statusChecked=true; Offline=false; Save();
      // Saving happens before returning, so the file always matches the record the caller sees.
      return Allowed;
    }
  /// <summary>
  /// Needs offline mode, a still-valid cached record and at least one route from the saved Boost
  /// data.
  /// </summary>
  internal bool CanConnectWithSavedReserve { get { return Offline && Allowed && BoostReserve.Routes(CachedBoost,null).Nodes.Count>0; } }
  internal async Task<bool> EnsureConnectionAccess(CancellationToken token)
    {
      try { return await EnsureAccess(true,token); }
      catch(AccessRevokedException) { throw; }
      catch(InvalidOperationException) { token.ThrowIfCancellationRequested(); if(CanConnectWithSavedReserve) return true; throw; }
    }
  /// <summary>
  /// Fast path: with valid cached access, and a profile when one is asked for, no request is made.
  /// </summary>
  internal Task<bool> EnsureAccess(bool profile, CancellationToken token) { token.ThrowIfCancellationRequested(); return Allowed && (!profile || HasProfile) ? Task.FromResult(true) : Refresh(profile,token); }
  internal Task<string> ProfileForSelection(bool force, CancellationToken token, bool extra=false) { return Profile(token,force,extra); }
  /// <summary>
  /// extra picks the overriding refresh, force an ordinary refresh, and otherwise cached data is
  /// reused when still valid.
  /// </summary>
  internal async Task<string> Profile(CancellationToken token, bool force=true, bool extra=false) { if(!await (extra?RefreshExtra(token):force?Refresh(true,token):EnsureAccess(true,token))) throw new AccessRevokedException(Message.Length==0?"Войдите через Telegram, чтобы подключиться.":Message); return (string)cached["payload"]; }
  internal void RequireLease() { if(!Allowed) throw new AccessRevokedException("Срок подтверждённого доступа закончился. Откройте Telegram, чтобы проверить или продлить доступ."); }
  internal async Task<Dictionary<string,object>> Begin(CancellationToken token) {
    // Network failures become InvalidOperationException carrying a message the sign-in screen can
    // show.
    try { await ServerClient.Shared.EnsureIdentity(token); return await ServerClient.Shared.Send("/api/v2/auth/start",Json.Obj("computer_name",Environment.MachineName),token,true); } catch(HttpRequestException) { throw new InvalidOperationException("Не удалось получить QR-код от сервиса входа. Нажмите «Новый QR-код», чтобы повторить."); }
  }
  /// <summary>
  /// Network failures and internal timeouts come back as state "unavailable" so polling can
  /// continue; only the caller's own cancellation is thrown.
  /// </summary>
  internal async Task<Dictionary<string,object>> Poll(string code, CancellationToken token) { try { return await ServerClient.Shared.Send("/api/v2/auth/poll",Json.Obj("code",code),token,true); } catch(HttpRequestException) { token.ThrowIfCancellationRequested(); } catch(OperationCanceledException) { token.ThrowIfCancellationRequested(); } return Json.Obj("state","unavailable"); }
  /// <summary>
  /// Best effort with a three-second limit; any failure is ignored.
  /// </summary>
  internal async Task Cancel(string code) { try { using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3))) await ServerClient.Shared.Send("/api/v2/auth/cancel",Json.Obj("code",code),timeout.Token,true); } catch { } }
  /// <summary>
  /// The server is told first, so a failed request leaves the local cache in place; taking the gate
  /// makes a running fetch finish before the cache is deleted.
  /// </summary>
  internal async Task Logout(CancellationToken token) { await ServerClient.Shared.EnsureIdentity(token); await ServerClient.Shared.Send("/api/v2/logout",Json.Obj(),token,true); await gate.WaitAsync(); try { Forget(); } finally { gate.Release(); } AppLog.Write("Вход","Выход на этом компьютере выполнен."); }
}
}
