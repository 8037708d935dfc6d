/*
 * Runs a local SOCKS5 UDP proxy that sends each game datagram over one or both of two encrypted
 * paths to the same exit, chosen per packet from live path health and the chosen protection mode.
 * Start checks the routes, opens both Path loops and tests game UDP through each path alone before
 * it returns. Datagrams go Association → Send → SendGameData → Path.Send; replies come back
 * through Path's receive loop → Receive → Association.Reply. The gate lock guards the shared flow
 * table, counters and metrics; each Path's io lock guards only its channel. Dispose saves the
 * match report, then tears down the paths, clients and probes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
    /// <summary>
    /// One instance serves one boost session and has one lifetime: construct through Start, then
    /// Dispose. It is never restarted.
    /// </summary>
    sealed class BoostMultipath:IDisposable {
        internal int Port{get;private set;}
        internal string Password{get{return password;}}
        internal BoostEndpoint Primary{get;private set;}
        internal BoostEndpoint Secondary{get;private set;}
        /// <summary>
        /// A path counts as healthy when it is not paused and its last ping answer came within 5
        /// seconds. Start waits for this count to reach 2.
        /// </summary>
        internal int HealthyPaths{get{lock(gate)return paths.Count(p=>p!=null&&!p.Paused&&DateTime.UtcNow-p.Ack<TimeSpan.FromSeconds(5));}}
        /// <summary>
        /// Anonymous status snapshot. The packet and duplicate counters are read atomically because
        /// other threads increment them outside the gate lock.
        /// </summary>
        internal object PublicView(){return new{enabled=true,healthy=HealthyPaths,primary=Primary.Id,secondary=Secondary.Id,packets=Interlocked.Read(ref protectedPackets),duplicates=Interlocked.Read(ref duplicates),quality=QualityView()};}
        readonly object gate=new object();
        readonly CancellationTokenSource stop=new CancellationTokenSource();
        /// <summary>
        /// Random 16-byte session id. It goes into every outgoing frame, and incoming frames whose
        /// session differs are dropped.
        /// </summary>
        readonly byte[]session=Guid.NewGuid().ToByteArray();
        readonly TcpListener listener=new TcpListener(IPAddress.Loopback,0);
        readonly HashSet<TcpClient> controls=new HashSet<TcpClient>();
        readonly HashSet<Association> associations=new HashSet<Association>();
        /// <summary>
        /// Flows are keyed by an id from nextFlow. Lookup in Send scans the values by owner, source
        /// and destination, so this key exists only for routing replies back by frame.Flow.
        /// </summary>
        readonly Dictionary<ulong,Flow> flows=new Dictionary<ulong,Flow>();
        const int MaxAssociations=128,MaxFlows=128;
        /// <summary>
        /// Decoded from the primary's MultipathKey. Start only accepts candidates with the same
        /// key, so one key serves both paths.
        /// </summary>
        readonly byte[]key;
        readonly Path[] paths=new Path[2];
        readonly string password=Guid.NewGuid().ToString("N");
        /// <summary>
        /// Replaced with a new instance on every BeginGame, so download arrival statistics cover
        /// one game segment.
        /// </summary>
        ArrivalCounters arrivals=new ArrivalCounters();
        /// <summary>
        /// Upload wire bytes per path index. Path.Send adds to these only for kinds 3 and 8 and
        /// only while recording.
        /// </summary>
        readonly long[]wire=new long[2];
        /// <summary>
        /// Latest exit counters from a metrics frame. An 89-byte payload fills all 11 slots and a
        /// 73-byte payload fills the first 9. baseExit holds a snapshot so reports show deltas.
        /// </summary>
        readonly ulong[]exitStats=new ulong[11];
        ulong[]baseExit=new ulong[11];
        string protection = "adaptive";
        AutoRouteProbes probes;
        /// <summary>
        /// extra collects bytes sent beyond the first copy: the second copy of a packet sent on
        /// both paths, and parity packets. policySequence numbers outgoing policy frames, and
        /// metrics frames are only accepted up to that number.
        /// </summary>
        long nextFlow,protectedPackets,duplicates,extra,downLogical,downRepaired,policySequence;
        /// <summary>
        /// assemblies counts in-progress fragment reassemblies across all flows. It is capped at
        /// 128 in Receive and must be adjusted whenever a flow's Fragments shrink.
        /// </summary>
        int assemblies;ulong lastMetrics;bool disposed,savedSegment,exitDetailed;volatile bool recording;
        DateTime started,metricsTime;
        AutoRouteProbes reserveProbes;
        string mobileAdapter,gameLabel;
        /// <summary>
        /// mobileHalf is the byte budget for the reserve path. Start sets it to
        /// BoostReserveMiB×524288, which is half the configured MiB, so 100 MiB gives 52,428,800
        /// bytes. Path.Send refuses frames on path 1 once mobileSent would pass it.
        /// </summary>
        long mobileSent,mobileReceived,mobileHalf,seenReserveSamples;
        /// <summary>
        /// protectUntil is a deadline on the PacketPairs.Now clock. While it is in the future, Mask
        /// sends on both paths in non-FEC modes. Each trigger pushes it 6000 ahead.
        /// </summary>
        bool onMobile;long protectUntil;

        /// <summary>
        /// A port of 0 keeps the listener on a system-chosen loopback port. A given password
        /// replaces the random one.
        /// </summary>
        BoostMultipath(BoostEndpoint primary,int port=0,string proxyPassword=null){Primary=primary;key=Convert.FromBase64String(primary.MultipathKey);if(port>0)listener=new TcpListener(IPAddress.Loopback,port);if(proxyPassword!=null)password=proxyPassword;}
        internal static Task<BoostMultipath> StartOptional(BoostConfiguration config,string route,CancellationToken token){return StartOptional(t=>Start(config,route,t),token);}
        /// <summary>
        /// Runs prepare under a 30-second deadline linked to the caller's token. Cancellation by
        /// the caller always propagates. Failures of the listed kinds, including the deadline
        /// firing, yield null, so the caller can continue without multipath. Any other exception is
        /// rethrown.
        /// </summary>
        internal static async Task<BoostMultipath> StartOptional(Func<CancellationToken,Task<BoostMultipath>> prepare,CancellationToken token){
            token.ThrowIfCancellationRequested();
            using(CancellationTokenSource startDeadline=CancellationTokenSource.CreateLinkedTokenSource(token)){
                startDeadline.CancelAfter(30000);
                try{return await prepare(startDeadline.Token);}catch(Exception ex){token.ThrowIfCancellationRequested();if(!(ex is InvalidOperationException||ex is IOException||ex is SocketException||ex is OperationCanceledException||ex is AggregateException))throw;return null;}
            }
        }
        internal static async Task<BoostMultipath> Start(BoostConfiguration config,string route,CancellationToken token,Preferences options=null,string primaryAdapter=null,int port=0,string proxyPassword=null){
            BoostEndpoint primary=config.Endpoint(route);if(primary==null||!primary.MultipathReady)throw new InvalidOperationException("На этом выходе Мультисвап пока недоступен.");
            var result=new BoostMultipath(primary,port,proxyPassword);
            try{
                // Candidates must share the primary's exit and multipath key, so either path
                // reaches the same exit and frames decode there.
                BoostEndpoint[] candidates=config.Endpoints.Where(e=>e.Ready&&e.MultipathReady&&AutoRoutePicker.Exit(e)==AutoRoutePicker.Exit(primary)&&e.MultipathKey==primary.MultipathKey).ToArray();
                options=options??new Preferences();
                result.protection=options.BoostProtection;
                // The report label is the first Steam game's title (its id if the library lacks it),
                // as BeginGame sets it, else the first application's file name without extension,
                // else an empty string.
                result.gameLabel=options.BoostSteamGames.Select(id=>SteamLibrary.Read().Where(g=>g.Id==id).Select(g=>g.Title).FirstOrDefault()??id).FirstOrDefault()??System.IO.Path.GetFileNameWithoutExtension(options.BoostApplications.FirstOrDefault()??"");
                if(!string.IsNullOrEmpty(options.BoostReserveAdapter)){
                    DirectLatency.Adapter[]adapters=await Task.Run(()=>DirectLatency.Adapters(),token);
                    // usable is any adapter other than the reserve one. It becomes the primary
                    // adapter unless the caller passed one. If the reserve name is not found among
                    // the adapters, mobile mode stays off and the second-host check below applies.
                    var usable=adapters.FirstOrDefault(a=>a.Name!=options.BoostReserveAdapter);
                    if(usable!=null&&adapters.Any(a=>a.Name==options.BoostReserveAdapter)){primaryAdapter=primaryAdapter??usable.Name;result.mobileAdapter=options.BoostReserveAdapter;result.mobileHalf=options.BoostReserveMiB*524288L;}
                    if(usable==null)throw new InvalidOperationException("Основное подключение недоступно для запуска мобильного резерва.");
                }
                if(result.mobileAdapter==null&&!candidates.Any(e=>e.Host!=primary.Host))throw new InvalidOperationException("Для этого выхода нет второго пути.");
                // In mobile mode both paths target the primary endpoint. They differ only by
                // adapter, since path 1 uses reserveProbes opened on the mobile adapter.
                if(result.mobileAdapter!=null)candidates=new[]{primary};
                result.probes=await AutoRouteProbes.Open(candidates,token,primaryAdapter);
                // A probe that throws becomes an empty sample for that endpoint, unless the token
                // was cancelled. One failing candidate therefore does not abort the whole
                // measurement.
                BoostPathSample[]samples=await Task.WhenAll(candidates.Select(async e=>{try{return await result.probes.Measure(e,5,1000,40,token);}catch{token.ThrowIfCancellationRequested();return BoostPathSample.From(e.Id,new List<double>(),5);}}));
                if(!samples.Any(s=>s.Id==primary.Id&&s.Usable))throw new InvalidOperationException("Основной путь не прошёл проверку. Выберите другой маршрут.");
                // The secondary is the usable sample with the lowest Cost whose host differs from
                // the primary's.
                result.Secondary=samples.Where(s=>s.Usable&&candidates.First(e=>e.Id==s.Id).Host!=primary.Host)
                    .OrderBy(s=>s.Cost).Select(s=>candidates.First(e=>e.Id==s.Id)).FirstOrDefault();
                if(result.mobileAdapter!=null){
                    result.Secondary=primary;result.reserveProbes=await AutoRouteProbes.Open(new[]{primary},token,result.mobileAdapter);}
                if(result.Secondary==null)throw new InvalidOperationException("Второй путь не ответил. Выберите другой выход или отключите Мультисвап.");
                for(int i=0;i<2;i++){
                    if(i==1&&result.mobileAdapter!=null){
                        // The mobile path needs the budget to be acknowledged, and Negotiated
                        // turns true only after a metrics frame arrives on path 0. This waits up
                        // to 40×100 ms = 4 s.
                        for(int retry=0;retry<40&&!result.Negotiated;retry++)await Task.Delay(100,token);
                        if(!result.Negotiated)throw new InvalidOperationException("Выход пока не поддерживает лимит мобильного резерва.");
                    }
                    // Path index 0 always targets the primary. Index 1 targets the secondary
                    // through reserveProbes in mobile mode, else through the shared probes.
                    AutoRouteProbes probe=i==1&&result.reserveProbes!=null?result.reserveProbes:result.probes;BoostEndpoint endpoint=i==0?primary:result.Secondary;var path=new Path(result,(byte)i,probe.SocksPort(endpoint.Id),probe.SocksPassword);result.paths[i]=path;path.Start();
                }
                // Polls up to 80×100 ms = 8 s for both paths to answer pings.
                for(int i=0;i<80&&result.HealthyPaths<2;i++){token.ThrowIfCancellationRequested();await Task.Delay(100,token);}
                if(result.HealthyPaths!=2)throw new InvalidOperationException("Не удалось подтвердить оба канала. Игра не запускалась.");
                // The listener starts only after both paths are confirmed, so the UDP test below
                // can reach it.
                result.listener.Start(128);result.Port=((IPEndPoint)result.listener.LocalEndpoint).Port;result.Accept();
                for(int i=0;i<2;i++){
                    // Pausing the other path forces all test traffic through path i. If
                    // negotiated, a policy is sent first so the exit learns the new mask. The
                    // finally block always unpauses, even when the test throws.
                    result.paths[1-i].Paused=true;
                    try{if(result.Negotiated)result.SendPolicy(result.paths[i]);bool ok=await NetworkChecks.UdpThroughSocks(result.Port,result.Password,token);if(!ok)throw new InvalidOperationException("Один из двух путей не пропускает игровой UDP. Выберите другой выход или обычный BOOST.");}
                    finally{result.paths[1-i].Paused=false;}
                }
                // Recording starts only now, so the started time and packet counters leave out the
                // startup tests.
                lock(result.gate){result.started=DateTime.UtcNow;result.recording=true;Interlocked.Exchange(ref result.protectedPackets,0);}
                // Any failure after construction disposes the instance, which stops the path loops
                // and probes before the exception reaches the caller.
                result.MonitorTransport();return result;
            }catch{result.Dispose();throw;}
        }
        /// <summary>
        /// Builds the settings for a SOCKS5 client pointed at this proxy, with the fixed user name
        /// Serve checks and the session password.
        /// </summary>
        internal Dictionary<string,object>Outbound(){
            return Json.Obj("type","socks","tag","boost-dual-worker","server","127.0.0.1","server_port",Port,"version","5","username","velsafen","password",password);
        }
        void MonitorTransport(){
            // Every 2 seconds, asks the probes (reserve first, if present) to recover their
            // transport. After a failure the next check waits 10 seconds. The loop ends when stop
            // is cancelled, including while it is waiting.
            Task.Run(async()=>{while(!stop.IsCancellationRequested){int pause=2000;try{if(reserveProbes!=null)await reserveProbes.RecoverIfNeeded(stop.Token);if(await probes.RecoverIfNeeded(stop.Token))AppLog.Write("BOOST","Транспорт Мультисвапа восстановлен. Каналы переподключаются.");}catch(OperationCanceledException){if(stop.IsCancellationRequested)break;pause=10000;}catch{if(stop.IsCancellationRequested)break;pause=10000;AppLog.Write("BOOST","Не удалось восстановить транспорт Мультисвапа. Повторим проверку.");ErrorReports.Record("connection");}
                try{await Task.Delay(pause,stop.Token);}catch(OperationCanceledException){break;}}});
        }
        /// <summary>
        /// Re-sends policy on every path because the mask sent to the exit depends on which path is
        /// paused.
        /// </summary>
        internal void PausePathForTest(int index,bool paused){lock(gate)paths[index].Paused=paused;foreach(Path path in paths)if(path!=null)SendPolicy(path);}
        void Accept(){
            // Accepts control connections until stop is cancelled. At most 128 are open at once,
            // and extra clients are closed right away. Serve runs without being awaited, and it
            // removes its client from controls when it ends.
            Task.Run(async()=>{while(!stop.IsCancellationRequested){TcpClient client=null;try{client=await listener.AcceptTcpClientAsync().ConfigureAwait(false);bool full;lock(gate){if(disposed){client.Close();break;}full=controls.Count>=MaxAssociations;if(!full)controls.Add(client);}if(full){client.Close();AppLog.Write("BOOST","Мультисвап: достигнут предел одновременных UDP-подключений (128).");continue;}_=Serve(client);}catch{if(client!=null)client.Close();if(stop.IsCancellationRequested)break;}}});
        }
        static async Task<byte[]> ReadControl(NetworkStream stream,int length,CancellationToken token){
            // Reads exactly length bytes. If the peer closes early, it throws, and Serve's
            // catch-all ends the handshake.
            byte[]result=new byte[length];int offset=0;while(offset<length){int read=await stream.ReadAsync(result,offset,length-offset,token).ConfigureAwait(false);if(read==0)throw new IOException("SOCKS connection closed");offset+=read;}return result;
        }
        /// <summary>
        /// Implements the SOCKS5 UDP ASSOCIATE handshake with username/password authentication. A
        /// UDP association stays alive only as long as this TCP connection stays open.
        /// </summary>
        async Task Serve(TcpClient client){
            Association association=null;
            try{
                using(CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token)){
                    // Cancelling the deadline closes the client, which breaks any pending read.
                    // This is how the 5-second handshake limit and Dispose end the connection.
                    using(deadline.Token.Register(client.Close)){
                deadline.CancelAfter(5000);CancellationToken token=deadline.Token;
                client.NoDelay=true;NetworkStream stream=client.GetStream();
                byte[]head=await ReadControl(stream,2,token);if(head[0]!=5||head[1]==0)return;byte[]methods=await ReadControl(stream,head[1],token);
                // Method 2 is username/password. Without it the reply is 255, meaning no
                // acceptable method, per SOCKS5.
                if(!methods.Contains((byte)2)){await stream.WriteAsync(new byte[]{5,255},0,2,token);return;}
                await stream.WriteAsync(new byte[]{5,2},0,2,token);byte[]auth=await ReadControl(stream,2,token);if(auth[0]!=1)return;
                string user=Encoding.UTF8.GetString(await ReadControl(stream,auth[1],token));byte[]passLength=await ReadControl(stream,1,token);byte[]pass=await ReadControl(stream,passLength[0],token);
                bool allowed=user=="velsafen"&&MultipathWire.Equal(pass,Encoding.UTF8.GetBytes(this.password));await stream.WriteAsync(new byte[]{1,(byte)(allowed?0:1)},0,2,token);if(!allowed)return;
                // Only version 5, command 3 (UDP ASSOCIATE) with an IPv4 address is served.
                // Anything else gets reply code 7, command not supported.
                byte[]request=await ReadControl(stream,4,token);if(request[0]!=5||request[1]!=3||request[2]!=0||request[3]!=1){await stream.WriteAsync(new byte[]{5,7,0,1,127,0,0,1,0,0},0,10,token);return;}
                byte[]target=await ReadControl(stream,6,token);IPAddress address=new IPAddress(target.Take(4).ToArray());
                if(!(address.Equals(IPAddress.Any)||IPAddress.IsLoopback(address)))return;
                association=new Association(this,target[4]*256+target[5]);lock(gate){if(disposed)return;associations.Add(association);}
                int port=association.Port;byte[]reply={5,0,0,1,127,0,0,1,0,0};reply[8]=(byte)(port>>8);reply[9]=(byte)port;
                // Once the association is running, the handshake deadline is lifted. The
                // connection then lives until the client closes it or stop is cancelled.
                await stream.WriteAsync(reply,0,reply.Length,token);association.Start();deadline.CancelAfter(Timeout.Infinite);
                // Reads and discards bytes until the client closes the TCP connection.
                byte[]status=new byte[1];while(await stream.ReadAsync(status,0,1,token).ConfigureAwait(false)!=0){}
                    }}
            }catch{}finally{
                // Removes the association and every flow it owned. The assemblies counter is
                // lowered by each removed flow's pending fragments to keep the global count
                // correct.
                if(association!=null){bool locked=false;try{Monitor.Enter(gate,ref locked);associations.Remove(association);foreach(var entry in flows.Where(p=>p.Value.Owner==association).ToArray()){assemblies-=entry.Value.Fragments.Count;flows.Remove(entry.Key);}}finally{if(locked)Monitor.Exit(gate);}association.Dispose();}
                bool sessionLocked=false;try{Monitor.Enter(gate,ref sessionLocked);controls.Remove(client);}finally{if(sessionLocked)Monitor.Exit(gate);}
                client.Close();
            }
        }
        sealed class Association:IDisposable{
            /// <summary>
            /// Bound to a random loopback port, which Serve reports to the client.
            /// </summary>
            readonly UdpClient socket=new UdpClient(new IPEndPoint(IPAddress.Loopback,0));
            readonly BoostMultipath owner;int expected;IPEndPoint peer;volatile bool disposed;
            internal int Port{get{return((IPEndPoint)socket.Client.LocalEndPoint).Port;}}
            internal Association(BoostMultipath owner,int expected){this.owner=owner;this.expected=expected;}
            internal void Start(){
                // Accepts datagrams only from loopback and, once known, only from the expected
                // port. The first accepted sender is locked in as peer, so later senders from
                // other endpoints are ignored. Socket errors other than timeouts end the loop.
                Task.Run(async()=>{while(!owner.stop.IsCancellationRequested&&!disposed){try{UdpReceiveResult result=await socket.ReceiveAsync().ConfigureAwait(false);IPEndPoint remote=result.RemoteEndPoint;if(!IPAddress.IsLoopback(remote.Address)||(expected!=0&&remote.Port!=expected)||(peer!=null&&!peer.Equals(remote)))continue;peer=remote;expected=remote.Port;owner.Send(this,remote,result.Buffer);}catch(SocketException ex){if(ex.SocketErrorCode!=SocketError.TimedOut&&ex.SocketErrorCode!=SocketError.WouldBlock)break;}catch(ObjectDisposedException){break;}}});
            }
            internal void Reply(byte[]data,IPEndPoint endpoint){
                // Send failures are swallowed, so a reply to a closed client is dropped.
                try{socket.Send(data,data.Length,endpoint);}catch(SocketException){}catch(ObjectDisposedException){}
            }
            public void Dispose(){disposed=true;socket.Close();}
        }
        void Send(Association association,IPEndPoint source,byte[]datagram){
            // Requires the SOCKS5 UDP header: two reserved zero bytes and fragment number 0, since
            // fragmented SOCKS datagrams are not accepted. The 10-byte minimum fits an IPv4
            // header.
            if(datagram.Length<10||datagram[0]!=0||datagram[1]!=0||datagram[2]!=0)return;
            // address starts at the address type byte and still includes the payload.
            // addressLength covers only the address and port, so the remainder is the payload
            // length.
            byte[]address=datagram.Skip(3).ToArray();int addressLength=MultipathWire.AddressLength(address);
            if(!MultipathWire.PublicTarget(address)||address.Length-addressLength>65507)return;
            string destination=Convert.ToBase64String(address,0,addressLength);Flow flow;ulong seq;
            lock(gate){
                if(disposed||!associations.Contains(association))return;
                // A flow is one client source sending to one destination within one association.
                flow=flows.Values.FirstOrDefault(f=>f.Owner==association&&f.Source.Equals(source)&&f.Destination==destination);
                // When 128 flows exist, datagrams for new destinations are dropped until Sweep or
                // Serve frees some.
                if(flow==null){if(flows.Count>=MaxFlows)return;flow=new Flow{Id=(ulong)Interlocked.Increment(ref nextFlow),Owner=association,Source=source,Address=address.Take(addressLength).ToArray(),Destination=destination};flows.Add(flow.Id,flow);}
                // Sequence numbers start at 1 per flow. They are assigned under the lock so two
                // concurrent datagrams never share one.
                flow.Last=DateTime.UtcNow;seq=++flow.Sent;
            }
            // The body is everything from the address type onward, so the exit receives the target
            // address along with the payload.
            SendGameData(flow,seq,address);
            if(recording)Interlocked.Increment(ref protectedPackets);
        }
        void Receive(MultipathFrame frame){
            // Kind 7 carries exit metrics. Only kinds 4 and 8 with a non-zero flow are data, and
            // frames for unknown or swept flows are dropped.
            if(frame.Kind==7){ReceiveMetrics(frame);return;}
            if((frame.Kind!=4&&frame.Kind!=8)||frame.Flow==0)return;Flow flow;
            lock(gate){
                if(disposed||!flows.TryGetValue(frame.Flow,out flow))return;
                // Kind 8 frames are parity, used only in FEC mode. A decoder may return a rebuilt
                // missing packet, which RepairReply delivers.
                if(frame.Kind==8){if(FecEnabled&&frame.Count==1)RepairReply(flow,flow.Decoder.Add(frame.Sequence,frame.Payload,true,PacketPairs.Now));return;}
                // Arrivals are recorded before the duplicate check, so the counters see both
                // copies of a packet. The last argument marks adaptive probe packets, every 16th
                // sequence while only path 0 is in use, which matches the sampling in
                // SendGameData.
                if(recording&&frame.Count==1){arrivals.Observe(frame.Flow,frame.Sequence,frame.Path,flow.Received.Contains(frame.Sequence),PacketPairs.Now,protection=="adaptive"&&mobileAdapter==null&&frame.Sequence%16==0&&Mask()==1);}
                if(flow.Received.Contains(frame.Sequence)){Interlocked.Increment(ref duplicates);return;}
                byte[]payload=frame.Payload;
                if(frame.Count>1){
                    MultipathAssembly assembly;
                    if(!flow.Fragments.TryGetValue(frame.Sequence,out assembly)){
                        // At most 4 reassemblies per flow and 128 in total. Fragments beyond that
                        // are dropped, and the packet is lost unless its other copy arrives whole.
                        if(flow.Fragments.Count>=4||assemblies>=128)return;
                        assembly=new MultipathAssembly(frame.Count);flow.Fragments[frame.Sequence]=assembly;assemblies++;
                    }
                    // Add returns null until all frame.Count fragments are present. The entry is
                    // then freed and the counter lowered.
                    payload=assembly.Add(frame);if(payload==null)return;flow.Fragments.Remove(frame.Sequence);assemblies--;
                }
                // Received.Accept marks the sequence as seen. A second copy, or one outside the
                // window, is dropped here.
                if(payload.Length>65507||!flow.Received.Accept(frame.Sequence))return;flow.Last=DateTime.UtcNow;
                // In adaptive mode, a gap reported by Gaps opens a protection window, so the next
                // 6000 ticks of uploads go over both paths.
                if(recording){downLogical++;if(protection=="adaptive"&&mobileAdapter==null&&flow.Gaps.Observe(frame.Sequence,PacketPairs.Now))protectUntil=PacketPairs.Now+6000;}
                // Rebuilds the SOCKS5 UDP header: three zero bytes, the flow's stored target
                // address, then the payload.
                byte[]reply=new byte[3].Concat(flow.Address).Concat(payload).ToArray();flow.Owner.Reply(reply,flow.Source);
                // Feeds the delivered packet to the decoder, which may now rebuild an earlier
                // missing packet from stored parity.
                if(FecEnabled&&frame.Count==1)RepairReply(flow,flow.Decoder.Add(frame.Sequence,payload,false,PacketPairs.Now));
            }
        }
        sealed class Flow{
            public ulong Id;
            public ulong Sent;
            public Association Owner;
            public IPEndPoint Source;
            public string Destination;
            public byte[]Address;
            public DateTime Last;
            public readonly PacketPairs Encoder=new PacketPairs();
            public readonly PacketPairs Decoder=new PacketPairs();
            public readonly SequenceGaps Gaps=new SequenceGaps();
            public readonly MultipathWindow Received=new MultipathWindow();
            public readonly Dictionary<ulong,MultipathAssembly> Fragments=new Dictionary<ulong,MultipathAssembly>();
        }
        /// <summary>
        /// Called about once a second from path 0's ping loop. Drops fragment assemblies older than
        /// 3 seconds and flows idle for 90 seconds, keeping assemblies equal to the number of
        /// pending fragments.
        /// </summary>
        void Sweep(){
            lock(gate){
            DateTime now=DateTime.UtcNow;
            foreach(Flow flow in flows.Values.ToArray()){
                foreach(var item in flow.Fragments.Where(p=>now-p.Value.Created>TimeSpan.FromSeconds(3)).ToArray()){flow.Fragments.Remove(item.Key);assemblies--;}
                if(now-flow.Last>TimeSpan.FromSeconds(90)){assemblies-=flow.Fragments.Count;flows.Remove(flow.Id);}
            }
            }
        }
        public void Dispose(){
            // The disposed flag makes this run once. FinishGame runs before recording is cleared
            // so the last segment's report is saved.
            lock(gate){if(disposed)return;disposed=true;FinishGame();recording=false;}
            // A kind-5 frame goes out on each path while the channels are still open, before stop
            // makes the path loops close them.
            foreach(Path path in paths)if(path!=null)path.Send(5,0,0,new byte[0]);
            stop.Cancel();listener.Stop();
            foreach(Path path in paths)if(path!=null)path.Close();
            lock(gate){
                foreach(TcpClient client in controls.ToArray())client.Close();
                foreach(Association association in associations.ToArray())association.Dispose();
                flows.Clear();
            }
            // Probes are disposed last because the path channels go through the probes' SOCKS
            // ports.
            if(probes!=null)probes.Dispose();if(reserveProbes!=null)reserveProbes.Dispose();
        }
        sealed class Path{
            readonly BoostMultipath owner;readonly byte index;readonly int port;readonly string password;
            readonly object io=new object();
            internal readonly PathHealth Health=new PathHealth();
            /// <summary>
            /// hello is the sequence of the last ping sent and answered is the last one answered.
            /// If they differ when the next ping is due, a timeout is counted. Clock times the
            /// round trip.
            /// </summary>
            MultipathChannel channel;ulong hello,answered;internal readonly Stopwatch Clock=new Stopwatch();
            internal volatile bool Paused;
            /// <summary>
            /// Time of the last ping answer. It is written and read under the owner's gate.
            /// DateTime.MinValue means no answer yet.
            /// </summary>
            internal DateTime Ack=DateTime.MinValue;
            internal Path(BoostMultipath owner,byte index,int port,string password){this.owner=owner;this.index=index;this.port=port;this.password=password;}
            /// <summary>
            /// Keeps a channel open until stop is cancelled, reconnecting 300 ms after any socket
            /// error or stall.
            /// </summary>
            internal void Start(){
                Task.Run(()=>{
                    while(!owner.stop.IsCancellationRequested){
                        try{
                            MultipathChannel opened=new MultipathChannel(port,password,19120);
                            lock(io){if(owner.stop.IsCancellationRequested){opened.Dispose();break;}channel=opened;}
                            DateTime opened_at=DateTime.UtcNow;DateTime nextPing=DateTime.MinValue;
                            while(!owner.stop.IsCancellationRequested){
                                DateTime now=DateTime.UtcNow;
                                // Once a second, this counts a timeout if the previous ping went
                                // unanswered, sends ping kind 1 with the next hello, and re-sends
                                // policy. Path 0 also runs Sweep.
                                if(now>=nextPing){lock(owner.gate){if(hello!=answered)Health.Timeout();Health.Pings++;Clock.Restart();}Send(1,0,hello+=1,new byte[0]);owner.SendPolicy(this);nextPing=now.AddSeconds(1);if(index==0)owner.Sweep();}
                                byte[]data=opened.Receive();
                                // While paused, frames are read but discarded, so a paused path
                                // delivers nothing and its pings go unanswered.
                                if(data!=null&&!Paused){
                                    MultipathFrame frame=MultipathWire.Decode(owner.key,data);
                                    // A frame must decode with the shared key, carry this path's
                                    // index and match the session, or it is ignored.
                                    if(frame!=null&&frame.Path==index&&MultipathWire.Equal(frame.Session,owner.session)){
                                        if(index==1&&owner.mobileAdapter!=null)Interlocked.Add(ref owner.mobileReceived,data.Length);
                                        // Only an empty, unfragmented kind-2 frame echoing the
                                        // current hello counts as a ping answer, and each hello
                                        // counts once. Every other frame goes to owner.Receive.
                                        if(frame.Kind==2&&frame.Flow==0&&frame.Count==1&&frame.Index==0&&frame.Payload.Length==0&&frame.Sequence==hello&&answered!=hello){
                                            lock(owner.gate){Ack=DateTime.UtcNow;answered=hello;Health.Reply(Clock.Elapsed.TotalMilliseconds);}
                                        }else owner.Receive(frame);
                                    }
                                }
                                DateTime acknowledged;lock(owner.gate)acknowledged=Ack;
                                // After a 10-second grace period from opening, 8 seconds without a
                                // ping answer breaks out and reopens the channel.
                                if(now-opened_at>TimeSpan.FromSeconds(10)&&now-acknowledged>TimeSpan.FromSeconds(8))break;
                            }
                        }catch(SocketException){}catch(IOException){}catch(ObjectDisposedException){}catch(AggregateException){}finally{Close();}
                        if(owner.stop.Token.WaitHandle.WaitOne(300))break;
                    }
                });
            }
            /// <summary>
            /// Returns false when paused, not connected, over the mobile budget, or failing.
            /// SendGameData relies on this to count extra copies only when both sends succeed.
            /// </summary>
            internal bool Send(byte kind,ulong flow,ulong seq,byte[]payload){
                if(Paused)return false;
                int wireLength=BoostMultipath.WireSize(payload);
                // The budget is checked and charged before sending, under io, so concurrent sends
                // cannot both pass the last bytes. A charged frame stays counted even if the send
                // then fails.
                lock(io){if(channel==null)return false;if(index==1&&owner.mobileAdapter!=null){if(owner.mobileSent+wireLength>owner.mobileHalf)return false;owner.mobileSent+=wireLength;}
                try{
                    foreach(byte[]encoded in MultipathWire.Encode(owner.key,kind,index,owner.session,flow,seq,payload))channel.Send(encoded);
                    if(owner.recording){if(kind==3||kind==8)Interlocked.Add(ref owner.wire[index],wireLength);}
                    return true;
                }catch(SocketException){}catch(ObjectDisposedException){}return false;}
            }
            internal void Close(){lock(io){if(channel!=null){channel.Dispose();channel=null;}}}
        }
        /// <summary>
        /// Estimates the encoded size as the body plus 58 per started 1000-byte chunk, with at
        /// least one chunk. A 1500-byte body counts 1500+2×58 = 1616, and an empty body counts 58.
        /// </summary>
        static int WireSize(byte[]body){return body.Length+Math.Max(1,(body.Length+999)/1000)*58;}
        /// <summary>
        /// Returns which paths carry data: bit 1 is path 0, bit 2 is path 1, and 3 means both. A
        /// paused path forces the other, and both are used before recording begins.
        /// </summary>
        int Mask(){if(paths[0]!=null&&paths[0].Paused)return 2;if(paths[1]!=null&&paths[1].Paused)return 1;if(!recording)return 3;
            // Path 0 counts as fresh with an answer within 1.9 seconds, and path 1 within 4
            // seconds.
            DateTime now=DateTime.UtcNow;bool first=paths[0]!=null&&now-paths[0].Ack<TimeSpan.FromMilliseconds(1900),second=paths[1]!=null&&now-paths[1].Ack<TimeSpan.FromSeconds(4);
            // In mobile mode data goes on exactly one path. PathHealth.UseMobile decides from the
            // previous choice, freshness, path 0 stability and whether budget remains.
            if(mobileAdapter!=null){bool swapAllowed=Interlocked.Read(ref mobileSent)<mobileHalf;onMobile=PathHealth.UseMobile(onMobile,first,second,paths[0].Health.Stable,swapAllowed);return onMobile?2:1;}
            if(!Negotiated||protection=="duplicate")return 3;
            // Path 1 alone is used only when path 0 is stale and path 1 fresh. Path 0 alone is
            // used when path 1 is stale. Both are used when path 0 is unstable or a protection
            // window is open, unless FEC covers losses.
            if(!first&&second)return 2;if(!second)return 1;if(!FecEnabled&&(!paths[0].Health.Stable||PacketPairs.Now<protectUntil))return 3;return 1;
        }
        void SendPolicy(Path path){
            byte[]body=new byte[6];body[0]=1;int flags;
            // New reserve-win samples open a protection window before the mask is computed. Flags
            // hold the mask in bits 3–4; bit 0 is any mode but duplicate; bit 1 is FEC; bit 5 is
            // mobile, with the budget written at offset 2; bit 6 is recording.
            lock(gate){arrivals.Expire(PacketPairs.Now);if(arrivals.ReserveSamples>seenReserveSamples){seenReserveSamples=arrivals.ReserveSamples;protectUntil=PacketPairs.Now+6000;}flags=Mask()<<3;if(protection!="duplicate")flags|=1;if(protection=="fec"&&mobileAdapter==null)flags|=2;if(mobileAdapter!=null){flags|=32;MultipathWire.Put(body,2,(ulong)mobileHalf,4);}if(recording)flags|=64;body[1]=(byte)flags;}
            // Each policy carries a new sequence. The exit echoes it in metrics, which is how
            // ReceiveMetrics and FinalSample tell fresh metrics from old ones.
            path.Send(6,0,(ulong)Interlocked.Increment(ref policySequence),body);
        }
        void SendGameData(Flow flow,ulong seq,byte[]body){
            int mask;RepairPacket repair=null;
            // Parity is produced only while recording, in FEC mode and on path 0 alone, since the
            // encoder's output goes to path 1.
            lock(gate){mask=Mask();if(recording&&FecEnabled&&mask==1)repair=flow.Encoder.Add(seq,body,false,PacketPairs.Now);}
            // Adaptive probe: every 16th small packet also goes on path 1, so arrivals can compare
            // the paths while only one is in use.
            if(mask==1&&protection=="adaptive"&&mobileAdapter==null&&seq%16==0&&body.Length<=1000)mask=3;
            bool first=(mask&1)!=0&&paths[0].Send(3,flow.Id,seq,body);
            // Counts the second copy as extra only if both copies were actually sent.
            if((mask&2)!=0&&paths[1].Send(3,flow.Id,seq,body)){if(first&&recording)Interlocked.Add(ref extra,WireSize(body));}
            if(repair!=null&&repair.Parity&&paths[1].Send(8,flow.Id,repair.Sequence,repair.Body))Interlocked.Add(ref extra,WireSize(repair.Body));
        }
        void RepairReply(Flow flow,RepairPacket packet){
            // Parity packets and sequences already delivered are ignored, so a rebuilt packet is
            // delivered once at most.
            if(packet==null||packet.Parity||!flow.Received.Accept(packet.Sequence))return;
            flow.Last=DateTime.UtcNow;if(recording){downLogical++;downRepaired++;}
            byte[]reply=new byte[3].Concat(flow.Address).Concat(packet.Body).ToArray();flow.Owner.Reply(reply,flow.Source);
        }
        bool FecEnabled{get{return protection=="fec"&&mobileAdapter==null&&Negotiated;}}
        /// <summary>
        /// True once any metrics frame has been accepted, which shows the exit understands policy
        /// frames.
        /// </summary>
        internal bool Negotiated{get{lock(gate)return lastMetrics!=0;}}
        /// <summary>
        /// Starts a new report segment. The exit counters are snapshotted as the baseline and the
        /// upload, arrival and download counters are reset.
        /// </summary>
        internal void BeginGame(string title){lock(gate){gameLabel=title;started=DateTime.UtcNow;savedSegment=false;baseExit=(ulong[])exitStats.Clone();Interlocked.Exchange(ref protectedPackets,0);Interlocked.Exchange(ref extra,0);for(int index=0;index<wire.Length;index++)Interlocked.Exchange(ref wire[index],0);arrivals=new ArrivalCounters();seenReserveSamples=0;downLogical=downRepaired=0;}}
        /// <summary>
        /// Saves at most one report per segment. BeginGame clears the flag for the next game.
        /// </summary>
        internal void FinishGame(){lock(gate){if(recording&&!savedSegment){MatchReports.Save(QualityView());savedSegment=true;}}}
        /// <summary>
        /// Asks for fresh exit metrics by sending policy on every path, then waits up to 12×30 ms =
        /// 360 ms for a metrics frame numbered after the request.
        /// </summary>
        internal async Task FinalSample(CancellationToken token){
            if(!Negotiated)return;long requested=Interlocked.Read(ref policySequence);
            foreach(Path path in paths)if(path!=null)SendPolicy(path);
            for(int attempt=0;attempt<12;attempt++){lock(gate)if(lastMetrics>(ulong)requested)return;await Task.Delay(30,token);}
        }
        /// <summary>
        /// Accepts version 1 payloads of 73 or 89 bytes: one version byte followed by 9 or 11
        /// eight-byte counters.
        /// </summary>
        void ReceiveMetrics(MultipathFrame f){if(f.Flow!=0||f.Count!=1||(f.Payload.Length!=73&&f.Payload.Length!=89)||f.Payload[0]!=1)return;
            // Ignores metrics older than the last one, repeats whose counter at offset 65 (slot 8)
            // has not grown, and sequences never sent. A rise in slot 8 opens a protection window.
            lock(gate){if(f.Sequence<lastMetrics||(f.Sequence==lastMetrics&&MultipathWire.Get(f.Payload,65,8)<=exitStats[8])||f.Sequence>(ulong)Interlocked.Read(ref policySequence))return;lastMetrics=f.Sequence;metricsTime=DateTime.UtcNow;if(MultipathWire.Get(f.Payload,65,8)>exitStats[8])protectUntil=PacketPairs.Now+6000;exitDetailed=f.Payload.Length==89;for(int index=0;index<(f.Payload.Length-1)/8;index++)exitStats[index]=MultipathWire.Get(f.Payload,1+index*8,8);}
        }
        object QualityView(){
            // Exit counters are reported as deltas from the BeginGame baseline, clamped at 0 if a
            // counter went backwards. limitMiB turns the half-size budget back into the configured
            // MiB.
            lock(gate){return new{game=gameLabel,ended=DateTime.UtcNow.ToString("o"),duration=recording?(int)(DateTime.UtcNow-started).TotalSeconds:0,primary=Primary.Name,secondary=Secondary==null?"":Secondary.Name,mode=Negotiated?protection:"legacy",mobile=mobileAdapter,mobileActive=onMobile,mobileUpload=Interlocked.Read(ref mobileSent),mobileDownload=Interlocked.Read(ref mobileReceived),limitMiB=mobileHalf/524288,upPackets=Interlocked.Read(ref protectedPackets),downPackets=downLogical,downFirst=arrivals.First.ToArray(),downBoth=arrivals.Both,downWins=arrivals.ReserveWins,downLead=arrivals.LeadUs,downRepair=downRepaired,exitDetailed=exitDetailed,upWire=new long[]{Interlocked.Read(ref wire[0]),Interlocked.Read(ref wire[1])},upExtra=Interlocked.Read(ref extra),exit=Negotiated?exitStats.Select((v,i)=>v>=baseExit[i]?v-baseExit[i]:0UL).ToArray():null,exitAge=Negotiated?(int?)(DateTime.UtcNow-metricsTime).TotalSeconds:(int?)null,hearts=paths.Select(p=>p==null?null:(object)p.Health.View()).ToArray()};}
        }
    }
}
