/*
 * Entry point that dispatches on the first command-line argument and otherwise opens the
 * interactive window. Each command matches on both its name and its exact argument count, so a
 * wrong count falls through to exit code 2 instead of misreading arguments. The update commands
 * hand an installed build its data folders, single-instance claim and resume gate before the main
 * window runs. The probe and worker commands start the core tunnel, report through JSON files, and
 * always stop the core when they finish. The preview and memory commands draw windows off-screen
 * and write bitmaps plus layout or memory metrics for automated checks.
 */
using System.Diagnostics; using System.Drawing; using System.Globalization; using System.Net; using System.Net.Http; using System.Text; using System.Text.Json; using System.Text.Json.Nodes;
namespace NORRORIO.VPN;
internal static class Program
{
    [STAThread] static int Main(string[] args)
    {
        // Any argument selects command mode, where exceptions become exit code 1 and no message
        // box is shown.
        if (args.Length > 0)
        {
            try {
                // Autostart is handled before the payload check because RunInteractive runs that
                // check itself, after it has confirmed that no other instance already owns the
                // window.
                if (args[0] == "--autostart" && args.Length == 1) return RunInteractive(true);
                Core.CheckPayload();
                if (args[0] == "--account-import" && args.Length == 2) { VpnAccount.ImportFile(args[1]); return 0; }
                // Exit code 4 means no account is stored. Otherwise the saved preferences are
                // copied with startup, auto-connect and whole-PC routing turned on, then saved,
                // and the Windows startup entry is registered.
                if (args[0] == "--account-autostart" && args.Length == 1) { if (VpnAccount.Read() == null) return 4; (VpnPreferences.Read()with{StartWithWindows=true,AutoConnect=true,WholePc=true}).Save(); StartupRegistration.Configure(true); return 0; }
                // Writes a JSON status report that combines account fields from the server with
                // the local preferences and this build's version string and code.
                if (args[0] == "--account-status" && args.Length == 2) { var me=VpnAccount.Me(CancellationToken.None).GetAwaiter().GetResult(); var p=VpnPreferences.Read(); File.WriteAllText(args[1], new JsonObject { ["version"]="0.3.70", ["versionCode"]=101, ["email"]=me!["email"]?.DeepClone(), ["admin"]=me["admin"]?.DeepClone(), ["connection_limit"]=me["connection_limit"]?.DeepClone(), ["autostart"]=p.StartWithWindows, ["autoconnect"]=p.AutoConnect, ["wholePc"]=p.WholePc }.ToJsonString()); return 0; }
                // Returns 0 only when both the version code and the version string match this
                // build, so the caller can tell whether the installed binary is the expected one.
                if (args[0] == "--update-probe" && args.Length == 3) return args[1] == 101.ToString() && args[2] == "0.3.70" ? 0 : 1;
                if (args[0] == "--update-smoke" && args.Length == 2) { VpnUpdater.Upgrade(args[1], true, _ => {}).GetAwaiter().GetResult(); return 0; }
                // The pattern binds to args[3] alone, so this branch needs exactly four arguments
                // and one of the five known modes.
                if (args[0] == "--update-start" && args.Length == 4 && args[3] is "smoke" or "normal" or "resume" or "startup" or "updated") {
                    // Smoke mode sends the account, preferences, blocked sites and route catalog
                    // into a "smoke-data" folder beside args[1], keeping real user data untouched.
                    if (args[3] == "smoke") { var data=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!,"smoke-data"); Directory.CreateDirectory(data); VpnAccount.TestDirectory=data; VpnPreferences.DirectoryOverride=data; BlockedSites.DirectoryOverride=data; RouteCatalog.DirectoryOverride=data; }
                    // Smoke mode skips the single-instance claim. If another process already holds
                    // the instance, normal and startup modes wait for its window, then acknowledge
                    // the update and pause for 3 seconds before exiting 0. Resume and updated
                    // modes exit 0 at once.
                    using var instance = args[3] == "smoke" ? null : AppWindow.ClaimInstance(); if (args[3] != "smoke" && instance == null) { if (args[3] is "normal" or "startup") { var current=Application.ExecutablePath; if (current!=null&&AppWindow.WaitForWindow(args[3]=="normal",current)) { VpnUpdater.Acknowledge(args[1],args[2]); Thread.Sleep(3000); } } return 0; }
                    // A resume is deferred only in resume mode and only when the gate file already
                    // exists. The flag is checked again after WaitForResume.
                    var gate = VpnUpdater.ResumeGatePath(args[1]); bool deferredResume = args[3]=="resume"&&File.Exists(gate);
                    // The resume argument has three states: true for resume, false for updated,
                    // and null for every other mode.
                    ApplicationConfiguration.Initialize(); using var form=new MainWindow(args[3]=="smoke",1,args[3]=="startup",args[3]=="resume"?true:args[3]=="updated"?false:null,deferredResume){AppInstance=instance};
                    // Smoke windows are placed at -16000,-16000 so they render without showing on
                    // any monitor.
                    if(args[3]=="smoke"){form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-16000,-16000);}
                    // Acknowledgement happens only after the window is shown, so a build whose
                    // window never appears is not acknowledged. The connection starts only if the
                    // gate wait still allows resuming and the form was not closed in the meantime.
                    form.Shown+=async(_,_)=>{VpnUpdater.Acknowledge(args[1],args[2]);if(instance!=null)AppWindow.MarkReady(form.Handle);if(deferredResume)deferredResume=await VpnUpdater.WaitForResume(gate);if(deferredResume&&!form.IsDisposed)await form.ConnectWhenNetworkReady();}; Application.Run(form); return 0;
                }
                if (args[0] == "--probe" && args.Length == 3) return Probe(args[1], args[2]).GetAwaiter().GetResult();
                if (args[0] == "--tun-probe" && args.Length == 3) return Probe(args[1], args[2], true).GetAwaiter().GetResult();
                // Hold is the number of seconds to keep the tunnel up after the report is written.
                // The range 1–900 caps it at 15 minutes.
                if (args[0] == "--tun-probe" && args.Length == 4 && int.TryParse(args[3], out var hold) && hold > 0 && hold <= 900) return Probe(args[1], args[2], true, hold).GetAwaiter().GetResult();
                // The worker takes parent id, parent start ticks, config path and control folder.
                // A sixth argument of "manual-handover" makes it take over the active VPN.
                if (args[0] == "--tun-worker" && (args.Length == 5 || (args.Length == 6 && args[5] == "manual-handover"))) return Worker(args);
                if (args[0] == "--guard-clear" && args.Length == 1) { FirewallGuard.Remove(VpnReason.User); return 0; }
                // Each child control is drawn into its own bitmap and pasted at its location.
                // Controls are walked in reverse collection order so back controls are painted
                // first and front ones end up on top. At scale 1.5 the routing shot is 1170×975
                // and the rule dialog is 930×630.
                if (args[0] == "--preview-routing" && args.Length == 3) { ApplicationConfiguration.Initialize(); var scale=float.Parse(args[2],CultureInfo.InvariantCulture); using var routing=new RoutingEditor(new RoutingSettings("norrorio",[new RouteRule("domain","domain:example.com","proxy")]),scale,false); foreach(var shot in new(string Name,Form Form)[] {("routing",routing),("rule",routing.RuleDialog(true))}){using var f=shot.Form; f.MinimumSize=Size.Empty;f.MaximumSize=new Size(5000,5000); f.ClientSize=shot.Name=="routing"?new Size((int)(780*scale),(int)(650*scale)):new Size((int)(620*scale),(int)(420*scale)); f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-16000,-16000);f.Show();Application.DoEvents(); using var b=new Bitmap(f.ClientSize.Width,f.ClientSize.Height);using(var g=Graphics.FromImage(b))g.Clear(VpnTheme.Bg);foreach(Control c in f.Controls.Cast<Control>().Reverse())if(c.Visible&&c.Width>0&&c.Height>0){using var part=new Bitmap(c.Width,c.Height);ControlImage.Draw(c,part,new Rectangle(Point.Empty,c.Size));using var g=Graphics.FromImage(b);g.DrawImageUnscaled(part,c.Location);} b.Save(args[1]+"-"+shot.Name+".png");File.WriteAllText(args[1]+"-"+shot.Name+".json",JsonSerializer.Serialize(new{scale,width=f.ClientSize.Width,height=f.ClientSize.Height,fontPixels=f.Font.Size,children=f.Controls.Cast<Control>().Select(c=>new{type=c.GetType().Name,width=c.Width,height=c.Height,fontPixels=c.Font.Size}).ToArray(),settingsSaved=false,networkStarted=false}));f.Hide();} return 0; }
                // Renders the key dialog with the same per-control compositing used for the
                // routing preview.
                if (args[0] == "--preview-keys" && args.Length == 3) { ApplicationConfiguration.Initialize();var scale=float.Parse(args[2],CultureInfo.InvariantCulture);using var main=new MainWindow(true,scale,false,null,false);using var f=main.KeyDialog(scale);f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-16000,-16000);f.Show();Application.DoEvents();using var b=new Bitmap(f.ClientSize.Width,f.ClientSize.Height);using(var g=Graphics.FromImage(b))g.Clear(VpnTheme.Bg);foreach(Control c in f.Controls.Cast<Control>().Reverse())if(c.Visible&&c.Width>0&&c.Height>0){using var part=new Bitmap(c.Width,c.Height);ControlImage.Draw(c,part,new Rectangle(Point.Empty,c.Size));using var g=Graphics.FromImage(b);g.DrawImageUnscaled(part,c.Location);}b.Save(args[1]); return 0; }
                // Opens settings page 2 and finds the "update-status" label inside the visible
                // nested panels. It sets that label to the text for the requested mode, an unknown
                // mode throws and exits 1, and it compares button positions before and after the
                // change to check that the footer does not shift. Here "fits" means the lowest
                // control bottom is no greater than the panel's client height.
                if (args[0] == "--preview-settings-tab" && args.Length is 3 or 4) { ApplicationConfiguration.Initialize();var scale=float.Parse(args[2],CultureInfo.InvariantCulture);using var main=new MainWindow(true,scale,false,null,false){StartPosition=FormStartPosition.Manual,Location=new Point(-16000,-16000)};main.Show();main.SelectPreviewPage(2);Application.DoEvents();var settings=main.Controls.OfType<Panel>().SelectMany(p=>p.Controls.OfType<Panel>()).Where(p=>p.Visible).SelectMany(p=>p.Controls.OfType<SettingsWindow>()).FirstOrDefault();var panel=settings?.Controls.OfType<Panel>().First();var statusLabel=panel?.Controls.Find("update-status",false).OfType<Label>().Single();var mode=args.Length==4?args[3]:"idle";var expected=new Dictionary<string,string>{["idle"]="Версия 0.3.70",["welcome"]="Автообновление включено",["checking"]="Проверяем подписанную версию…",["downloading"]="Скачиваем 0.3.40…",["starting"]="Запускаем проверенную версию…",["current"]="Установлена последняя версия (0.3.70).",["prepared"]="Более новая или текущая версия уже установлена (0.3.40).",["pending"]="Найдена 0.3.40 — установится при следующем запуске",["updated"]="Обновлено до 0.3.70",["installed"]="Обновление установлено: 0.3.70",["busy"]="Дождитесь завершения текущей операции.",["installing"]="Устанавливаем обновление. VPN переподключится автоматически.",["failed"]="Обновление не установлено. Текущая версия сохранена.",["offline"]="Не удалось проверить — нет связи с сервером обновлений",["signature"]="Не удалось проверить — подпись или состав обновления не подтверждены",["rollback"]="Версия 0.3.40 не запустилась — возвращена прежняя. Автообновление выключено.",["older"]="Сервер предлагает старую версию. Понижение отклонено.",["long"]="Не удалось проверить обновление: скачанная версия не прошла проверку запуска. Текущая версия сохранена. Подробности проверки доступны при наведении на это сообщение; рабочее подключение продолжает действовать."}; if (!expected.TryGetValue(mode,out var expectedText)) throw new ArgumentException("unknown_preview_state");var buttons=panel!.Controls.Cast<Control>().Where(c=>c is Button||c is LinkLabel).Select(c=>new{c.Text,c.Top,c.Bottom}).ToArray();statusLabel!.Text=expectedText;Application.DoEvents();var contentBottom=panel.Controls.Cast<Control>().Max(c=>c.Bottom);var afterButtons=panel.Controls.Cast<Control>().Where(c=>c is Button||c is LinkLabel).Select(c=>new{c.Text,c.Top,c.Bottom}).ToArray();using(var b=new Bitmap(main.ClientSize.Width,main.ClientSize.Height)){using(var g=Graphics.FromImage(b))g.Clear(VpnTheme.Bg);foreach(Control c in main.Controls.Cast<Control>().Reverse())if(c.Visible&&c.Width>0&&c.Height>0){using var part=new Bitmap(c.Width,c.Height);ControlImage.Draw(c,part,new Rectangle(Point.Empty,c.Size));using var g=Graphics.FromImage(b);g.DrawImageUnscaled(part,c.Location);}b.Save(args[1]);}File.WriteAllText(args[1]+".json",JsonSerializer.Serialize(new{scale,state=mode,status=statusLabel.Text,fullStatus=settings!.FullUpdateStatus,tooltipComplete=settings.FullUpdateStatus==(mode is "current" or "prepared"?statusLabel.Text:expectedText),statusHeight=statusLabel.Height,footerStable=buttons.SequenceEqual(afterButtons),scrollbar=panel.VerticalScroll.Visible,footer=afterButtons,clientWidth=main.ClientSize.Width,clientHeight=main.ClientSize.Height,bodyHeight=panel.ClientSize.Height,contentBottom,fits=panel!=null&&contentBottom<=panel.ClientSize.Height,widths=panel==null?null:panel.Controls.OfType<Control>().Where(c=>c is CheckBox||c is Button).Select(c=>new{c.Text,c.Left,c.Width}).ToArray(),settingsSaved=false,networkStarted=false})); return 0; }
                // Renders a standalone settings window from fixed preferences. "fits" compares the
                // lowest visible control bottom with the panel's client height.
                if (args[0] == "--preview-settings" && args.Length == 3) { ApplicationConfiguration.Initialize();var scale=float.Parse(args[2],CultureInfo.InvariantCulture); using var f=new SettingsWindow(new VpnPreferences(true,true,false,false,0,true,null,false,null),false,scale,false){StartPosition=FormStartPosition.Manual,Location=new Point(-16000,-16000)};f.Show();Application.DoEvents();using var shot=new Bitmap(f.ClientSize.Width,f.ClientSize.Height);ControlImage.Draw(f,shot,new Rectangle(Point.Empty,f.ClientSize));shot.Save(args[1]);var panel=f.Controls.OfType<Panel>().First();var contentBottom=panel.Controls.Cast<Control>().Where(c=>c.Visible).Max(c=>c.Bottom);File.WriteAllText(args[1]+".json",JsonSerializer.Serialize(new{scale,clientWidth=f.ClientSize.Width,clientHeight=f.ClientSize.Height,bodyHeight=panel.ClientSize.Height,contentBottom,fits=contentBottom<=panel.ClientSize.Height,settingsSaved=false,networkStarted=false})); return 0; }
                // Builds the config twice from a fixed sample link to time the first build against
                // a repeat, then times the core start. Memory is read after 1.5 s connected and
                // after each trim. A shift of 20 turns bytes into MiB, so 52,428,800 becomes 50.
                // The finally block stops the core even if measuring fails.
                if (args[0] == "--memory-probe" && args.Length == 2) { var stopWatch=Stopwatch.StartNew(); var config= Core.Make("vless://00000000-0000-4000-8000-000000000001@192.0.2.1:443?security=reality&type=xhttp&pbk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&sni=example.com#MEMORY",true,FreePort(),false,new RoutingSettings("norrorio",null));var firstMs=stopWatch.ElapsedMilliseconds;stopWatch.Restart();Core.Make("vless://00000000-0000-4000-8000-000000000001@192.0.2.1:443?security=reality&type=xhttp&pbk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&sni=example.com#MEMORY",true,FreePort(),false,new RoutingSettings("norrorio",null));var reuseMs=stopWatch.ElapsedMilliseconds;stopWatch.Restart();Core.Start(config);var connectMs=stopWatch.ElapsedMilliseconds;config=null;try{Thread.Sleep(1500);long Private(){using(var p=Process.GetCurrentProcess()){p.Refresh();return p.PrivateMemorySize64;}}long Working(){using(var p=Process.GetCurrentProcess()){p.Refresh();return p.WorkingSet64;}}var connectedPrivate=Private();var connectedWorking=Working();MemoryTrim.Run(false);Thread.Sleep(500);var idlePrivate=Private();var idleWorking=Working();MemoryTrim.Run(true);Thread.Sleep(500);File.WriteAllText(args[1],JsonSerializer.Serialize(new{configFirstMs=firstMs,configRepeatMs=reuseMs,coreStartMs=connectMs,privateBeforeMb=connectedPrivate>>20,privateAfterMb=idlePrivate>>20,workingBeforeMb=connectedWorking>>20,workingAfterMb=idleWorking>>20,workingIdleTrimMb=Working()>>20,systemNetworkChanged=false}));}finally{Core.Stop();} return 0; }
                // With five arguments the client area is sized from args[2] and args[3] and scaled
                // by args[4]. Only the first child control is captured, and its AutoScrollMinSize
                // is reported as the content size.
                if (args[0] == "--preview" && args.Length is 2 or 5) { ApplicationConfiguration.Initialize(); float scale = args.Length == 5 ? float.Parse(args[4], CultureInfo.InvariantCulture) : 1; using var f = new MainWindow(true, scale,false,null,false); f.StartPosition=FormStartPosition.Manual; f.MaximumSize=new Size(5000,5000); f.Location=new Point(-16000,-16000); if(args.Length==5)f.ClientSize=new Size(int.Parse(args[2]),int.Parse(args[3])); f.Show(); Application.DoEvents(); var c=f.Controls[0]; using var b=new Bitmap(c.Width,c.Height); ControlImage.Draw(c,b,new Rectangle(Point.Empty,c.Size)); b.Save(args[1]); File.WriteAllText(args[1]+".json",JsonSerializer.Serialize(new{clientWidth=f.ClientSize.Width,clientHeight=f.ClientSize.Height,scale,contentWidth=((ScrollableControl)c).AutoScrollMinSize.Width,contentHeight=((ScrollableControl)c).AutoScrollMinSize.Height,privateProfileLoaded=false,networkStarted=false})); return 0; }
                // Exit code 2 means the command name or argument count was not recognized.
                return 2;
            } catch { return 1; }
        }
        // Any failure during interactive start-up, including a failed payload check, shows a
        // message box and returns 1.
        try { return RunInteractive(false); }
        catch { System.Windows.Forms.MessageBox.Show("Не удалось проверить файлы NORRORIO VPN. Восстановите пакет приложения.","NORRORIO VPN"); return 1; }
    }
    /// <summary>
    /// Starts the window only when this process wins both the launch reservation and the instance
    /// claim. A losing interactive launch brings the existing window forward, while a losing
    /// autostart exits silently.
    /// </summary>
    private static int RunInteractive(bool autostart)
    {
        bool interactive = !autostart;
        using (var launch = AppWindow.ReserveLaunch())
        {
            if (launch == null || AppWindow.HasInstance()) { if (interactive) AppWindow.WaitForWindow(true, null); return 0; }
            if (AppWindow.TryShowExisting(interactive, null)) return 0;
            // The payload check and Forms setup run only after an existing window has been ruled
            // out, so a second launch does neither.
            Core.CheckPayload(); ApplicationConfiguration.Initialize();
            // When the updater redirects to another build, this process exits without opening a
            // window.
            if (VpnUpdater.Redirect(autostart, false)) return 0;
            using var instance = AppWindow.ClaimInstance();
            if (instance == null) { if (interactive) AppWindow.WaitForWindow(true, null); return 0; }
            // The launch reservation is released before the message loop starts, while the claimed
            // instance stays held for as long as the window lives.
            launch.Dispose(); using var form=new MainWindow(false,1,autostart,null,false){AppInstance=instance};form.Shown+=(_,_)=>AppWindow.MarkReady(form.Handle);Application.Run(form);
            return 0;
        }
    }
    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped straight
    /// away and only the number is returned.
    /// </summary>
    public static int FreePort(){var listener=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);listener.Start();int value=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();return value;}
    public static async Task<string> Trace(int port)
    {
        // Sends the trace request through the local SOCKS5 inbound on the given port, with an
        // 18-second timeout.
        using var h=new SocketsHttpHandler{Proxy=new WebProxy($"socks5://127.0.0.1:{port}"),UseProxy=true};using var c=new HttpClient(h){Timeout=TimeSpan.FromSeconds(18)};return await c.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
    }
    public static async Task<string> TraceSystem()
    {
        // Bypasses any proxy, so in tunnel mode the request follows system routing and goes
        // through the tunnel.
        using var h=new HttpClientHandler{UseProxy=false};using var c=new HttpClient(h){Timeout=TimeSpan.FromSeconds(20)};return await c.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
    }
    /// <summary>
    /// Starts the core from the link stored in the secret file, fetches a trace page, and writes a
    /// JSON report. Exit code 0 requires a "loc=" line in the body. For example, "loc=XX" reports
    /// country "XX".
    /// </summary>
    private static async Task<int> Probe(string secret, string report, bool tun = false, int hold = 0)
    {
        // In tunnel mode the trace uses system routing, otherwise it uses the SOCKS port that was
        // just allocated.
        try { string link = File.ReadAllText(secret).Trim(); int port = FreePort(); Core.Start(Core.Make(link, true, port, tun)); string body = tun ? await TraceSystem() : await Trace(port); string loc = body.Split('\n').FirstOrDefault(x => x.StartsWith("loc="))?[4..]; File.WriteAllText(report, JsonSerializer.Serialize(new { success = true, country = loc, core = "26.10.31", systemNetworkChanged = tun })); return loc == null ? 1 : 0; }
        catch (Exception ex) { var e = ex.InnerException ?? ex; var line = e.GetType().Name + ": " + e.Message; File.WriteAllText(report, JsonSerializer.Serialize(new { success = false, error = "probe_failed", detail = line.Length > 240 ? line[..240] : line })); return 1; }
        finally { try { for (int left = hold * 2; left > 0 && !File.Exists(report + ".stop"); left--) await Task.Delay(500); } finally { Core.Stop(); } }
    }
    /// <summary>
    /// Runs the privileged tunnel for a parent process. It polls the control folder every 200 ms
    /// for stop, pause and reload files until the parent exits. It reports through state.json, and
    /// the config file never outlives the worker.
    /// </summary>
    private static int Worker(string[] args)
    {
        VpnLog.Write(VpnEvent.WorkerStarted, VpnReason.None, null, null, null, null, null, VpnLogChannel.Worker);
        int parentId = int.Parse(args[1]); long startTicks = long.Parse(args[2]);
        string configPath = args[3]; string control = args[4]; string statePath = Path.Combine(control, "state.json");
        try
        {
            using var parent = Process.GetProcessById(parentId);
            // Comparing the parent's start time guards against a reused process id. A mismatch
            // returns 3 before any config is read. Mono works another process's start time out
            // from its uptime, so there the value read moves by a few milliseconds.
            if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - startTicks) > (Type.GetType("Mono.Runtime") == null ? 0 : TimeSpan.TicksPerMillisecond * 100)) return 3;
            // The config file is deleted as soon as it has been parsed, so the worker keeps the
            // only copy in memory.
            var node = JsonNode.Parse(File.ReadAllText(configPath))!.AsObject(); File.Delete(configPath);
            // The firewall guard is taken from the config before the core starts and is installed
            // only after the core is running and state.json reports running.
            var guard = FirewallGuard.Take(node);
            if (args.Length == 6) VpnSwitch.TakeOverAsync().GetAwaiter().GetResult(); else VpnSwitch.RequireUnoccupied(VpnSwitch.Discover);
            Core.Start(node); File.WriteAllText(statePath, "{\"running\":true}"); FirewallGuard.Install(guard); MemoryTrim.Run(false);
            // A summary log entry is written every 300,000 ms, which is 5 minutes.
            long nextSummary = Environment.TickCount64 + 300_000;
            while (!parent.HasExited && !File.Exists(Path.Combine(control, "stop")))
            { WorkerCommand(control, configPath, Core.Start, Core.Stop); if (Environment.TickCount64 >= nextSummary) { VpnLog.Write(VpnEvent.WorkerSummary, VpnReason.None, null, null, null, null, null, VpnLogChannel.Worker); nextSummary = Environment.TickCount64 + 300_000; } Thread.Sleep(200); }
            VpnLog.Write(VpnEvent.WorkerStopped, parent.HasExited ? VpnReason.ParentExited : VpnReason.StopRequested, null, null, null, null, null, VpnLogChannel.Worker);
            string stopFile = Path.Combine(control, "stop");
            // The guard is removed only on a requested stop while the parent still exists and the
            // stop file does not say "keep". If the parent has exited, the guard is left
            // installed.
            if (!parent.HasExited && ReleaseGuard(stopFile)) FirewallGuard.Remove(VpnReason.StopRequested);
            return 0;
        }
        catch (OtherVpnActiveException ex)
        { VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.None, null, ex, null, null, null, VpnLogChannel.Worker); File.WriteAllText(statePath, "{\"running\":false,\"error\":\"other_vpn_active\"}"); return 1; }
        catch (VpnSwitchException ex)
        { VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.None, null, ex, null, null, null, VpnLogChannel.Worker); File.WriteAllText(statePath, JsonSerializer.Serialize(new{running=false,error="other_vpn_not_stopped",message=ex.Message})); return 1; }
        catch (Exception ex) { VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.None, null, ex, null, null, null, VpnLogChannel.Worker); File.WriteAllText(statePath, "{\"running\":false,\"error\":\"tunnel_start_failed\"}"); return 1; }
        finally { Core.Stop(); if (File.Exists(configPath)) File.Delete(configPath); }
    }
    /// <summary>
    /// Returns false only when the stop file reads "keep" after trimming. An unreadable file counts
    /// as a release.
    /// </summary>
    internal static bool ReleaseGuard(string stopFile)
    {
        try { return File.ReadAllText(stopFile).Trim()!="keep"; }
        catch { return true; }
    }
    /// <summary>
    /// Handles one poll of the control folder. A pause file stops the core and is deleted. A reload
    /// request is checked, and the named config replaces the running one. Every outcome is written
    /// to state.json together with the request nonce.
    /// </summary>
    internal static void WorkerCommand(string control, string configPath, Action<JsonObject> start, Action stop)
    {
        // The trailing separator stops a sibling folder such as "cfg2" from passing a prefix test
        // against "cfg".
        string configDir = Path.GetFullPath(Path.GetDirectoryName(configPath)!) + Path.DirectorySeparatorChar;
        string statePath = Path.Combine(control, "state.json"); string pause = Path.Combine(control, "pause");
        // The pause file is deleted after the paused state is written, so each pause file is
        // handled once.
        if (File.Exists(pause)) { stop(); VpnLog.Write(VpnEvent.WorkerPaused, VpnReason.Retry, null, null, null, null, null, VpnLogChannel.Worker); File.WriteAllText(statePath, "{\"running\":false,\"paused\":true}"); File.Delete(pause); }
        string reload = Path.Combine(control, "reload.json"); if (!File.Exists(reload)) return;
        string? config = null; string? nonce = null;
        try {
            // The request file is deleted before validation, so a rejected request is not retried
            // on the next poll.
            var request = JsonNode.Parse(File.ReadAllText(reload))!; File.Delete(reload);
            nonce = request["nonce"]!.GetValue<string>();
            // The nonce must be exactly 32 lowercase hex characters. It is echoed back in
            // state.json so the caller can match the result to its request.
            if (!System.Text.RegularExpressions.Regex.IsMatch(nonce, "\\A[0-9a-f]{32}\\z")) throw new InvalidDataException();
            config = Path.GetFullPath(request["path"]!.GetValue<string>());
            // The new config must sit in the same folder as the original config and be named as 32
            // lowercase hex characters plus ".json". Anything else is rejected.
            if (!config.StartsWith(configDir, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(config) != Path.GetDirectoryName(configPath) || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(config), "\\A[0-9a-f]{32}\\.json\\z")) throw new InvalidDataException();
            var node = JsonNode.Parse(File.ReadAllText(config))!.AsObject(); File.Delete(config); config = null;
            // The core is stopped before the new config starts. The state reports running with the
            // nonce only after the start returns.
            FirewallGuard.Take(node); stop(); start(node); VpnLog.Write(VpnEvent.WorkerReload, VpnReason.Success, null, null, null, null, null, VpnLogChannel.Worker);
            File.WriteAllText(statePath, JsonSerializer.Serialize(new { running = true, nonce }));
        } catch (Exception ex) { VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.Retry, null, ex, null, null, null, VpnLogChannel.Worker); stop(); File.WriteAllText(statePath, JsonSerializer.Serialize(new { running = false, error = "tunnel_reconfigure_failed", nonce })); }
    }
}
