/*
 * Builds command lines for an external packet-rewriting engine and runs that engine through a loop
 * of trials and checks. DpiConfiguration turns the chosen services, the extra domains and the
 * exclusions into host lists, probe URLs and argument strings for each strategy. DpiEngine
 * validates the engine files, writes host files for the session, starts the engine with each
 * candidate's arguments and collects HTTPS check results. In automatic mode, failed results go to
 * DpiSelection, whose combined arguments are tried once it reports Complete. Only one engine
 * process exists at a time, so StopProcess must run before the next attempt; Dispose kills it and
 * removes the session files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    internal static class DpiConfiguration {
        /// <summary>
        /// "auto" is only a user choice here: ProfileArguments rejects it, and Start expands it
        /// into StrategiesForAuto.
        /// </summary>
        internal static readonly string[] Strategies = {"auto","fake-auto","fake-alt","hostsplit","overlap","fake","disorder","split"};
        internal static readonly string[] GoogleHosts = {"youtube.com","youtu.be","googlevideo.com","ytimg.com","youtubei.googleapis.com","youtube.googleapis.com","ggpht.com"};
        internal static readonly string[] DiscordHosts = {"discord.com","discord.gg","gateway.discord.gg","discordapp.com","discordapp.net","discord.media","discordcdn.com"};
        /// <summary>
        /// Any value that is not listed, including "auto", falls through to the automatic label.
        /// </summary>
        internal static string Name(string strategy){return strategy=="fake-alt"?"Фейк TLS ALT":strategy=="hostsplit"?"Подмена имени узла":strategy=="combined"?"Подобрано для каждого сервиса":strategy=="split"?"Разделение":strategy=="fake"?"Фейк + разделение":strategy=="overlap"?"Перекрытие":strategy=="fake-auto"?"Фейк TLS AUTO":strategy=="disorder"?"Обратный порядок":"Автоматически";}
        /// <summary>
        /// User domains come first, then service hosts; Distinct uses the default case-sensitive
        /// comparer, so "YouTube.com" and "youtube.com" would both remain before the exclusion
        /// filter runs.
        /// </summary>
        internal static string[] Hosts(Preferences p){List<string> list=new List<string>(p.DpiDomains);if(p.DpiYouTube)list.AddRange(GoogleHosts);if(p.DpiDiscord)list.AddRange(DiscordHosts);return list.Distinct().Where(h=>!Excluded(h,p)).ToArray();}
        /// <summary>
        /// Matches whole labels only: excluding "discord.gg" removes "discord.gg" and
        /// "gateway.discord.gg", while "tube.com" does not exclude "youtube.com". An empty
        /// exclusion list excludes nothing.
        /// </summary>
        internal static bool Excluded(string host,Preferences p){return p.DpiExcludedDomains.Any(e=>host.Equals(e,StringComparison.OrdinalIgnoreCase)||host.EndsWith("."+e,StringComparison.OrdinalIgnoreCase));}
        /// <summary>
        /// Only the first three custom domains become probe URLs. new Uri throws if a domain does
        /// not form a valid URL, and exclusions are applied to each URL's host.
        /// </summary>
        internal static string[] Targets(Preferences p){List<string> list=new List<string>();if(p.DpiYouTube)list.Add("https://www.youtube.com/generate_204");if(p.DpiDiscord)list.AddRange(new[]{"https://discord.com/app","https://gateway.discord.gg/"});list.AddRange(p.DpiDomains.Take(3).Select(h=>"https://"+h+"/"));return list.Where(u=>!Excluded(new Uri(u).Host,p)).Distinct().ToArray();}
        /// <summary>
        /// The path is wrapped in double quotes on a single command line, so an embedded quote or
        /// line break would end or split the argument; such paths are refused.
        /// </summary>
        internal static string Quote(string path){if(path.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new InvalidOperationException("Недопустимый путь DPI.");return "\""+path+"\"";}
        /// <summary>
        /// Capture filter first, then the profile sections; with Discord, --new opens a separate
        /// voice section after them.
        /// </summary>
        internal static string Arguments(string strategy,string hosts,string excludes,string directory,bool discord){return CaptureFilter(discord)+ProfileArguments(strategy,hosts,excludes,directory)+(discord?" --new"+VoiceArguments(directory):"");}
        /// <summary>
        /// These TCP ports cover every --filter-tcp section below; the UDP voice ranges are
        /// captured only when VoiceArguments is appended.
        /// </summary>
        internal static string CaptureFilter(bool discord){return "--wf-tcp=80,443,2053,2083,2087,2096,8443 --wf-udp=443"+(discord?",19294-19344,50000-50100":"");}
        internal static string ProfileArguments(string strategy,string hosts,string excludes,string directory){
            // Because of this check, the final fallback branch of baseDesync is reached only for
            // "overlap".
            if(strategy=="auto" || !Strategies.Contains(strategy))throw new InvalidOperationException("Выберите конкретную стратегию DPI.");
            string common=" --hostlist="+Quote(hosts)+" --hostlist-exclude="+Quote(excludes);
            string pattern=Quote(Path.Combine(directory,"tls_clienthello_www_google_com.bin"));
            // baseDesync serves the Google and alternate-port sections; for "overlap" the port
            // 80/443 section swaps in a different pattern below.
            string baseDesync=strategy=="split" ? "--dpi-desync=multisplit --dpi-desync-split-pos=1,midsld" : strategy=="fake-alt" ? "--dpi-desync=fake,fakedsplit --dpi-desync-split-pos=1 --dpi-desync-fooling=badseq --dpi-desync-badseq-increment=2 --dpi-desync-repeats=8 --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com" : strategy=="hostsplit" ? "--dpi-desync=hostfakesplit --dpi-desync-fooling=badseq --dpi-desync-hostfakesplit-midhost=midsld --dpi-desync-hostfakesplit-mod=host=www.google.com" : strategy=="disorder" ? "--dpi-desync=multidisorder --dpi-desync-split-pos=1,midsld" : strategy=="fake" ? "--dpi-desync=fake,multisplit --dpi-desync-fooling=badseq --dpi-desync-split-pos=1,midsld --dpi-desync-repeats=6 --dpi-desync-fake-tls="+pattern : strategy=="fake-auto" ? "--dpi-desync=fake,multidisorder --dpi-desync-split-pos=1,midsld --dpi-desync-repeats=11 --dpi-desync-fooling=badseq --dpi-desync-fake-tls=0x00000000 --dpi-desync-fake-tls=! --dpi-desync-fake-tls-mod=rnd,dupsid,sni=www.google.com" : "--dpi-desync=multisplit --dpi-desync-split-pos=1 --dpi-desync-split-seqovl=681 --dpi-desync-split-seqovl-pattern="+pattern;
            string arguments="";
            // Reads the hosts file that Start wrote, so the file must already exist. An exact
            // match is case-sensitive, but a dot-suffix match ignores case.
            string[] googleList=File.ReadAllLines(hosts).Where(h=>GoogleHosts.Any(g=>h==g || h.EndsWith("."+g,StringComparison.OrdinalIgnoreCase))).ToArray();
            // Google hosts get their own first section, with --ip-id=zero and an inline domain
            // list in place of the hosts file; exclusions still apply. Every section ends with
            // --new so the next one starts fresh.
            if(googleList.Length>0)arguments+=" --filter-tcp=443 --hostlist-domains="+string.Join(",",googleList)+" --hostlist-exclude="+Quote(excludes)+" --ip-id=zero "+baseDesync+" --new";
            // The section for alternate TLS ports is always emitted and uses the full hosts file.
            arguments+=" --filter-tcp=2053,2083,2087,2096,8443"+common+" "+baseDesync+" --new";
            string desync=strategy=="overlap" ? "--dpi-desync=multisplit --dpi-desync-split-pos=1 --dpi-desync-split-seqovl=568 --dpi-desync-split-seqovl-pattern="+Quote(Path.Combine(directory,"tls_clienthello_4pda_to.bin")) : baseDesync;
            // Only the two fake TLS strategies add a fake HTTP payload to the general section.
            if(strategy=="fake-auto" || strategy=="fake-alt")desync+=" --dpi-desync-fake-http="+Quote(Path.Combine(directory,"tls_clienthello_max_ru.bin"));
            // The UDP 443 section always fakes QUIC, with 11 repeats for fake-auto and 6
            // otherwise. The result starts with a space so it joins directly after CaptureFilter.
            arguments+=" --filter-tcp=80,443"+common+" "+desync+" --new --filter-udp=443"+common+" --dpi-desync=fake --dpi-desync-repeats="+(strategy=="fake-auto"?"11":"6")+" --dpi-desync-fake-quic="+Quote(Path.Combine(directory,"quic_initial_www_google_com.bin"));
            return arguments;
        }
        /// <summary>
        /// --filter-l7 limits the voice port ranges to discord and stun traffic, each with its own
        /// fake payload file.
        /// </summary>
        internal static string VoiceArguments(string directory){return " --filter-udp=19294-19344,50000-50100 --filter-l7=discord,stun --dpi-desync=fake --dpi-desync-repeats=6 --dpi-desync-fake-discord="+Quote(Path.Combine(directory,"discord-ip-discovery-without-port.bin"))+" --dpi-desync-fake-stun="+Quote(Path.Combine(directory,"stun.bin"));}
    }

    /// <summary>
    /// One probe result; Detail feeds both the log line and the failure message.
    /// </summary>
    sealed class DpiCheck { public string Host{get;set;} public bool Success{get;set;} public string Detail{get;set;} }

    /// <summary>
    /// Holds at most one engine process and its job at a time. Only the output buffer is guarded by
    /// a lock, because the redirect callbacks run on other threads.
    /// </summary>
    sealed class DpiEngine : IDisposable {
        readonly object outputLock=new object();
        readonly Queue<string> output=new Queue<string>();
        Process process;
        ChildJob job;
        /// <summary>
        /// Keeps the last 12 non-blank lines, each cut to 500 characters; a 13th line pushes out
        /// the oldest.
        /// </summary>
        void Capture(object sender,DataReceivedEventArgs e){if(string.IsNullOrWhiteSpace(e.Data))return;lock(outputLock){output.Enqueue(e.Data.Length>500?e.Data.Substring(0,500):e.Data);while(output.Count>12)output.Dequeue();}}
        /// <summary>
        /// Each line passes through AppLog.Redact before the lines are joined for logs or exception
        /// text.
        /// </summary>
        string OutputTail(){lock(outputLock)return string.Join(" | ",output.Select(AppLog.Redact));}
        internal string Strategy {get;private set;}
        internal string Summary {get;private set;}
        /// <summary>
        /// Paths to delete on Dispose. The set ignores case, so the same file added twice is
        /// deleted once; DpiSelection.Arguments also receives it.
        /// </summary>
        readonly HashSet<string> sessionFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string sessionDirectory=null;
        internal static string DirectoryPath=>Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"core","dpi");
        /// <summary>
        /// HasExited throws InvalidOperationException when no process is associated; that case
        /// counts as not alive.
        /// </summary>
        internal bool Alive {get{try{return process!=null && !process.HasExited;}catch(InvalidOperationException){return false;}}}

        internal static void ValidateRuntime(){
            // Every listed file must exist before the engine's hash is compared. BitConverter
            // yields uppercase hex with dashes, which are stripped, and the comparison with the
            // stored value ignores case.
            foreach(string file in new[]{"winws.exe","cygwin1.dll","WinDivert.dll","WinDivert64.sys","tls_clienthello_www_google_com.bin","tls_clienthello_4pda_to.bin","tls_clienthello_max_ru.bin","quic_initial_www_google_com.bin","discord-ip-discovery-without-port.bin","stun.bin"}) if(!File.Exists(Path.Combine(DirectoryPath,file)))throw new InvalidOperationException("Не найден компонент DPI: "+file+". Распакуйте полный архив VELSAFEN вместе с папкой core.");
            using(FileStream source=File.OpenRead(Path.Combine(DirectoryPath,"winws.exe")))
            using(SHA256 hash=SHA256.Create()){
                string actual=BitConverter.ToString(hash.ComputeHash(source)).Replace("-","");
                if(!actual.Equals(Storage.Resource("dpi.sha256"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Проверка движка DPI не пройдена. Восстановите его из архива VELSAFEN.");
            }
        }

        /// <summary>
        /// On success it returns with the engine still running and Strategy set; on failure it
        /// throws, and the session files stay until Dispose.
        /// </summary>
        internal async Task Start(Preferences settings,Action<string> status,CancellationToken token){
            ValidateRuntime();
            AppLog.Write("DPI","Профили 28.09, ревизия 4: Discord проверяется через Chromium (/app, скрипты, WebSocket Hello), без входа в аккаунт.");
            // An empty host list leaves nothing to bypass, and an empty target list leaves nothing
            // to check.
            if(DpiConfiguration.Hosts(settings).Length==0 || DpiConfiguration.Targets(settings).Length==0)
                throw new InvalidOperationException("Выберите YouTube, Discord или добавьте домен для DPI. Проверьте исключения.");
            // An engine process already running under either name blocks the start; using releases
            // each Process handle.
            foreach(string engine in new[]{"winws","winws2"})
                foreach(Process other in Process.GetProcessesByName(engine))using(other)
                    if(!other.HasExited)throw new InvalidOperationException("Уже запущен другой zapret. Остановите его перед включением DPI в VELSAFEN.");
            // A fresh GUID-named directory keeps this session's files apart from leftovers.
            // UTF8Encoding(false) writes the files with no byte-order mark before the first host.
            sessionDirectory=Path.Combine(Storage.Folder,"dpi-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sessionDirectory);
            string hosts=Path.Combine(sessionDirectory,"hosts.txt"),excludes=Path.Combine(sessionDirectory,"exclude.txt");
            sessionFiles.Add(hosts);sessionFiles.Add(excludes);
            File.WriteAllLines(hosts,DpiConfiguration.Hosts(settings),new UTF8Encoding(false));
            File.WriteAllLines(excludes,settings.DpiExcludedDomains,new UTF8Encoding(false));
            // In auto mode a fixed order is tried; any other value is tried alone and
            // ProfileArguments validates it.
            string[] attempts=settings.DpiStrategy=="auto" ? DpiEngine.StrategiesForAuto() : new[]{settings.DpiStrategy};
            DpiSelection selection=new DpiSelection(settings);
            string failure="";
            foreach(string attempt in attempts){
                token.ThrowIfCancellationRequested();
                status("Проверяем DPI: "+DpiConfiguration.Name(attempt)+"…");
                DpiCheck[] checks=await TryProfile(DpiConfiguration.Arguments(attempt,hosts,excludes,DpiEngine.DirectoryPath,settings.DpiDiscord),DpiConfiguration.Name(attempt),settings,token).ConfigureAwait(false);
                // The first strategy whose checks all pass wins, and Summary stays null.
                if(checks.All(c=>c.Success)){Strategy=attempt;AppLog.Write("DPI","Стратегия: "+DpiConfiguration.Name(attempt)+". HTTPS-проверки пройдены; голос и видео проверяются отдельно.");return;}
                failure=Failures(checks);
                // Results are recorded only in auto mode, so the selection can build per-service
                // choices.
                if(settings.DpiStrategy=="auto")selection.Record(attempt,checks);
                // TryProfile overwrites the process and job fields, so the previous engine must be
                // stopped first.
                StopProcess();
                // Completeness is checked after every failed attempt. If the combined run fails,
                // RejectFailed drops the failing picks, the loop moves on, and a later attempt may
                // complete the selection again.
                if(settings.DpiStrategy=="auto" && selection.Complete){
                    status("Проверяем совместную работу профилей DPI…");AppLog.Write("DPI","Подобраны профили: "+selection.Summary);
                        DpiCheck[] combinedChecks=await TryProfile(selection.Arguments(sessionDirectory,excludes,DpiEngine.DirectoryPath,sessionFiles),"Совместная проверка",settings,token).ConfigureAwait(false);
                        if(combinedChecks.All(c=>c.Success)){Strategy="combined";Summary=selection.Summary;AppLog.Write("DPI","Совместная HTTPS-проверка пройдена. "+Summary+". Голос и видео проверяются отдельно.");return;}
                        failure=Failures(combinedChecks);selection.RejectFailed(combinedChecks);StopProcess();
                }
            }
            // Only the most recent failure text is reported; the per-strategy details are in the
            // log.
            throw new InvalidOperationException("Не удалось подобрать DPI для всех выбранных сервисов. "+failure+". Подробности по каждой стратегии — в журнале.");
        }

        /// <summary>
        /// Lists only the failing checks, formatted as "host: detail; host: detail".
        /// </summary>
        static string Failures(DpiCheck[] checks){return string.Join("; ",checks.Where(c=>!c.Success).Select(c=>c.Host+": "+c.Detail));}

        /// <summary>
        /// Starts the engine, gives it 600 ms, then runs the checks and confirms the engine
        /// survived them. Success leaves the engine running for the caller to stop; any exception,
        /// including cancellation, stops it first.
        /// </summary>
        async Task<DpiCheck[]> TryProfile(string arguments,string label,Preferences settings,CancellationToken token){
                token.ThrowIfCancellationRequested();
                ProcessStartInfo start=new ProcessStartInfo(Path.Combine(DpiEngine.DirectoryPath,"winws.exe"),arguments){WorkingDirectory=DpiEngine.DirectoryPath,UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
                // Clearing the buffer makes the tail show only this run's output.
                lock(outputLock)output.Clear();
                process=new Process{StartInfo=start};
                process.OutputDataReceived+=Capture;process.ErrorDataReceived+=Capture;
                try{
                    process.Start();job=new ChildJob(process);
                    // Asynchronous reading may begin only after Start, and it is needed for
                    // Capture to receive lines.
                    process.BeginOutputReadLine();process.BeginErrorReadLine();
                    await Task.Delay(600,token).ConfigureAwait(false);
                    // WaitForExit makes ExitCode readable and lets the buffered output arrive
                    // before the tail is built.
                    if(!Alive){process.WaitForExit();throw new InvalidOperationException("Движок DPI не запустился (код "+process.ExitCode+"). "+OutputTail());}
                    DpiCheck[] checks=await Check(settings,token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();AppLog.Write("DPI",label+": "+string.Join("; ",checks.Select(c=>c.Host+": "+c.Detail)));
                    if(!Alive)throw new InvalidOperationException("Движок DPI остановился во время проверки. "+OutputTail());
                    // Engine output is logged only when some check failed.
                    if(checks.Any(c=>!c.Success))AppLog.Write("DPI / winws",OutputTail());
                    return checks;
                }catch{StopProcess();throw;}
        }

        /// <summary>
        /// The fixed order in which auto mode tries strategies; "auto" itself is never included.
        /// </summary>
        internal static string[] StrategiesForAuto(){return new[]{"fake-auto","fake-alt","hostsplit","disorder","overlap","fake","split"};}

        internal static Task<DpiCheck[]> Check(Preferences settings,CancellationToken token){return DpiProbe.Check(settings,token,true);}
        /// <summary>
        /// The job is disposed before the kill, followed by a wait of up to 2 s. Fields are nulled
        /// in finally, so a second call returns at once.
        /// </summary>
        void StopProcess(){
            if(job!=null){job.Dispose();job=null;}
            if(process==null)return;
            try{if(!process.HasExited){process.Kill();process.WaitForExit(2000);}}
            catch(InvalidOperationException){}
            finally{process.Dispose();process=null;}
        }
        /// <summary>
        /// Deletes each recorded file, then the directory. IOException is ignored, so a file that
        /// fails to delete leaves the non-recursive directory delete failing as well.
        /// </summary>
        public void Dispose() {
            StopProcess();
            if(sessionDirectory!=null){foreach(string file in sessionFiles){ try{File.Delete(file);}catch(IOException){} }try{Directory.Delete(sessionDirectory);}catch(IOException){}sessionDirectory=null;sessionFiles.Clear();}
        }
    }
}
