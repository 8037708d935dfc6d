/*
 * Connects the client to its service over HTTPS. It keeps an RSA key, device id and bearer token
 * in a per-user encrypted file, and enrols the device to obtain them. It posts JSON requests whose
 * replies arrive as RSA-wrapped, HMAC-checked AES envelopes. Account calls go to the account site
 * or the configured origin, and some go through a route chosen by BoostReserve; subscription calls
 * can fall back to a signed proof posted to the reserve host. Update checks and downloads try the
 * update host, then the reserve host, then relay routes, and accept only releases whose fields
 * verify against the configured signing key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
 /// <summary>
 /// One shared instance holds the four HTTP clients and the in-memory identity, so every caller
 /// reuses the same connections and the same enrolment lock.
 /// </summary>
 public sealed class ServerClient {
  /// <summary>
  /// Thrown only by PostJson, for a 401 on a request that carried a bearer and asked to distinguish
  /// sessions; Send catches it to re-enrol and replay the request once.
  /// </summary>
  private sealed class UnknownDeviceSessionException : InvalidOperationException {
   internal UnknownDeviceSessionException() : base("Сервис не подтвердил регистрацию этого компьютера. Повторите вход.") {}
  }
  /// <summary>
  /// The constructor throws for a non-HTTPS origin in server.json, so in that case the first access
  /// to Shared fails.
  /// </summary>
  public static readonly ServerClient Shared = new ServerClient();
  internal const string AccountOrigin = "https://service.example";
  internal const string UpdateOrigin = "https://service.example";
  internal const string ReserveOrigin = "https://203.0.113.10:8443";
  private const string AuthorityProfile = "https://authority.example/bridge/reserve/profile";
  /// <summary>
  /// http posts to the configured origin, accountSite to AccountOrigin, updates to the update host
  /// and reserve to ReserveOrigin; all but accountSite bypass the system proxy, and none follows
  /// redirects.
  /// </summary>
  private readonly HttpClient http, reserve, updates, accountSite;
  /// <summary>
  /// A BotAccess.Now value before which AccountRequest treats the account site as unavailable; it
  /// is read and written with Interlocked because requests can run concurrently.
  /// </summary>
  private long siteRetryAfter;
  private readonly string origin, signingKey;
  /// <summary>
  /// Paths that Send routes through a transport or AccountRequest; any other path posts straight to
  /// the configured origin over http.
  /// </summary>
  private static bool IsAccountPath(string path) {
   switch (path) {
    case "/api/v1/enroll":
    case "/api/v1/heartbeat":
    case "/api/v1/diagnostic-reports":
    case "/api/v2/auth/start":
    case "/api/v2/auth/poll":
    case "/api/v2/auth/cancel":
    case "/api/v2/access":
    case "/api/v2/profile":
    case "/api/v2/logout":
     return true;
    default:
     return false;
   }
  }
  // Only a success status from /health counts as ready; errors and a slow
  // probe just mean "not ready".
  private async Task<bool> SiteReady(CancellationToken token) {
   // The linked source lets the 3-second probe limit fire without cancelling the caller's token.
   using (var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
    probeTimeout.CancelAfter(3000);
    try {
     using (var r = await accountSite.GetAsync(new Uri(new Uri(AccountOrigin), "/health"),
      HttpCompletionOption.ResponseHeadersRead, probeTimeout.Token))
      return r.IsSuccessStatusCode;
    } catch (HttpRequestException) {
     return false;
    } catch (OperationCanceledException) {
     // Rethrows only when the caller's own token was cancelled.
     token.ThrowIfCancellationRequested();
     return false;
    }
   }
  }
  /// <summary>
  /// Serialises enrolment so two callers cannot both generate a key, or both enrol and overwrite
  /// each other's token.
  /// </summary>
  private readonly SemaphoreSlim enrollment = new SemaphoreSlim(1);
  /// <summary>
  /// The file holds the identity JSON, encrypted with DPAPI for the current Windows user.
  /// </summary>
  private readonly string identityFile = Path.Combine(Storage.Folder, "device.bin");
  /// <summary>
  /// Holds key (RSA private key XML), id, token and origin; stays null until it is loaded or
  /// created.
  /// </summary>
  private Dictionary<string, object> identity;
  private ServerClient() {
   // server.json must supply origin and signing_key; the signing key later verifies release
   // descriptions in ValidateRelease.
   var meta = Json.Read(Storage.Resource("server.json"));
   origin = (string) meta["origin"]; signingKey = (string) meta["signing_key"];
   if (!origin.StartsWith("https://", StringComparison.Ordinal)) throw new InvalidOperationException("Некорректный адрес сервиса.");
   // Each client owns its handler, caps buffered bodies at 8 MiB and does not follow redirects, so
   // a 3xx reaches PostJson as a non-success status.
   http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }, true) {
    BaseAddress = new Uri(origin), Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 8 * 1024 * 1024
   };
   updates = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }, true) {
    BaseAddress = new Uri(UpdateOrigin), Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 8 * 1024 * 1024
   };
   accountSite = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true) {
    BaseAddress = new Uri(AccountOrigin), Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 8 * 1024 * 1024
   };
   reserve = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false }, true) {
    BaseAddress = new Uri(ReserveOrigin), Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 8 * 1024 * 1024
   };
   try {
    // A missing or unreadable file leaves identity null here; Enroll reads it again later and
    // reports a failure instead of ignoring it.
    if (File.Exists(identityFile)) identity = IdentityForOrigin(Json.Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(identityFile), null, DataProtectionScope.CurrentUser))), origin);
   } catch { }
  }
  // A changed server origin discards the saved device id and bearer token,
  // so the device enrols again with the new server.
  internal static Dictionary<string, object> IdentityForOrigin(Dictionary<string, object> saved, string target) {
   // A saved identity without an origin is compared against a fixed default host, so unless that
   // equals the target its id and token are dropped.
   string savedOrigin = saved.ContainsKey("origin") ? Convert.ToString(saved["origin"]) : "https://203.0.113.20:8443";
   string normalized = savedOrigin.TrimEnd('/');
   if (!string.Equals(normalized, target.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) {
    saved.Remove("id"); saved.Remove("token");
   }
   // The key is always kept, so re-enrolment reuses the same RSA key pair.
   saved["origin"] = target;
   return saved;
  }
  private void SaveIdentity() {
   byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(identity)), null, DataProtectionScope.CurrentUser);
   // Writes to a uniquely named temporary file and then replaces or moves it into place, so an
   // interrupted write leaves the previous identity file intact; the finally removes the temporary
   // file if the swap did not consume it.
   string temporary = identityFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
   Directory.CreateDirectory(Path.GetDirectoryName(identityFile));
   File.WriteAllBytes(temporary, encrypted);
   try {
    if (File.Exists(identityFile)) File.Replace(temporary, identityFile, null);
    else File.Move(temporary, identityFile);
   } finally { if (File.Exists(temporary)) File.Delete(temporary); }
  }

  /// <summary>
  /// A null rejected token means enrolment runs only when no id or token is stored.
  /// </summary>
  public Task EnsureIdentity(CancellationToken token) { return Enroll(token, null); }

  private async Task Enroll(CancellationToken token, string rejectedToken, HttpClient transport = null) {
   await enrollment.WaitAsync(token);
   try {
    if (identity == null) {
     if (File.Exists(identityFile)) {
      // An unreadable file is reported here instead of being replaced, so the stored key is never
      // overwritten with a new one.
      try { identity = IdentityForOrigin(Json.Read(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(identityFile), null, DataProtectionScope.CurrentUser))), origin); }
      catch { throw new InvalidOperationException("Не удалось открыть данные приложения. Обратитесь к владельцу сервиса."); }
     } else {
      // The key is generated on the thread pool and saved before the enrol call, so a failed
      // enrolment keeps the same key for the next attempt.
      string keyXml = await Task.Run(() => { using (var rsa = NewRsa()) return rsa.ToXmlString(true); }, token);
      identity = Json.Obj("key", keyXml);
      SaveIdentity();
     }
    }
    // Enrols when there is no id or token, or when the stored token is the one the server just
    // rejected; if another caller replaced that token while this one waited on the lock, the
    // comparison fails and the new token is reused.
    if (string.IsNullOrEmpty(DeviceId) || !identity.ContainsKey("token") || string.IsNullOrEmpty((string) identity["token"]) || (string) identity["token"] == rejectedToken) {
     using (var rsa = NewRsa()) {
      rsa.FromXmlString((string) identity["key"]);
      var p = rsa.ExportParameters(false);
      // Only the public modulus and exponent are sent; the private key stays in the identity.
      var payload = Json.Obj("modulus", Convert.ToBase64String(p.Modulus), "exponent", Convert.ToBase64String(p.Exponent));
      // Enrolment is sent without a bearer; with a transport it posts directly to the origin's
      // enroll path.
      var reply = transport == null ? await Send("/api/v1/enroll", payload, token, false) :
       await PostJson(transport, new Uri(new Uri(origin), "/api/v1/enroll"), payload, null, token, false);
      var envelope = reply;
      // The id and token come back in an envelope that only this private key can open.
      var decrypted = OpenEnvelope(envelope, rsa);
      identity["id"] = decrypted["id"]; identity["token"] = decrypted["token"]; identity["origin"] = origin;
      SaveIdentity();
     }
    }
   } finally { enrollment.Release(); }
  }
  /// <summary>
  /// With a transport and an authenticated account path it posts to the origin over that transport;
  /// without one, account paths go through AccountRequest; everything else posts over http. The
  /// bearer is read from identity, so when auth is true the caller must have enrolled first.
  /// </summary>
  internal async Task<Dictionary<string, object>> Send(string path, object payload, CancellationToken token, bool auth = true, HttpClient transport = null) {
   string bearer = auth ? (string) identity["token"] : null;
   if (transport != null && auth && IsAccountPath(path)) {
    Uri website = new Uri(new Uri(origin), path);
    try {
     return await PostJson(transport, website, payload, bearer, token, true);
    } catch (UnknownDeviceSessionException) {
     // The rejected bearer forces Enroll to fetch a new token, and the request is replayed once
     // with it; a second 401 reaches the caller as UnknownDeviceSessionException.
     await Enroll(token, bearer, transport);
     return await PostJson(transport, website, payload, (string) identity["token"], token, true);
    }
   }
   if (transport == null && accountSite != null && IsAccountPath(path)) {
    try {
     return await AccountRequest(path, payload, bearer, token);
    } catch (UnknownDeviceSessionException) {
     // Re-enrol once with the same private key and replay the original request.
     if (!auth) throw;
     await Enroll(token, bearer);
     return await AccountRequest(path, payload, (string) identity["token"], token);
    }
   }
   // Here distinguishSession is false, so any 401 becomes AccessRevokedException and never
   // triggers re-enrolment.
   return await PostJson(transport ?? http, new Uri(new Uri(origin), path), payload, bearer, token, false);
  }
  /// <summary>
  /// Picks a target for an account request: a BoostReserve route when one is selected (never for
  /// access or profile), a single attempt for enroll and auth start, or a primary and backup pair
  /// for the rest.
  /// </summary>
  private async Task<Dictionary<string, object>> AccountRequest(string path, object payload, string bearer, CancellationToken token) {
   if (path != "/api/v2/access" && path != "/api/v2/profile") {
    // The route is selected against the origin's health address; a null result means no route, and
    // the request continues below.
    Node route = await BoostReserve.SelectAccountRoute(BotAccess.Shared.CachedBoost, new Uri(new Uri(origin), "/health"), token);
    if (route != null) {
     Uri legacy = new Uri(new Uri(origin), path);
     return await BoostReserve.UseAccountRoute(route,
      (c, ct) => PostJson(c, legacy, payload, bearer, ct, true), token, 11000);
    }
   }
   // primarySite is false while siteRetryAfter still lies ahead of BotAccess.Now after a recent
   // failure.
   bool primarySite = BotAccess.Now >= Interlocked.Read(ref siteRetryAfter);
   // These two paths get a single attempt with no switch to the other site, so a failure goes back
   // to the caller.
   if (path == "/api/v1/enroll" || path == "/api/v2/auth/start") {
    if (primarySite) {
     // A failed health probe sends this request to the configured origin instead.
     primarySite = await SiteReady(token);
    }
    try {
     return await PostJson(primarySite ? accountSite : http, primarySite ?
      new Uri(new Uri(AccountOrigin), path) : new Uri(new Uri(origin), path),
      payload, bearer, token, true);
    } catch (HttpRequestException) {
     // A failure on the account site postpones it by 15; a failure on the origin clears the
     // back-off, so the next call tries the account site again.
     Interlocked.Exchange(ref siteRetryAfter, primarySite ? BotAccess.Now + 15 : 0);
     throw;
    } catch (OperationCanceledException) {
     // A timeout that is not the caller's cancel becomes HttpRequestException, so callers handle
     // it like any other network failure.
     token.ThrowIfCancellationRequested();
     Interlocked.Exchange(ref siteRetryAfter, primarySite ? BotAccess.Now + 15 : 0);
     throw new HttpRequestException("Сервис входа не ответил вовремя. Нажмите «Новый QR-код».");
    }
   }
   var website = new Uri(new Uri(AccountOrigin), path);
   var legacyAddress = new Uri(new Uri(origin), path);
   Func<CancellationToken, Task<Dictionary<string, object>>> primary = t => PostJson(accountSite, website, payload, bearer, t, true);
   Func<CancellationToken, Task<Dictionary<string, object>>> backup = t => PostJson(http, legacyAddress, payload, bearer, t, true);
   // During back-off the origin is tried first and the account site is the backup; either way the
   // first target gets 3 seconds before the switch.
   return await ServerClient.WithReserve(primarySite ? primary : backup,
    primarySite ? backup : primary, token, 3000);
  }

  /// <summary>
  /// distinguishSession makes a 401 with a bearer mean an unknown device that can re-enrol instead
  /// of revoked access; the status checks run in order, so that case comes before the generic
  /// 401/403 check.
  /// </summary>
  private static async Task<Dictionary<string, object>> PostJson(HttpClient client, Uri address, object payload, string bearer, CancellationToken token, bool distinguishSession) {
   using (var request = new HttpRequestMessage(HttpMethod.Post, address)) {
    request.Content = new StringContent(Json.Write(payload), Encoding.UTF8, "application/json");
    if (bearer != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
    using (var response = await client.SendAsync(request, token)) {
     if (distinguishSession && response.StatusCode == HttpStatusCode.Unauthorized && bearer != null) throw new UnknownDeviceSessionException();
     if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) throw new AccessRevokedException();
     // 429 becomes InvalidOperationException rather than HttpRequestException, so WithReserve does
     // not switch to the backup for it.
     if (response.StatusCode == (HttpStatusCode) 429) throw new InvalidOperationException("Слишком много запросов. Подождите немного и повторите попытку.");
     // Only 408 and 5xx map to HttpRequestException, the one status failure that makes WithReserve
     // fall back.
     if (Temporary(response.StatusCode)) throw new HttpRequestException("Сервис временно недоступен.");
     if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Не удалось связаться с сервисом. Проверьте интернет и попробуйте ещё раз.");
     return Json.Read(await response.Content.ReadAsStringAsync());
    }
   }
  }

  /// <summary>
  /// Every envelope field is base64; key is an RSA-OAEP-SHA256 wrapped 64-byte secret whose first
  /// 32 bytes are the AES-256 key and last 32 the HMAC-SHA256 key.
  /// </summary>
  internal static Dictionary<string, object> OpenEnvelope(Dictionary<string, object> envelope, RSA key) {
   byte[] wrapped = Convert.FromBase64String((string) envelope["key"]);
   byte[] keys = key is RSACryptoServiceProvider ? OaepSha256(key, wrapped) : key.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
   if (keys.Length != 64) throw new CryptographicException();
   byte[] encryptionKey = new byte[32], integrityKey = new byte[32];
   Buffer.BlockCopy(keys, 0, encryptionKey, 0, 32);
   Buffer.BlockCopy(keys, 32, integrityKey, 0, 32);
   byte[] iv = Convert.FromBase64String((string) envelope["iv"]);
   byte[] data = Convert.FromBase64String((string) envelope["data"]);
   byte[] mac = Convert.FromBase64String((string) envelope["mac"]);
   // Wrong lengths are rejected before any MAC work.
   if (iv.Length != 16 || mac.Length != 32) throw new CryptographicException();
   // Encrypt-then-MAC: authenticate the complete wire ciphertext BEFORE any
   // block-cipher unpadding, so no padding oracle reaches the decryptor.
   byte[] signedEnvelope = new byte[iv.Length + data.Length];
   Buffer.BlockCopy(iv, 0, signedEnvelope, 0, iv.Length);
   Buffer.BlockCopy(data, 0, signedEnvelope, iv.Length, data.Length);
   using (var sha = new HMACSHA256(integrityKey)) {
    // The MAC input is iv followed by data; for example, 16 bytes of iv plus 48 of data give a
    // 64-byte input.
    byte[] expectedMac = sha.ComputeHash(signedEnvelope);
    int delta = 0;
    // ORs the differences of all 32 bytes, so the loop does the same work wherever a mismatch
    // falls.
    for (int i = 0; i < 32; i++) delta |= expectedMac[i] ^ mac[i];
    if (delta != 0) throw new CryptographicException("Ответ сервиса не прошёл проверку.");
   }
   // The finally zeroes all key material whether decryption succeeds or throws.
   try {
    using (var aes = Aes.Create()) {
     aes.Key = encryptionKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
     using (var decryptor = aes.CreateDecryptor())
      return Json.Read(Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length)));
    }
   } finally { Array.Clear(keys, 0, keys.Length); Array.Clear(encryptionKey, 0, encryptionKey.Length); Array.Clear(integrityKey, 0, integrityKey.Length); }
  }

  /// <summary>
  /// The device key: RSACng on Windows; Mono has no CNG, so elsewhere RSACryptoServiceProvider,
  /// which does the XML, signing and verifying here but not OAEP-SHA256 (OaepSha256 does that).
  /// </summary>
  internal static RSA NewRsa() {
   return Environment.OSVersion.Platform == PlatformID.Win32NT ? (RSA) new RSACng(2048) : new RSACryptoServiceProvider(2048);
  }

  /// <summary>
  /// RSA-OAEP with SHA-256 through BouncyCastle; a wrong key or damaged data throws
  /// CryptographicException, as RSACng's Decrypt does.
  /// </summary>
  private static byte[] OaepSha256(RSA key, byte[] wrapped) {
   var oaep = new Org.BouncyCastle.Crypto.Encodings.OaepEncoding(new Org.BouncyCastle.Crypto.Engines.RsaEngine(), new Org.BouncyCastle.Crypto.Digests.Sha256Digest());
   oaep.Init(false, Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(key.ExportParameters(true)).Private);
   try { return oaep.ProcessBlock(wrapped, 0, wrapped.Length); }
   catch (Org.BouncyCastle.Crypto.CryptoException error) { throw new CryptographicException(error.Message); }
  }

  /// <summary>
  /// Empty rather than null when there is no identity or id, so one IsNullOrEmpty check covers both
  /// cases.
  /// </summary>
  internal string DeviceId { get { return identity == null || !identity.ContainsKey("id") ? "" : (string) identity["id"];} }

  /// <summary>
  /// 408 and every 5xx count as temporary.
  /// </summary>
  private static bool Temporary(HttpStatusCode code) { return code == HttpStatusCode.RequestTimeout || (int) code >= 500; }
  // Prefer the primary. If it fails or stalls, give it a tight grace period
  // and then use the backup.
  internal static async Task<T> WithReserve<T>(Func<CancellationToken, Task<T>> primary,
      Func<CancellationToken, Task<T>> backup, CancellationToken token, int firstAttemptMs = 4500) {
   // A caller that has already cancelled fails at once instead of starting the primary.
   token.ThrowIfCancellationRequested();
   using (var fast = CancellationTokenSource.CreateLinkedTokenSource(token)) {
    // Example: with firstAttemptMs 3000, a primary still running after 3 seconds is cancelled and
    // the backup runs under the caller's token alone.
    fast.CancelAfter(firstAttemptMs);
    // Other exceptions from the primary, such as InvalidOperationException or
    // AccessRevokedException, propagate without trying the backup.
    try { return await primary(fast.Token); }
    catch (HttpRequestException) { token.ThrowIfCancellationRequested(); }
    catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
   }
   return await backup(token);
  }

  /// <summary>
  /// Signs a newline-separated message with RSA PKCS#1 SHA-256: a fixed label, the operation
  /// (profile for the profile path, access for any other), device id, nonce and issued time. The
  /// same values are sent in clear beside the signature.
  /// </summary>
  internal static Dictionary<string, object> ReserveProof(RSA key, string path, string device, string nonce, long issued) {
   string operation = path == "/api/v2/profile" ? "profile" : "access";
   // issued is formatted with the invariant culture, so the signed text does not depend on the
   // Windows locale.
   string message = "VELSAFEN-RESERVE-1\n" + operation + "\n" + device + "\n" + nonce + "\n" + issued.ToString(CultureInfo.InvariantCulture);
   byte[] signature = key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
   return Json.Obj("device", device, "nonce", nonce, "issued", issued, "signature", Convert.ToBase64String(signature));
  }

  /// <summary>
  /// Without a transport the path resolves against ReserveOrigin; with one, the full reserve
  /// address is used; authority true posts to AuthorityProfile instead. No bearer is sent, so the
  /// signature alone identifies the device.
  /// </summary>
  private async Task<Dictionary<string, object>> ReserveSubscription(string path, string nonce, CancellationToken token, HttpClient transport = null, bool authority = false) {
   using (var rsa = NewRsa()) {
    rsa.FromXmlString((string) identity["key"]);
    var proof = ReserveProof(rsa, path, DeviceId, nonce, BotAccess.Now);
    using (var content = new StringContent(Json.Write(proof), Encoding.UTF8, "application/json"))
    using (var response = await (transport ?? reserve).PostAsync(authority ? AuthorityProfile :
     (transport == null ? path : ReserveOrigin + path), content, token)) {
     if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) throw new AccessRevokedException();
     if (Temporary(response.StatusCode)) throw new HttpRequestException("Сервис подписок временно недоступен.");
     if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервис отклонил запрос обновления подписки.");
     return Json.Read(await response.Content.ReadAsStringAsync());
    }
   }
  }

  /// <summary>
  /// Ensures enrolment, then sends profile and access through BoostProfileRequest and every other
  /// path through ProtectedAttempt directly.
  /// </summary>
  internal async Task<Dictionary<string, object>> ProtectedRequest(string path, CancellationToken token) {
   await EnsureIdentity(token);
   if (path != "/api/v2/profile" && path != "/api/v2/access")
    return await ProtectedAttempt(path, null, token);
   return await BoostProfileRequest(path, BotAccess.Shared.CachedBoost, false, token);
  }
  internal Task<Dictionary<string, object>> ExtraProfile(CancellationToken token) {
   return ExtraProfile(BotAccess.Shared.CachedBoost, token);
  }
  internal async Task<Dictionary<string, object>> ExtraProfile(BoostConfiguration boost, CancellationToken token) {
   token.ThrowIfCancellationRequested();
   // Enrols only when there is no device id yet.
   if (string.IsNullOrEmpty(DeviceId)) await EnsureIdentity(token);
   return await BoostProfileRequest("/api/v2/profile", boost, true, token);
  }
  /// <summary>
  /// BoostReserve.ForSubscription receives a route attempt, whose replies are marked via_boost, and
  /// a fallback. The fallback is a normal ProtectedAttempt, or for extra requests a signed proof
  /// posted to AuthorityProfile.
  /// </summary>
  private async Task<Dictionary<string, object>> BoostProfileRequest(string path, BoostConfiguration boost, bool extra, CancellationToken token) {
   return await BoostReserve.ForSubscription(boost, async (client, ct) => {
    var result = await ProtectedAttempt(path, client, ct);
    result["via_boost"] = true; return result;
   }, token, async ct => {
    if (!extra) {
     var server = await ProtectedAttempt(path, null, ct);
     return server;
    }
    // The same nonce is signed into the proof and checked in the reply, which ties the answer to
    // this request.
    Guid nonce = Guid.NewGuid(); string label = nonce.ToString("N");
    var direct = await ReserveSubscription(path, label, ct, null, true);
    return OpenReply(direct, label);
   });
  }
  /// <summary>
  /// Each call uses a fresh nonce that OpenReply requires the reply to echo; profile requests also
  /// send boost_route_limit 256.
  /// </summary>
  internal async Task<Dictionary<string, object>> ProtectedAttempt(string path, HttpClient transport, CancellationToken token) {
   string nonce = Guid.NewGuid().ToString("N");
   var payload = Json.Obj("nonce", nonce);
   if (path == "/api/v2/profile") payload["boost_route_limit"] = 256;
   bool authority = path == "/api/v2/profile" || path == "/api/v2/access";
   // Paths other than profile and access get no reserve fallback.
   if (!authority) return OpenReply(await Send(path, payload, token, true, null), nonce);
   // The primary is the normal authenticated request, over the transport if one is given; after
   // 4.5 seconds or a network failure, the same nonce goes to the reserve host as a signed proof.
   var reply = await WithReserve(t => Send(path, payload, t, true, transport),
    t => ReserveSubscription(path, nonce, t, transport, false), token, 4500);
   return OpenReply(reply, nonce);
  }
  /// <summary>
  /// Accepts a reply only if it decrypts with the device key, echoes the nonce and has an issued
  /// time within 120 seconds of local UTC; for example, issued 1000 against a now of 1130 fails
  /// because 130 &gt; 120.
  /// </summary>
  private Dictionary<string, object> OpenReply(Dictionary<string, object> body, string nonce) {
   using (var rsa = NewRsa()) {
    rsa.FromXmlString((string) identity["key"]);
    var reply = OpenEnvelope(body, rsa);
    long now = (long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    if ((string) reply["nonce"] != nonce || Math.Abs(Convert.ToInt64(reply["issued"]) - now) > 120)
     throw new CryptographicException("Ответ сервиса устарел. Проверьте дату и время Windows.");
    return reply;
   }
  }
  public Task<string> Profile(CancellationToken token, bool force = false) {
   return BotAccess.Shared.Profile(token, force, false);
  }
  /// <summary>
  /// Reports the state and the client version (AppVersion.Current); Send re-enrols once if the server no
  /// longer knows the token.
  /// </summary>
  public async Task Heartbeat(string state, CancellationToken token) {
   await EnsureIdentity(token);
   await Send("/api/v1/heartbeat", Json.Obj("state", state, "version", AppVersion.Current), token);
  }
  /// <summary>
  /// Checks the shape before the signature: a parsable version, a 64-character lowercase hex hash,
  /// a size from 1 byte to 120 MiB, and a download path matching the pattern. Only then is the
  /// signature over version, hash, size and path verified.
  /// </summary>
  internal bool ValidateRelease(ReleaseInfo release) {
   Version parsed;
   if (!Version.TryParse(release.Version, out parsed)
    || !Regex.IsMatch(release.Hash, "^[a-f0-9]{64}$") || release.Size < 1 || release.Size > 120L * 1024 * 1024
    || !Regex.IsMatch(release.Path, "^/downloads/VELSAFEN-[0-9.]+-[a-f0-9]{16}\\.zip$")) return false;
   // Size uses the invariant culture, so the signed text is the same on every locale.
   string signed = release.Version + "\n" + release.Hash + "\n" + release.Size.ToString(CultureInfo.InvariantCulture) + "\n" + release.Path;
   try {
    using (var rsa = NewRsa()) {
     rsa.FromXmlString(signingKey);
     return rsa.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(release.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
   } catch (CryptographicException) {
    return false;
   } catch (FormatException) {
    return false;
   }
  }
  // Prefer the primary download page; a redirect also counts as reachable.
  internal async Task<string> InstallerAddress(CancellationToken token) {
   // Only headers are read; a 2xx or 3xx returns the primary URL, while any other status, a
   // failure or a 3-second stall returns the reserve URL.
   return await WithReserve(async t => {
    using (var response = await updates.GetAsync(UpdateOrigin + "/download", HttpCompletionOption.ResponseHeadersRead, t)) {
     if (!response.IsSuccessStatusCode && ((int) response.StatusCode < 300 || (int) response.StatusCode >= 400))
      throw new HttpRequestException("Основной сайт загрузки недоступен.");
     return UpdateOrigin + "/download";
    }
   }, t => Task.FromResult(ReserveOrigin + "/download"), token, 3000);
  }
  public async Task<ReleaseInfo> CheckRelease(CancellationToken token) {
   try {
    // Gives the update host 3.5 seconds before trying the reserve host, and goes through a relay
    // route with a 15000 limit only after both fail.
    return await WithReserve(t => ReleaseFrom(updates, new Uri(updates.BaseAddress, "/api/v1/release"), t),
     t => ReleaseFrom(reserve, new Uri(reserve.BaseAddress, "/api/v1/release"), t), token, 3500);
   } catch (HttpRequestException) {
    token.ThrowIfCancellationRequested();
   } catch (OperationCanceledException) {
    token.ThrowIfCancellationRequested();
   }
   return await ThroughUpdateRelay("/api/v1/release", (client, address, t) => ReleaseFrom(client, address, t), token, 15000);
  }
  private async Task<ReleaseInfo> ReleaseFrom(HttpClient client, Uri address, CancellationToken token) {
   // Bound the request even when the caller never cancels.
   using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token)) {
    // Each attempt gets at most 5 seconds.
    linked.CancelAfter(5000);
    using (var response = await client.GetAsync(address, HttpCompletionOption.ResponseContentRead, linked.Token)) {
     response.EnsureSuccessStatusCode();
     string text = await response.Content.ReadAsStringAsync();
     try {
      var data = Json.Read(text);
      // A version of 0.0.0 means no release is offered, so null is returned.
      if ((string) data["version"] == "0.0.0") return null;
      var release = new ReleaseInfo { Version = (string) data["version"], Path = (string) data["path"], Hash = (string) data["sha256"], Size = Convert.ToInt64(data["size"]), Notes = (string) data["notes"], Signature = (string) data["signature"] };
      if (!ValidateRelease(release)) throw new CryptographicException();
      release.History = ReadReleaseHistory(data);
      // Only a signed release newer than this build is offered.
      return new Version(release.Version) > new Version(AppVersion.Current) ? release : null;
     } catch (Exception error) {
      // Parsing and validation errors become HttpRequestException so the caller moves on to the
      // next source; other exception types propagate unchanged.
      if (!(error is ArgumentException || error is KeyNotFoundException || error is InvalidOperationException || error is InvalidCastException || error is CryptographicException || error is FormatException || error is OverflowException)) throw;
      throw new HttpRequestException("Источник не вернул подписанное описание обновления.", error);
     }
    }
   }
  }

  /// <summary>
  /// Returns at most five entries from a history array, skipping items that are not objects or lack
  /// a parsable version; a missing or non-array history gives an empty list.
  /// </summary>
  internal static List<ReleaseHistoryEntry> ReadReleaseHistory(Dictionary<string, object> data) {
   var history = new List<ReleaseHistoryEntry>();
   object raw;
   if (!data.TryGetValue("history", out raw)) return history;    // legacy single-release feed
   var entries = raw as System.Collections.IEnumerable;
   // A string is enumerable as characters, so it is excluded explicitly.
   if (entries == null || raw is string) return history;
   foreach (object item in entries) {
    var e = item as Dictionary<string, object>; object v, n, p;
    Version parsed;
    if (e == null || !e.TryGetValue("version", out v) || !Version.TryParse(Convert.ToString(v), out parsed)) continue;
    e.TryGetValue("notes", out n); e.TryGetValue("published", out p); long published;
    // A missing or non-numeric published value leaves 0.
    long.TryParse(Convert.ToString(p), out published);
    string noteText = Convert.ToString(n);
    // Notes longer than 16000 characters are cut to 16000; missing notes become empty text,
    // because Convert.ToString of null returns an empty string.
    history.Add(new ReleaseHistoryEntry { version = Convert.ToString(v), notes = noteText.Length <= 16000 ? noteText : noteText.Substring(0, 16000), published = published });
    if (history.Count == 5) break;
   }
   return history;
  }

  // Try each update host through an available relay route.
  internal async Task<T> ThroughUpdateRelay<T>(string path, Func<HttpClient, Uri, CancellationToken, Task<T>> request, CancellationToken token, int timeout) {
   var boost = BotAccess.Shared.CachedBoost;
   var roots = new[] {UpdateOrigin, ReserveOrigin }; 
   // Hosts are tried in order and a host with no selected route is skipped; once all have been
   // tried, the generic error is thrown.
   foreach (var root in roots) {
    token.ThrowIfCancellationRequested();
    Uri endpoint = new Uri(root);
    Func<HttpClient, CancellationToken, Task<T>> selectedRequest = (client, ct) => request(client, new Uri(endpoint, path), ct);
    var selected = await BoostReserve.SelectAccountRoute(boost,
     new Uri(endpoint, "/health"), token);
    if (selected == null) continue;
    // Network, I/O, timeout and crypto failures move on to the next host unless the caller
    // cancelled.
    try { return await BoostReserve.UseAccountRoute(selected, selectedRequest, token, timeout); }
    catch (HttpRequestException) { token.ThrowIfCancellationRequested(); }
    catch (IOException) { token.ThrowIfCancellationRequested(); }
    catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
    catch (CryptographicException) { token.ThrowIfCancellationRequested(); }
   }
   throw new HttpRequestException("Сервис обновлений временно недоступен.");
  }

  // Download from the update hosts directly first, then through a relay route.
  internal async Task<string> CacheRelease(ReleaseInfo release, Action<int> progress, CancellationToken token) {
   // The signature is checked again here, so a ReleaseInfo that fails validation is never
   // downloaded.
   if (!ValidateRelease(release)) throw new CryptographicException("Подпись обновления недействительна.");
   string downloads = Path.Combine(Storage.Folder, "updates", "downloads");
   // Whatever path ResumableUpdate.Cache returns is handed back to Download as the file to copy.
   return await ResumableUpdate.Cache(downloads, release, progress, async (p, notify, ct) => {
    // The update host is tried first, then the reserve host; any failure other than caller
    // cancellation moves on.
    foreach (var client in new[] { updates, reserve }) {
     try {
      await ResumableUpdate.Transfer(client, new Uri(client.BaseAddress, release.Path), release, p, notify, ct);
      return;
     }
     catch (HttpRequestException) { ct.ThrowIfCancellationRequested(); }
     catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); }
     catch (IOException) { ct.ThrowIfCancellationRequested(); }
     catch (CryptographicException) { ct.ThrowIfCancellationRequested(); }
    }
    // Relay transfers get a 360000 limit, far longer than the 15000 used for the release check.
    await ThroughUpdateRelay(release.Path, async (client, address, t) => {
     await ResumableUpdate.Transfer(client, address, release, p, notify, t);
     return true;
    }, ct, 360000);
   }, token);
  }

  public async Task Download(ReleaseInfo release, string destination, Action<int> progress, CancellationToken token) {
   string verified = await CacheRelease(release, progress, token);
   token.ThrowIfCancellationRequested();
   // The copy does not overwrite, so it fails if the destination already exists.
   UpdateInstaller.NoReparsePoints(destination);
   await Task.Run(() => File.Copy(verified, destination, false), token);
  }
 }
}
