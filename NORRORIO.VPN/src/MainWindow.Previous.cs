/*
 * Runs the VPN client's main window. It builds and lays out the UI, and drives the account-based
 * connection from lease request through tunnel start, exit checks and teardown. Toggle gets a
 * lease generation from the account service, and WaitForProfiles polls heartbeats until server
 * links appear. TryAccountProfiles then walks profiles and transports, and StartAccountTunnel
 * starts either an elevated worker process or the in-process core. Shared fields such as
 * accountEpoch, accountGeneration, accountWanted and busy let each awaited continuation notice
 * that its session was replaced and stop. Disconnect stops the worker, DNS relay and core,
 * releases the lease, and decides whether a deferred resume stays armed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace NORRORIO.VPN; sealed partial class MainWindow:Form{
 /// <summary>
 /// Test hooks for the firewall guard. When they are null, ClearOrphanGuard checks
 /// FirewallGuard.Present itself and clears the guard by relaunching this executable elevated.
 /// </summary>
 internal static Func<bool>? TestGuardPresent;
 internal static Action? TestGuardClear;
 /// <summary>
 /// healthPort is the second local proxy port, used for route, DNS and speed probes.
 /// resumeCredential holds the access token from when connecting was requested, so Toggle drops an
 /// automatic resume if the account changed since. resumeFailures indexes the backoff table in
 /// DeferResume. connectionIntent means the user still wants to be connected.
 /// </summary>
 int healthPort;bool resumePending;long resumeAt;string? resumeCredential;int resumeFailures;bool connectionIntent;
 /// <summary>
 /// networkSignature is the last physical-interface fingerprint, sampled at most every 5 s via
 /// nextNetworkSample. observedNetwork is nullable so that the very first availability reading is
 /// always logged.
 /// </summary>
 string? networkSignature;long nextNetworkSample;internal Func<bool>? TestNetworkAvailable;internal Func<string>? TestNetworkSignature;long nextLogSummary;bool? observedNetwork;
 Label? accountLabel,accountPolicy;Button? accountButton;LinkLabel? accountLogout;CancellationTokenSource? loginCancellation;
 /// <summary>
 /// accountGeneration is the lease generation returned by "connect", and 0 means no lease is held.
 /// accountEpoch is bumped on every session change so that awaited work can compare it and give up
 /// when stale. leaseUntil, nextHeartbeat and nextExitCheck are Environment.TickCount64 deadlines.
 /// </summary>
 long accountGeneration,accountEpoch,leaseUntil,nextHeartbeat,nextExitCheck;bool accountTicking,accountWanted,accountLoginPending;
 /// <summary>
 /// The connected* fields name the profile, link and transport actually in use.
 /// workerStopUnconfirmed is set when Disconnect could not confirm the worker exited, and every
 /// retry loop stops when it sees it.
 /// </summary>
 string? connectedServer,connectedLink,connectedTransport;bool workerStopUnconfirmed;
 internal Action<Process>? TestStopWorker;internal Func<string,Task>? TestStartTunnel;internal Func<CancellationToken,Task<JsonObject>>? TestLoginAccount;internal bool TestAccountMode;
 /// <summary>
 /// profileWait is non-null only while WaitForProfiles is polling. Cancelling it is how a click
 /// cancels a pending connection.
 /// </summary>
 CancellationTokenSource? profileWait;long profileWaitStarted;internal Func<long>? TestProfileClock;internal Func<CancellationToken,Task>? TestProfilePollDelay;
 /// <summary>
 /// The DNS relay exists only for non-guest tunnels. appliedDns is the last resolver target
 /// confirmed by a route check. latencyRound lets MeasureServerList discard the results of an older
 /// run.
 /// </summary>
 NodeDnsRelay? dnsRelay;(string,int)? appliedDns;long nextDnsCheck;int latencyRound;
 NotifyIcon? tray;ContextMenuStrip? trayMenu;ToolStripMenuItem? trayConnect,trayCancelWait;
 /// <summary>
 /// port is the main local proxy port. control is the per-session directory through which reload,
 /// pause, stop and state files are exchanged with the worker process.
 /// </summary>
 int port;Process? worker;string? control;CancellationTokenSource? autoConnectCancellation;BottomNavigation? navigation;Action? refreshConnectionPresentation;
 internal Size? PreviewWorkArea;

 /// <summary>
 /// Runs on the thread pool and is not awaited. If a guard is present, it relaunches this
 /// executable with the runas verb and --guard-clear, hidden, and waits at most 30 s. Any
 /// exception, including a declined elevation prompt, is swallowed.
 /// </summary>
 void ClearOrphanGuard(){Task.Run(()=>{try{if(!(TestGuardPresent?.Invoke()??FirewallGuard.Present()))return;if(TestGuardClear!=null){TestGuardClear();return;}var p=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas",WorkingDirectory=AppContext.BaseDirectory,WindowStyle=ProcessWindowStyle.Hidden};p.ArgumentList.Add("--guard-clear");using var worker=Process.Start(p);worker?.WaitForExit(30000);}catch{}});}

 /// <summary>
 /// Writes the config to a uniquely named JSON file, then either hands it to the running worker or
 /// starts a new elevated one. It then polls state.json up to 120 times at 300 ms, about 36 s,
 /// until the worker reports running or an error. The config file is deleted in finally whatever
 /// the outcome.
 /// </summary>
 async Task StartAccountWorker(JsonObject config){
  var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".secrets","norrorio-vpn","runtime");Directory.CreateDirectory(dir);
  var guard=RouteCatalog.List(RouteCatalog.Load(),"guard_ip");
  // Guard addresses are added to a deep clone, so the caller's config object is left unchanged.
  if(guard.Count>0){config=(JsonObject)config.DeepClone();config["norrorioGuard"]=guard;}
  var path=Path.Combine(dir,Guid.NewGuid().ToString("N")+".json");File.WriteAllText(path,config.ToJsonString());
  // The nonce tags this start. A reused worker's state.json may still describe the previous
  // config, so only a state carrying this nonce counts.
  var nonce=Guid.NewGuid().ToString("N");
  // Reuse needs a live worker and its control directory. Otherwise a new worker is launched, which
  // requires elevation.
  var reused=worker!=null&&!worker.HasExited&&control!=null;
  try{
  if(reused){
   // Новая конфигурация сетевого трафика идёт в отслеживаемый процесс без повторного UAC.
   var reload=Path.Combine(control!,"reload.json");var reloadTemp=reload+".tmp";
   // The file is written to a temporary name and then moved with overwrite, so the worker never
   // sees a half-written reload.json.
   File.WriteAllText(reloadTemp,new JsonObject{["path"]=path,["nonce"]=nonce}.ToJsonString());
   File.Move(reloadTemp,reload,true);
  }else{
   // A new worker gets a fresh session directory under LocalApplicationData named by a new GUID,
   // and the old process handle is disposed first.
   worker?.Dispose();worker=null;control=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NORRORIO","VPN","sessions",Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(control);
   using var self=Process.GetCurrentProcess();
   var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas",WorkingDirectory=AppContext.BaseDirectory};
   // The worker's arguments are this process's id, its UTC start time in ticks, the config path
   // and the control directory, in that order.
   foreach(var a in new[]{"--tun-worker",self.Id.ToString(),self.StartTime.ToUniversalTime().Ticks.ToString(),path,control})start.ArgumentList.Add(a);
   worker=Process.Start(start);
  }
   for(int i=0;i<120;i++){
    // If the connection is no longer wanted, the wait ends as a cancellation instead of running to
    // the timeout.
    if(!accountWanted)throw new OperationCanceledException();
    var state=Path.Combine(control!,"state.json");
    if(File.Exists(state)){
      // A state file that fails to parse, for example one read mid-write, is treated as absent and
      // polled again.
      JsonNode? node=null;try{node=JsonNode.Parse(File.ReadAllText(state));}catch{}
      // A fresh worker's first state is accepted. A reused worker's state must echo this call's
      // nonce.
      if(node!=null&&(!reused||node["nonce"]?.GetValue<string>()==nonce)){
       if(node["running"]?.GetValue<bool>()==true)return;
       // This specific error surfaces as VpnSwitchException with the worker's message, and
       // TryAccountProfiles rethrows it instead of trying the next profile. Any other error
       // becomes an IOException, which Retryable treats as retryable.
       if(node["error"]?.GetValue<string>()=="other_vpn_not_stopped")throw new VpnSwitchException(node["message"]!.GetValue<string>());
       if(node["error"]!=null)throw new IOException("tunnel_start_failed");
      }
    }
    // If the worker exits before reporting, this fails at once rather than waiting out the loop.
    if(worker?.HasExited==true)throw new IOException("worker_stopped");
    await Task.Delay(300);
   }
   throw new TimeoutException("tunnel_start_timeout");
  }finally{if(File.Exists(path))File.Delete(path);}
 }
 bool NetworkAvailable()=>TestNetworkAvailable?.Invoke()??NetworkInterface.GetIsNetworkAvailable();
 static bool ExpiredSession(Exception e)=>e is VpnAccountException s&&s.Status==409&&e.Message=="session_expired";
 /// <summary>
 /// InvalidDataException is never retryable; it is thrown for malformed lease replies. Otherwise
 /// these are retryable: an expired session; status 500 and above, 408 or 429; 409 with
 /// revocation_pending; HTTP, timeout and task-cancelled errors; and every IOException. That last
 /// group includes tunnel_start_failed, worker_stopped, exit_unavailable and no_available_servers.
 /// A 409 with any other message is not retryable.
 /// </summary>
 static bool Retryable(Exception e)=>e is not InvalidDataException && (ExpiredSession(e)||e is VpnAccountException s&&(s.Status>=500||s.Status==408||s.Status==429||s.Status==409&&s.Message=="revocation_pending")||e is HttpRequestException or TimeoutException or TaskCanceledException||e is IOException);

 readonly VpnHealth health=new();
 VpnAccountProfile[] accountProfiles=Array.Empty<VpnAccountProfile>();
 VpnAccountProfile[] serverCatalog=Array.Empty<VpnAccountProfile>();
 bool guestAccess=true;
 /// <summary>
 /// Entries are "profileId|transportType". ObserveNetwork clears the set whenever the physical
 /// network signature changes.
 /// </summary>
 readonly HashSet<string> badTransports=new();
 RoutingSettings activeRoutes=new("norrorio",null);RouteReadiness lastReadiness=RouteReadiness.Unverified;
 internal Func<int,(string Address,int Port),Task<bool>> ProbeResolver=TunnelResolver.Answers;
 /// <summary>
 /// Clears every piece of resume state, including the intent to be connected.
 /// </summary>
 void CancelResume(){connectionIntent=false;resumePending=false;resumeCredential=null;resumeFailures=0;}
 void ShowResume(){status.Text="ОЖИДАЕМ ВОССТАНОВЛЕНИЯ СЕТИ";hint="Подключится автоматически. Отмена — в меню значка в трее.";connect.Text="ПОДКЛЮЧИТЬ СЕЙЧАС";}
 /// <summary>
 /// Acts only while a resume is merely scheduled: nothing is connected, wanted or in progress.
 /// Disconnect with the User reason then cancels the resume.
 /// </summary>
 void CancelAutoReconnect(){if(!resumePending||active||accountWanted||busy)return;Log(VpnEvent.Disconnect,VpnReason.User);Disconnect(true,VpnReason.User);}
 void DeferResume(VpnReason reason,bool failure=false){
  if(!connectionIntent)return;
  // Without intent this does nothing. A failure uses the backoff table and advances the counter: 0
  // gives 5 s, 1 gives 15 s, 2 gives 30 s, and 3 or more give 60 s. Any other reason waits a flat
  // 30 s and leaves the counter unchanged.
  resumePending=true;var delays=new[]{5000,15000,30000,60000};var delay=failure?delays[Math.Min(resumeFailures++,delays.Length-1)]:30000;resumeAt=Environment.TickCount64+delay;
  ShowResume();Log(VpnEvent.ResumeDeferred,reason);
 }
 readonly Dictionary<string,string> measuredLatency=new();
 /// <summary>
 /// speedSession records the connection time, server and health port of a measurement, so
 /// RefreshSpeedAction can drop a result once that connection changes. SpeedTestBytes is 1 MiB.
 /// </summary>
 readonly Dictionary<string,(string Address,int Port)> probeEndpoints=new();readonly VpnButton speed=new(){Name="ConnectionSpeed",Text=SpeedPrompt,AccessibleName=SpeedPrompt,DrawArrow=false};const string SpeedPrompt="Проверить скорость";(DateTime Connected,string Server,int Port)?speedSession;CancellationTokenSource?speedRequest;const int SpeedTestBytes=1_048_576;
 readonly System.Windows.Forms.Timer monitor=new(){Interval=1000};
 bool active,busy,exiting,trayNoticeShown,autoRetried,dropNotice;DateTime connectedAt;
 int selectedServerIndex;
 bool serverMenuOpen,serverMenuClosing;
 /// <summary>
 /// Builds a stable fingerprint of up physical interfaces. It skips loopback, tunnel types, and
 /// this app's own adapters by name or description. Each entry is "id:addresses", with both
 /// interfaces and addresses sorted, so any address change on any interface yields a different
 /// string.
 /// </summary>
 static string PhysicalNetworkSignature()=>string.Join(";",NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)&&!n.Name.Contains("NORRORIO",StringComparison.OrdinalIgnoreCase)&&!n.Description.Contains("Wintun",StringComparison.OrdinalIgnoreCase)).OrderBy(n=>n.Id).Select(n=>n.Id+":"+string.Join(",",n.GetIPProperties().UnicastAddresses.Select(a=>a.Address.ToString()).OrderBy(a=>a))));
 void Log(VpnEvent evt,VpnReason reason=VpnReason.None,string? node=null,Exception? error=null)
 {
  if(presentationPreview&&!TestAccountMode)return;
  // The lease time left is sent in seconds, clamped to 0..180 and 0 when no lease is held. For
  // example, a lease ending 45 500 ms from now logs 45. The count is of profiles that currently
  // have a link.
  VpnLog.Write(evt,reason,node??connectedServer,error,active,leaseUntil>0?(int)Math.Clamp((leaseUntil-Environment.TickCount64)/1000,0,180):0,accountProfiles.Count(p=>p.Link.Length>0),guestAccess:guestAccess);
 }
 void ObserveNetwork()
 { try{var now=Environment.TickCount64;var available=NetworkAvailable();var signatureChanged=false;if(now>=nextNetworkSample){nextNetworkSample=now+5000;var signature=TestNetworkSignature?.Invoke()??PhysicalNetworkSignature();signatureChanged=networkSignature!=null&&networkSignature!=signature;networkSignature=signature;if(signatureChanged)badTransports.Clear();}
  // A new network gets a 30 s health grace period with no cooldown, and the health state is reset.
  // While connected, the next exit check is pulled forward to the end of that grace at the latest.
  var transition=health.Observe(now,available);if(signatureChanged){health.GraceUntil=now+30000;health.CooldownUntil=0;health.Reset();if(active)nextExitCheck=Math.Min(nextExitCheck,health.GraceUntil);}
  // A health transition or network change while connecting is wanted, with no tunnel up and no
  // profile wait running, schedules a 30 s resume. Every transition is logged.
  if(transition||signatureChanged){if(connectionIntent&&!active&&profileWait==null)DeferResume(VpnReason.NetworkResume);Log(VpnEvent.NetworkChanged,VpnReason.NetworkResume);}
  if(observedNetwork!=available){observedNetwork=available;VpnLog.Write(VpnEvent.NetworkAvailabilityChanged,VpnReason.NetworkResume,available:available);}
 }catch{}}
 /// <summary>
 /// Drops transports marked bad for this profile, then puts first the type remembered for this
 /// network and profile. OrderBy is stable, so the rest keep the profile's own order.
 /// </summary>
 VpnTransport[] TransportOrder(VpnAccountProfile p){var remembered=TransportMemory.Get(networkSignature??"",p.Id);return p.AllTransports.Where(t=>!badTransports.Contains(p.Id+"|"+t.Type)).OrderBy(t=>t.Type==remembered?0:1).ToArray();}
 bool NextTransport(VpnReason reason)
 {
  // Only a failed exit probe on a known server and transport marks that transport bad.
  if(reason!=VpnReason.ExitProbeFailed||connectedServer==null||connectedTransport==null)return false;badTransports.Add(connectedServer+"|"+connectedTransport);
  var current=accountProfiles.FirstOrDefault(x=>x.Id==connectedServer);if(current!=null&&TransportOrder(current).Length>0)return true;
  // If every transport of the server is now bad, its marks are cleared so a later cycle can try
  // them all again, and false reports that none is left.
  badTransports.RemoveWhere(k=>k.StartsWith(connectedServer+"|",StringComparison.Ordinal));return false;
 }
 void RefreshAccountLabel(JsonObject? me=null)
 {
  if(accountLabel==null||presentationPreview&&!TestAccountMode)return;
  // An email from the fresh "me" reply wins over the saved one. guestAccess is true exactly when
  // no account is saved.
  var saved=VpnAccount.Read();var email=me?["email"]?.GetValue<string>()??saved?["email"]?.GetValue<string>();
  guestAccess=saved==null;
  // An email is masked as its first character plus 13 asterisks whatever its length, so an address
  // starting with m shows as m followed by 13 stars. Without an email, the label shows free or
  // guest access depending on whether a guest credential exists.
  accountLabel.Text=email!=null&&email.Length>0?email[..1]+new string('*',13):VpnAccount.ReadGuest()==null?"БЕСПЛАТНЫЙ ДОСТУП":"ГОСТЕВОЙ ДОСТУП";
  if(accountButton!=null)accountButton.Text=saved==null?"Войти через кабинет NORRORIO":"Сменить аккаунт";
  if(accountLogout!=null)accountLogout.Visible=saved!=null;
  // Policy order: no saved account gives the free 1 Mbit/s line. A saved account without a "me"
  // reply gives a generic line. An admin flag gives unlimited devices, and anything else gives 5
  // devices.
  var policy=saved==null?"Бесплатный доступ · до 1\u00A0Мбит/с":me==null?"Лимит устройств — по аккаунту NORRORIO":me["admin"]?.GetValue<bool>()==true?"Администратор NORRORIO · безлимит устройств":"До 5 устройств одновременно";
  if(accountPolicy!=null)accountPolicy.Text=policy;
  // The connect button text is touched only when idle, so active or cancel labels are not
  // overwritten.
  if(!active&&profileWait==null)connect.Text=saved==null?"ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО":"ПОДКЛЮЧИТЬ";
  if(me!=null)hint=policy;
  refreshConnectionPresentation?.Invoke();
 }
 /// <summary>
 /// Requires an active tunnel. In preview or proxy-only mode that is enough. Whole-PC mode also
 /// needs the last route check to have returned Verified.
 /// </summary>
 bool RouteVerified=>active&&(presentationPreview||!wholePc.Checked||lastReadiness==RouteReadiness.Verified);
 async Task<RouteEvidence> CheckActiveRoute(int proxyPort)
 {
  // Proxy-only mode and test tunnels only check that the local proxy answers, which maps to
  // Verified or Failed. Whole-PC mode runs the full system route check with traces over the active
  // routing rules.
  if(TestStartTunnel!=null||!wholePc.Checked)return new RouteEvidence(await VpnHealth.Reachable(proxyPort)?RouteReadiness.Verified:RouteReadiness.Failed);
  return await SystemRouteHealth.Check(proxyPort,activeRoutes,SystemRouteHealth.Trace,VpnHealth.Reachable,
   (host,family)=>SystemRouteHealth.Trace(host,null,family));
 }
 void ShowRouteEvidence(RouteEvidence evidence)
 {
  // Readiness is stored before UpdateTray, so the tray text reflects this result.
  lastReadiness=evidence.State;UpdateTray();
  // Proxy-only mode shows the local SOCKS address instead of route evidence.
  if(!wholePc.Checked){status.Text=$"ПРОКСИ ПОДКЛЮЧЁН\n127.0.0.1:{port}";return;}
  status.Text=evidence.State==RouteReadiness.Unverified?"ВЫХОД НЕ ПРОВЕРЕН":"VPN ПОДКЛЮЧЁН"+(evidence.Country==null?"":" · "+evidence.Country);
 }
 /// <summary>
 /// Applies a changed DNS target to the running relay, at most once every 60 s. The target is
 /// probed through the health port, or the relay's fallback is probed when the target is null. Only
 /// then is it set on the relay, and the route is rechecked. A Verified result keeps it; anything
 /// else restores the previous target and forces an immediate exit check.
 /// </summary>
 async Task RefreshActiveDns(VpnAccountProfile profile)
 {
  var relay=dnsRelay;var target=Core.DnsTarget(profile.Dns,VpnPreferences.Read().AdBlock);
  // The 60 s throttle is armed before the first await, so a failed probe also waits 60 s before
  // the next attempt.
  if(relay==null||target==appliedDns||Environment.TickCount64<nextDnsCheck)return;var epoch=accountEpoch;nextDnsCheck=Environment.TickCount64+60000;
  var ready=target.HasValue?await ProbeResolver(healthPort,target.Value):await relay.FallbackAnswers();if(!ready||!ActiveSession()||busy)return;
  var previous=appliedDns;relay.Set(target);
  try{
   var evidence=await CheckActiveRoute(healthPort);
   if(!ActiveSession())return;
   if(evidence.State==RouteReadiness.Verified){appliedDns=target;ShowRouteEvidence(evidence);}
   else{relay.Set(previous);nextExitCheck=0;return;}
  }catch{if(ActiveSession()){relay.Set(previous);nextExitCheck=0;}return;}
  // Captures the epoch and the relay instance, so results from a session that ended or restarted
  // during the awaits are dropped.
  bool ActiveSession()=>active&&accountWanted&&accountEpoch==epoch&&ReferenceEquals(dnsRelay,relay);
 }
 void RefreshSpeedAction()
 {
  if(IsDisposed||Disposing)return;
  // A measurement belongs to one connection. If the tunnel is down, or its connect time, server or
  // health port differ, the pending request is cancelled and the button returns to its prompt.
  if(speedSession!=null&&(!active||speedSession.Value.Connected!=connectedAt||speedSession.Value.Server!=connectedServer||speedSession.Value.Port!=healthPort)){speedSession=null;var request=speedRequest;speedRequest=null;request?.Cancel();speed.Text=SpeedPrompt;}
  // The button is usable only on an active, idle tunnel with a health port and no measurement
  // running.
  speed.Enabled=active&&!busy&&healthPort>0&&speedRequest==null;
 }
 async Task CheckDownloadSpeed()
 {
  RefreshSpeedAction();if(!speed.Enabled)return;
  // The whole measurement is limited to 20 s. A timeout surfaces as OperationCanceledException and
  // shows the timed-out text.
  using var request=new CancellationTokenSource(TimeSpan.FromSeconds(20));
  // The session is recorded before RefreshSpeedAction runs, so it is not cleared at once. The
  // second call disables the button because speedRequest is now set.
  speedRequest=request;speedSession=(connectedAt,connectedServer!,healthPort);speed.Text="Измеряем загрузку…";RefreshSpeedAction();
  string result;
  try{result=await DownloadSpeed(healthPort,request.Token);}
  catch(OperationCanceledException){result="Истекло время · повторить";}
  catch(Exception){result="Ошибка загрузки · повторить";}
  // A result is dropped if the form is gone or RefreshSpeedAction has already replaced or
  // cancelled this request.
  if(IsDisposed||Disposing||!ReferenceEquals(speedRequest,request))return;
  speedRequest=null;speed.Text=result;RefreshSpeedAction();
 }
 async Task MeasureServerList()
 {
  // Each run takes a new round number. Only the latest run may publish its results.
  int round=++latencyRound;
  // Starts from a copy of the catalog's probe endpoints, so the link-derived overrides below never
  // change probeEndpoints itself.
  var endpoints=probeEndpoints.ToDictionary(x=>x.Key,x=>x.Value);
  foreach(var p in accountProfiles)
  {
   // For the connected server, the link of the transport actually in use is measured. Only vless
   // links with an explicit port override the catalog endpoint.
   var link=p.Id==connectedServer?connectedLink??p.Link:p.Link;
   if(Uri.TryCreate(link,UriKind.Absolute,out var uri)&&uri.Scheme=="vless"&&uri.Port>0)endpoints[p.Id]=(uri.Host,uri.Port);
  }
  var samples=await Task.WhenAll(endpoints.Select(async item=>
  {
   // Every endpoint gets its own 2.5 s limit, and all are measured at once through Task.WhenAll.
   using var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(2.5));
   using var socket=new TcpClient();
   var clock=Stopwatch.StartNew();
   // Elapsed time is floored at 1 ms, so a very fast connect never shows 0.
   try{await socket.ConnectAsync(item.Value.Address,item.Value.Port,cancel.Token);return(item.Key,$"{Math.Max(1,clock.ElapsedMilliseconds)} мс");}
   catch(Exception e)when(e is SocketException or OperationCanceledException)
   {
    return(item.Key,"нет ответа");
   }
  }));
  // Results are applied only if no newer round started. The map is then replaced as a whole and
  // the server list redrawn.
  if(IsDisposed||round!=latencyRound)return;
  measuredLatency.Clear();
  foreach(var sample in samples)measuredLatency[sample.Item1]=sample.Item2;
  RefreshServers(selectedServerIndex);
 }
 async Task<string> DownloadSpeed(int proxyPort,CancellationToken token)
 {
  // Traffic goes through the local SOCKS5 proxy on the health port, so the measurement covers the
  // tunnel. Redirects are off.
  using var handler=new HttpClientHandler{UseProxy=true,Proxy=new WebProxy("socks5://127.0.0.1:"+proxyPort),AllowAutoRedirect=false};
  using var client=new HttpClient(handler);
  // Identity encoding keeps the counted bytes equal to the payload.
  client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
  // Only headers are awaited here, so the body is timed while it streams. Any status but 200
  // becomes an IOException, shown as a download error.
  using var response=await client.GetAsync("https://speed.cloudflare.com/__down?bytes="+SpeedTestBytes,HttpCompletionOption.ResponseHeadersRead,token);
  if(response.StatusCode!=HttpStatusCode.OK)throw new IOException();
  await using var stream=await response.Content.ReadAsStreamAsync(token);
  var mbps=await MeasureDownload(stream,token);
  return $"Загрузка ≈ {mbps:F2} Мбит/с";
 }
 internal static async Task<double> MeasureDownload(Stream stream,CancellationToken token)
 {
  // The first 32 KiB are read without the clock. Reads before that point are capped so the total
  // lands exactly on 32 KiB, where the clock starts.
  var clock=new Stopwatch();var buffer=new byte[16*1024];var total=0;
  while(total<SpeedTestBytes)
  {
   // Сначала заполняем TCP-окно и прогреваем TLS.
   if(total==32*1024)clock.Start();
   var remaining=total<32*1024?32*1024-total:SpeedTestBytes-total;
   var read=await stream.ReadAsync(buffer.AsMemory(0,Math.Min(buffer.Length,remaining)),token);
   // A stream that ends early throws, so a short body is never reported as a speed.
   if(read==0)throw new EndOfStreamException();
   total+=read;
   const int MinimumMeasuredBytes=64*1024;
   // The loop stops at 1 MiB, or earlier once at least 64 KiB have been timed and 3 s have passed.
   if(total>=32*1024+MinimumMeasuredBytes&&clock.Elapsed>=TimeSpan.FromSeconds(3))break;
  }
  // Mbit/s equals timed bytes times 8, divided by seconds, divided by 10^6. For example, a full 1
  // MiB with 2 s on the clock gives 1 015 808 × 8 / 2 / 10^6 ≈ 4.06.
  return(total-32*1024)*8/clock.Elapsed.TotalSeconds/1_000_000;
 }

 /// <summary>
 /// Scales a design pixel value by the preview scale or by DPI/96. For example, 440 at 144 DPI
 /// becomes 660.
 /// </summary>
 int S(int value)=>(int)Math.Round(value*(presentationPreview?renderScale:DeviceDpi/96f));

 public MainWindow():this(false){}

 readonly float renderScale;
 readonly bool presentationPreview;
 readonly Color background=VpnTheme.Bg,ink=VpnTheme.Ink,coral=VpnTheme.Coral;
 readonly Label status=new(){Text="ОТКЛЮЧЁН",AutoSize=false};readonly ComboBox servers=new VpnComboBox{DropDownStyle=ComboBoxStyle.DropDownList};readonly CheckBox automatic=new VpnCheckBox{Text="NORRORIO · РФ и локальная сеть напрямую",Checked=true,AutoSize=false},wholePc=new VpnCheckBox{Text="Для всего ПК",Checked=true,AutoSize=false};readonly Button connect=new VpnButton{Text="ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО"};private string[] links=[];string hint="";

 /// <summary>
 /// Builds every control, then wires layout, paging, updates and timers through local functions
 /// that share the constructor's locals. In preview mode it skips shell registration, and the
 /// statement that returns early after adding a sample server also skips logging, preferences,
 /// tray, timers and auto-connect. Click handlers also do nothing in preview.
 /// </summary>
 internal MainWindow(bool uiPreview,float previewScale=1,bool startMinimized=false,bool? connectOnStart=null)
 {
  presentationPreview=uiPreview;renderScale=uiPreview?previewScale:DeviceDpi/96f;if(!uiPreview)ShellIdentity.Register();
  AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(DeviceDpi,DeviceDpi);
  Text="NORRORIO VPN";ClientSize=new(S(440),S(650));BackColor=background;ForeColor=ink;StartPosition=FormStartPosition.CenterScreen;VpnTheme.Window(this);Font=VpnTheme.Font(S(14),false);
  try{Icon=new Icon(Path.Combine(AppContext.BaseDirectory,"NORRORIO.VPN.ico"));}catch{}
  Label Ph(string value,int size=13,bool heading=false)=>new(){Text=value,AutoSize=false,Font=VpnTheme.Font(S(size),heading),ForeColor=VpnTheme.Muted,BackColor=Color.Transparent,Margin=Padding.Empty};
  Task RunOnUi(Action action)
  {
   // RunContinuationsAsynchronously keeps the awaiting background code from continuing inline on
   // the UI thread once the action completes.
   var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
   BeginInvoke(new Action(()=>{try{action();ready.SetResult();}catch(Exception e){ready.SetException(e);}}));
   return ready.Task;
  }
  var canvas=new Panel{Dock=DockStyle.Fill,BackColor=background};Controls.Add(canvas);
  var header=new VpnBrandHeader{Height=S(72),RenderScale=uiPreview?renderScale:0};canvas.Controls.Add(header);
  var connection=new VpnCard{TabIndex=0,RenderScale=uiPreview?renderScale:0};canvas.Controls.Add(connection);var mode=new VpnCard{RenderScale=uiPreview?renderScale:0};canvas.Controls.Add(mode);var credentials=new VpnCard{TabIndex=2,RenderScale=uiPreview?renderScale:0};canvas.Controls.Add(credentials);
  var overline=Ph("",11,true);overline.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(overline);
  var signal=new VpnSignal();connection.Controls.Add(signal);
  status.Font=VpnTheme.Font(S(21),true);status.ForeColor=ink;status.BackColor=VpnTheme.Surface;status.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(status);
  var elapsed=Ph("",12);elapsed.Name="ConnectionElapsed";elapsed.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(elapsed);
  var explanation=Ph("",13);explanation.Name="ConnectionExplanation";explanation.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(explanation);
  var serverCard=new VpnCard{TabIndex=1,RenderScale=uiPreview?renderScale:0};canvas.Controls.Add(serverCard);
  var serverLabel=Ph("",16,true);serverLabel.ForeColor=ink;serverLabel.TextAlign=ContentAlignment.MiddleCenter;serverCard.Controls.Add(serverLabel);
  var serverNote=Ph("",13);serverNote.TextAlign=ContentAlignment.MiddleCenter;serverCard.Controls.Add(serverNote);
  const int rowHeight=38;servers.Font=VpnTheme.Font(S(14),false);((VpnComboBox)servers).RenderScale=uiPreview?renderScale:0;servers.FlatStyle=FlatStyle.Flat;servers.BackColor=VpnTheme.Bg;servers.ForeColor=ink;servers.DrawMode=DrawMode.OwnerDrawFixed;servers.ItemHeight=S(rowHeight);serverCard.Controls.Add(servers);
  speed.Font=VpnTheme.Font(S(12),false);speed.RenderScale=uiPreview?renderScale:0;speed.Quiet=true;serverCard.Controls.Add(speed);
  speed.Click+=async(_,_)=>await CheckDownloadSpeed();
  // The one-second monitor keeps the speed button in step with the connection, and disposal
  // cancels any running measurement.
  monitor.Tick+=(_,_)=>RefreshSpeedAction();Disposed+=(_,_)=>speedRequest?.Cancel();
  servers.DropDown+=(_,_)=>serverMenuOpen=true;
  // serverMenuClosing holds off list refreshes and layout until the posted callback runs after the
  // close finishes. If the menu reopened meanwhile, it waits. Otherwise it rebuilds the list and
  // remeasures latency, except in preview.
  servers.DropDownClosed+=(_,_)=>{serverMenuOpen=false;serverMenuClosing=true;BeginInvoke(new Action(async()=>
  {
   if(IsDisposed||serverMenuOpen)return;
   serverMenuClosing=false;RefreshServers(selectedServerIndex);
   if(!uiPreview)await MeasureServerList();
  }));};
  servers.SelectionChangeCommitted+=async(_,_)=>await CommitServerChoice();
  var forget=new LinkLabel{Text="Выйти из аккаунта",AutoSize=false,LinkColor=VpnTheme.Muted,ActiveLinkColor=coral,VisitedLinkColor=VpnTheme.Muted,LinkBehavior=LinkBehavior.HoverUnderline,Font=VpnTheme.Font(S(11),false),BackColor=VpnTheme.Surface,TextAlign=ContentAlignment.MiddleCenter,AccessibleName="Выйти из аккаунта NORRORIO"};
  credentials.Controls.Add(forget);forget.LinkClicked+=(_,_)=>{if(!uiPreview)LogoutAccount();};
  Style(connect,true);connect.Click+=async(_,_)=>{if(!uiPreview)await Toggle();};connection.Controls.Add(connect);
  var modeHint=Ph("",11);modeHint.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(modeHint);
  var modeTitle=Ph("",11,true);mode.Controls.Add(modeTitle);wholePc.Text="VPN для всего компьютера";((VpnCheckBox)wholePc).RenderScale=uiPreview?renderScale:0;wholePc.AutoSize=false;wholePc.Font=VpnTheme.Font(S(13),false);wholePc.BackColor=VpnTheme.Surface;mode.Controls.Add(wholePc);
  automatic.Visible=false;
  var routeNote=Ph("",12);mode.Controls.Add(routeNote);
  var advanced=new VpnButton{Text="НАСТРОЙКИ",DrawArrow=true,RenderScale=uiPreview?renderScale:0};advanced.Font=VpnTheme.Font(S(11),true);mode.Controls.Add(advanced);
  advanced.Click+=(_,_)=>
  {
   if(uiPreview)return;
   try
   {
    using var settingsForm=new SettingsWindow(VpnPreferences.Read(),active,0,false);
    // Turning auto-connect off in settings cancels any automatic connection that is still waiting.
    settingsForm.AutoConnectDisabled+=()=>autoConnectCancellation?.Cancel();
    settingsForm.ShowDialog(this);
   }
   catch{MessageBox.Show(this,"Не удалось прочитать правила. Сохранённый файл routing-settings.json требует восстановления.",Text);}
  };
  var accountName=Ph("",14,true);accountName.ForeColor=ink;accountName.TextAlign=ContentAlignment.MiddleCenter;credentials.Controls.Add(accountName);
  var accountNote=Ph("",12);accountNote.TextAlign=ContentAlignment.MiddleCenter;connection.Controls.Add(accountNote);
  var signIn=new VpnButton{Text="Войти через кабинет NORRORIO",DrawArrow=true};Style(signIn);
  signIn.Click+=async(_,_)=>{if(!uiPreview)await LoginAccount();};
  connection.Controls.Add(signIn);
  accountLabel=accountName;accountPolicy=accountNote;accountLogout=forget;accountButton=signIn;
  var cabinet=new LinkLabel{Text="Кабинет NORRORIO",AutoSize=false,LinkColor=ink,ActiveLinkColor=coral,VisitedLinkColor=ink,LinkBehavior=LinkBehavior.HoverUnderline,Font=VpnTheme.Font(S(12),false),BackColor=VpnTheme.Surface,TextAlign=ContentAlignment.MiddleCenter,AccessibleName="Открыть кабинет NORRORIO"};
  credentials.Controls.Add(cabinet);cabinet.LinkClicked+=(_,_)=>{if(!uiPreview)Process.Start(new ProcessStartInfo("https://cabinet.example"){UseShellExecute=true});};
  var update=new VpnButton{Text="ПРОВЕРИТЬ",AccessibleName="Проверить обновления",Quiet=true};Style(update);canvas.Controls.Add(update);
  var updateNote=Ph("",11);canvas.Controls.Add(updateNote);
  var autoUpdate=new VpnCheckBox{Text="Автообновление",Font=VpnTheme.Font(S(14),false),RenderScale=uiPreview?renderScale:0,BackColor=VpnTheme.Bg,AccessibleName="Автообновление"};canvas.Controls.Add(autoUpdate);
  // The first automatic update check comes 45 s after start. autoChecking prevents two checks from
  // overlapping.
  DateTime nextAutoCheck=DateTime.UtcNow.AddSeconds(45);bool autoChecking=false;
  if(!uiPreview)
  {
   AutoUpdate.Started(VpnUpdater.Root);var preferences=VpnPreferences.Read();autoUpdate.Checked=AutoUpdate.Enabled(preferences);updateNote.Text=AutoUpdate.FirstLaunch(VpnUpdater.Root,preferences)??AutoUpdate.Line(VpnUpdater.Root,preferences);
   // Toggling the setting saves it, ignoring failures, updates the note, and brings the next check
   // forward to 2 s.
   autoUpdate.CheckedChanged+=(_,_)=>{try{AutoUpdate.Set(VpnUpdater.Root,autoUpdate.Checked);}catch{}updateNote.Text=autoUpdate.Checked?"Проверяем ленту обновлений…":AutoUpdate.Line(VpnUpdater.Root,VpnPreferences.Read());nextAutoCheck=DateTime.UtcNow.AddSeconds(2);};
   monitor.Tick+=async(_,_)=>
   {
    // Checks never start during another operation. While auto-update is off, the schedule just
    // slides forward one minute at a time.
    if(autoChecking||busy||DateTime.UtcNow<nextAutoCheck)return;
    if(!autoUpdate.Checked){nextAutoCheck=DateTime.UtcNow.AddMinutes(1);return;}
    autoChecking=true;nextAutoCheck=DateTime.UtcNow+AutoUpdate.Every;
    try
    {
     var message=await Task.Run(()=>AutoUpdate.Check(VpnUpdater.Root,false));
     // A result is shown only if nothing changed meanwhile. A "Версия …" message does not replace
     // the plain "auto-update enabled" note.
     if(!IsDisposed&&autoUpdate.Checked&&!busy&&(updateNote.Text!="Автообновление включено"||!message.StartsWith("Версия ")))updateNote.Text=message;
    }
    catch{}
    finally{autoChecking=false;}
   };
  }
  bool installOffered=false;
  // The button works in two steps. The first click checks the latest release, and a code above 73
  // turns it into an install button. Exactly 73 reports the latest version, and lower codes report
  // that the server offers an older one. The next click installs.
  update.Click+=async(_,_)=>
  {
   if(uiPreview)return;
   if(busy||autoChecking){updateNote.Text="Дождитесь завершения текущей операции.";return;}
   if(!installOffered)
   {
   busy=true;update.Enabled=false;updateNote.Text="Проверяем обновления…";
   try
   {
    var release=await VpnUpdater.Latest();
    installOffered=release.Code>73;update.Text=installOffered?"ОБНОВИТЬ":"ПРОВЕРИТЬ";
    update.AccessibleName=installOffered?"Обновить":"Проверить обновления";
    updateNote.Text=installOffered?$"Доступна {release.Version}":release.Code==73?"Установлена последняя версия.":"Сервер предлагает прежнюю версию.";
   }
   catch(Exception e){update.Text="ПОВТОРИТЬ";update.AccessibleName="Повторить";updateNote.Text=e is HttpRequestException or TaskCanceledException?"Нет связи с сервером обновлений.":"Не удалось подтвердить версию обновления.";}
   finally{busy=false;if(!IsDisposed)update.Enabled=true;}
   return;
   }
   // Installing disables the controls and runs the upgrade on the thread pool. Progress text is
   // posted back to the UI. The callback passed through RunOnUi disconnects an active VPN on the
   // UI thread before files are replaced, and records that it did.
   var wasActive=active;bool upgradeInterrupted=false;busy=true;update.Enabled=false;connect.Enabled=false;wholePc.Enabled=false;try
   {
    string result;
    try
    {
     result=await Task.Run(()=>VpnUpdater.Upgrade(VpnUpdater.Root,false,message=>{if(!IsDisposed)BeginInvoke(new Action(()=>updateNote.Text=message));},()=>RunOnUi(()=>
     {
      if(active)
      {
       updateNote.Text="Устанавливаем обновление. VPN переподключится автоматически.";
       Disconnect(true,VpnReason.Update);upgradeInterrupted=true;connect.Enabled=false;servers.Enabled=false;wholePc.Enabled=false;
      }
     }),wasActive,true,null));
     updateNote.Text=result;
     // A result starting with "Обновление установлено" exits the app, so the new version can take
     // over.
     if(result.StartsWith("Обновление установлено"))ExitApplication();
    }
    catch{update.Text="ПОВТОРИТЬ";update.AccessibleName="Повторить";updateNote.Text="Обновление не установлено. Текущая версия сохранена.";if(upgradeInterrupted&&wasActive){busy=false;await Toggle(true);}}
   }
   finally{busy=false;if(!IsDisposed){update.Enabled=true;connect.Enabled=true;servers.Enabled=!VpnAccount.IsGuest(VpnAccount.Effective());wholePc.Enabled=!active;}}
  };
  var licenses=new LinkLabel{Text="Компоненты и лицензии",AutoSize=false,LinkColor=VpnTheme.Muted,ActiveLinkColor=ink,VisitedLinkColor=VpnTheme.Muted,LinkBehavior=LinkBehavior.HoverUnderline,Font=VpnTheme.Font(S(11),false),BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleRight};
  canvas.Controls.Add(licenses);licenses.LinkClicked+=(_,_)=>{if(!uiPreview)Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,"THIRD-PARTY.txt")){UseShellExecute=true});};
  var note=Ph(uiPreview?"ПРЕДПРОСМОТР · БЕЗ КЛЮЧЕЙ И СЕТЕВОГО ПОДКЛЮЧЕНИЯ":"",10,true);note.Visible=uiPreview;canvas.Controls.Add(note);
  // layingOut stops re-entry, since setting ClientSize raises ClientSizeChanged, which calls
  // LayoutAll again. fitWindow stays false until Load. initialFit lets the first fit shrink the
  // window. appliedScale remembers which scale the fonts were built for.
  bool layingOut=false,fitWindow=false,initialFit=true;float layoutScale=renderScale,appliedScale=renderScale;
  // Design font sizes for every control whose font follows the fitted scale.
  var scalableFonts=new (Control Control,int Size,bool Bold)[]{(overline,11,true),(status,21,true),(elapsed,12,false),(explanation,13,false),(connect,13,true),(modeHint,11,false),(serverLabel,16,true),(serverNote,13,false),(servers,14,false),(speed,12,false),(accountName,14,true),(accountNote,12,false),(signIn,13,true),(cabinet,12,false),(forget,11,false)};
  var fittedFonts=new List<Font>();
  Disposed+=(_,_)=>{foreach(var font in fittedFonts)font.Dispose();};
  int Scaled(int value)=>(int)Math.Round(value*layoutScale);
  void ApplyScale(float scale)
  {
   layoutScale=scale;
   // Fonts are rebuilt only when the scale really changes. New fonts are assigned before the old
   // ones are disposed, so no control ever holds a disposed font.
   if(appliedScale==scale)return;
   appliedScale=scale;
   var previous=fittedFonts.ToArray();fittedFonts.Clear();
   foreach(var item in scalableFonts)
   {
    var control=item.Control;var size=item.Size;var bold=item.Bold;
    var font=VpnTheme.Font(Math.Max(1,Scaled(size)),bold);control.Font=font;fittedFonts.Add(font);
   }
   foreach(var font in previous)font.Dispose();
   header.RenderScale=connection.RenderScale=serverCard.RenderScale=credentials.RenderScale=scale;((VpnButton)connect).RenderScale=speed.RenderScale=signIn.RenderScale=((VpnComboBox)servers).RenderScale=scale;servers.ItemHeight=Math.Max(1,Scaled(rowHeight));
   navigation?.SetDisplayScale(scale);
  }
  const TextFormatFlags measureFlags=TextFormatFlags.TextBoxControl|TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak;
  // Height of the label's text wrapped at the given width, plus 2 scaled pixels.
  int TextHeight(Label label,int available)=>TextRenderer.MeasureText(label.Text,label.Font,new Size(available,int.MaxValue),measureFlags).Height+Scaled(2);
  // Places the header, the connection card, the server card and, for accounts, the credentials
  // card top to bottom at the given width. It returns the content bottom plus 10 scaled pixels.
  // For guests, the account note and sign-in button sit inside the connection card instead.
  int LayoutPage(int pageWidth)
  {
   // Width never drops below two paddings plus 24. At scale 1 and a page width of 440, margin is
   // 14, width 412 and inner width 388.
   int margin=Scaled(14),gap=Scaled(10),pad=Scaled(12),width=Math.Max(pad*2+Scaled(24),pageWidth-margin*2),x=margin,y=margin,inner=width-pad*2;
   header.SetBounds(x,y,width,Scaled(56));
   void PlaceLabel(Label label,int top,int minimum=0){label.SetBounds(pad,top,inner,Math.Max(Scaled(minimum),TextHeight(label,inner)));}
   // An empty label is hidden, given zero height, and takes no space, so the next item starts at
   // the same top.
   int StackLabel(Label label,int top){label.Visible=label.Text.Length!=0;if(label.Text.Length==0){label.SetBounds(pad,top,inner,0);return top;}PlaceLabel(label,top+Scaled(4));return label.Bottom;}
   void PlaceAction(VpnButton b,int top,int minimum){b.SetBounds(pad,top,inner,Math.Max(Scaled(minimum),b.ActionHeight(inner)));}
   PlaceLabel(overline,pad,18);
   int signalSize=Scaled(8),signalGap=Scaled(8),statusInner=Math.Max(1,inner-signalSize-signalGap);
   int textWidth=Math.Min(statusInner,TextRenderer.MeasureText(status.Text,status.Font,new(statusInner,int.MaxValue),measureFlags).Width);
   // The signal dot, gap and status text are centred as one group. With inner width 388, dot 8,
   // gap 8 and text 200, the group starts at 12 + (388 − 216) / 2 = 98.
   int groupLeft=pad+(inner-signalSize-signalGap-textWidth)/2;int statusTop=overline.Bottom+Scaled(3);int statusHeight=Math.Max(Scaled(28),TextHeight(status,textWidth));
   status.SetBounds(groupLeft+signalSize+signalGap,statusTop,textWidth,statusHeight);signal.SetBounds(groupLeft,statusTop+(Scaled(28)-signalSize)/2,signalSize,signalSize);
   int bottom=StackLabel(elapsed,status.Bottom);bottom=StackLabel(explanation,bottom);
   PlaceAction((VpnButton)connect,bottom+Scaled(8),48);bottom=guestAccess?connect.Bottom:StackLabel(modeHint,connect.Bottom);modeHint.Visible=!guestAccess&&modeHint.Text.Length>0;
   if(guestAccess){PlaceLabel(accountNote,bottom+Scaled(8));PlaceAction(signIn,accountNote.Bottom+Scaled(8),44);bottom=signIn.Bottom;}
   connection.SetBounds(x,header.Bottom+gap,width,bottom+pad);
   // The combo box shows only when it has items and the user has an account or links exist.
   // Otherwise a note takes its place.
   PlaceLabel(serverLabel,pad,23);bool hasChoice=servers.Items.Count>0&&(!guestAccess||links.Length>0);servers.Visible=hasChoice;serverNote.Visible=!hasChoice;
   if(hasChoice)servers.SetBounds(pad,serverLabel.Bottom+Scaled(8),inner,Scaled(rowHeight-2));else PlaceLabel(serverNote,serverLabel.Bottom+Scaled(8));
   PlaceAction(speed,(hasChoice?servers.Bottom:serverNote.Bottom)+Scaled(6),34);
   serverCard.SetBounds(x,connection.Bottom+gap,width,speed.Bottom+pad);
   int end=serverCard.Bottom;
   if(!guestAccess)
   {
    PlaceLabel(accountName,pad,20);PlaceLabel(accountNote,accountName.Bottom+Scaled(3));PlaceAction(signIn,accountNote.Bottom+Scaled(8),44);
    int linkWidth=(inner-gap)/2;cabinet.SetBounds(pad,signIn.Bottom+Scaled(4),linkWidth,Scaled(34));forget.SetBounds(pad+linkWidth+gap,cabinet.Top,inner-linkWidth-gap,cabinet.Height);
    credentials.SetBounds(x,end+gap,width,cabinet.Bottom+pad/2);end=credentials.Bottom;
   }
   if(uiPreview&&PreviewWorkArea==null)note.SetBounds(x,end+gap,width,Scaled(20));
   return end+Scaled(10);
  }
  void LayoutAll()
  {
   // Layout is skipped while the server drop-down is open or closing, so resizing cannot disturb
   // it.
   if(layingOut||serverMenuOpen||serverMenuClosing)return;layingOut=true;try{
   if(!fitWindow){LayoutPage(canvas.ClientSize.Width);return;}
   var screen=Screen.FromControl(this).WorkingArea;
   var area=PreviewWorkArea??screen.Size;
   var maxWidth=Math.Max(1,area.Width-(Width-ClientSize.Width));
   var maxHeight=Math.Max(1,area.Height-(Height-ClientSize.Height));
   // The scale is the smallest of the DPI or preview scale, the available width over 440 and the
   // available height over 666.
   var fit=Math.Min(uiPreview?renderScale:DeviceDpi/96f,Math.Min(maxWidth/440f,maxHeight/666f));
   int width=ClientSize.Width,needed=0;
   for(int pass=0;pass<4;pass++)
   {
    ApplyScale(fit);
    width=Math.Max(1,Math.Min(maxWidth,Scaled(440)));needed=LayoutPage(width)+(navigation?.Height??Scaled(78));
    // If content plus navigation is still too tall, the scale shrinks in proportion, for up to 4
    // passes. For example, needing 800 with 700 available multiplies it by 696 / 800 = 0.87.
    if(needed<=maxHeight)break;fit*=(float)Math.Max(1,maxHeight-4)/needed;
   }
   // Height is at least the preferred 560 for guests or 650 for accounts, scaled, and at least the
   // content. After the first fit it also never drops below the current height, and it is capped
   // by the work area.
   int preferred=Scaled(guestAccess?560:650),before=initialFit?0:ClientSize.Height,height=Math.Min(maxHeight,Math.Max(preferred,Math.Max(needed,before)));initialFit=false;
   var next=new Size(width,height);if(ClientSize!=next)ClientSize=next;
   if(!uiPreview)
   {
    // Keeps the window inside the working area after a resize.
    Left=Math.Clamp(Left,screen.Left,Math.Max(screen.Left,screen.Right-Width));
    Top=Math.Clamp(Top,screen.Top,Math.Max(screen.Top,screen.Bottom-Height));
   }
   }finally{layingOut=false;}
  }
  // Refreshes the presentation from the status text and connection flags, then lays out again. It
  // runs on every status, button text, button enabled and whole-PC change, and through
  // refreshConnectionPresentation.
  void UpdateState()
  {
   RefreshSpeedAction();
   if(serverMenuOpen||serverMenuClosing)return;
   var text=status.Text;
   var routeVerified=RouteVerified&&text!="ПРОВЕРЯЕМ СВЯЗЬ";
   // Tone priority: failure or suspension texts use the error colour, a verified route uses OK,
   // and any ongoing connect, busy or resume state uses the warning colour. Anything else is
   // muted.
   var tone=text.StartsWith("НЕ УДАЛОСЬ")||text.StartsWith("ДОСТУП ПРИОСТАНОВЛЕН")?VpnTheme.Error:routeVerified?VpnTheme.Ok:busy||active||accountWanted||resumePending?VpnTheme.Warning:VpnTheme.Muted;
   status.ForeColor=tone;signal.SetTone(tone);var action=(VpnButton)connect;action.Running=routeVerified;var raw=connect.Text;bool cancel=raw.StartsWith("ОТМЕНИТЬ",StringComparison.OrdinalIgnoreCase);
   // "Establishing" means the button is disabled, work is running, the route is not verified yet,
   // and the status is a connect, prepare or link-check phase.
   bool establishing=!connect.Enabled&&busy&&!routeVerified&&(text.StartsWith("ПОДКЛЮЧЕНИЕ")||text.StartsWith("ГОТОВИМ")||text=="ПРОВЕРЯЕМ СВЯЗЬ");
   // The display label keeps the first letter and lowercases the rest, so "ПОДКЛЮЧИТЬ" shows as
   // "Подключить".
   action.DrawArrow=!establishing;action.Symbol=cancel?VpnActionSymbol.Stop:active?VpnActionSymbol.Power:VpnActionSymbol.Arrow;action.DisplayLabel=establishing?"Подключаем…":cancel?"Отменить":raw.Length==0?"":raw[..1]+raw[1..].ToLowerInvariant();action.AccessibleName=action.DisplayLabel;
   modeHint.Text=!guestAccess&&active?(wholePc.Checked?"VPN для всего компьютера":"Локальный прокси SOCKS"):"";
   routeNote.Text=wholePc.Checked?"":"Для системного VPN нужны права администратора.";
   elapsed.Text=routeVerified?"В сети "+VpnFailure.Duration(DateTime.UtcNow-connectedAt):"";
   // The profile-preparation phase shows how long the wait has lasted, measured with ProfileClock
   // from profileWaitStarted and clamped at zero.
   explanation.Text=text.StartsWith("ГОТОВИМ БЕСПЛАТНЫЙ")?"Получаем бесплатный доступ…":text.StartsWith("ГОТОВИМ")?"Кабинет готовит профиль VPN · "+VpnFailure.Duration(TimeSpan.FromMilliseconds(Math.Max(0,ProfileClock()-profileWaitStarted))):text is "ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ" or "ЗАВЕРШАЕМ ОТМЕНУ"?"Завершаем запрос в кабинете…":text=="ПРОВЕРЯЕМ СВЯЗЬ"?"Проверяем выход в интернет.":text=="ВЫХОД НЕ ПРОВЕРЕН"?"Повторяем проверку интернета через VPN.":text.StartsWith("ПОДКЛЮЧЕНИЕ")?"Устанавливаем соединение с сервером…":text=="ОТКЛЮЧЁН"||routeVerified?"":hint;
   var credentialPage=guestAccess?connection:credentials;
   // The account note and sign-in button are moved to whichever card matches guest or account
   // mode, since LayoutPage positions them there.
   if(accountNote.Parent!=credentialPage)credentialPage.Controls.Add(accountNote);
   if(signIn.Parent!=credentialPage)credentialPage.Controls.Add(signIn);
   credentials.Visible=!guestAccess;
   LayoutAll();
  }
  var pages=new Panel{Dock=DockStyle.Fill,BackColor=VpnTheme.Bg};
  Controls.Remove(canvas);pages.Controls.Add(canvas);
  var exceptionsHost=new Panel{Dock=DockStyle.Fill,Visible=false,BackColor=VpnTheme.Bg};
  var settingsHost=new Panel{Dock=DockStyle.Fill,Visible=false,BackColor=VpnTheme.Bg};
  pages.Controls.Add(exceptionsHost);pages.Controls.Add(settingsHost);
  Controls.Add(pages);
  navigation=new BottomNavigation(renderScale);Controls.Add(navigation);
  pages.BringToFront();
  RoutingEditor? exceptionsPage=null;SettingsWindow? settingsPage=null;
  // Pages after the first are created on first visit, or again after disposal, as child forms
  // (TopLevel false) filling their host. Preview uses default routing and preferences. The
  // settings page takes over the update footer controls.
  void ShowPage(int index)
  {
   canvas.Visible=index==0;exceptionsHost.Visible=index==1;settingsHost.Visible=index==2;
   if(index==1&&(exceptionsPage==null||exceptionsPage.IsDisposed)){
    exceptionsPage=new RoutingEditor(uiPreview?new RoutingSettings("norrorio",null):RoutingSettings.Read(),uiPreview?renderScale:0,true){TopLevel=false,FormBorderStyle=FormBorderStyle.None,Dock=DockStyle.Fill,MinimumSize=Size.Empty};
    exceptionsHost.Controls.Add(exceptionsPage);exceptionsPage.Show();
   }
   if(index==2&&(settingsPage==null||settingsPage.IsDisposed)){
    settingsPage=new SettingsWindow(uiPreview?new VpnPreferences(true,true,false,false,0,true,null,false):VpnPreferences.Read(),active,layoutScale,true,uiPreview){TopLevel=false,FormBorderStyle=FormBorderStyle.None,Dock=DockStyle.Fill,MinimumSize=Size.Empty};
    settingsPage.AutoConnectDisabled+=()=>autoConnectCancellation?.Cancel();
    settingsPage.AttachFooter(autoUpdate,update,updateNote,licenses);
    settingsHost.Controls.Add(settingsPage);settingsPage.Show();settingsPage.BringToFront();
   }
   if(index==1)exceptionsHost.BringToFront();if(index==2)settingsHost.BringToFront();if(index==0)canvas.BringToFront();
  }
  // The footer controls are detached from the main canvas here so the settings page can adopt
  // them.
  foreach(var moved in new Control[]{autoUpdate,update,updateNote,licenses})moved.Parent?.Controls.Remove(moved);
  navigation.Changed+=ShowPage;
  mode.Visible=false;
  refreshConnectionPresentation=UpdateState;
  // Window fitting starts at Load. Preview fits only when a work area is given; otherwise the
  // preview note stays visible.
  Load+=(_,_)=>{fitWindow=!uiPreview||PreviewWorkArea.HasValue;note.Visible=uiPreview&&!PreviewWorkArea.HasValue;LayoutAll();};
  canvas.ClientSizeChanged+=(_,_)=>LayoutAll();
  ResizeEnd+=(_,_)=>LayoutAll();
  // Clearing appliedScale forces new fonts, and initialFit lets the height shrink. The layout is
  // posted so it runs after the current message finishes.
  DpiChanged+=(_,_)=>BeginInvoke(new Action(()=>{appliedScale=0;initialFit=true;LayoutAll();}));
  status.TextChanged+=(_,_)=>UpdateState();connect.TextChanged+=(_,_)=>UpdateState();connect.EnabledChanged+=(_,_)=>UpdateState();wholePc.CheckedChanged+=(_,_)=>UpdateState();
  UpdateState();
  if(uiPreview)
  {
   servers.Items.Add("Нидерланды (Амстердам 1)");servers.SelectedIndex=0;
   return;
  }
  var settings=VpnPreferences.Read();automatic.Checked=settings.Automatic;wholePc.Checked=settings.WholePc;
  // Both checkboxes save both preferences on every change.
  automatic.CheckedChanged+=(_,_)=>VpnPreferences.Save(automatic.Checked,wholePc.Checked);
  wholePc.CheckedChanged+=(_,_)=>VpnPreferences.Save(automatic.Checked,wholePc.Checked);
  VpnLog.Write(VpnEvent.Started,VpnReason.None);
  VpnTelemetry.Start();
  links=Array.Empty<string>();RefreshServers(0);accountLabel=accountName;accountPolicy=accountNote;accountLogout=forget;accountButton=signIn;RefreshAccountLabel();
  EnableTray();
  // Each second, blocked-site data is refreshed through the proxy port while connected. A worker
  // that exits under an active, idle tunnel starts recovery and skips the rest of the tick.
  monitor.Tick+=(_,_)=>
  {
   BlockedSites.RefreshIfDue(active?port:0);
   if(active&&worker?.HasExited==true&&!busy)
   {VpnLog.Write(VpnEvent.TunnelAbsent,VpnReason.WorkerExited);_=RecoverAccountTunnel(VpnReason.WorkerExited);return;}
   var verified=RouteVerified;
   if (verified && !busy)elapsed.Text="В сети "+VpnFailure.Duration(DateTime.UtcNow-connectedAt);
  };monitor.Tick+=async(_,_)=>await AccountTick();monitor.Start();
  // The catalog load is not awaited. Auto-connect follows the explicit start argument, otherwise
  // the saved preference. Without auto-connect, any leftover guard is cleared.
  Shown+=(_,_)=>
  {
   _=LoadCatalog();
   if(startMinimized)Hide();
   if(connectOnStart??settings.AutoConnect)BeginInvoke(new Action(async()=>await ConnectWhenNetworkReady()));
   else ClearOrphanGuard();
  };
 }
 /// <summary>
 /// Builds a dialog for adding key links. Pasting normalises the clipboard to one parsed key per
 /// line, or to the trimmed raw text when nothing parses. Saving merges the parsed keys into links
 /// and stores them, and the caller owns and disposes the dialog.
 /// </summary>
 internal Form KeyDialog(float scale){
  int Px(int value)=>(int)Math.Round(value*scale);
  var dialog=new Form{Text="NORRORIO VPN · персональные ключи",ClientSize=new(Px(440),Px(330)),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,StartPosition=FormStartPosition.CenterParent,BackColor=background,ForeColor=ink,Font=VpnTheme.Font(Px(13),false),Padding=new(Px(16))};
  var heading=new Label{Text="Добавить ключи",Dock=DockStyle.Top,Height=Px(34),Font=VpnTheme.Font(Px(18),true),ForeColor=ink};
  var text=new Label{Text="Ключи из бота NORRORIO VPN, по одному в строке.",Dock=DockStyle.Top,Height=Px(46),ForeColor=VpnTheme.Muted};
  var input=new TextBox{Multiline=true,AcceptsReturn=true,WordWrap=true,ScrollBars=ScrollBars.None,Dock=DockStyle.Fill,BackColor=VpnTheme.Surface,ForeColor=ink,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Consolas",Px(11),GraphicsUnit.Pixel),AccessibleName="Ключи VLESS, по одному в строке"};
  var feedback=new Label{Text="",Dock=DockStyle.Bottom,Height=Px(30),ForeColor=coral,TextAlign=ContentAlignment.MiddleLeft};
  var row=new Panel{Dock=DockStyle.Bottom,Height=Px(56),BackColor=background};var paste=new VpnButton{Text="ИЗ БУФЕРА",DrawArrow=false,Font=VpnTheme.Font(Px(13),true),RenderScale=presentationPreview?scale:0,BackColor=VpnTheme.Surface,ForeColor=ink};
  var save=new VpnButton{Text="ДОБАВИТЬ",Primary=true,DrawArrow=true,Font=VpnTheme.Font(Px(13),true),RenderScale=presentationPreview?scale:0,BackColor=coral,ForeColor=background};row.Controls.Add(paste);row.Controls.Add(save);
  void ArrangeButtons(){int gap=Px(10);int half=(row.ClientSize.Width-gap)/2;paste.SetBounds(0,Px(10),half,Px(44));save.SetBounds(half+gap,Px(10),row.ClientSize.Width-half-gap,Px(44));}
  row.ClientSizeChanged+=(_,_)=>ArrangeButtons();ArrangeButtons();
  paste.Click+=(_,_)=>{
   if(presentationPreview)return;
   try
   {
    var clipboard=Clipboard.GetText();
    if(string.IsNullOrWhiteSpace(clipboard)){feedback.Text="В буфере нет текста.";return;}
    var (parsed,_)=KeyText.Parse(clipboard);input.Text=string.Join(Environment.NewLine,parsed!=null&&parsed.Length>0?parsed:new[]{clipboard.Trim()});feedback.Text="";
   }
   catch
   {
    feedback.Text="Буфер обмена недоступен.";
   }
  };
  save.Click+=(_,_)=>{
   if(presentationPreview)return;
   try
   {
    var (parsed,skipped)=KeyText.Parse(input.Text);
    if(parsed.Length==0){feedback.Text="Нужны ключи VLESS / Reality / XHTTP из бота NORRORIO VPN.";return;}
    var (merged,added,selectedIndex)=KeyText.Merge(links,parsed);
    if(added==0){feedback.Text="Эти ключи уже добавлены.";return;}
    // While connected or busy, the current selection is kept. Otherwise the index returned by the
    // merge is selected, and the clamped index is saved.
    SecretStore.Save(merged);links=merged;RefreshServers(active||busy?selectedServerIndex:selectedIndex);(VpnPreferences.Read() with{SelectedServer=selectedServerIndex}).Save();
    if(skipped>0)MessageBox.Show(dialog,$"Добавлено ключей: {added}. Не подошло: {skipped}.",Text);
    dialog.DialogResult=DialogResult.OK;
   }
   catch(ArgumentException e)
   {feedback.Text=e.Message;}
   catch{feedback.Text="Не удалось сохранить ключи на этом компьютере.";}
  };
  dialog.Controls.Add(input);dialog.Controls.Add(row);dialog.Controls.Add(feedback);dialog.Controls.Add(text);dialog.Controls.Add(heading);input.BringToFront();VpnTheme.Window(dialog);
  // The dialog's fonts are its own, so they go with it.
  dialog.Disposed+=(_,_)=>{foreach(var f in new[]{dialog.Font,heading.Font,input.Font,paste.Font,save.Font})f.Dispose();};return dialog;
 }
 async Task ConnectWhenNetworkReady()
 {
  autoConnectCancellation?.Cancel();
  // Свежая сессия автоматического запуска намеренно отменяет ожидание прежней.
  if(active||busy)return;
  if(VpnAccount.Effective()==null){status.Text="ВЫБЕРИТЕ ДОСТУП";return;}
  // The current token is recorded with the intent, so Toggle refuses to auto-resume if the account
  // changes meanwhile.
  connectionIntent=true;resumeCredential=VpnAccount.Effective()?["access_token"]?.GetValue<string>();
  // Without a network, the connection is deferred by the flat 30 s resume instead of failing.
  if(NetworkAvailable())await Toggle(true);else{DeferResume(VpnReason.NetworkResume);status.Text="ОЖИДАЕМ СЕТЬ";}
 }
 /// <summary>
 /// Starts one tunnel for the selected link and then checks the exit route. Per-process routing
 /// rules need whole-PC mode. Two distinct free ports are picked: one for the proxy and one for
 /// health probes. A DNS relay is created only for non-guest accounts. A failed route check throws
 /// exit_unavailable, which counts as retryable, while an unverified one is accepted.
 /// </summary>
 async Task StartAccountTunnel()
 {
  if(!NetworkInterface.GetIsNetworkAvailable())throw new InvalidOperationException("no_network");
  wholePc.Checked=VpnPreferences.Read().WholePc;var routes=RoutingSettings.Read();
  if(!wholePc.Checked&&routes.Entries.Any(r=>r.Kind=="process")){MessageBox.Show(this,"Для правил приложений включите «Для всего ПК».",Text);throw new InvalidOperationException("process_requires_tun");}
  port=Program.FreePort();do healthPort=Program.FreePort();while(healthPort==port);
  var guestAccess=VpnAccount.IsGuest(VpnAccount.Effective());
  var selectedDns=selectedServerIndex<accountProfiles.Length?accountProfiles[selectedServerIndex].Dns:null;
  appliedDns=Core.DnsTarget(selectedDns,VpnPreferences.Read().AdBlock);
  if(!guestAccess)dnsRelay=new NodeDnsRelay(healthPort,port,appliedDns);
  var config=Core.Make(links[selectedServerIndex],automatic.Checked,port,wholePc.Checked,routes,welcome:guestAccess,proxyPort:healthPort,dns:selectedDns,dnsPort:dnsRelay?.Port??0);
  // Whole-PC mode goes through the elevated worker; proxy-only mode starts the core in process on
  // the thread pool.
  if(wholePc.Checked)await StartAccountWorker(config);else await Task.Run(()=>Core.Start(config));
  // The tunnel is marked active before the route check, so a failure there goes through
  // Disconnect's full teardown.
  lastReadiness=RouteReadiness.Unverified;active=true;connect.Text="ОТКЛЮЧИТЬ";status.Text="ПРОВЕРЯЕМ СВЯЗЬ";automatic.Enabled=false;wholePc.Enabled=false;
  activeRoutes=routes;var initialRoute=await CheckActiveRoute(healthPort);
  if(initialRoute.State==RouteReadiness.Failed)throw new IOException("exit_unavailable");
  connectedAt=DateTime.UtcNow;ShowRouteEvidence(initialRoute);nextDnsCheck=0;
  // Memory trimming runs in the background and is told whether whole-PC mode is on.
  var idle=wholePc.Checked;_=Task.Run(()=>MemoryTrim.Run(idle));UpdateTray();
 }
 /// <summary>
 /// releaseAccount false keeps the lease, which happens between attempts. On release, LeaseExpired
 /// schedules a resume, Retry leaves resume state alone, and any other reason cancels it. When
 /// possible the worker is paused instead of stopped, so the next start can reuse it without
 /// elevation. If stopping cannot be confirmed, the method returns early and leaves the core and
 /// relay running.
 /// </summary>
 void Disconnect(bool releaseAccount=true,VpnReason reason=VpnReason.None)
 {
  workerStopUnconfirmed=false;
  if(releaseAccount){if(reason==VpnReason.LeaseExpired)DeferResume(VpnReason.LeaseExpired);else if(reason!=VpnReason.Retry)CancelResume();}
  if(active||accountWanted)Log(VpnEvent.Disconnect,reason);
  if(releaseAccount)ReleaseAccountSession();
  if(control!=null)
  {
   // Pausing is tried when the lease is kept, or when a retry or lease expiry still has intent
   // behind it, and only if the worker is alive.
   bool paused=false;if((!releaseAccount||connectionIntent&&(reason is VpnReason.Retry or VpnReason.LeaseExpired))&&worker!=null&&!worker.HasExited)
   {
    try
    {
     var pause=Path.Combine(control!,"pause");File.WriteAllText(pause,"");
     // The worker acknowledges a pause by deleting the file. The wait is 30 × 100 ms, about 3 s.
     for(int i=0;i<30&&File.Exists(pause)&&!worker.HasExited;i++)Thread.Sleep(100);
     var state=JsonNode.Parse(File.ReadAllText(Path.Combine(control!,"state.json")));
     // The pause counts only if the worker is alive, the file is gone and state.json says paused
     // and not running.
     paused=!worker.HasExited&&!File.Exists(pause)&&state?["paused"]?.GetValue<bool>()==true&&state?["running"]?.GetValue<bool>()==false;
    }
    catch{}
    if(!paused)
    {
     // A failed pause falls back to a full stop. The lease is released now if this call kept it,
     // and resume is cancelled.
     if(!releaseAccount)ReleaseAccountSession();
     CancelResume();Log(VpnEvent.TunnelFailed,reason,error:new TimeoutException("worker_pause_timeout"));
    }
   }
   if(!paused)
   {
   try
   {
    // The stop file's content is "keep" while a connection is still intended and empty otherwise.
    File.WriteAllText(Path.Combine(control!,"stop"),connectionIntent?"keep":"");
    if(worker!=null)
    {
     if(TestStopWorker!=null)TestStopWorker(worker);
     else if(!worker.WaitForExit(8000)){worker.Kill();if(!worker.WaitForExit(3000))throw new TimeoutException("worker_stop_timeout");}
    }
    // Clearing control and worker makes the next StartAccountWorker launch a fresh worker.
    control=null;worker?.Dispose();worker=null;
   }
   catch(Exception e)
   {
    workerStopUnconfirmed=true;
    if(accountWanted||accountGeneration>0)ReleaseAccountSession();
    // active stays true so the button offers another disconnect, which Toggle routes back here.
    CancelResume();Log(VpnEvent.WorkerFailed,reason,error:e);active=true;
    status.Text="НЕ УДАЛОСЬ ОСТАНОВИТЬ VPN";
    hint="Остановка не подтверждена. Повторите отключение; автоматическое восстановление приостановлено.";
    connect.Text="ПОВТОРИТЬ ОТКЛЮЧЕНИЕ";connect.Enabled=true;UpdateTray();return;
   }
   }
  }
  // A leftover guard is cleared only when no connection is intended and no worker remains.
  if(!connectionIntent&&worker==null)ClearOrphanGuard();
  Core.Stop();dnsRelay?.Dispose();dnsRelay=null;appliedDns=null;active=false;hint="";connect.Text="ПОДКЛЮЧИТЬ";status.Text="ОТКЛЮЧЁН";
  servers.Enabled=!VpnAccount.IsGuest(VpnAccount.Effective());automatic.Enabled=true;
  wholePc.Enabled=true;RefreshAccountLabel();
  if(resumePending)ShowResume();
  UpdateTray();
 }
 /// <summary>
 /// Calling this again does nothing. notify false suppresses the one-time balloon shown on the
 /// first close to tray.
 /// </summary>
 internal void EnableTray(bool notify=true){if(tray!=null)return;trayNoticeShown=!notify;trayMenu=new VpnTrayMenu();
  trayMenu.Items.Add("Открыть NORRORIO VPN",null,(_,_)=>RestoreWindow());
  trayMenu.Items.Add(trayConnect=new ToolStripMenuItem("Подключить",null,async(_,_)=>{await Toggle(false);UpdateTray();}));
  trayMenu.Items.Add(trayCancelWait=new ToolStripMenuItem("Отменить автоподключение",null,(_,_)=>{CancelAutoReconnect();UpdateTray();}){Visible=false});
  trayMenu.Items.Add(new ToolStripSeparator());trayMenu.Items.Add("Выход — отключить VPN",null,(_,_)=>ExitApplication());
  trayMenu.Opening+=(_,_)=>UpdateTray();
  tray=new NotifyIcon{Icon=Icon??SystemIcons.Application,Text="NORRORIO VPN · отключён",ContextMenuStrip=trayMenu,Visible=true};
  tray.DoubleClick+=(_,_)=>RestoreWindow();
  // A balloon click reconnects only for the drop notice, and only when idle.
  tray.BalloonTipClicked+=async(_,_)=>{if(dropNotice&&!active&&!busy){dropNotice=false;RestoreWindow();await Toggle();}};
  // A user close hides the window to the tray unless exiting is set. Any other close stops the
  // monitor and disconnects with the AppExit reason.
  FormClosing+=(_,e)=>{if(e.CloseReason==CloseReason.UserClosing&&!exiting){e.Cancel=true;Hide();if(!trayNoticeShown){trayNoticeShown=true;tray.ShowBalloonTip(3000,"NORRORIO VPN","NORRORIO VPN работает в трее. Завершить — «Выход».",ToolTipIcon.Info);}}else{monitor.Stop();Disconnect(true,VpnReason.AppExit);}};
  FormClosed+=(_,_)=>{tray.Visible=false;tray.Dispose();trayMenu.Dispose();monitor.Dispose();};
 }
 void UpdateTray(){
  // The window presentation is refreshed even when no tray exists.
  refreshConnectionPresentation?.Invoke();
  if(tray==null)return;
  tray.Text=busy?"NORRORIO VPN · подключение":RouteVerified?"NORRORIO VPN · подключён":active?"NORRORIO VPN · выход не проверен":accountWanted?"NORRORIO VPN · ищем сервер":"NORRORIO VPN · отключён";
  // While busy, the connect item stays enabled only to cancel a profile wait that is not already
  // cancelling.
  if(trayConnect!=null){trayConnect.Text=active?"Отключить":accountWanted?"Отменить подключение":resumePending?"Подключить сейчас":"Подключить";trayConnect.Enabled=!busy||(profileWait!=null&&!CancellingProfile);}
  if(trayCancelWait!=null)trayCancelWait.Visible=resumePending&&!active&&!accountWanted;
 }
 internal void SelectPreviewPage(int index)=>navigation?.SelectPage(index,raise:true);
 internal void RestoreWindow(){Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
 internal void ExitApplication()
 {
  autoConnectCancellation?.Cancel();
  // exiting makes FormClosing disconnect instead of hiding to the tray.
  exiting=true;Close();
 }
 protected override void WndProc(ref Message message)
 {
  // This window message restores the window instead of reaching the default handler.
  if(message.Msg==0x8029)
  {
   RestoreWindow();
   return;
  }
  base.WndProc(ref message);
 }
 void Style(Button b,bool primary=false){b.Height=S(primary?52:44);b.Margin=new(0,0,0,S(8));b.Font=VpnTheme.Font(S(13),true);if(b is VpnButton v){v.Primary=primary;v.RenderScale=presentationPreview?renderScale:0;}b.BackColor=primary?coral:VpnTheme.Surface;b.ForeColor=primary?background:ink;}
 string? SelectedProfileId=>selectedServerIndex<accountProfiles.Length?accountProfiles[selectedServerIndex].Id:null;
 /// <summary>
 /// Account entries carry a profile id, and entries from stored key links carry the link itself.
 /// ToString supplies the combo box text.
 /// </summary>
 sealed record ServerMenuItem(string Label,string? ProfileId,string? LegacyLink=null){public override string ToString()=>Label;}
 void SelectServerIndex(int index)
 {
  // The index is clamped to the links, so an empty list gives 0. The combo box is left alone while
  // its drop-down is open or closing.
  selectedServerIndex=Math.Clamp(index,0,Math.Max(0,links.Length-1));
  if(!serverMenuOpen&&!serverMenuClosing&&servers.Items.Count>selectedServerIndex)servers.SelectedIndex=selectedServerIndex;
 }
 async Task CommitServerChoice()
 {
  if(presentationPreview&&!TestAccountMode)return;
  // A placeholder item, an operation in progress or a guest account restores the previous
  // selection instead.
  if(servers.SelectedItem is not ServerMenuItem item||busy||VpnAccount.IsGuest(VpnAccount.Effective()))
  {
   SelectServerIndex(selectedServerIndex);
   return;
  }
  // Profile entries are found by id, and key entries by their link. A miss leaves the index at −1
  // and the selection is restored.
  var index=item.ProfileId!=null
   ?Array.FindIndex(accountProfiles,profile=>profile.Id==item.ProfileId)
   :item.LegacyLink==null?-1:Array.IndexOf(links,item.LegacyLink);
  if(index<0||index>=links.Length)
  {SelectServerIndex(selectedServerIndex);return;}
  // While connected to a profile, "changed" compares with the connected server rather than the
  // selected index.
  bool changed=active&&item.ProfileId!=null?item.ProfileId!=connectedServer:index!=selectedServerIndex;
  SelectServerIndex(index);(VpnPreferences.Read() with{SelectedServer=index}).Save();
  // Switching happens only when a connection is up or wanted; otherwise the choice is just saved.
  if(changed&&(active||accountWanted))await SwitchAccountServer(index);
 }
 /// <summary>
 /// Rebuilds the server list: first one entry per account profile, with a guest prefix and any
 /// measured latency, then one per extra key link, labelled by Core.Validate. A plain placeholder
 /// string is added when empty; CommitServerChoice ignores it because it is not a ServerMenuItem.
 /// The list is enabled only for non-guest, idle use.
 /// </summary>
 void RefreshServers(int select=0)
 {
  selectedServerIndex=Math.Clamp(select,0,Math.Max(0,links.Length-1));
  if(serverMenuOpen||serverMenuClosing)return;
  bool guest=VpnAccount.IsGuest(VpnAccount.Effective());
  servers.BeginUpdate();
  try
  {
   servers.Items.Clear();
   for(int i=0;i<links.Length;i++)
   {
    string label;
    if(i<accountProfiles.Length)
    {
     var profile=accountProfiles[i];label=(guest?"Авто · ":"")+profile.Name;
     if(measuredLatency.TryGetValue(profile.Id,out var latency))label+=" · TCP "+latency;
     servers.Items.Add(new ServerMenuItem(label,profile.Id));
    }
    else
    {
     try{label=Core.Validate(links[i]);}catch{label="Сервер недоступен";}
     servers.Items.Add(new ServerMenuItem(label,null,links[i]));
    }
   }
   if(servers.Items.Count==0)servers.Items.Add(guest?"Автовыбор сервера":"Сервер появится после подключения");
   SelectServerIndex(selectedServerIndex);
  }
  finally
  {
   servers.EndUpdate();
   servers.Enabled=!guest&&!busy;
   refreshConnectionPresentation?.Invoke();
  }
 }
 /// <summary>
 /// After a drop with auto-connect on, one automatic retry runs 3 s later. A manual Toggle resets
 /// autoRetried. Any further drop shows a clickable balloon instead.
 /// </summary>
 void Dropped(){
  if(tray==null)return;
  if(VpnPreferences.Read().AutoConnect&&!autoRetried)
  {
   autoRetried=true;
   BeginInvoke(new Action(async()=>{await Task.Delay(3000);if(!active&&!busy&&!exiting)await Toggle(true);}));
   return;
  }
  dropNotice=true;tray.ShowBalloonTip(5000,"NORRORIO VPN","VPN отключился. Нажмите, чтобы подключить снова.",ToolTipIcon.Warning);}
 void Forget()
 {
  var index=selectedServerIndex;if(index>=links.Length)return;
  if(active||busy){MessageBox.Show(this,"Этот сервер сейчас используется. Сначала отключите VPN.",Text);return;}
  if(MessageBox.Show(this,"Удалить ключ «"+servers.Items[index]?.ToString()+"» с этого компьютера? В боте он останется.",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  // After removal, the previous entry is selected and saved.
  try{var next=KeyText.Remove(links,index);SecretStore.Save(next);links=next;RefreshServers(Math.Max(0,index-1));(VpnPreferences.Read() with{SelectedServer=selectedServerIndex}).Save();}
  catch{MessageBox.Show(this,"Не удалось сохранить список ключей.",Text);}
 }
 void Import(){using var d=KeyDialog(renderScale);d.ShowDialog(this);}
 /// <summary>
 /// Signs in through the browser and switches accounts. When connected or connecting, a lease under
 /// the new account is obtained and made ready first. It heartbeats every 2 s for up to 90 s until
 /// a profile has a link, before anything changes. The old state is then snapshotted and the new
 /// account committed. A later failure restores the old account, lease and profiles and reconnects,
 /// and finally releases any lease never adopted.
 /// </summary>
 async Task LoginAccount()
 {
  if(busy||accountLoginPending)return;Log(VpnEvent.LoginStarted,VpnReason.AccountSwitch);
  bool reconnect=active||accountWanted;var previous=VpnAccount.Effective();var previousAccount=VpnAccount.Read();
  var previousStatus=status.Text;var previousHint=hint;long oldGeneration=0,oldLease=0;
  VpnAccountProfile[] oldProfiles=Array.Empty<VpnAccountProfile>(),oldCatalog=Array.Empty<VpnAccountProfile>();
  string? oldServer=null;JsonObject? pending=null;long pendingGeneration=0,pendingLeaseUntil=0;
  bool switched=false,restore=false,held=false;connect.Enabled=false;servers.Enabled=false;if(accountButton!=null)accountButton.Enabled=false;
  using var cancel=new CancellationTokenSource(TimeSpan.FromMinutes(10));
  try
  {
   loginCancellation=cancel;accountLoginPending=true;
   status.Text="ВХОД В БРАУЗЕРЕ";hint="Подтвердите вход на странице кабинета NORRORIO.";
   pending=await (TestLoginAccount?.Invoke(cancel.Token)??VpnAccount.LoginPending(cancel.Token));
   var me=await VpnAccount.Call("me",null,cancel.Token,pending);cancel.Token.ThrowIfCancellationRequested();
   if(me["email"]!=null)pending["email"]=me["email"]!.DeepClone();
   VpnAccountProfile[] ready=Array.Empty<VpnAccountProfile>();
   if(reconnect)
   {
    var lease=await VpnAccount.Call("connect",new JsonObject(),cancel.Token,pending);
    pendingGeneration=lease["generation"]!.GetValue<long>();
    var deadline=Environment.TickCount64+90000;
    do
    {
     var renewed=await VpnAccount.Call("heartbeat",new JsonObject{["generation"]=pendingGeneration},cancel.Token,pending);
     if(renewed["generation"]!.GetValue<long>()!=pendingGeneration)throw new InvalidDataException("generation_mismatch");
     // A lease outside 1..180 s is rejected as malformed, which stops the switch.
     var renewedSeconds=renewed["expires_in"]!.GetValue<int>();if(renewedSeconds is <1 or >180)throw new InvalidDataException("invalid_lease");
     pendingLeaseUntil=Environment.TickCount64+renewedSeconds*1000;ready=VpnAccountProfiles.Parse(renewed);
     if(ready.Any(p=>p.Link.Length>0))break;await Task.Delay(2000,cancel.Token);
    }while(Environment.TickCount64<deadline);
    if(!ready.Any(p=>p.Link.Length>0))throw new IOException("no_available_servers");
   }
   while(busy)await Task.Delay(100,cancel.Token);
   // The new lease must still be valid after the wait; an expired one aborts the switch.
   if(reconnect&&Environment.TickCount64>=pendingLeaseUntil)throw new IOException("session_expired");
   cancel.Token.ThrowIfCancellationRequested();busy=held=true;
   oldGeneration=accountGeneration;oldLease=leaseUntil;oldProfiles=accountProfiles;oldCatalog=serverCatalog;oldServer=connectedServer;
   // accountGeneration is zeroed before the Disconnect below. Its fallback release would otherwise
   // send the old generation with the new account's credentials, so the old lease is released
   // explicitly at the end.
   VpnAccount.Save(pending);switched=true;accountEpoch++;accountGeneration=0;
   if(!reconnect)Disconnect(false,VpnReason.AccountSwitch);
   accountProfiles=Array.Empty<VpnAccountProfile>();serverCatalog=Array.Empty<VpnAccountProfile>();links=Array.Empty<string>();RefreshAccountLabel(me);
   if(reconnect)
   {
    // pendingGeneration is cleared once adopted, so finally does not release the lease now in use.
    accountGeneration=pendingGeneration;accountWanted=true;pendingGeneration=0;leaseUntil=pendingLeaseUntil;nextHeartbeat=Environment.TickCount64;
    accountProfiles=ready;links=ready.Select(p=>p.Link).ToArray();RefreshServers(0);
    if(!await TryAccountProfiles()){throw new IOException("all_servers_unavailable");}
   }
   else status.Text="АККАУНТ ПОДКЛЮЧЁН";
   // The old lease is released with the old credentials only after the new session succeeded.
   if(oldGeneration>0&&previous!=null)_=Release(oldGeneration,previous);
   connectionIntent=reconnect;
   resumeCredential=pending["access_token"]?.GetValue<string>();resumePending=false;resumeFailures=0;
   Log(VpnEvent.LoginResult,VpnReason.Success);
  }
  catch(Exception e)
  {
   Log(VpnEvent.LoginResult,
    e is OperationCanceledException?VpnReason.Cancelled:VpnReason.BootstrapFailed,
    error:e);
   if(switched)
   {
    // Rollback zeroes the new generation before disconnecting, then releases it with the new
    // account's credentials.
    long rollbackGeneration=accountGeneration;accountEpoch++;accountGeneration=0;Disconnect(false,VpnReason.AccountSwitch);
    if(rollbackGeneration>0&&pending!=null)_=Release(rollbackGeneration,pending);
    if(previousAccount!=null)VpnAccount.Save(previousAccount);else VpnAccount.Forget();
    if(previous!=null)
    {
     accountGeneration=oldGeneration;leaseUntil=oldLease;accountProfiles=oldProfiles;serverCatalog=oldCatalog;
     links=oldProfiles.Select(p=>p.Link).ToArray();accountWanted=reconnect;
     // Reconnecting to the old session is marked for after finally, once busy and the controls are
     // restored.
     RefreshServers(Math.Max(0,Array.FindIndex(oldProfiles,p=>p.Id==oldServer)));restore=reconnect;
    }
    RefreshAccountLabel();
   }
   status.Text=reconnect&&active?previousStatus:e is OperationCanceledException?"ВХОД ОТМЕНЁН":"ВХОД НЕ ЗАВЕРШЁН";
   // The previous hint is kept unless the new account hit its device limit.
   hint=e.Message=="connection_limit"?"У нового аккаунта уже подключены 5 устройств.":previousHint;
  }
  finally
  {
   if(pendingGeneration>0&&pending!=null)_=Release(pendingGeneration,pending);
   accountLoginPending=false;loginCancellation=null;
   // busy is cleared only if this call set it.
   if(held)busy=false;connect.Enabled=true;servers.Enabled=!VpnAccount.IsGuest(VpnAccount.Effective());
   if(accountButton!=null)accountButton.Enabled=true;
  }
  if(restore)
  {
   busy=true;
   try
   {
    // The restored lease is renewed before the previous server is tried again first.
    await RefreshLease();
    if(!await TryAccountProfiles(oldServer))throw new IOException("all_servers_unavailable");
   }
   catch(Exception e){Log(VpnEvent.RecoveryResult,VpnReason.AllProfilesFailed,error:e);hint=AccountError(e);}
   finally{busy=false;}
  }
  else if(switched)
  {
   await LoadCatalog();
  }
 }
 void LogoutAccount()
 {
  if(busy||accountLoginPending)return;
  if(MessageBox.Show(this,"Выйти из аккаунта NORRORIO на этом компьютере? VPN отключится.",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  // Disconnects and releases the lease first, then forgets the account and clears every profile
  // and link.
  Disconnect(true,VpnReason.Logout);VpnAccount.Forget();accountProfiles=Array.Empty<VpnAccountProfile>();serverCatalog=Array.Empty<VpnAccountProfile>();links=Array.Empty<string>();
  RefreshServers(0);RefreshAccountLabel();
 }
 /// <summary>
 /// Refreshes the account email, then the server catalog. For guests, the catalog is cleared, and
 /// the profiles too unless a connection is wanted. Otherwise routing rules are saved, probe
 /// endpoints collected, and catalog entries built with empty links. When idle, the catalog becomes
 /// the visible list and latency is measured. Every error is swallowed.
 /// </summary>
 async Task LoadCatalog()
 {
  if(VpnAccount.Effective()==null)return;
  try{var me=await VpnAccount.Me();var saved=VpnAccount.Read();if(saved!=null&&me["email"]!=null){saved["email"]=me["email"]!.DeepClone();VpnAccount.Save(saved);}RefreshAccountLabel(me);}catch{}
  if(VpnAccount.IsGuest(VpnAccount.Effective())){serverCatalog=Array.Empty<VpnAccountProfile>();if(!accountWanted){accountProfiles=Array.Empty<VpnAccountProfile>();links=Array.Empty<string>();RefreshServers();}return;}
  try
  {
   var data=await VpnAccount.Call("servers");var routing=data["routing"];if(routing!=null)RouteCatalog.Save(routing);var values=data["servers"]!.AsArray();probeEndpoints.Clear();
   foreach(var value in values)
   {
    if(value?["probe"] is not JsonObject probe)continue;
    var address=probe["host"]?.GetValue<string>();
    // A probe endpoint needs a literal IP address and a port from 1 to 65535; host names are
    // skipped.
    if(address!=null&&probe["port"]?.GetValue<int>() is int port&&port is >0 and <65536&&IPAddress.TryParse(address,out _))
     probeEndpoints[value["id"]!.GetValue<string>()]=(address,port);
   }
   // Catalog entries have no link, so they are listed but TryAccountProfiles only tries them once
   // a heartbeat supplies one. The name gets a suffix when the entry needs a newer app or is
   // unavailable.
   serverCatalog=values.Select(n=>new VpnAccountProfile(n!["id"]!.GetValue<string>(),
    n["name"]!.GetValue<string>()+(!VpnAccountProfiles.Supported(n)?" · нужна новая версия":n["available"]!.GetValue<bool>()?"":" · недоступен"),n["revision"]!.GetValue<string>(),"",
    n["manual"]?.GetValue<bool>()==true,null,null)).ToArray();
   if(!accountWanted)
   {
    // The selected profile id is kept across the rebuild. Otherwise the saved index is used.
    var selected=SelectedProfileId;accountProfiles=serverCatalog;links=serverCatalog.Select(_=>"").ToArray();
    var index=Array.FindIndex(accountProfiles,p=>p.Id==selected);
    RefreshServers(index>=0?index:VpnPreferences.Read().SelectedServer);
   }
   await MeasureServerList();
  }
  catch{}
 }
 /// <summary>
 /// Clears the wanted state, bumps the epoch so pending work stops, and zeroes the lease. The old
 /// generation is released in the background with the current account's credentials.
 /// </summary>
 void ReleaseAccountSession()
 {accountWanted=false;var generation=accountGeneration;var account=VpnAccount.Effective();accountEpoch++;accountGeneration=0;leaseUntil=0;connectedServer=null;connectedLink=null;if(generation>0&&account!=null)_=Release(generation,account);}
 static async Task Release(long generation,JsonObject account){try{await VpnAccount.Call("disconnect",new JsonObject{["generation"]=generation},account:account);}catch{}}
 async Task<string?> RefreshLease(CancellationToken cancellation=default)
 {
  // Without a generation there is no lease to renew, so this throws session_expired.
  var generation=accountGeneration;var epoch=accountEpoch;if(generation==0)throw new InvalidOperationException("session_expired");
  var beat=await VpnAccount.Call("heartbeat",new JsonObject{["generation"]=generation},cancellation);
  cancellation.ThrowIfCancellationRequested();
  // If the session changed while the heartbeat was in flight, the reply is ignored and null is
  // returned.
  if(generation!=accountGeneration||epoch!=accountEpoch||!accountWanted)return null;
  if(beat["generation"]!.GetValue<long>()!=generation)throw new InvalidDataException("generation_mismatch");
  var seconds=beat["expires_in"]!.GetValue<int>();if(seconds is <1 or >180)throw new InvalidDataException("invalid_lease");
  // A guest may receive at most one profile.
  var profiles=VpnAccountProfiles.Parse(beat);if(VpnAccount.IsGuest(VpnAccount.Effective())&&profiles.Length>1)throw new InvalidDataException("multiple_guest_profiles");
  leaseUntil=Environment.TickCount64+seconds*1000;nextHeartbeat=Environment.TickCount64+30000;
  var selected=SelectedProfileId;
  // Merges in catalog order, replacing each catalog entry by the heartbeat profile with the same
  // id and appending heartbeat-only profiles. For example, catalog [A, B, C] with heartbeat [B′,
  // D] gives [A, B′, C, D].
  accountProfiles=serverCatalog.Length==0?profiles:
   serverCatalog.Select(p=>profiles.FirstOrDefault(v=>v.Id==p.Id)??p).Concat(profiles.Where(p=>!serverCatalog.Any(c=>c.Id==p.Id))).ToArray();
  links=accountProfiles.Select(p=>p.Link).ToArray();RefreshServers(Math.Max(0,Array.FindIndex(accountProfiles,p=>p.Id==selected)));RefreshAccountLabel(beat);
  // Guests get latency measured whenever a new profile id appears.
  if(VpnAccount.IsGuest(VpnAccount.Effective())&&profiles.Any(p=>!measuredLatency.ContainsKey(p.Id)))await MeasureServerList();
  // A lease summary is logged at most every 5 minutes.
  if(Environment.TickCount64>=nextLogSummary){Log(VpnEvent.LeaseSummary);nextLogSummary=Environment.TickCount64+300000;}
  return beat["state"]?.GetValue<string>();
 }
 long ProfileClock()=>TestProfileClock?.Invoke()??Environment.TickCount64;
 bool CancellingProfile=>profileWait?.IsCancellationRequested==true;
 bool CancelProfileWait()
 {
  // Returns true whenever a wait exists, so a click during cancellation is still consumed as a
  // cancel. Only the first call disables the button and cancels.
  var wait=profileWait;if(wait==null)return false;
  if(!wait.IsCancellationRequested){connect.Enabled=false;status.Text="ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ";wait.Cancel();}
  return true;
 }
 /// <summary>
 /// Polls heartbeats every 2 s until a profile has a link that has not been tried. The limits count
 /// from the shared start: guests get 210 s, the first wait while the server reports pending gets
 /// 180 s, and every other wait gets 90 s. finally disables the button; Toggle's finally re-enables
 /// it.
 /// </summary>
 async Task WaitForProfiles(long epoch,long started,bool guest,HashSet<string> tried,CancellationTokenSource wait)
 {
  profileWait=wait;profileWaitStarted=started;status.Text="ГОТОВИМ ПОДКЛЮЧЕНИЕ";connect.Text="ОТМЕНИТЬ ПОДКЛЮЧЕНИЕ";connect.Enabled=true;UpdateTray();
  try
  {
   while(accountWanted&&epoch==accountEpoch)
   {
    var state=await RefreshLease(wait.Token);wait.Token.ThrowIfCancellationRequested();
    if(accountProfiles.Any(p=>p.Link.Length>0&&!tried.Contains(p.Id)))break;refreshConnectionPresentation?.Invoke();
    int limit=guest?210:state=="pending"&&tried.Count==0?180:90;
    if(ProfileClock()-started>=limit*1000L)break;
    await (TestProfilePollDelay?.Invoke(wait.Token)??Task.Delay(2000,wait.Token));
   }
  }
  finally
  {
   profileWait=null;
   if(!IsDisposed){connect.Enabled=false;connect.Text=guest?"ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО":"ПОДКЛЮЧИТЬ";}
  }
 }
 async Task Toggle(bool automaticRequest=false)
 {
  // A manual click during a profile wait only cancels that wait.
  if(!automaticRequest&&CancelProfileWait())return;
  // Manual actions cancel a waiting auto-connect and allow one more automatic retry after the next
  // drop.
  if(!automaticRequest){autoConnectCancellation?.Cancel();autoRetried=false;}
  if(busy||accountLoginPending)return;
  // While connected or connecting, a manual click disconnects and an automatic request is ignored.
  if(active||accountWanted){if(!automaticRequest)Disconnect(true,VpnReason.User);return;}
  if(VpnAccount.Effective()==null)
  {
   if(automaticRequest){status.Text="ВЫБЕРИТЕ ДОСТУП";return;}
   // Without any account, a manual click first creates a guest account.
   busy=true;connect.Enabled=false;status.Text="ГОТОВИМ БЕСПЛАТНЫЙ ДОСТУП";
   try
   {
    await VpnAccount.EnsureGuest();
    RefreshAccountLabel();
   }
   catch(Exception e)
   {
    Log(VpnEvent.TunnelFailed,error:e);
    status.Text="НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ";hint=AccountError(e);return;
   }
   finally
   {
    busy=false;connect.Enabled=true;
   }
  }
  var credential=VpnAccount.Effective()?["access_token"]?.GetValue<string>();
  // An automatic resume with a token from a different account cancels the resume instead of
  // connecting.
  if(automaticRequest&&resumeCredential!=null&&resumeCredential!=credential){CancelResume();return;}
  // The new epoch makes work from earlier attempts stale.
  connectionIntent=true;resumeCredential=credential;resumePending=false;var connectEpoch=++accountEpoch;
  Log(VpnEvent.ConnectRequested,automaticRequest?VpnReason.Retry:VpnReason.User);
  busy=true;connect.Enabled=false;servers.Enabled=false;accountWanted=true;status.Text="ПОДКЛЮЧЕНИЕ";
  using var wait=new CancellationTokenSource();
  try
  {
   await LoadCatalog();if(connectEpoch!=accountEpoch||!accountWanted)return;
   var lease=await VpnAccount.Call("connect",new JsonObject());
   // If the attempt went stale or the account changed during the call, the new lease is released
   // with the token captured at the start.
   if(connectEpoch!=accountEpoch||!accountWanted||credential!=VpnAccount.Effective()?["access_token"]?.GetValue<string>())
   {
    if(credential!=null)_=Release(lease["generation"]!.GetValue<long>(),new JsonObject{["access_token"]=credential});
    return;
   }
   accountGeneration=lease["generation"]!.GetValue<long>();
   // The start time is shared by every WaitForProfiles round of this attempt.
   var started=ProfileClock();var guest=VpnAccount.IsGuest(VpnAccount.Effective());var normalLimit=guest?210_000:90_000;var tried=new HashSet<string>();
   do
   {
    await WaitForProfiles(connectEpoch,started,guest,tried,wait);
    if(!accountWanted||connectEpoch!=accountEpoch)return;
    if(!accountProfiles.Any(p=>p.Link.Length>0&&!tried.Contains(p.Id)))
     throw new IOException(tried.Count==0?"no_available_servers":"all_servers_unavailable");
    if(await TryAccountProfiles(tried:tried))
    {resumePending=false;resumeFailures=0;return;}
    if(workerStopUnconfirmed||!accountWanted||connectEpoch!=accountEpoch)return;
   }while(accountProfiles.Any(p=>p.Link.Length==0&&!tried.Contains(p.Id))&&ProfileClock()-started<normalLimit);
   throw new IOException("all_servers_unavailable");
  }
  catch(OperationCanceledException)when(wait.IsCancellationRequested)
  {
   if(connectEpoch!=accountEpoch||!accountWanted)return;
   // The generation is zeroed before Disconnect, which prevents its background release. The
   // release is awaited below instead, so the status can show the cancellation finishing.
   var cancelled=accountGeneration;var account=VpnAccount.Effective();accountGeneration=0;
   Disconnect(true,VpnReason.User);
   if(account!=null&&cancelled>0)
   {
    status.Text="ЗАВЕРШАЕМ ОТМЕНУ";
    await Release(cancelled,account);
    if(!IsDisposed)status.Text="ОТКЛЮЧЁН";
   }
  }
  catch(Exception e)
  {
   // A superseded attempt, or one whose intent was already cleared, leaves the UI alone.
   if(connectEpoch!=accountEpoch||!connectionIntent)return;
   Log(VpnEvent.TunnelFailed,error:e);
   bool retryable=Retryable(e);
   // Retryable errors disconnect with Retry, which keeps resume state, and schedule a backoff
   // resume. Others cancel resume and show the mapped message.
   Disconnect(reason:retryable?VpnReason.Retry:VpnReason.BootstrapFailed);
   if(workerStopUnconfirmed)return;
   if(retryable)
   {
    DeferResume(VpnReason.Retry,true);
    if(e.Message=="no_available_servers")
    {
     hint="Профиль ещё не готов. Повторим запрос автоматически.";
     status.Text="ОЖИДАЕМ ПРОФИЛЬ";
    }
   }
   else status.Text="НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ";
   if(!retryable)hint=AccountError(e);
  }
  finally
  {
   busy=false;connect.Enabled=true;servers.Enabled=!VpnAccount.IsGuest(VpnAccount.Effective());UpdateTray();
  }
 }
 /// <summary>
 /// Maps account error codes to user messages. Any other message falls back to a generic
 /// connectivity hint.
 /// </summary>
 static string AccountError(Exception e)=>e.Message switch
 {
  "connection_limit"=>"Уже подключены 5 устройств. Отключите одно из них и повторите.",
  "invalid_token" or "login_required"=>"Войдите в аккаунт NORRORIO заново.",
  "revocation_pending"=>"Завершаем прежнее подключение. Повторите через несколько секунд.",
  "session_expired"=>"Сессия истекла. Подключитесь заново.",
  _=>"Нет связи с VPN. Проверьте интернет и повторите подключение."
 };
 bool HasAutomaticProfile()=>accountProfiles.Any(p=>!p.Manual&&p.Link.Length>0);
 /// <summary>
 /// Shows a cancellable "looking for a server" state and schedules an exit check in 5 s.
 /// </summary>
 void ShowServerWait()
 {
  busy=false;hint="VPN отключён. Подключится автоматически, когда сервер станет доступен.";
  connect.Text="ОТМЕНИТЬ ПОДКЛЮЧЕНИЕ";status.Text="ИЩЕМ ДОСТУПНЫЙ СЕРВЕР";
  nextExitCheck=Environment.TickCount64+5000;
 }
 /// <summary>
 /// Tries usable profiles in VpnAccountProfiles.Order, and each profile's transports in
 /// TransportOrder. The tried set skips profiles already attempted, including in earlier calls.
 /// Before each start, the previous tunnel is torn down while the lease is kept. It returns true on
 /// the first tunnel that starts, and false when the lease lapses, the connection is no longer
 /// wanted, a stop is unconfirmed or everything failed.
 /// </summary>
 async Task<bool> TryAccountProfiles(string? preferred=null,bool skipPreferred=false,ISet<string>? tried=null)
 {
  preferred??=SelectedProfileId;
  if(!accountProfiles.Any(p=>p.Link.Length>0)){Log(VpnEvent.TunnelFailed,VpnReason.NoProfiles);Disconnect(false,VpnReason.NoProfiles);return false;}
  // A preferred server with no link gets a hint that another one will be used.
  if(accountProfiles.Any(p=>p.Id==preferred&&p.Link.Length==0))hint="Выбранный сервер недоступен. Переключаемся на рабочий.";
  var profiles=accountProfiles;
  foreach(var i in VpnAccountProfiles.Order(profiles,preferred,skipPreferred).Where(i=>profiles[i].Link.Length>0&&(tried==null||tried.Add(profiles[i].Id))))
  {
   if(!accountWanted||Environment.TickCount64>=leaseUntil)return false;
   foreach(var transport in TransportOrder(profiles[i]))
   {
   if(!accountWanted||Environment.TickCount64>=leaseUntil)return false;
   Log(VpnEvent.TunnelAttempt,VpnReason.Retry,accountProfiles[i].Id);
   Disconnect(false,VpnReason.Retry);
   if(workerStopUnconfirmed||!accountWanted)return false;
   SelectServerIndex(i);status.Text="ПОДКЛЮЧЕНИЕ · "+accountProfiles[i].Name;
   // The chosen transport's link replaces the profile's link, since StartAccountTunnel reads links
   // at the selected index.
   if(i<links.Length)links[i]=transport.Link;
   try
   {
    if(TestStartTunnel==null)await StartAccountTunnel();else{await TestStartTunnel(accountProfiles[i].Id);active=true;}
    // If the lease ran out or the connection was cancelled while starting, the session is torn
    // down fully, releasing the lease.
    if(!accountWanted||Environment.TickCount64>=leaseUntil){Disconnect(true,!accountWanted?VpnReason.Cancelled:VpnReason.LeaseExpired);return false;}
    // Health is reset for the new tunnel. The first exit check comes after 20 s when the route is
    // verified, or after 5 s otherwise.
    health.Reset();connectedServer=accountProfiles[i].Id;connectedLink=transport.Link;connectedTransport=transport.Type;nextExitCheck=Environment.TickCount64+(RouteVerified?20000:5000);
    if(RouteVerified)Log(VpnEvent.TunnelReady,VpnReason.Success);else Log(VpnEvent.ProbeSuspected,VpnReason.RouteUnverified);
    if(skipPreferred&&preferred!=null&&preferred!=accountProfiles[i].Id)
    {
     var preferredName=accountProfiles.FirstOrDefault(p=>p.Id==preferred)?.Name??preferred;
     hint=preferredName+" недоступен — переключил на "+accountProfiles[i].Name;
    }
    return true;
   }
   catch(VpnSwitchException){throw;}
   catch(Win32Exception exception)when(exception.NativeErrorCode==1223){throw;}
   catch(Exception e)
   {Log(VpnEvent.TunnelFailed,VpnReason.Retry,accountProfiles[i].Id,e);Disconnect(false,VpnReason.Retry);if(workerStopUnconfirmed||!accountWanted)return false;}
   }
  }
  return false;
 }
 /// <summary>
 /// Moves a non-guest session to the chosen profile, falling back to others in order. If nothing
 /// starts and no tunnel is left, it shows the cancellable server wait; if a tunnel remains, it
 /// reports that servers are not answering.
 /// </summary>
 async Task SwitchAccountServer(int index)
 {
  if(VpnAccount.IsGuest(VpnAccount.Effective()))return;
  if(index<0||index>=accountProfiles.Length||busy)return;busy=true;
  Log(VpnEvent.ConnectRequested,VpnReason.User,accountProfiles[index].Id);
  try
  {
   if(!await TryAccountProfiles(accountProfiles[index].Id,false))
   {
    if(workerStopUnconfirmed||!accountWanted)return;
    if(!active){ShowServerWait();return;}
    status.Text="СЕРВЕРЫ НЕ ОТВЕЧАЮТ";nextExitCheck=Environment.TickCount64+5000;
   }
  }
  finally
  {
   busy=false;servers.Enabled=!VpnAccount.IsGuest(VpnAccount.Effective());UpdateTray();
  }
 }
 /// <summary>
 /// Recovery delegates with TunnelInactive as the default reason and false as the second argument.
 /// </summary>
 Task RecoverAccountTunnel(VpnReason reason=VpnReason.TunnelInactive)=>RecoverAccountTunnelWithLease(reason,false);
}
