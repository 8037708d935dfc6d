/*
 * Finds installed games by reading the store client's library folder list and app manifests, then
 * builds a SteamGame for each with a title, folder and small artwork. The sorted list is cached
 * for two minutes. Read drives Roots and then Scan, and Scan calls Artwork, which prefers covers
 * from SteamCoverCache.Shared and otherwise resizes files from the client's local library cache.
 * The other members answer per-game questions: whether the client's registry marks an app as
 * running, whether an executable belongs to a game, which routing rule matches a game folder's
 * executables, and which URI launches a game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace VelsaFen {
internal sealed class SteamGame
{
    internal string Id;
    internal string Title;
    internal string Directory;
    /// <summary>
    /// A JPEG data URI, or null when no artwork could be read.
    /// </summary>
    internal string Image;
    /// <summary>
    /// True when Image is a portrait cover rather than a small square icon.
    /// </summary>
    internal bool Cover;
    /// <summary>
    /// True only when the game has a folder, the path lies within it according to
    /// GameDetector.IsWithin, and the file name passes IsGameExecutable.
    /// </summary>
    internal bool ContainsExecutable(string path){return !string.IsNullOrEmpty(Directory)&&GameDetector.IsWithin(path,Directory)&&SteamLibrary.IsGameExecutable(path);}
    internal object PublicView(bool selected,bool running,bool favorite=false,long lastPlayed=0)
    {return new{id=Id,title=Title,image=Image,cover=Cover,selected,running,favorite,lastPlayed};}
}

internal static class SteamLibrary
{
    /// <summary>
    /// Guards cached and refreshed.
    /// </summary>
    private static readonly object sync=new object();
    private static SteamGame[] cached=new SteamGame[0];
    private static DateTime refreshed=DateTime.MinValue;
    /// <summary>
    /// The same list feeds IsGameExecutable and DirectoryRule, so executable matching and the
    /// routing rule exclude the same helper processes.
    /// </summary>
    internal static readonly string[] ExcludedNames=GameDetector.SupportingProcesses.Concat(new[]{"steam.exe","steamwebhelper.exe","BEService.exe","BEService_x64.exe","EasyAntiCheat.exe","EasyAntiCheat_EOS.exe","start_protected_game.exe","UnityCrashHandler64.exe","UnityCrashHandler32.exe","CrashReportClient.exe"}).ToArray();
    /// <summary>
    /// One to ten digits with no leading zero; null counts as empty and fails. For example, "12345"
    /// passes, while "0" and "012" fail.
    /// </summary>
    internal static bool ValidId(string id){return Regex.IsMatch(id??"","^[1-9][0-9]{0,9}$");}
    internal static SteamGame[] Read(bool force=false)
    {
        lock(sync)
        {
            // The scan runs inside the lock, so concurrent callers wait and then all receive the
            // same array instance.
            if(force||DateTime.UtcNow-refreshed>TimeSpan.FromMinutes(2))
            {
                cached=Scan(Roots()).ToArray();
                refreshed=DateTime.UtcNow;
            }
            return cached;
        }
    }
    /// <summary>
    /// Combines the install path from the registry with the default folder under Program Files
    /// (x86). Registry errors are ignored, and the case-insensitive set stores a folder once even
    /// when the two entries differ only in case.
    /// </summary>
    internal static string[] Roots()
    {
        HashSet<string> result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try{using(RegistryKey key=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
        {
            string path=key==null?null:key.GetValue("SteamPath") as string;
            if(!string.IsNullOrEmpty(path))result.Add(path);
        }}catch{}
        result.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam"));
        return result.ToArray();
    }
    internal static IEnumerable<SteamGame> Scan(IEnumerable<string> installations)
    {
        // Case-insensitive, so a library listed by several installations is scanned once.
        HashSet<string> libraries=new HashSet<string>(installations,StringComparer.OrdinalIgnoreCase);
        Dictionary<string,SteamGame> games=new Dictionary<string,SteamGame>();
        // Loops over a snapshot because the loop body adds libraries to the same set.
        foreach(string root in libraries.ToArray())
            try
            {
                string folders=Path.Combine(root,"steamapps","libraryfolders.vdf");
                if(!File.Exists(folders)||new FileInfo(folders).Length>=1048576L)continue;
                // Captures the quoted value after "path", allowing backslash-escaped characters;
                // the next line turns doubled backslashes into single ones, so D:\\Games in the
                // file becomes D:\Games.
                foreach(Match match in Regex.Matches(File.ReadAllText(folders),"\"path\"\\s*\"((?:\\\\.|[^\"])*)\""))
                {
                    string library=match.Groups[1].Value.Replace("\\\\","\\");
                    if(LocalPath(library))libraries.Add(Path.GetFullPath(library));
                }
            }
            catch{}
        foreach(string root in libraries)
        {
            try
            {
                if(!LocalPath(root))continue;
                string steamapps=Path.Combine(root,"steamapps");
                if(!Directory.Exists(steamapps))continue;
                foreach(string manifest in Directory.GetFiles(steamapps,"appmanifest_*.acf"))
                {
                    try
                    {
                        // Manifests over 1 MiB are skipped without being read.
                        if(new FileInfo(manifest).Length>1048576L)continue;
                        string text=File.ReadAllText(manifest),id=GameDetector.VdfValue(text,"appid"),title=GameDetector.VdfValue(text,"name"),folder=GameDetector.VdfValue(text,"installdir");
                        // Besides the id checks, installdir must be a single plain folder name (no
                        // separator, colon, NUL, "." or ".."), so the combined directory stays
                        // under steamapps\common.
                        if(!ValidId(id)||id=="228980"||Path.GetFileName(manifest)!="appmanifest_"+id+".acf"||string.IsNullOrWhiteSpace(title)||string.IsNullOrWhiteSpace(folder)||folder.IndexOfAny(new[]{'\\','/',':','\0'})>=0||folder=="."||folder=="..")continue;
                        string directory=Path.GetFullPath(Path.Combine(steamapps,"common",folder));
                        if(!Directory.Exists(directory))continue;
                        string state=GameDetector.VdfValue(text,"StateFlags");
                        // A manifest without StateFlags passes; one that has it must parse as a
                        // number with bit 4 set.
                        if(state!=null&&(!uint.TryParse(state,out uint flags)||(flags&4u)==0))continue;
                        string image=Artwork(installations,id,out bool cover);
                        // Keyed by id, so a game found in two libraries keeps the entry scanned
                        // last.
                        games[id]=new SteamGame{Id=id,Title=GameDetector.CleanTitle(title),Directory=directory,Image=image,Cover=cover};
                    }
                    catch{}
                }
            }
            catch{}
        }
        return games.Values.OrderBy(g=>g.Title,StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    /// <summary>
    /// Accepts rooted, non-UNC paths longer than two characters with no colon after the drive
    /// prefix. "D:\Games" passes, "\\server\share" fails and "C:\a:b" fails.
    /// </summary>
    private static bool LocalPath(string path){return !string.IsNullOrWhiteSpace(path)&&Path.IsPathRooted(path)&&!path.StartsWith("\\\\")&&path.Length>2&&!path.Substring(2).Contains(":");}
    /// <summary>
    /// Returns the cached cover first. Otherwise the first readable file is letterboxed over a dark
    /// fill: portrait files (width at least 100, height over 1.2 times width) go onto a 256x384
    /// canvas, others onto 64x64. A 460x215 header scales by min(64/460, 64/215) ≈ 0.139 to 64x29
    /// and is drawn at y = 17.
    /// </summary>
    private static string Artwork(IEnumerable<string> roots,string id,out bool cover)
    {
        cover=false;
        string stored=SteamCoverCache.Shared.Read(id);
        if(stored!=null){cover=true;return stored;}
        foreach(string root in roots)
        {
            foreach(string file in ArtworkFiles(root,id))
            {
                try
                {
                    if(!File.Exists(file)||new FileInfo(file).Length>4194304L)continue;
                    using(Image source=Image.FromFile(file))
                    {
                        cover=source.Width>=100&&source.Height>source.Width*1.2;
                        int width=cover?256:64,height=cover?384:64;
                        using(Bitmap target=new Bitmap(width,height))
                        using(Graphics graphics=Graphics.FromImage(target))
                        using(MemoryStream output=new MemoryStream())
                        {
                            double ratio=Math.Min((double)width/source.Width,(double)height/source.Height);
                            int drawWidth=Math.Max(1,(int)(source.Width*ratio)),drawHeight=Math.Max(1,(int)(source.Height*ratio));
                            graphics.Clear(Color.FromArgb(45,35,44));
                            graphics.DrawImage(source,(width-drawWidth)/2,(height-drawHeight)/2,drawWidth,drawHeight);
                            target.Save(output,ImageFormat.Jpeg);
                            return "data:image/jpeg;base64,"+Convert.ToBase64String(output.ToArray());
                        }
                    }
                }
                catch{}
            }
        }
        return null;
    }
    private static string[] ArtworkFiles(string root,string id)
    {
        try
        {
            string cache=Path.Combine(root,"appcache","librarycache");
            string[] known={Path.Combine(cache,id,"library_600x900.jpg"),Path.Combine(cache,id+"_library_600x900.jpg")};
            string folder=Path.Combine(cache,id);
            // Order of preference: the two known cover names, up to twenty JPEGs in the id folder,
            // then the header; paths that do not exist are skipped by Artwork.
            return known.Concat(Directory.Exists(folder)?Directory.GetFiles(folder,"*.jpg").Take(20):Enumerable.Empty<string>()).Concat(new[]{Path.Combine(cache,id+"_header.jpg")}).ToArray();
        }
        catch{return new string[0];}
    }
    internal static IEnumerable<SteamGame> Selected(Preferences p)
    {
        HashSet<string> ids=new HashSet<string>(p.BoostSteamGames,StringComparer.Ordinal);
        // When no ids are selected this returns at once without triggering a scan.
        return ids.Count==0?Enumerable.Empty<SteamGame>():Read().Where(g=>ids.Contains(g.Id));
    }
    internal static bool ReportsRunning(string id)
    {
        if(!ValidId(id))return false;
        // object.Equals compares type as well as value, so only an integer value of 1 counts as
        // running; a missing key or value gives false.
        try{using(RegistryKey key=Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam\\Apps\\"+id))return key!=null&&object.Equals(key.GetValue("Running"),1);}
        catch(UnauthorizedAccessException){return false;}
        catch(System.Security.SecurityException){return false;}
        catch(IOException){return false;}
    }
    internal static bool IsGameExecutable(string path)
    {
        string name=Path.GetFileName(path);
        // The regex drops names containing "launcher" or "crash" and names starting with "unins",
        // for example GameLauncher.exe or unins000.exe.
        return string.Equals(Path.GetExtension(path),".exe",StringComparison.OrdinalIgnoreCase)&&!ExcludedNames.Contains(name,StringComparer.OrdinalIgnoreCase)&&!Regex.IsMatch(name,"launcher|crash|^unins",RegexOptions.IgnoreCase);
    }
    internal static Dictionary<string,object> DirectoryRule(SteamGame game)
    {
        // Combines a case-insensitive match for any .exe under the game folder with an inverted
        // match on the same exclusions IsGameExecutable uses. Trailing separators are trimmed and
        // a separator is then required, so C:\Games\X\ does not also match files under
        // C:\Games\X2.
        return Json.Obj("type","logical","mode","and","rules",new object[]{Json.Obj("process_path_regex",new[]{"(?i)^"+SmartRouting.RegexLiteral(game.Directory.TrimEnd(new[]{'\\','/'}))+"[\\\\/].*\\.exe$"}),Json.Obj("invert",true,"process_path_regex",new[]{SmartRouting.ExecutableNames(ExcludedNames),"(?i)[\\\\/][^\\\\/]*(?:launcher|crash)[^\\\\/]*\\.exe$","(?i)[\\\\/]unins[^\\\\/]*\\.exe$"})});
    }
    internal static string LaunchUri(string id)
    {
        if(!ValidId(id))throw new InvalidOperationException("Выберите игру из библиотеки Steam.");
        return "steam://rungameid/"+id;
    }
    /// <summary>
    /// Shell execution hands the URI to whatever handler is registered for it; LaunchUri throws
    /// first on an invalid id.
    /// </summary>
    internal static void Launch(string id){WindowsIntegration.OpenAddress(LaunchUri(id));}
}
}
