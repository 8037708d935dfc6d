/*
 * Stores favourite game ids and last-launch Unix times in a JSON file, loading them when
 * constructed with a path and rewriting the whole file after every change. ParseRecent tokenizes a
 * brace-and-quote configuration text and pulls LastPlayed values nested under fixed section names
 * and a game id. ReadRecent applies it to each user folder under every root and keeps the newest
 * time per id. History merges those times with the locally recorded ones, again keeping the later
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace VelsaFen {
internal sealed class SteamLibraryState {
  readonly string file;
  public List<string> Favorites { get; set; }
  public Dictionary<string, long> LastLaunched { get; set; }
  /// <summary>
  /// JavaScriptSerializer needs this parameterless constructor to build the instance that Load
  /// reads into; with a null path nothing is loaded and Save does nothing.
  /// </summary>
  public SteamLibraryState() : this(null) { }
  internal SteamLibraryState(string path) {
    file = path; Favorites = new List<string>(); LastLaunched = new Dictionary<string, long>();
    if(path != null) Load();
  }
  /// <summary>
  /// A missing file, one over 512 KB, or any read or parse failure leaves the empty defaults in
  /// place.
  /// </summary>
  void Load() { try { if (!File.Exists(file) || new FileInfo(file).Length > 512 * 1024) return;
      SteamLibraryState s = new JavaScriptSerializer().Deserialize<SteamLibraryState>(File.ReadAllText(file, Encoding.UTF8));
      if (s == null) return;
      // Ids rejected by SteamLibrary.ValidId are dropped, and the rest are deduplicated and capped
      // at 2000 entries, so an edited file cannot grow the list without limit.
      Favorites = (s.Favorites ?? new List<string>()).Where(SteamLibrary.ValidId).Distinct().Take(2000).ToList();
      // Non-positive times and those more than one day ahead are dropped; with Now =
      // 1,700,000,000, any value above 1,700,086,400 is discarded.
      long latest = Now + 86400;
      LastLaunched = (s.LastLaunched ?? new Dictionary<string, long>()).Where(e => SteamLibrary.ValidId(e.Key) && e.Value > 0 && e.Value <= latest).Take(2000).ToDictionary(e => e.Key, e => e.Value);
    } catch { } }
  /// <summary>
  /// Whole seconds since the Unix epoch in UTC, truncated toward zero.
  /// </summary>
  internal static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
  void Save() {
    if (file == null) return;
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    // Writing to a uniquely named sibling first means a failed write leaves the existing file
    // intact; finally removes any leftover temporary file.
    string tmp = file + "." + Guid.NewGuid().ToString("N");
    try { File.WriteAllText(tmp, Json.Write(this), new UTF8Encoding(false));
      if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
    } finally { if (File.Exists(tmp)) File.Delete(tmp); }
  }
  internal void SetFavorite(string id, bool favorite) {
    if (!SteamLibrary.ValidId(id)) throw new InvalidOperationException("Выберите игру из библиотеки Steam.");
    // This snapshot lets a failed Save restore the list before rethrowing, so memory and disk stay
    // in step.
    List<string> old = Favorites.ToList();
    // Removing before re-adding moves an existing favourite to the end instead of duplicating it.
    Favorites.RemoveAll(value => value == id);
    if (favorite) Favorites.Add(id);
    try { Save(); } catch { Favorites = old; throw; } }
  internal void Launched(string id, long when = 0) {
    if (!SteamLibrary.ValidId(id)) throw new InvalidOperationException("Выберите игру из библиотеки Steam.");
    // A supplied time is clamped to now, and zero or a negative value means now. Unlike
    // SetFavorite, a failed Save keeps the new entry in memory.
    LastLaunched[id] = when > 0 ? Math.Min(when, Now) : Now;
    Save(); }
  internal Dictionary<string, long> History(IDictionary<string, long> steam) {
    Dictionary<string, long> h = new Dictionary<string, long>(LastLaunched); long old;
    // The later value wins for each id; a local 100 and a client 150 give 150.
    foreach (KeyValuePair<string, long> e in steam) if (!h.TryGetValue(e.Key, out old) || e.Value > old) h[e.Key] = e.Value;
    return h; }
  internal static Dictionary<string, long> ParseRecent(string body) {
    Dictionary<string, long> result = new Dictionary<string, long>();
    if (body.Length > 8 * 1024 * 1024) return result;
    // Tokens are line comments, quoted strings with backslash escapes, and single braces. Comments
    // are discarded, and unquoted text never becomes a token.
    string[] tokens = Regex.Matches(body, @"//[^\r\n]*|""(?:\\.|[^""\\])*""|[{}]").Cast<Match>().Select(m => m.Value).Where(t => !t.StartsWith("//")).ToArray();
    List<string> stack = new List<string>();
    for (int i = 0; i < tokens.Length; i++) { string t = tokens[i];
      // stack holds the names of the open sections; a closing brace with nothing open is ignored.
      if (t == "}") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); continue; }
      if (t == "{") continue;
      if (i + 1 >= tokens.Length) continue;
      // A string is read as a key and the following token as its value. If that value is an
      // opening brace, the key names a new section.
      string name = t.Trim('"'), val = tokens[++i];
      // At most 33 sections can be open; trying to open another ends parsing and returns what was
      // found so far.
      if (val == "{") { if (stack.Count > 32) return result; stack.Add(name); continue; }
      // Only a LastPlayed key whose three innermost sections are the two fixed names followed by
      // an id counts, compared ignoring case.
      if (!name.Equals("LastPlayed", StringComparison.OrdinalIgnoreCase) || stack.Count < 3 ||
        !stack[stack.Count - 3].Equals("Steam", StringComparison.OrdinalIgnoreCase) ||
        !stack[stack.Count - 2].Equals("apps", StringComparison.OrdinalIgnoreCase)) continue;
      string id = stack[stack.Count - 1];
      if (!SteamLibrary.ValidId(id)) continue;
      long lastPlayed; if (!long.TryParse(val.Trim('"'), out lastPlayed)) continue;
      if (lastPlayed > 0 && lastPlayed <= Now + 86400) { long old; if (!result.TryGetValue(id, out old) || lastPlayed > old) result[id] = lastPlayed; }
    }
    return result; }
  internal static Dictionary<string, long> ReadRecent(IEnumerable<string> roots) {
    Dictionary<string, long> result = new Dictionary<string, long>();
    foreach (string root in roots) { try { string userdata = Path.Combine(root, "userdata"); if(!Directory.Exists(userdata)) continue;
      // Only the first 100 user folders of each root are read; a failure in one folder or root
      // skips it without stopping the others.
      foreach (string dir in Directory.GetDirectories(userdata).Take(100)) { try { string file = Path.Combine(dir, "config", "localconfig.vdf");
      if(!File.Exists(file)||new FileInfo(file).Length>8*1024*1024) continue;
      foreach (KeyValuePair<string, long> e in ParseRecent(File.ReadAllText(file))) { long old; if(!result.TryGetValue(e.Key,out old)||e.Value>old) result[e.Key]=e.Value; }
      } catch { } } } catch { } }
    return result; }
}
internal sealed class SubscriptionSource {
  public string Id, Name, File; public bool Whitelist;
  /// <summary>
  /// Whitelist defaults to false when not given.
  /// </summary>
  internal SubscriptionSource(string id, string name, string file, bool whitelist = false){Id=id;Name=name;File=file;Whitelist=whitelist;}
}
}
