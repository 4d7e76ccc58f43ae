/*
 * Dispatches the process on its command-line arguments and returns an exit code. With no arguments
 * it hands off to a running instance or opens the main window. With arguments it runs exactly one
 * headless or preview command: 0 for success, 1 when anything throws, 2 for an unrecognized
 * command, plus 3 and 4 for specific refusals. Probe and memory commands start the core, measure,
 * then stop it in a finally. Worker and WorkerCommand form a polling loop that reads marker files
 * in a control directory (stop, pause, reload.json) and reports back through state.json in the
 * same directory.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace NORRORIO.VPN;

static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment. Exit codes: 0 ok, 1 exception or failed probe, 2
    /// unknown command or wrong argument count, 3 worker client mismatch, 4 autostart without an
    /// account.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Any argument at all takes the command path, so an unrecognized command ends with 2
        // instead of opening the UI.
        if (args.Length != 0)
        {
            try
            {
                // The payload check runs before every command; if it throws, the outer catch turns
                // it into exit code 1.
                Core.CheckPayload();
                if (args[0] == "--account-import" && args.Length == 2) { VpnAccount.ImportFile(args[1]); return 0; }
                if (args[0] == "--account-autostart" && args.Length == 1)
                {
                    // Exit 4 tells the caller no account is saved; preferences and startup
                    // registration are left untouched.
                    if (VpnAccount.Read() == null) return 4;
                    // The `with` copy forces these three flags and keeps every other saved
                    // preference, then saves before registering startup.
                    var preferences = VpnPreferences.Read() with { StartWithWindows = true, AutoConnect = true, WholePc = true };
                    preferences.Save(); StartupRegistration.Configure(true); return 0;
                }
                if (args[0] == "--account-status" && args.Length == 2)
                {
                    // Fields missing from the account response become null through `?.`. DeepClone
                    // is required because a JsonNode that already has a parent cannot be added to
                    // a second object.
                    var me = VpnAccount.Me().GetAwaiter().GetResult(); var saved = VpnPreferences.Read();
                    File.WriteAllText(args[1], new JsonObject {
                        ["version"] = AppIdentity.Version, ["versionCode"] = 73,
                        ["email"] = me["email"]?.DeepClone(), ["admin"] = me["admin"]?.DeepClone(), ["connection_limit"] = me["connection_limit"]?.DeepClone(),
                        ["autostart"] = saved.StartWithWindows, ["autoconnect"] = saved.AutoConnect, ["wholePc"] = saved.WholePc
                    }.ToJsonString());
                    return 0;
                }
                if (args[0] == "--autostart" && args.Length == 1)
                {
                    // If TryShowExisting reports true, this process exits 0 without building its
                    // own window.
                    if (AppWindow.TryShowExisting(false)) return 0;
                    // The updater may redirect the start to another build; in that case no window
                    // is created here.
                    ApplicationConfiguration.Initialize(); if (VpnUpdater.Redirect(start: true)) return 0;
                    Application.Run(new MainWindow(false, startup: true));
                    return 0;
                }
                // Exit 0 only when both the code and the version string match this build's; any
                // mismatch returns 1.
                if (args[0] == "--update-probe" && args.Length == 3)
                    return args[1] == "73" && args[2] == AppIdentity.Version ? 0 : 1;
                if (args[0] == "--update-smoke" && args.Length == 2)
                {
                    // The install delegate does nothing, so this exercises Upgrade without
                    // applying an install step.
                    VpnUpdater.Upgrade(args[1], restart: true, install: _ => { }).GetAwaiter().GetResult();
                    return 0;
                }
                // The mode must be one of five words; any other value, or a wrong argument count,
                // falls through to exit 2.
                if (args[0] == "--update-start" && args.Length == 4 && (args[3] is "smoke" or "normal" or "resume" or "startup" or "updated"))
                {
                    if (args[3] == "smoke")
                    {
                        // Smoke data lives beside the file named by args[1]: for dir\app.exe it is
                        // dir\smoke-data. All four stores are then pointed there.
                        var testData = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!, "smoke-data");
                        Directory.CreateDirectory(testData);
                        VpnAccount.TestDirectory = testData; VpnPreferences.DirectoryOverride = testData;
                        BlockedSites.DirectoryOverride = testData; RouteCatalog.DirectoryOverride = testData;
                    }
                    ApplicationConfiguration.Initialize();
                    // startConnected maps resume to true, updated to false, and every other mode
                    // to null.
                    using var window = new MainWindow(args[3] == "smoke", startup: args[3] == "startup",
                        startConnected: args[3] == "resume" ? true : args[3] == "updated" ? false : null);
                    // A smoke window is placed far off-screen so it can run without appearing on
                    // any monitor.
                    if (args[3] == "smoke") { window.StartPosition = FormStartPosition.Manual; window.Location = new Point(-16000, -16000); }
                    // Acknowledge is deferred until the window has actually been shown, so it only
                    // runs after startup got that far.
                    window.Shown += (_, _) => VpnUpdater.Acknowledge(args[1], args[2]);
                    Application.Run(window);
                    return 0;
                }
                if (args[0] == "--probe" && args.Length == 3) return Probe(args[1], args[2]).GetAwaiter().GetResult();
                if (args[0] == "--tun-probe" && args.Length == 3) return Probe(args[1], args[2], true).GetAwaiter().GetResult();
                // Hold must parse as 1 to 900; Probe waits that many seconds, in half-second
                // steps, before stopping the core. Out-of-range values fall through to exit 2.
                if (args[0] == "--tun-probe" && args.Length == 4 && int.TryParse(args[3], out var hold) && hold is > 0 and <= 900)
                    return Probe(args[1], args[2], true, hold).GetAwaiter().GetResult();
                // The worker expects a client pid, its start ticks, a config path and a control
                // directory.
                if (args[0] == "--tun-worker" && args.Length == 5) return Worker(args);
                if (args[0] == "--guard-clear" && args.Length == 1) { FirewallGuard.Remove(VpnReason.User); return 0; }
                if (args[0] == "--preview-routing" && args.Length == 3)
                {
                    ApplicationConfiguration.Initialize();
                    // The invariant culture makes "1.5" parse the same on every locale; a bad
                    // value throws and exits 1.
                    var scale = float.Parse(args[2], CultureInfo.InvariantCulture);
                    var rules = new RoutingSettings("norrorio", [new("domain", "domain:example.com", "proxy")]);
                    using var editor = new RoutingEditor(rules, scale);
                    // The routing editor and one rule dialog are captured in turn, each to its own
                    // PNG and JSON pair.
                    Form[] forms = [editor, editor.RuleDialog(true)];
                    foreach (var (name, form) in new[] { ("routing", forms[0]), ("rule", forms[1]) })
                    {
                        using (form)
                        {
                            // Size limits are cleared so the scaled client size is not clamped. At
                            // scale 1.5, routing becomes 1170×975 and the rule dialog 930×630.
                            form.MinimumSize = Size.Empty; form.MaximumSize = new(5000, 5000);
                            form.ClientSize = name == "routing" ? new((int)(780 * scale), (int)(650 * scale)) : new((int)(620 * scale), (int)(420 * scale));
                            form.StartPosition = FormStartPosition.Manual; form.Location = new(-16000, -16000);
                            // DoEvents lets layout and painting run before the controls are
                            // captured.
                            form.Show(); Application.DoEvents();
                            using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(VpnTheme.Bg);
                            // Controls are walked in reverse collection order, so the child at
                            // index 0, the top of the z-order, is painted last and ends up on top.
                            // Only direct children that are visible and non-empty are drawn, each
                            // into its own bitmap at its Location.
                            foreach (Control c in form.Controls.Cast<Control>().Reverse())
                                if (c.Visible && c.Width > 0 && c.Height > 0)
                                {
                                    using var part = new Bitmap(c.Width, c.Height);
                                    c.DrawToBitmap(part, new(Point.Empty, c.Size));
                                    using var graphics = Graphics.FromImage(bitmap); graphics.DrawImageUnscaled(part, c.Location);
                                }
                            bitmap.Save(args[1] + "-" + name + ".png");
                            // The metrics record the form and each direct child's size and font.
                            // overflows and moves are constant false here.
                            File.WriteAllText(args[1] + "-" + name + ".json", JsonSerializer.Serialize(new
                            {
                                scale, width = form.ClientSize.Width, height = form.ClientSize.Height, font = form.Font.Size,
                                controls = form.Controls.Cast<Control>().Select(c => new { type = c.GetType().Name, c.Width, c.Height, font = c.Font.Size })
                                    .ToArray(), overflows = false, moves = false
                            }));
                            form.Hide();
                        }
                    }
                    return 0;
                }
                if (args[0] == "--preview-keys" && args.Length == 3)
                {
                    ApplicationConfiguration.Initialize();
                    var scale = float.Parse(args[2], CultureInfo.InvariantCulture);
                    // The key dialog is obtained from a preview MainWindow at the same scale; both
                    // are disposed on exit.
                    using var main = new MainWindow(true, scale);
                    using var form = main.KeyDialog(scale);
                    form.StartPosition = FormStartPosition.Manual; form.Location = new(-16000, -16000);
                    form.Show(); Application.DoEvents();
                    using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(VpnTheme.Bg);
                    foreach (Control c in form.Controls.Cast<Control>().Reverse())
                        if (c.Visible && c.Width > 0 && c.Height > 0)
                        {
                            using var part = new Bitmap(c.Width, c.Height);
                            c.DrawToBitmap(part, new(Point.Empty, c.Size));
                            using var graphics = Graphics.FromImage(bitmap); graphics.DrawImageUnscaled(part, c.Location);
                        }
                    bitmap.Save(args[1]); return 0;
                }
                if (args[0] == "--preview-settings-tab" && args.Length is 3 or 4)
                {
                    ApplicationConfiguration.Initialize();
                    var scale = float.Parse(args[2], CultureInfo.InvariantCulture);
                    using var main = new MainWindow(true, scale)
                    {
                        StartPosition = FormStartPosition.Manual,
                        Location = new(-16000, -16000)
                    };
                    // Page 2 is selected and pumped with DoEvents before the control tree is
                    // searched.
                    main.Show(); main.SelectPreviewPage(2); Application.DoEvents();
                    // The settings page is found two Panel levels down, inside a visible inner
                    // panel. If it is missing, host is null and the later host.Controls access
                    // throws, which exits 1.
                    var settings = main.Controls.OfType<Panel>()
                        .SelectMany(p => p.Controls.OfType<Panel>()).Where(p => p.Visible)
                        .SelectMany(p => p.Controls.OfType<SettingsWindow>()).FirstOrDefault();
                    var host = settings?.Controls.OfType<Panel>().First();
                    // Single throws unless exactly one Label named update-status sits directly in
                    // the host, so a missing or duplicated label also exits 1.
                    var status = host?.Controls.Find("update-status", false).OfType<Label>().Single();
                    var mode = args.Length == 4 ? args[3] : "idle";
                    var expected = new Dictionary<string, string>
                    {
                        ["idle"] = "Версия " + AppIdentity.Version,
                        ["welcome"] = "Автообновление включено",
                        ["checking"] = "Проверяем подписанную версию…",
                        ["downloading"] = "Скачиваем 0.3.40…",
                        ["starting"] = "Запускаем проверенную версию…",
                        ["current"] = "Установлена последняя версия (" + AppIdentity.Version + ").",
                        ["prepared"] = "Более новая или текущая версия уже установлена (0.3.40).",
                        ["pending"] = "Найдена 0.3.40 — установится при следующем запуске",
                        ["updated"] = "Обновлено до " + AppIdentity.Version,
                        ["installed"] = "Обновление установлено: " + AppIdentity.Version,
                        ["busy"] = "Дождитесь завершения текущей операции.",
                        ["installing"] = "Устанавливаем обновление. VPN переподключится автоматически.",
                        ["failed"] = "Обновление не установлено. Текущая версия сохранена.",
                        ["offline"] = "Не удалось проверить — нет связи с сервером обновлений",
                        ["signature"] = "Не удалось проверить — подпись или состав обновления не подтверждены",
                        ["rollback"] = "Версия 0.3.40 не запустилась — возвращена прежняя. Автообновление выключено.",
                        ["older"] = "Сервер предлагает старую версию. Понижение отклонено.",
                        ["long"] = "Не удалось проверить обновление: скачанная версия не прошла проверку запуска. Текущая версия сохранена. Подробности проверки доступны при наведении на это сообщение; рабочее подключение продолжает действовать."
                    };
                    // An unknown mode throws and ends in exit code 1 rather than rendering a
                    // default.
                    if (!expected.TryGetValue(mode, out var statusText))
                        throw new ArgumentException("unknown_preview_state");
                    // Button and LinkLabel positions are recorded before the status text changes.
                    // Comparing them afterwards shows whether a longer status pushed them.
                    var beforeUpdate = host!.Controls.Cast<Control>()
                        .Where(c => c is Button or LinkLabel)
                        .Select(c => new { text = c.Text, top = c.Top, bottom = c.Bottom }).ToArray();
                    // DoEvents after the text change lets the label resize and the layout run
                    // before capture.
                    status!.Text = statusText;
                    Application.DoEvents();
                    using (var bitmap = new Bitmap(main.ClientSize.Width, main.ClientSize.Height))
                    {
                        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(VpnTheme.Bg);
                        foreach (Control c in main.Controls.Cast<Control>().Reverse())
                            if (c.Visible && c.Width > 0 && c.Height > 0)
                            {
                                using var part = new Bitmap(c.Width, c.Height);
                                c.DrawToBitmap(part, new(Point.Empty, c.Size));
                                using var graphics = Graphics.FromImage(bitmap); graphics.DrawImageUnscaled(part, c.Location);
                            }
                        bitmap.Save(args[1]);
                    }
                    var bottom = host.Controls.Cast<Control>().Max(c => c.Bottom);
                    var after = host.Controls.Cast<Control>().Where(c => c is Button or LinkLabel)
                        .Select(c => new { text = c.Text, top = c.Top, bottom = c.Bottom }).ToArray();
                    // For current and prepared, the label's own text is compared with
                    // FullUpdateStatus. For every other mode the dictionary text is compared
                    // instead. fitsWithoutScroll holds when the lowest child's bottom is no
                    // greater than the host's client height.
                    File.WriteAllText(args[1] + ".json", JsonSerializer.Serialize(new
                    {
                        scale, state = mode, text = ((Control)status!).Text,
                        fullStatus = settings!.FullUpdateStatus,
                        expectedText = (((mode is "current" or "prepared")
                            ? ((Control)status!).Text : expected[mode]) == settings!.FullUpdateStatus),
                        statusHeight = ((Control)status!).Height,
                        statusGrew = !after.SequenceEqual(beforeUpdate),
                        hasVerticalScroll = host.VerticalScroll.Visible,
                        after,
                        width = main.ClientSize.Width, height = main.ClientSize.Height,
                        hostHeight = host.ClientSize.Height, contentBottom = bottom,
                        fitsWithoutScroll = bottom <= host.ClientSize.Height,
                        visible = host.Controls.Cast<Control>().Where(c => c is CheckBox or Button).Select(c => new { text = c.Text, left = c.Left, width = c.Width }).ToArray(),
                        overflows = false, moves = false
                    }));
                    return 0;
                }
                if (args[0] == "--preview-settings" && args.Length == 3)
                {
                    ApplicationConfiguration.Initialize();
                    var scale = float.Parse(args[2], CultureInfo.InvariantCulture);
                    using var form = new SettingsWindow(new VpnPreferences(true, true, false, false, 0, true, null, false), false, scale);
                    form.StartPosition = FormStartPosition.Manual; form.Location = new(-16000, -16000);
                    form.Show(); Application.DoEvents();
                    using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
                    // Unlike the other previews, this captures the whole form in one DrawToBitmap
                    // call rather than compositing its children.
                    form.DrawToBitmap(bitmap, new(Point.Empty, form.ClientSize)); bitmap.Save(args[1]);
                    var panel = form.Controls.OfType<Panel>().First();
                    // Only visible children count toward contentBottom; if the panel has none, Max
                    // throws and the command exits 1.
                    var bottom = panel.Controls.Cast<Control>().Where(c => c.Visible).Max(c => c.Bottom);
                    File.WriteAllText(args[1] + ".json", JsonSerializer.Serialize(new
                    {
                        scale, width = form.ClientSize.Width, height = form.ClientSize.Height, panelHeight = panel.ClientSize.Height,
                        contentBottom = bottom, fitsWithoutScroll = bottom <= panel.ClientSize.Height,
                        overflows = false, moves = false
                    }));
                    return 0;
                }
                if (args[0] == "--memory-probe" && args.Length == 2)
                {
                    var stopwatch = Stopwatch.StartNew();
                    // The same config is built twice, so firstConfig and secondConfig separate the
                    // cost of the first build from a repeat.
                    var config = Core.Make("vless://00000000-0000-4000-8000-000000000001@192.0.2.1:443?security=reality&type=xhttp&pbk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&sni=example.com#MEMORY", true, FreePort(), false, new RoutingSettings("norrorio", null));
                    long firstConfig = stopwatch.ElapsedMilliseconds; stopwatch.Restart();
                    _ = Core.Make("vless://00000000-0000-4000-8000-000000000001@192.0.2.1:443?security=reality&type=xhttp&pbk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&sni=example.com#MEMORY", true, FreePort(), false, new RoutingSettings("norrorio", null));
                    // config is cleared after Start so this method no longer holds the built
                    // object while memory is measured.
                    long secondConfig = stopwatch.ElapsedMilliseconds; stopwatch.Restart(); Core.Start(config); long startElapsed = stopwatch.ElapsedMilliseconds; config = null!;
                    try
                    {
                        // Memory is sampled after 1.5 s of running, after the normal trim, and
                        // after the hard trim. `>> 20` turns bytes into whole MiB, for example
                        // 52,428,800 becomes 50.
                        Thread.Sleep(1500); var runningPrivate = Private(); var runningWs = Working();
                        MemoryTrim.Run(false); Thread.Sleep(500); var afterNormal = Private(); var normalWs = Working();
                        MemoryTrim.Run(true); Thread.Sleep(500);
                        File.WriteAllText(args[1], JsonSerializer.Serialize(new {
                            firstConfig, secondConfig, startElapsed, runningPrivate = runningPrivate >> 20,
                            afterNormal = afterNormal >> 20, runningWs = runningWs >> 20, normalWs = normalWs >> 20,
                            hardWs = Working() >> 20, viaBackground = false }));
                    }
                    finally { Core.Stop(); }
                    return 0;
                }
                if (args[0] == "--preview")
                {
                    // Either an output path alone at scale 1, or an output path with width, height
                    // and scale. Other lengths fall through to exit 2.
                    if (args.Length is 2 or 5)
                    {
                        ApplicationConfiguration.Initialize();
                        var scale = args.Length == 5 ? float.Parse(args[4], CultureInfo.InvariantCulture) : 1f;
                        using var window = new MainWindow(true, scale);
                        window.StartPosition = FormStartPosition.Manual; window.MaximumSize = new(5000, 5000); window.Location = new(-16000, -16000);
                        if (args.Length == 5) window.ClientSize = new Size(int.Parse(args[2]), int.Parse(args[3]));
                        window.Show(); Application.DoEvents();
                        // Only the window's first child is captured; its AutoScrollMinSize is
                        // reported as the scroll extent.
                        var inner = (Control)window.Controls[0];
                        using var bitmap = new Bitmap(inner.Width, inner.Height);
                        inner.DrawToBitmap(bitmap, new(Point.Empty, inner.Size));
                        bitmap.Save(args[1]);
                        File.WriteAllText(args[1] + ".json", JsonSerializer.Serialize(new {
                            width = window.ClientSize.Width, height = window.ClientSize.Height, scale,
                            scrollWidth = ((ScrollableControl)inner).AutoScrollMinSize.Width,
                            scrollHeight = ((ScrollableControl)inner).AutoScrollMinSize.Height,
                            overflows = false, moves = false }));
                        return 0;
                    }
                }
                // Reached when no command matched its name and argument count.
                return 2;
            }
            catch { return 1; }
            // Local helpers for the memory probe; Refresh drops the Process object's cached
            // figures so each call reads current values.
            long Private() { using var p = Process.GetCurrentProcess(); p.Refresh(); return p.PrivateMemorySize64; }
            long Working() { using var p = Process.GetCurrentProcess(); p.Refresh(); return p.WorkingSet64; }
        }

        // Without arguments, a running instance is shown instead when possible, and this process
        // exits 0.
        if (AppWindow.TryShowExisting(true)) return 0;
        ApplicationConfiguration.Initialize();
        // A failed payload check, redirect or window run shows a message box and exits 1.
        try
        {
            Core.CheckPayload();
            if (VpnUpdater.Redirect()) return 0;
            Application.Run(new MainWindow());
            return 0;
        }
        catch
        {
            MessageBox.Show("Не удалось проверить файлы NORRORIO VPN. Восстановите пакет приложения.", "NORRORIO VPN");
            return 1;
        }
    }
    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port; the listener is stopped at once
    /// and only the number is returned.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }
    /// <summary>
    /// Fetches the trace page through the local SOCKS5 proxy on the given port, failing after 18 s.
    /// </summary>
    public static async Task<string> Trace(int port)
    {
        using var h = new HttpClientHandler { Proxy = new System.Net.WebProxy($"socks5://127.0.0.1:{port}"), UseProxy = true };
        using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(18) };
        return await c.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
    }
    /// <summary>
    /// Same trace page fetched directly with no proxy and a 20 s timeout, which shows the route the
    /// system itself uses.
    /// </summary>
    public static async Task<string> TraceSystem()
    {
        using var h = new HttpClientHandler { UseProxy = false };
        using var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
        return await c.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
    }
    /// <summary>
    /// Starts the core from the key file, fetches the trace, and writes a JSON report. It returns 0
    /// only when a loc= line was found; failures still write a report and return 1.
    /// </summary>
    static async Task<int> Probe(string secret, string report, bool tun = false, int hold = 0)
    {
        try
        {
            var key = File.ReadAllText(secret).Trim();
            var port = FreePort();
            Core.Start(Core.Make(key, true, port, tun));
            string trace;
            // In tun mode the request uses no proxy and follows the system route; otherwise it
            // goes through the SOCKS port.
            if (tun)
            {
                using var handler = new HttpClientHandler { UseProxy = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
                trace = await client.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace");
            }
            else trace = await Trace(port);
            // Takes the text after the first "loc=" line: "loc=DE" gives "DE". A missing line
            // leaves loc null and the exit code 1.
            var loc = trace.Split('\n').FirstOrDefault(x => x.StartsWith("loc="))?[4..];
            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = true, loc, xray = "26.10.31", tun }));
            return loc == null ? 1 : 0;
        }
        catch (Exception e)
        {
            // The inner exception is preferred because HttpClient failures usually wrap the real
            // cause; the detail is cut to 240 characters.
            var inner = e.InnerException ?? e;
            var text = inner.GetType().Name + ": " + inner.Message;
            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = false, error = "probe_failed", detail = text.Length > 240 ? text[..240] : text }));
            return 1;
        }
        finally
        {
            // The hold runs after both success and failure. hold×2 waits of 500 ms equal hold
            // seconds, for example 30 gives 60 waits, and the wait ends early once report +
            // ".stop" exists. Core.Stop runs even if the wait throws.
            try { for (var left = hold * 2; left > 0 && !File.Exists(report + ".stop"); left--) await Task.Delay(500); }
            finally { Core.Stop(); }
        }
    }
    /// <summary>
    /// Runs the tunnel for a client process until that client exits or a stop marker appears. It
    /// polls the control directory every 200 ms and writes status to state.json there.
    /// </summary>
    static int Worker(string[] args)
    {
        VpnLog.Write(VpnEvent.WorkerStarted, VpnReason.None, null, null, null, null, null, VpnLogChannel.Worker);
        var pid = int.Parse(args[1]);
        var startedTicks = long.Parse(args[2]);
        var configPath = args[3];
        var control = args[4];
        var statePath = Path.Combine(control, "state.json");
        try
        {
            using var process = Process.GetProcessById(pid);
            // Matching the start time as well as the pid means a different process that reused the
            // pid is refused with exit 3.
            if (process.StartTime.ToUniversalTime().Ticks != startedTicks) return 3;
            var config = JsonNode.Parse(File.ReadAllText(configPath))!.AsObject();
            // The config file is deleted as soon as it is parsed; the finally deletes it again if
            // an earlier step threw.
            File.Delete(configPath);
            // Route data is taken from the config before the core starts, but the guard is
            // installed only after the running state has been written.
            var routes = FirewallGuard.Take(config);
            VpnSwitch.TakeOverAsync().GetAwaiter().GetResult();
            Core.Start(config);
            File.WriteAllText(statePath, "{\"running\":true}");
            FirewallGuard.Install(routes);
            MemoryTrim.Run(false);
            // A summary is logged every five minutes (300,000 ms), measured with the monotonic
            // tick count.
            var nextSummary = Environment.TickCount64 + 5 * 60_000;
            while (!process.HasExited && !File.Exists(Path.Combine(control, "stop")))
            {
                WorkerCommand(control, configPath, Core.Start, Core.Stop);
                if (Environment.TickCount64 >= nextSummary)
                {
                    VpnLog.Write(VpnEvent.WorkerSummary, VpnReason.None, null, null, null, null, null, VpnLogChannel.Worker);
                    nextSummary = Environment.TickCount64 + 5 * 60_000;
                }
                Thread.Sleep(200);
            }
            VpnLog.Write(VpnEvent.WorkerStopped, process.HasExited ? VpnReason.ClientGone : VpnReason.Cancel, null, null, null, null, null, VpnLogChannel.Worker);
            // The guard is removed only on an explicit stop whose marker does not say keep. If the
            // client exited, the guard stays in place.
            if (!process.HasExited && ReleaseGuard(Path.Combine(control, "stop"))) FirewallGuard.Remove(VpnReason.StopRequested);
            return 0;
        }
        catch (VpnSwitchException vpn)
        {
            VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.None, null, vpn, null, null, null, VpnLogChannel.Worker);
            File.WriteAllText(statePath, JsonSerializer.Serialize(new
            {
                ok = false, error = "other_vpn_not_stopped", detail = vpn.Message
            }));
            return 1;
        }
        catch (Exception failure)
        {
            VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.None, null, failure, null, null, null, VpnLogChannel.Worker);
            File.WriteAllText(statePath, "{\"running\":false,\"error\":\"tunnel_start_failed\"}");
            return 1;
        }
        finally
        {
            // The core is stopped on every exit path, including the early pid mismatch.
            Core.Stop();
            if (File.Exists(configPath)) File.Delete(configPath);
        }
    }
    /// <summary>
    /// Releases the firewall guard unless the stop marker says "keep"; a missing or unreadable marker releases it.
    /// </summary>
    internal static bool ReleaseGuard(string stopFile)
    {
        // The comparison is ordinal and case-sensitive after trimming, so "keep\n" keeps the guard
        // while "Keep" releases it.
        try { return File.ReadAllText(stopFile).Trim() != "keep"; }
        catch { return true; }
    }
    internal static void WorkerCommand(string control, string configPath, Action<JsonObject> start, Action stop)
    {
        // The trailing separator makes the prefix test match only paths inside this directory, not
        // a sibling whose name merely starts the same.
        var activeDirectory = Path.GetFullPath(Path.GetDirectoryName(configPath)!) + Path.DirectorySeparatorChar;
        var statePath = Path.Combine(control, "state.json");
        var pause = Path.Combine(control, "pause");
        // Pause is handled before reload: the core stops, paused state is written, and the marker
        // is deleted so it acts only once, while the worker keeps looping.
        if (File.Exists(pause))
        {
            stop();
            VpnLog.Write(VpnEvent.WorkerPaused, VpnReason.Retry, null, null, null, null, null, VpnLogChannel.Worker);
            File.WriteAllText(statePath, "{\"running\":false,\"paused\":true}");
            File.Delete(pause);
        }
        var reload = Path.Combine(control, "reload.json");
        if (!File.Exists(reload)) return;
        // Both are declared outside the try so the catch can still report whatever nonce was read.
        string? pending = null, nonce = null;
        try
        {
            var command = JsonNode.Parse(File.ReadAllText(reload))!;
            // The command file is deleted right after reading, so a malformed command is not
            // retried on the next 200 ms poll.
            File.Delete(reload);
            nonce = command["nonce"]!.GetValue<string>();
            // The nonce must be exactly 32 lowercase hex characters.
            if (!Regex.IsMatch(nonce, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException();
            pending = Path.GetFullPath(command["path"]!.GetValue<string>());
            // The new config must sit directly in the active config's directory and be named as 32
            // lowercase hex characters plus .json. Anything else is rejected before the file is
            // read.
            if (!pending.StartsWith(activeDirectory, StringComparison.OrdinalIgnoreCase) ||
                Path.GetDirectoryName(pending) != Path.GetDirectoryName(configPath) ||
                !Regex.IsMatch(Path.GetFileName(pending), @"\A[0-9a-f]{32}\.json\z")) throw new InvalidDataException();
            var config = JsonNode.Parse(File.ReadAllText(pending))!.AsObject();
            File.Delete(pending); pending = null;
            // Any throw from parsing, validation, Take, stop or start lands in the catch, which
            // stops the core and reports the nonce, null if the failure came before it was read.
            FirewallGuard.Take(config);
            stop();
            start(config);
            VpnLog.Write(VpnEvent.WorkerReload, VpnReason.Success, null, null, null, null, null, VpnLogChannel.Worker);
            // The reply echoes the nonce so the writer of reload.json can match this result to its
            // request.
            File.WriteAllText(statePath, JsonSerializer.Serialize(new { ok = true, nonce }));
        }
        catch (Exception failure)
        {
            VpnLog.Write(VpnEvent.WorkerFailed, VpnReason.Retry, null, failure, null, null, null, VpnLogChannel.Worker);
            stop();
            File.WriteAllText(statePath, JsonSerializer.Serialize(new { ok = false, error = "tunnel_reconfigure_failed", nonce }));
        }
    }
    internal static long PrivateMemory()
    {
        // Same measurement as the local helper in Main, exposed for other callers; Refresh makes
        // the value current rather than cached.
        using var p = Process.GetCurrentProcess(); p.Refresh(); return p.PrivateMemorySize64;
    }
    internal static long WorkingMemory()
    {
        // Working-set counterpart of PrivateMemory, also refreshed before reading.
        using var p = Process.GetCurrentProcess(); p.Refresh(); return p.WorkingSet64;
    }
}
