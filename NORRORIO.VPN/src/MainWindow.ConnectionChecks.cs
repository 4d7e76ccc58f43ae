/*
 * Keeps the tunnel's DNS target, the server latency list and the download-speed button in step
 * with the live connection. Each async method snapshots the connection state (relay, epoch, round
 * or request) before awaiting and drops its result if that state changed meanwhile. Speed tests
 * and DNS checks both go through the local proxy at healthPort.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
#pragma warning disable CA1416

namespace NORRORIO.VPN;

sealed partial class MainWindow : Form
{
    async Task RefreshActiveDns(VpnAccountProfile profile)
    {
        // The relay is snapshotted so that Current() can detect a relay swap during any await.
        var relay=dnsRelay;
        var target=Core.DnsTarget(profile.Dns,VpnPreferences.Read().AdBlock);
        if(relay!=null&&target!=appliedDns&&Environment.TickCount64>=nextDnsCheck){
            // The 60-second throttle is armed before probing, so a failed probe also waits a
            // minute before retrying.
            var epoch=accountEpoch;nextDnsCheck=Environment.TickCount64+60_000;
            bool reachable=target is {} endpoint?await ProbeResolver(healthPort,endpoint):await relay.FallbackAnswers();
            // A busy or reconnected window abandons the switch before the relay is touched.
            if(!reachable||!Current()||busy)return;
            var previous=appliedDns;
            relay.Set(target);
            try{
                var route=await CheckActiveRoute(healthPort);
                if(!Current())return;
                // The new target is committed to appliedDns only after a verified route check;
                // otherwise the previous target is restored and nextExitCheck is cleared.
                if(route.State==RouteReadiness.Verified){appliedDns=target;ShowRouteEvidence(route);}
                else{relay.Set(previous);nextExitCheck=0;}
            }catch{if(Current()){relay.Set(previous);nextExitCheck=0;}}
            // This is true only on the UI thread, while active, with the same account epoch and
            // the same relay.
            bool Current()=>!InvokeRequired&&active&&epoch==accountEpoch&&ReferenceEquals(dnsRelay,relay);
        }
    }

    void RefreshSpeedAction()
    {
        if(IsDisposed||Disposing)return;
        // A recorded session that no longer matches the live connection (time, server, port)
        // cancels the running test and resets the label.
        if(speedSession is {} session&&(!active||session.Connected!=connectedAt||session.Server!=connectedServer||session.Port!=healthPort))
        {speedSession=null;var request=speedRequest;speedRequest=null;request?.Cancel();speed.Text=SpeedPrompt;}
        // This stays disabled while a test runs, so at most one speedRequest exists.
        speed.Enabled=active&&!busy&&healthPort>0&&speedRequest==null;
    }

    async Task CheckDownloadSpeed()
    {
        RefreshSpeedAction();if(!speed.Enabled)return;
        using var request=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        speedRequest=request;speedSession=(connectedAt,connectedServer,healthPort);
        speed.Text="Измеряем загрузку…";RefreshSpeedAction();
        string result;try{result=await DownloadSpeed(healthPort,request.Token);}catch(OperationCanceledException){result="Истекло время · повторить";}catch(Exception){result="Ошибка загрузки · повторить";}
        // If RefreshSpeedAction cancelled and cleared speedRequest, the stale result is discarded
        // and the prompt text stays.
        if(IsDisposed||Disposing||!ReferenceEquals(speedRequest,request))return;
        speedRequest=null;speed.Text=result;RefreshSpeedAction();
    }
    async Task MeasureServerList()
    {
        int round=++latencyRound;
        // This starts from a copy of probeEndpoints; a vless link with an explicit port overrides
        // a server's host and port, and the connected server prefers connectedLink.
        var endpoints=probeEndpoints.ToDictionary(x=>x.Key,x=>x.Value);
        foreach(var profile in accountProfiles){
            string source=profile.Id==connectedServer?connectedLink??profile.Link:profile.Link;
            if(Uri.TryCreate(source,UriKind.Absolute,out var uri)&&uri.Scheme=="vless"&&uri.Port>0)endpoints[profile.Id]=(uri.Host,uri.Port);
        }
        var results=await Task.WhenAll(endpoints.Select(async item=>{
            using var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(2.5));using var socket=new TcpClient();var clock=Stopwatch.StartNew();
            // Each connect has its own 2.5 s limit; a 0 ms result is shown as 1 ms.
            try{await socket.ConnectAsync(item.Value.Address,item.Value.Port,cancel.Token);return(item.Key,$"{Math.Max(1,clock.ElapsedMilliseconds)} мс");}
            catch(Exception ex) when(ex is SocketException or OperationCanceledException)
            {return(item.Key,"нет ответа");}
        }));
        // Only the newest round writes results, so an overlapping older run cannot overwrite them.
        if(IsDisposed||round!=latencyRound)return;
        measuredLatency.Clear();foreach(var (id,latency) in results)measuredLatency[id]=latency;
        RefreshServers(selectedServerIndex);
    }
    async Task<string> DownloadSpeed(int proxyPort,CancellationToken token)
    {
        using var handler=new SocketsHttpHandler{UseProxy=true,Proxy=new WebProxy($"socks5://127.0.0.1:{proxyPort}"),AllowAutoRedirect=false};
        // Identity encoding keeps the bytes counted equal to the bytes transferred.
        using var client=new HttpClient(handler);client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        // ResponseHeadersRead returns before the body arrives, so the body read is what gets
        // timed.
        using var response=await client.GetAsync($"https://speed.cloudflare.com/__down?bytes={SpeedTestBytes}",HttpCompletionOption.ResponseHeadersRead,token);
        if(response.StatusCode!=HttpStatusCode.OK)throw new IOException();
        using var stream=await response.Content.ReadAsStreamAsync(token);double mbps=await MeasureDownload(stream,token);
        return $"Загрузка ≈ {mbps:F2} Мбит/с";
    }
    internal static async Task<double> MeasureDownload(Stream stream,CancellationToken token)
    {
        var clock=new Stopwatch();var buffer=new byte[16*1024];int total=0;
        while(total<SpeedTestBytes)
        {
            // The first 32 KiB are warm-up and are not timed; the wanted value makes reads land
            // exactly on that boundary.
            if(total==32*1024)clock.Start();
            int wanted=total<32*1024?32*1024-total:SpeedTestBytes-total;
            int count=await stream.ReadAsync(buffer.AsMemory(0,Math.Min(buffer.Length,wanted)),token);
            if(count==0)throw new EndOfStreamException();
            // Reading stops once at least 64 KiB have been timed over 3 s, or at SpeedTestBytes.
            total+=count;if(total-32*1024>=64*1024&&clock.Elapsed>=TimeSpan.FromSeconds(3))break;
        }
        // For example, 1,000,000 timed bytes in 2 s give 8,000,000 / 2 / 1,000,000 = 4 Mbit/s.
        return(total-32*1024)*8d/clock.Elapsed.TotalSeconds/1_000_000;
    }

    /// <summary>
    /// For example, 10 at 144 DPI gives 10 × 1.5 = 15.
    /// </summary>
    int S(int value)=>(int)Math.Round(value*(presentationPreview?renderScale:DisplayDpi.Of(this)/96f));
    public MainWindow() : this(false, 1, false, null, false) { }
}
