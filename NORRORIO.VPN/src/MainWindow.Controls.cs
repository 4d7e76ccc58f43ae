/*
 * Builds every control of the main window, wires their events and owns the layout, update and tray
 * behaviour. The constructor creates the header and the connection, server and credentials cards,
 * then moves the canvas into a page host beside a bottom navigation bar. RefreshPresentation reads
 * status.Text and the connection flags to set tones, button labels and hints, then calls
 * LayoutWindow, which picks a scale, rebuilds fonts through ApplyScale and stacks the cards with
 * LayoutPage. Update checks run through CheckForUpdate, whose current run is identified by
 * reference in updateOperation; RunRestart stops the VPN and yields the instance to a prepared
 * release, taking it back if that fails. EnableTray adds the tray icon and turns a user close into
 * hiding the window.
 */
using System.Diagnostics;
using System.Drawing;

namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    private readonly VpnHealth health = new();
    /// <summary>
    /// A settable delegate: code calling through this field gets whatever was assigned here,
    /// VpnSwitch.Discover by default.
    /// </summary>
    internal Func<IReadOnlyList<OtherVpn>> OtherVpnDiscovery = VpnSwitch.Discover;
    /// <summary>
    /// SelectedProfileId reads this at selectedServerIndex, which is clamped to links' length
    /// rather than this array's, so that property does its own bounds check.
    /// </summary>
    private VpnAccountProfile[] accountProfiles = Array.Empty<VpnAccountProfile>();
    // Полный каталог без фильтра и без активной ссылки.
    private VpnAccountProfile[] serverCatalog = Array.Empty<VpnAccountProfile>();
    /// <summary>
    /// Starts true, so the first layout puts the sign-in controls in the connection card and leaves
    /// the credentials card hidden.
    /// </summary>
    private bool guestAccess = true;
    private readonly HashSet<string> badTransports = new();
    private RoutingSettings activeRoutes = new("norrorio", null);
    private RouteReadiness lastReadiness = RouteReadiness.Unverified;
    /// <summary>
    /// Called by RefreshActiveDns with healthPort and the DNS target endpoint; its result decides
    /// whether the relay is switched at all.
    /// </summary>
    internal Func<int, (string, int), Task<bool>> ProbeResolver = TunnelResolver.Answers;
    /// <summary>
    /// Keyed by profile id with "N мс" or "нет ответа"; MeasureServerList clears and refills it
    /// only for the newest latency round.
    /// </summary>
    private readonly Dictionary<string, string> measuredLatency = new();
    /// <summary>
    /// Base probe endpoints by profile id; MeasureServerList works on a copy, so overrides taken
    /// from vless links never land here.
    /// </summary>
    private readonly Dictionary<string, (string Address, int Port)> probeEndpoints = new();
    /// <summary>
    /// RefreshSpeedAction decides when this is enabled; a click runs CheckDownloadSpeed.
    /// </summary>
    private readonly VpnButton speed = new()
    {
        Name = "ConnectionSpeed", Text = "Проверить скорость",
        AccessibleName = "Проверить скорость", DrawArrow = false,
    };
    private readonly Color background = VpnTheme.Bg;
    private readonly Color ink = VpnTheme.Ink;
    private readonly Color coral = VpnTheme.Coral;
    /// <summary>
    /// The text doubles as the connection state: RefreshPresentation matches its prefixes to pick
    /// the tone, the explanation and whether the action button shows "Подключаем…", and each
    /// TextChanged triggers that refresh.
    /// </summary>
    private readonly Label status = new() { Text = "ОТКЛЮЧЁН", AutoSize = false };
    private readonly ComboBox servers = new VpnComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Hidden below, yet its Checked value is loaded from preferences and toggling it still
    /// requests a connection.
    /// </summary>
    private readonly CheckBox automatic = new VpnCheckBox
    {
        Text = "NORRORIO · РФ и локальная сеть напрямую", Checked = true, AutoSize = false,
    };
    /// <summary>
    /// Its Text is replaced later in the constructor; CheckedChanged both refreshes the
    /// presentation and, outside preview, requests a connection.
    /// </summary>
    private readonly CheckBox wholePc = new VpnCheckBox { Text = "Для всего ПК", Checked = true, AutoSize = false };
    /// <summary>
    /// Its Text feeds DisplayLabel and the cancel symbol in RefreshPresentation, and text or
    /// enabled changes refresh the account label.
    /// </summary>
    private readonly Button connect = new VpnButton { Text = "ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО" };
    /// <summary>
    /// Its length bounds selectedServerIndex, and the server list is shown only when it is
    /// non-empty.
    /// </summary>
    private string[] links = Array.Empty<string>();
    /// <summary>
    /// Shown as the explanation only for status texts that have no explanation of their own, and
    /// never for "ОТКЛЮЧЁН" or a verified connection.
    /// </summary>
    private string hint = "";
    /// <summary>
    /// Ticks once a second; ObserveConnection, PollUpdate and AccountTick hang off it, and it is
    /// started only outside preview, since preview returns before Start.
    /// </summary>
    private readonly System.Windows.Forms.Timer monitor = new() { Interval = 1000 };

    /// <summary>
    /// Preview mode skips shell registration, the update, catalogue, tray and auto-connect setup,
    /// fills one sample server and returns early; most click handlers also check uiPreview before
    /// acting.
    /// </summary>
    internal MainWindow(bool uiPreview, float previewScale = 1.0f,
        bool startMinimized = false, bool? connectOnStart = null,
        bool deferConnectOnStart = false)
    {
        presentationPreview = uiPreview;
        // Outside preview this is DPI / 96, so 120 DPI gives 1.25 and 144 DPI gives 1.5.
        renderScale = uiPreview ? previewScale : DisplayDpi.Of(this) / 96f;
        // Only an explicit true resumes; null and false both leave it off, while connectOnStart
        // null still falls back to the AutoConnect preference in Shown.
        resumeExistingOnLaunch = connectOnStart == true;
        if (!uiPreview) ShellIdentity.Register();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(DisplayDpi.Of(this), DisplayDpi.Of(this));
        Text = "NORRORIO VPN";
        // An initial size only: at 144 DPI S gives 660 × 975, and LayoutWindow refits the window
        // to the work area once Load has run.
        ClientSize = new Size(S(440), S(650));
        BackColor = background;
        ForeColor = ink;
        StartPosition = FormStartPosition.CenterScreen;
        VpnTheme.Window(this);
        Font = VpnTheme.Font(S(14), false);
        // A missing or unreadable icon file is ignored; the tray then uses base.Icon or the system
        // application icon.
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "NORRORIO.VPN.ico")); }
        catch { }
        // Later moved out of the form into the pages panel, where it is page 0.
        var canvas = new Panel { Dock = DockStyle.Fill, BackColor = background };
        Controls.Add(canvas);

        // Outside preview the cards start with RenderScale 0; ApplyScale later assigns the fitted
        // scale to the header and the three visible cards.
        var header = new VpnBrandHeader { Height = S(72), RenderScale = uiPreview ? renderScale : 0f };
        canvas.Controls.Add(header);
        var connection = new VpnCard { TabIndex = 0, RenderScale = uiPreview ? renderScale : 0f };
        canvas.Controls.Add(connection);
        var routes = new VpnCard { RenderScale = uiPreview ? renderScale : 0f };
        canvas.Controls.Add(routes);
        var credentials = new VpnCard { TabIndex = 2, RenderScale = uiPreview ? renderScale : 0f };
        canvas.Controls.Add(credentials);
        var overline = L("", 11, true);
        overline.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(overline);
        var signal = new VpnSignal();
        connection.Controls.Add(signal);
        // These S-based fonts stand until ApplyScale first runs with a scale different from
        // renderScale and swaps in pixel fonts.
        status.Font = VpnTheme.Font(S(21), true);
        status.ForeColor = ink;
        status.BackColor = VpnTheme.Surface;
        status.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(status);
        var elapsed = L("", 12, false);
        elapsed.Name = "ConnectionElapsed";
        elapsed.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(elapsed);
        var explanation = L("", 13, false);
        explanation.Name = "ConnectionExplanation";
        explanation.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(explanation);
        // TabIndex 1 puts the server card between the connection card (0) and the credentials card
        // (2).
        var serverCard = new VpnCard { TabIndex = 1, RenderScale = uiPreview ? renderScale : 0f };
        canvas.Controls.Add(serverCard);
        var serverLabel = L("", 16, true);
        serverLabel.ForeColor = ink;
        serverLabel.TextAlign = ContentAlignment.MiddleCenter;
        serverCard.Controls.Add(serverLabel);
        var serverNote = L("", 13, false);
        serverNote.TextAlign = ContentAlignment.MiddleCenter;
        serverCard.Controls.Add(serverNote);
        servers.Font = VpnTheme.Font(S(14), false);
        ((VpnComboBox)servers).RenderScale = uiPreview ? renderScale : 0f;
        // Выпадающий список — тёмный, в цвет фона окна.
        servers.FlatStyle = FlatStyle.Flat;
        servers.BackColor = VpnTheme.Bg;
        servers.ForeColor = ink;
        // Owner-drawn with a fixed item height, which ApplyScale recomputes as Scaled(38) when the
        // scale changes.
        servers.DrawMode = DrawMode.OwnerDrawFixed;
        servers.ItemHeight = S(38);
        serverCard.Controls.Add(servers);
        speed.Font = VpnTheme.Font(S(12), false);
        speed.RenderScale = uiPreview ? renderScale : 0f;
        speed.Quiet = true;
        serverCard.Controls.Add(speed);
        speed.Click += async (_, _) => await CheckDownloadSpeed();
        monitor.Tick += ObserveConnection;
        // Disposing the window also resets TunnelResolver's shared state.
        Disposed += (_, _) => TunnelResolver.Reset();
        // Every second: the blocklist, a worker that exited while connected, and the time online.
        void ObserveConnection(object? sender, EventArgs e)
        {
            // Passes the proxy port only while active, and 0 otherwise.
            BlockedSites.RefreshIfDue(active ? port : 0);
            // A worker that exited while connected and not busy starts recovery, and the tick
            // returns without updating the elapsed time.
            if (active && worker is { HasExited: true } && !busy)
            {
                VpnLog.Write(VpnEvent.TunnelAbsent, VpnReason.WorkerExited);
                _ = RecoverAccountTunnel(VpnReason.WorkerExited);
                return;
            }
            RefreshConnectedDuration(elapsed);
        }
        // While the list is open, or until the close has been handled, nothing rebuilds it.
        servers.DropDown += (_, _) => serverMenuOpen = true;
        servers.DropDownClosed += (_, _) =>
        {
            serverMenuOpen = false;
            // Set before the callback is queued so that layout, RefreshPresentation and
            // SelectServerIndex stay suppressed until it runs.
            serverMenuClosing = true;
            // Deferred with BeginInvoke so the rebuild happens after the close has been handled;
            // if the list was reopened meanwhile the callback does nothing and the next close
            // queues another.
            BeginInvoke(new Action(async () =>
            {
                if (IsDisposed || serverMenuOpen) return;
                serverMenuClosing = false;
                RefreshServers(selectedServerIndex);
                // Each close outside preview starts a new latency round; older rounds still
                // running drop their results.
                if (!uiPreview) await MeasureServerList();
            }));
        };
        // SelectionChangeCommitted fires for user choices, not for SelectedIndex set in code such
        // as SelectServerIndex.
        servers.SelectionChangeCommitted += async (_, _) => await CommitServerChoice();

        var forget = new LinkLabel
        {
            Text = "Выйти из аккаунта", AutoSize = false,
            LinkColor = VpnTheme.Muted, ActiveLinkColor = coral,
            VisitedLinkColor = VpnTheme.Muted, LinkBehavior = LinkBehavior.HoverUnderline,
            Font = VpnTheme.Font(S(11), false), BackColor = VpnTheme.Surface,
            TextAlign = ContentAlignment.MiddleCenter,
            AccessibleName = "Выйти из аккаунта NORRORIO",
        };
        credentials.Controls.Add(forget);
        forget.LinkClicked += (_, _) => { if (!uiPreview) LogoutAccount(); };
        // Primary styling gives the connect button S(52) height and the coral background.
        Style(connect, true);
        connect.Click += async (_, _) => await RequestConnection();
        connection.Controls.Add(connect);
        var modeHint = L("", 11, false);
        modeHint.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(modeHint);

        var traffic = L("", 11, true);
        routes.Controls.Add(traffic);
        wholePc.Text = "VPN для всего компьютера";
        wholePc.Font = VpnTheme.Font(S(13), false);
        ((VpnCheckBox)wholePc).RenderScale = uiPreview ? renderScale : 0f;
        wholePc.BackColor = VpnTheme.Surface;
        routes.Controls.Add(wholePc);
        automatic.Visible = false;
        var routeNote = L("", 12, false);
        routes.Controls.Add(routeNote);
        // Sits in the routes card, which is hidden further down, so this dialog is reached only if
        // that card is shown again.
        var settingsButton = new VpnButton
        {
            Text = "НАСТРОЙКИ", DrawArrow = true,
            Font = VpnTheme.Font(S(11), true), RenderScale = uiPreview ? renderScale : 0f,
        };
        routes.Controls.Add(settingsButton);
        settingsButton.Click += (_, _) => OpenSettings();
        // The using disposes the dialog after ShowDialog returns; any exception while building or
        // showing it is reported as an unreadable routing-settings.json.
        void OpenSettings()
        {
            if (uiPreview) return;
            try
            {
                using var settingsForm = new SettingsWindow(VpnPreferences.Read(), active, 0, false);
                // Turning auto-connect off in settings also cancels a pending automatic start.
                settingsForm.AutoConnectDisabled += CancelAutomaticStart;
                settingsForm.ShowDialog(this);
            }
            catch
            {
                MessageBox.Show(this,
                    "Не удалось прочитать правила. Сохранённый файл routing-settings.json требует восстановления.", Text);
            }
        }

        var accountName = L("", 14, true);
        accountName.ForeColor = ink;
        accountName.TextAlign = ContentAlignment.MiddleCenter;
        credentials.Controls.Add(accountName);
        var accountNote = L("", 12, false);
        accountNote.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(accountNote);
        var signIn = new VpnButton { Text = "Войти через кабинет NORRORIO", DrawArrow = true };
        Style(signIn);
        signIn.Click += async (_, _) => { if (!uiPreview) await LoginAccount(); };
        // Swallows every exception so a failed account refresh cannot escape from connect's
        // TextChanged or EnabledChanged.
        void RefreshAccountOnChange(object? _, EventArgs __) { try { RefreshAccountLabel(null); } catch { } }
        connection.Controls.Add(signIn);
        // Fields that let code outside this constructor reach the account controls; they are
        // assigned again with the same controls in the non-preview path.
        accountLabel = accountName;
        accountPolicy = accountNote;
        accountLogout = forget;
        accountButton = signIn;

        var cabinet = new LinkLabel
        {
            Text = "Кабинет NORRORIO",
            AutoSize = false,
            LinkColor = ink,
            ActiveLinkColor = coral,
            VisitedLinkColor = ink,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Font = VpnTheme.Font(S(12), false),
            BackColor = VpnTheme.Surface,
            TextAlign = ContentAlignment.MiddleCenter,
            AccessibleName = "Открыть кабинет NORRORIO",
        };
        credentials.Controls.Add(cabinet);
        cabinet.LinkClicked += (_, _) => OpenCabinet();
        void OpenCabinet()
        {
            if (!uiPreview) Compat.ShellOpen("https://cabinet.example");
        }

        var update = new VpnButton
        {
            Text = "Обновить", AccessibleName = "Обновить NORRORIO VPN",
            Name = "update-action", Quiet = true,
        };
        Style(update);
        canvas.Controls.Add(update);
        var updateNote = L("", 11, false);
        canvas.Controls.Add(updateNote);
        var autoUpdate = new VpnCheckBox
        {
            Text = "Автообновление",
            Font = VpnTheme.Font(S(14), false),
            RenderScale = uiPreview ? renderScale : 0f,
            BackColor = VpnTheme.Bg,
            AccessibleName = "Автообновление",
        };
        canvas.Controls.Add(autoUpdate);
        // The first automatic update check waits at least 45 seconds after the window is built.
        var nextAutoCheck = DateTime.UtcNow.AddSeconds(45);
        var updateRoot = VpnUpdater.Root;
        // Identity of the running update, compared by reference; null when idle.
        object? updateOperation = null;
        // Belongs to the current run only; it is disposed when a new run replaces it or when the
        // owning run ends.
        CancellationTokenSource? updateCancellation = null;
        // When non-null the button offers a restart and PollUpdate stops scheduling checks.
        string? stagedUpdate = null;
        if (!uiPreview)
        {
            AutoUpdate.Started(updateRoot);
            var preferences = VpnPreferences.Read();
            autoUpdate.Checked = AutoUpdate.Enabled(preferences);
            // A first-launch line takes precedence over the usual status line.
            var line = AutoUpdate.FirstLaunch(updateRoot, preferences)
                ?? AutoUpdate.Line(updateRoot, preferences);
            var state = AutoUpdate.Read(updateRoot)?.State;
            var failed = state == "error" || state == "failed";
            ShowUpdateResult(line, failed);
            // Subscribed after Checked is assigned, so loading the saved value neither writes it
            // back nor reschedules a check.
            autoUpdate.CheckedChanged += UpdateDecision;
            monitor.Tick += PollUpdate;
        }
        update.Click += async (_, _) => await CheckForUpdate();
        void SetUpdateAction(string text)
        {
            // Only the restart action is drawn as primary.
            update.Primary = text == "Перезапустить";
            update.Text = text;
            // Texts without a mapping, such as "Повторить", are used as their own accessible name.
            update.AccessibleName = text switch
            {
                "Обновить" => "Обновить NORRORIO VPN",
                "Отменить" => "Отменить обновление",
                "Перезапустить" => "Перезапустить NORRORIO VPN",
                _ => text,
            };
        }
        // A prepared release always offers a restart; otherwise a failure offers a retry.
        void ShowUpdateResult(string line, bool failed = false)
        {
            stagedUpdate = VpnUpdater.Prepared(updateRoot) is { } prepared ? VpnUpdater.PreparedLine(prepared) : null;
            SetUpdateAction(stagedUpdate != null ? "Перезапустить" : failed ? "Повторить" : "Обновить");
            // With a prepared release and a failure the button still offers a restart, but the
            // note shows the failure line rather than the release.
            updateNote.Text = stagedUpdate != null && !failed ? stagedUpdate : line;
        }
        void UpdateDecision(object? sender, EventArgs e)
        {
            // A failed save is ignored, leaving the checkbox as clicked.
            try { AutoUpdate.Set(updateRoot, autoUpdate.Checked); }
            catch { }
            // During a run the note keeps its progress text instead of the status line.
            if (updateOperation == null) ShowUpdateResult(AutoUpdate.Line(updateRoot, VpnPreferences.Read()));
            // Moves the next automatic check to 2 s ahead, so with the 1 s timer a just-enabled
            // auto-update checks within about three seconds.
            nextAutoCheck = DateTime.UtcNow.AddSeconds(2);
        }
        async void PollUpdate(object? sender, EventArgs e)
        {
            // Nothing runs while an update is in progress or prepared, while busy, or before the
            // scheduled time.
            if (updateOperation != null || stagedUpdate != null || busy || DateTime.UtcNow < nextAutoCheck) return;
            if (!autoUpdate.Checked)
            {
                // When auto-update is off the flag is looked at again a minute later.
                nextAutoCheck = DateTime.UtcNow.AddMinutes(1);
                return;
            }
            // Rescheduled before awaiting, so a failed or cancelled check also waits a full
            // AutoUpdate.Every.
            nextAutoCheck = DateTime.UtcNow + AutoUpdate.Every;
            await CheckForUpdate(true);
        }
        // A press during a run cancels it. A prepared release is started in place of this
        // window; otherwise the feed is checked and a newer release prepared.
        async Task CheckForUpdate(bool automaticPass = false)
        {
            // A second call during a run only requests cancellation; the run itself reports and
            // clears its state.
            if (updateOperation != null)
            {
                updateCancellation?.Cancel();
                return;
            }
            // A fresh object per run lets later code tell whether this run is still the current
            // one.
            var operation = new object();
            updateOperation = operation;
            updateCancellation?.Dispose();
            updateCancellation = new CancellationTokenSource();
            var token = updateCancellation.Token;
            // Reports of a replaced or cancelled run are dropped.
            void Progress(string message)
            {
                // Progress can be called from the Task.Run thread, so the note is updated through
                // BeginInvoke, and not at all before the handle exists or after disposal.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (updateOperation == operation && !token.IsCancellationRequested) updateNote.Text = message;
                }));
            }
            try
            {
                // The button is disabled so no cancel can be pressed during a restart; the finally
                // block re-enables it even though this path returns early.
                if (stagedUpdate != null)
                {
                    update.Enabled = false;
                    await RunRestart(Progress);
                    return;
                }
                SetUpdateAction("Отменить");
                updateNote.Text = "Проверяем обновления";
                // Runs off the UI thread: an automatic pass uses AutoUpdate.Check, a click uses
                // VpnUpdater.Upgrade, both with this run's token.
                var line = await Task.Run(() => automaticPass
                    ? AutoUpdate.Check(updateRoot, uiPreview, Progress, token)
                    : VpnUpdater.Upgrade(updateRoot, uiPreview, Progress, null, false, false, null, token));
                // The failure flag is only taken from the stored state on automatic passes; for
                // example a click that returns a line with state "error" still offers "Обновить".
                if (updateOperation == operation)
                    ShowUpdateResult(line, automaticPass && AutoUpdate.Read(updateRoot)?.State is "error" or "failed");
            }
            catch (OperationCanceledException)
            {
                // A cancelled run shows no failure, so the button returns to "Обновить" unless a
                // release is prepared.
                if (updateOperation == operation) ShowUpdateResult("Обновление отменено");
            }
            catch (Exception exception)
            {
                if (updateOperation == operation) ShowUpdateResult("Не удалось проверить — " + AutoUpdate.Reason(exception), true);
            }
            finally
            {
                // Only the owning run clears the shared fields, so a run that was replaced leaves
                // its successor's source alone.
                if (updateOperation == operation)
                {
                    updateOperation = null;
                    updateCancellation?.Dispose();
                    updateCancellation = null;
                }
                if (!IsDisposed) update.Enabled = true;
            }
        }
        // The VPN is stopped and the instance yielded before the new version starts; if it
        // does not start, this window takes the instance back and reconnects.
        async Task RunRestart(Action<string> progress)
        {
            // Holds the launch reservation only while the restart is attempted; it is disposed on
            // every path.
            AppWindow.Lease? handoff = null;
            bool switching = false, reconnect = false, yielded = false;
            // Handed to VpnUpdater.RestartPrepared, which runs on a worker thread; the work is
            // marshalled to the UI thread and the task completes with whether a connection must be
            // resumed.
            Task<bool> ReleaseForRestart()
            {
                // RunContinuationsAsynchronously keeps the waiting worker code from running inline
                // inside SetResult on the UI thread.
                var released = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Refuses while another operation holds busy, before any state is changed.
                        if (busy) throw new InvalidOperationException("vpn_busy");
                        if (AppInstance != null)
                            handoff = AppWindow.ReserveLaunch() ?? throw new IOException("launch_in_progress");
                        // switching is set before busy so the code after the restart knows it must
                        // clear busy and re-enable the controls.
                        switching = true;
                        busy = true;
                        var transition = active || accountWanted || resumePending;
                        if (transition || worker != null)
                        {
                            // If the worker cannot be confirmed stopped the release fails, and
                            // busy stays set until the restore below.
                            Disconnect(true, VpnReason.Update, true);
                            if (workerStopUnconfirmed || worker is { HasExited: false })
                                throw new InvalidOperationException("vpn_stop_unconfirmed");
                            // A leftover worker alone is stopped but does not cause a reconnect;
                            // only an active, wanted or pending connection does.
                            reconnect = transition;
                        }
                        connect.Enabled = servers.Enabled = wholePc.Enabled = false;
                        if (AppInstance != null)
                        {
                            // Hides the window and tray and disposes the instance so the new
                            // version can take it.
                            if (tray != null) tray.Visible = false;
                            Hide();
                            AppInstance.Dispose();
                            yielded = true;
                        }
                        released.SetResult(reconnect);
                    }
                    catch (Exception exception) { released.SetException(exception); }
                }));
                return released.Task;
            }
            try
            {
                // True means the new version took over, so this process exits; false leaves the
                // current version running with a refreshed status line.
                if (await Task.Run(() => VpnUpdater.RestartPrepared(updateRoot, uiPreview, progress, ReleaseForRestart)))
                {
                    ExitApplication();
                    return;
                }
                ShowUpdateResult(AutoUpdate.Line(updateRoot, VpnPreferences.Read()));
            }
            catch (Exception exception)
            {
                ShowUpdateResult("Не удалось завершить обновление — " + AutoUpdate.Reason(exception), true);
            }
            finally { handoff?.Dispose(); }
            // If the instance cannot be taken back the window stays hidden.
            if (yielded && AppInstance.TryAcquire())
            {
                if (tray != null) tray.Visible = true;
                RestoreWindow();
            }
            // If the release failed before switching was set, such as when busy or a launch was in
            // progress, nothing was changed and nothing is undone.
            if (!switching) return;
            busy = false;
            connect.Enabled = true;
            // Server choice is re-enabled only for accounts that are not guests.
            servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective());
            wholePc.Enabled = !active;
            // Resumes the connection that was stopped for the update.
            if (reconnect) await Toggle(true);
        }
        var licenses = new LinkLabel
        {
            Text = "Компоненты и лицензии", AutoSize = false,
            LinkColor = VpnTheme.Muted, ActiveLinkColor = ink,
            VisitedLinkColor = VpnTheme.Muted, LinkBehavior = LinkBehavior.HoverUnderline,
            Font = VpnTheme.Font(S(11), false), BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleRight,
        };
        canvas.Controls.Add(licenses);
        licenses.LinkClicked += (_, _) => PackageLicenses.Show(uiPreview);
        // The preview notice is empty and hidden outside preview.
        var note = L(uiPreview
            ? "ПРЕДПРОСМОТР · БЕЗ КЛЮЧЕЙ И СЕТЕВОГО ПОДКЛЮЧЕНИЯ"
            : "", 10, true);
        note.Visible = uiPreview;
        canvas.Controls.Add(note);
        // layingOut blocks re-entrant layout, fitWindow stays false until Load, initialFit lets
        // the first fit ignore the current height, and appliedScale is the scale the fonts were
        // last built for.
        var layingOut = false;
        var fitWindow = false;
        var initialFit = true;
        var layoutScale = renderScale;
        var appliedScale = renderScale;
        (Control, int, bool)[] scalableFonts =
        [
            (overline, 11, true), (status, 21, true), (elapsed, 12, false), (explanation, 13, false),
            (connect, 13, true), (modeHint, 11, false), (serverLabel, 16, true),
            (serverNote, 13, false), (servers, 14, false), (speed, 12, false),
            (accountName, 14, true), (accountNote, 12, false), (signIn, 13, true),
            (cabinet, 12, false), (forget, 11, false),
        ];
        // The window owns these fonts and disposes them along with itself.
        var fittedFonts = new List<Font>();
        Disposed += (_, _) =>
        {
            foreach (var fitted in fittedFonts) fitted.Dispose();
            fittedFonts.Clear();
        };
        // Uses the fitted layoutScale, unlike S; for example 38 at 1.25 is 47.5, which Math.Round
        // takes to the even 48.
        int Scaled(int value) => (int)Math.Round(value * layoutScale);
        // Fonts are rebuilt only for a new scale, and the new ones are set before the old ones go.
        void ApplyScale(float scale)
        {
            // layoutScale changes even when nothing else does; since appliedScale starts at
            // renderScale, a first fit at that scale keeps the constructor's fonts.
            layoutScale = scale;
            if (appliedScale == scale) return;
            appliedScale = scale;
            var previous = fittedFonts.ToArray();
            fittedFonts.Clear();
            foreach (var (owner, size, bold) in scalableFonts)
            {
                // Pixel-unit fonts never smaller than 1 px.
                var font = VpnTheme.Font(Math.Max(1, Scaled(size)), bold, GraphicsUnit.Pixel);
                owner.Font = font;
                fittedFonts.Add(font);
            }
            foreach (var font in previous) font.Dispose();
            header.RenderScale = connection.RenderScale = serverCard.RenderScale = credentials.RenderScale = scale;
            ((VpnButton)connect).RenderScale = speed.RenderScale = signIn.RenderScale = ((VpnComboBox)servers).RenderScale = scale;
            servers.ItemHeight = Math.Max(1, Scaled(38));
            navigation?.SetDisplayScale(scale);
        }
        const TextFormatFlags measureFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        // Measures wrapped text at the given width and adds Scaled(2) of slack.
        int TextHeight(Label label, int available) =>
            TextRenderer.MeasureText(label.Text, label.Font, new Size(available, int.MaxValue), measureFlags).Height + Scaled(2);
        // Stacks the header and the cards at this width and returns the content height.
        int LayoutPage(int pageWidth)
        {
            // At scale 1 and pageWidth 440: margin 14, gap 10, pad 12, so width is 412 and inner
            // 388; width never drops below pad * 2 + Scaled(24).
            int margin = Scaled(14), gap = Scaled(10), pad = Scaled(12);
            int width = Math.Max(pad * 2 + Scaled(24), pageWidth - margin * 2), x = margin, inner = width - pad * 2;
            void PlaceLabel(Label label, int top, int minimum = 0) =>
                label.SetBounds(pad, top, inner, Math.Max(Scaled(minimum), TextHeight(label, inner)));
            // An empty label takes no room.
            int PlaceOptional(Label label, int top)
            {
                label.Visible = label.Text.Length != 0;
                if (label.Text.Length == 0)
                {
                    label.SetBounds(pad, top, inner, 0);
                    return top;
                }
                PlaceLabel(label, top + Scaled(4));
                return label.Bottom;
            }
            // Buttons take their own ActionHeight for the width, but at least the given minimum.
            void PlaceButton(VpnButton button, int top, int minimum) =>
                button.SetBounds(pad, top, inner, Math.Max(Scaled(minimum), button.ActionHeight(inner)));
            header.SetBounds(x, margin, width, Scaled(56));
            PlaceLabel(overline, pad, 18);
            // The dot and the status text are centred together; the dot stays beside the first line.
            int signalSize = Scaled(8), signalGap = Scaled(8);
            int statusAvailable = Math.Max(1, inner - signalSize - signalGap);
            int statusWidth = Math.Min(statusAvailable, TextRenderer.MeasureText(status.Text, status.Font,
                new Size(statusAvailable, int.MaxValue), measureFlags).Width);
            // With inner 388, dot 8, gap 8 and status width 200: statusX = 12 + (388 − 16 − 200) /
            // 2 = 98, so the dot sits at 98 and the text at 114.
            int statusX = pad + (inner - signalSize - signalGap - statusWidth) / 2;
            int statusTop = overline.Bottom + Scaled(3);
            status.SetBounds(statusX + signalSize + signalGap, statusTop, statusWidth,
                Math.Max(Scaled(28), TextHeight(status, statusWidth)));
            // The dot is centred within a 28-unit first line rather than the whole status height.
            signal.SetBounds(statusX, statusTop + (Scaled(28) - signalSize) / 2, signalSize, signalSize);
            int bottom = PlaceOptional(elapsed, status.Bottom);
            bottom = PlaceOptional(explanation, bottom);
            PlaceButton((VpnButton)connect, bottom + Scaled(8), 48);
            // Guests get no mode hint in the layout; accounts place it under the connect button
            // when it has text.
            bottom = guestAccess ? connect.Bottom : PlaceOptional(modeHint, connect.Bottom);
            modeHint.Visible = !guestAccess && modeHint.Text.Length > 0;
            // Guests sign in from the connection card; an account has its own card below.
            if (guestAccess)
            {
                // Guests' note and sign-in button are placed in the connection card;
                // RefreshPresentation moves them there before layout.
                PlaceLabel(accountNote, bottom + Scaled(8));
                PlaceButton(signIn, accountNote.Bottom + Scaled(8), 44);
                bottom = signIn.Bottom;
            }
            // Children are placed in card coordinates, so the card height is the last child's
            // bottom plus padding.
            connection.SetBounds(x, header.Bottom + gap, width, bottom + pad);

            PlaceLabel(serverLabel, pad, 23);
            // The picker is shown only when it has items and there are links to choose from.
            var hasChoice = servers.Items.Count > 0 && links.Length != 0;
            servers.Visible = hasChoice;
            // Guests see the note only without a choice; accounts also see it for a cached
            // catalogue or when there is no country choice.
            serverNote.Visible = !hasChoice || !guestAccess && (catalogueCached || !HasCountryChoice());
            var serverBottom = serverLabel.Bottom;
            if (serverNote.Visible)
            {
                serverNote.Text = guestAccess
                    ? "Войдите в аккаунт NORRORIO для выбора страны. Гостевой сервер выбирается автоматически."
                    : catalogueCached ? "Сохранённый список. Доступность проверим при подключении."
                    : hasChoice ? "Выберите страну перед подключением."
                    : catalogueLoading ? "Получаем список стран…"
                    : catalogueFailed ? "Список стран недоступен. Нажмите «Подключить» для повтора."
                    : "Сейчас нет доступных стран.";
                PlaceLabel(serverNote, serverBottom + Scaled(8));
                serverBottom = serverNote.Bottom;
            }
            if (hasChoice)
            {
                servers.SetBounds(pad, serverBottom + Scaled(8), inner, Scaled(36));
                serverBottom = servers.Bottom;
            }
            // The speed button always closes the server card, under the picker or the note.
            PlaceButton(speed, serverBottom + Scaled(6), 34);
            serverCard.SetBounds(x, connection.Bottom + gap, width, speed.Bottom + pad);

            var end = serverCard.Bottom;
            // The credentials card is laid out only for signed-in accounts.
            if (!guestAccess)
            {
                PlaceLabel(accountName, pad, 20);
                PlaceLabel(accountNote, accountName.Bottom + Scaled(3));
                PlaceButton(signIn, accountNote.Bottom + Scaled(8), 44);
                var linkWidth = (inner - gap) / 2;
                cabinet.SetBounds(pad, signIn.Bottom + Scaled(4), linkWidth, Scaled(34));
                forget.SetBounds(pad + linkWidth + gap, cabinet.Top, inner - linkWidth - gap, cabinet.Height);
                credentials.SetBounds(x, end + gap, width, cabinet.Bottom + pad / 2);
                end = credentials.Bottom;
            }
            // The preview notice is placed only in a preview without a work area to fit.
            if (uiPreview && PreviewWorkArea == null) note.SetBounds(x, end + gap, width, Scaled(20));
            return end + Scaled(10);
        }
        // Lays out the page; once the window may be fitted, picks the largest scale up to the
        // DPI at which the page fits the work area and sizes the window to it.
        void LayoutWindow()
        {
            // Layout is skipped while the server list is open or closing, since its items and
            // bounds must not move then.
            if (layingOut || serverMenuOpen || serverMenuClosing) return;
            layingOut = true;
            try
            {
                // Before Load the page is laid out at the current width with no scaling or
                // resizing.
                if (!fitWindow)
                {
                    LayoutPage(canvas.ClientSize.Width);
                    return;
                }
                var area = Screen.FromControl(this).WorkingArea;
                var work = PreviewWorkArea ?? area.Size;
                // The maximum client size is the work area minus the window frame, never below 1.
                var maximumWidth = Math.Max(1, work.Width - (Width - ClientSize.Width));
                var maximumHeight = Math.Max(1, work.Height - (Height - ClientSize.Height));
                // For example at 144 DPI with 1904 × 1001 of usable client space, fit = min(1.5,
                // 1904 / 440, 1001 / 666 ≈ 1.50) = 1.5.
                var fit = Math.Min(uiPreview ? renderScale : DisplayDpi.Of(this) / 96f,
                    Math.Min(maximumWidth / 440f, maximumHeight / 666f));
                int width = ClientSize.Width, contentHeight = 0;
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    ApplyScale(fit);
                    width = Math.Max(1, Math.Min(maximumWidth, Scaled(440)));
                    contentHeight = LayoutPage(width) + (navigation?.Height ?? Scaled(78));
                    if (contentHeight <= maximumHeight) break;
                    // Shrinks in proportion and retries, at most four times; content 1100 high
                    // against 1001 gives fit × 997 / 1100 ≈ 0.906.
                    fit *= Math.Max(1, maximumHeight - 4) / (float)contentHeight;
                }
                // The height is at least Scaled(560) for guests or Scaled(650) for accounts and
                // the content, at most the work area; after the first fit a taller current height
                // is kept.
                var height = Math.Min(maximumHeight, Math.Max(Scaled(guestAccess ? 560 : 650),
                    Math.Max(contentHeight, initialFit ? 0 : ClientSize.Height)));
                initialFit = false;
                var client = new Size(width, height);
                if (ClientSize != client) ClientSize = client;
                if (!uiPreview)
                {
                    // The window is pulled back inside the work area whenever it was fitted,
                    // outside preview.
                    Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
                    Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
                }
            }
            finally { layingOut = false; }
        }

        // The pages panel replaces the canvas at the top level so the main page, exceptions and
        // settings share one area above the navigation bar.
        var pages = new Panel { Dock = DockStyle.Fill, BackColor = VpnTheme.Bg };
        Controls.Remove(canvas);
        pages.Controls.Add(canvas);
        var exceptionsHost = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = VpnTheme.Bg };
        var settingsHost = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = VpnTheme.Bg };
        pages.Controls.Add(exceptionsHost);
        pages.Controls.Add(settingsHost);
        Controls.Add(pages);
        navigation = new BottomNavigation(renderScale);
        Controls.Add(navigation);
        // Bringing the Fill panel to the front makes it dock after the navigation bar, so it takes
        // only the space left.
        pages.BringToFront();
        Control? exceptionsPage = null;
        Control? settingsPage = null;
        // Both pages are built on first use.
        void ShowPage(int index)
        {
            canvas.Visible = index == 0;
            exceptionsHost.Visible = index == 1;
            settingsHost.Visible = index == 2;
            if (index == 1 && (exceptionsPage == null || exceptionsPage.IsDisposed))
            {
                // Embedded as a child form; preview shows default routes instead of reading saved
                // ones.
                exceptionsPage = new RoutingEditor(uiPreview ? new RoutingSettings("norrorio", null) : RoutingSettings.Read(),
                    uiPreview ? renderScale : 0, true)
                {
                    TopLevel = false, FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill, MinimumSize = Size.Empty,
                };
                exceptionsHost.Controls.Add(exceptionsPage);
                exceptionsPage.Show();
            }
            if (index == 2 && (settingsPage == null || settingsPage.IsDisposed))
            {
                // Gets the layout scale current at first use; preview uses fixed sample
                // preferences.
                var page = new SettingsWindow(uiPreview ? new VpnPreferences(true, true, false, false, 0, true) : VpnPreferences.Read(),
                    active, layoutScale, true, uiPreview)
                {
                    TopLevel = false, FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill, MinimumSize = Size.Empty,
                };
                page.AutoConnectDisabled += CancelAutomaticStart;
                // The update controls removed from the canvas below are shown only inside this
                // page's footer.
                page.AttachFooter(autoUpdate, update, updateNote, licenses);
                settingsHost.Controls.Add(page);
                page.Show();
                page.BringToFront();
                settingsPage = page;
            }
            if (index == 1) exceptionsHost.BringToFront();
            if (index == 2) settingsHost.BringToFront();
            if (index == 0) canvas.BringToFront();
        }
        // Until the settings page is first opened these four controls have no parent and are not
        // shown.
        foreach (var moved in new Control[] { autoUpdate, update, updateNote, licenses })
            moved.Parent?.Controls.Remove(moved);
        navigation.Changed += ShowPage;
        // Hiding the routes card also hides wholePc and the settings button, while wholePc's state
        // is still used.
        routes.Visible = false;
        // The status text sets the tone, the action button, the hints and where sign-in sits.
        void RefreshPresentation()
        {
            // The speed button is refreshed even while the server list is open; everything else
            // waits.
            RefreshSpeedAction();
            if (serverMenuOpen || serverMenuClosing) return;
            var state = status.Text;
            // A verified route counts as success only once the status has left "ПРОВЕРЯЕМ СВЯЗЬ".
            var success = RouteVerified && state != "ПРОВЕРЯЕМ СВЯЗЬ";
            // Error prefixes win over success, success over any pending state, and muted is the
            // idle tone.
            var tone = state.StartsWith("НЕ УДАЛОСЬ") || state.StartsWith("ДОСТУП ПРИОСТАНОВЛЕН") ? VpnTheme.Error
                : success ? VpnTheme.Ok
                : busy || active || accountWanted || resumePending ? VpnTheme.Warning
                : VpnTheme.Muted;
            status.ForeColor = tone;
            signal.SetTone(tone);
            var action = (VpnButton)connect;
            action.Running = success;
            var label = action.Text;
            var cancelAttempt = label.StartsWith("ОТМЕНИТЬ", StringComparison.OrdinalIgnoreCase);
            // While connecting the disabled button shows "Подключаем…" without an arrow.
            var establishing = !action.Enabled && busy && !success
                && (state.StartsWith("ПОДКЛЮЧЕНИЕ") || state.StartsWith("ГОТОВИМ") || state == "ПРОВЕРЯЕМ СВЯЗЬ");
            action.DrawArrow = !establishing;
            action.Symbol = cancelAttempt ? VpnActionSymbol.Cancel : active ? VpnActionSymbol.Power : VpnActionSymbol.Arrow;
            // Other labels keep only their first letter upper case, so "ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО"
            // becomes "Подключиться бесплатно".
            action.DisplayLabel = establishing ? "Подключаем…" : cancelAttempt ? "Отменить"
                : label.Length > 0 ? label[..1] + label[1..].ToLowerInvariant() : label;
            action.AccessibleName = action.DisplayLabel;
            modeHint.Text = guestAccess || !active ? "" : wholePc.Checked ? "VPN для всего компьютера" : "Локальный прокси SOCKS";
            routeNote.Text = wholePc.Checked ? "" : "Для системного VPN нужны права администратора.";
            elapsed.Text = success ? "В сети " + VpnFailure.Duration(DateTime.UtcNow - connectedAt) : "";
            // The "ГОТОВИМ БЕСПЛАТНЫЙ" prefix is tested before plain "ГОТОВИМ"; the latter shows
            // how long the profile wait has run.
            explanation.Text = state.StartsWith("ГОТОВИМ БЕСПЛАТНЫЙ") ? "Получаем бесплатный доступ…"
                : state.StartsWith("ГОТОВИМ") ? "Кабинет готовит профиль VPN · "
                    + VpnFailure.Duration(TimeSpan.FromMilliseconds(Math.Max(0, ProfileClock() - profileWaitStarted)))
                : state is "ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ" or "ЗАВЕРШАЕМ ОТМЕНУ" ? "Завершаем запрос в кабинете…"
                : state == "ПРОВЕРЯЕМ СВЯЗЬ" ? "Проверяем выход в интернет."
                : state == "ВЫХОД НЕ ПРОВЕРЕН" ? "Повторяем проверку интернета через VPN."
                : state.StartsWith("ПОДКЛЮЧЕНИЕ") ? "Устанавливаем соединение с сервером…"
                : state == "ОТКЛЮЧЁН" || success ? "" : hint;
            // Sign-in controls are moved between cards when the account kind changes, before
            // layout places them.
            var card = guestAccess ? connection : credentials;
            if (accountNote.Parent != card) card.Controls.Add(accountNote);
            if (signIn.Parent != card) card.Controls.Add(signIn);
            credentials.Visible = !guestAccess;
            LayoutWindow();
        }
        // Lets UpdateTray and other code outside the constructor rerun this refresh.
        refreshConnectionPresentation = RefreshPresentation;
        // The window is fitted to the work area from the first layout after loading on.
        Load += (_, _) =>
        {
            // Fitting starts at Load; a preview fits only when it was given a work area.
            fitWindow = !uiPreview || PreviewWorkArea.HasValue;
            note.Visible = uiPreview && !PreviewWorkArea.HasValue;
            LayoutWindow();
        };
        canvas.ClientSizeChanged += (_, _) => LayoutWindow();
        ResizeEnd += (_, _) => LayoutWindow();
        // Mono's WinForms has no DpiChanged; the JIT fails on the subscription, so it sits apart.
        void FollowDpi() => DpiChanged += (_, _) => LayoutWindow();
        // Runtimes without DpiChanged lose only re-layout on DPI changes.
        try { FollowDpi(); }
        catch (Exception exception) when (exception is TypeLoadException or MissingMemberException) { }
        status.TextChanged += (_, _) => RefreshPresentation();
        connect.TextChanged += RefreshAccountOnChange;
        connect.EnabledChanged += RefreshAccountOnChange;
        wholePc.CheckedChanged += (_, _) => RefreshPresentation();
        RefreshPresentation();
        // Preview stops here with one sample server, never starting the timer, tray or network
        // work.
        if (uiPreview)
        {
            servers.Items.Add("Амстердам");
            servers.SelectedIndex = 0;
            return;
        }

        var settings = VpnPreferences.Read();
        automatic.Checked = settings.Automatic;
        wholePc.Checked = settings.WholePc;
        // Subscribed after loading Checked, so restoring preferences does not request a
        // connection.
        automatic.CheckedChanged += async (_, _) => await RequestConnection();
        wholePc.CheckedChanged += async (_, _) => await RequestConnection();
        VpnLog.Write(VpnEvent.Started, VpnReason.None);
        VpnTelemetry.Start();
        links = [];
        // Starts with no links, so the server picker stays hidden until the catalogue arrives.
        RefreshServers(0);
        accountLabel = accountName;
        accountPolicy = accountNote;
        accountLogout = forget;
        accountButton = signIn;
        RefreshAccountLabel(null);
        // With notify true the balloon about running in the tray is shown on the first close.
        EnableTray(true);
        monitor.Tick += (_, _) => AccountTick();
        monitor.Start();
        // A deferred start connects once the updater lets it (Program.cs, --update-start).
        Shown += (_, _) =>
        {
            _ = LoadCatalog();
            if (startMinimized) Hide();
            if (deferConnectOnStart) return;
            // An explicit connectOnStart overrides the AutoConnect preference; without a
            // connection the orphan guard is cleared.
            if (connectOnStart ?? settings.AutoConnect)
                BeginInvoke(new Action(async () => await ConnectWhenNetworkReady()));
            else
                ClearOrphanGuard();
        };
    }

    private void RefreshConnectedDuration(Label elapsed)
    {
        // While unverified or busy the label keeps its last text; RefreshPresentation clears it.
        if (RouteVerified && !busy)
            elapsed.Text = "В сети " + VpnFailure.Duration(DateTime.UtcNow - connectedAt);
    }

    internal void EnableTray(bool notify = true)
    {
        // Only the first call builds the tray; later calls do nothing.
        if (tray is not null) return;
        trayNoticeShown = !notify;
        trayMenu = new VpnTrayMenu();
        trayMenu.Items.Add("Открыть NORRORIO VPN", null, (_, _) => RestoreWindow());
        trayConnect = new ToolStripMenuItem("Подключить", null, async (_, _) =>
        { await RequestConnection(); UpdateTray(); });
        trayMenu.Items.Add(trayConnect);
        trayCancelWait = new ToolStripMenuItem("Отменить автоподключение", null, (_, _) => { CancelAutoReconnect(); UpdateTray(); }) { Visible = false };
        trayMenu.Items.Add(trayCancelWait);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Выход — отключить VPN", null, (_, _) => ExitApplication());
        trayMenu.Opening += (_, _) => UpdateTray();
        tray = new NotifyIcon
        {
            Icon = base.Icon ?? SystemIcons.Application, Text = "NORRORIO VPN · отключён",
            ContextMenuStrip = trayMenu, Visible = true,
        };
        tray.DoubleClick += (_, _) => RestoreWindow();
        // A balloon click reconnects only after a dropped connection and while idle, and clears
        // the flag first so it acts once.
        tray.BalloonTipClicked += async (_, _) =>
        {
            if (dropNotice && !active && !busy)
            {
                dropNotice = false;
                RestoreWindow();
                await Toggle(false);
            }
        };
        FormClosing += (_, e) =>
        {
            // A user close only hides the window unless ExitApplication set exiting.
            if (e.CloseReason == CloseReason.UserClosing && !exiting)
            {
                e.Cancel = true;
                Hide();
                if (!trayNoticeShown)
                {
                    trayNoticeShown = true;
                    tray.ShowBalloonTip(3000, "NORRORIO VPN",
                        "NORRORIO VPN работает в трее. Завершить — «Выход».", ToolTipIcon.Info);
                }
                return;
            }
            // Any other close stops the timer and disconnects before the form closes.
            monitor.Stop();
            Disconnect(true, VpnReason.AppExit, false);
        };
        FormClosed += (_, _) =>
        {
            tray.Visible = false;
            tray.Dispose();
            trayMenu.Dispose();
            monitor.Dispose();
        };
    }

    private void UpdateTray()
    {
        refreshConnectionPresentation?.Invoke();
        if (tray is null) return;
        // Busy outranks verified, verified outranks active, and a wanted connection shows as
        // searching.
        tray.Text = busy ? "NORRORIO VPN · подключение"
            : RouteVerified ? "NORRORIO VPN · подключён"
            : active ? "NORRORIO VPN · выход не проверен"
            : accountWanted ? "NORRORIO VPN · ищем сервер"
            : "NORRORIO VPN · отключён";
        if (trayConnect is not null)
        {
            trayConnect.Text = active ? "Отключить" : accountWanted ? "Отменить подключение" : resumePending ? "Подключить сейчас" : "Подключить";
            // While busy the item stays usable only to cancel a profile wait that is not already
            // being cancelled.
            trayConnect.Enabled = !busy || profileWait is not null && !CancellingProfile;
        }
        if (trayCancelWait is not null)
            trayCancelWait.Visible = resumePending && !active
                && !accountWanted;
    }

    internal void SelectPreviewPage(int index)
    {
        navigation?.SelectPage(index, true);
    }

    internal void RestoreWindow()
    {
        // A window whose instance is not held is not shown; with no instance at all it is
        // restored.
        if (AppInstance?.Held == false) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    internal void ExitApplication()
    {
        autoConnectCancellation?.Cancel();
        // Set before Close so FormClosing does not turn the exit into hiding.
        exiting = true;
        Close();
    }

    protected override void WndProc(ref Message message)
    {
        // This message restores the window and is not passed on to default handling.
        if (message.Msg == AppWindow.ShowMessage)
        {
            RestoreWindow();
            return;
        }
        base.WndProc(ref message);
    }

    private void Style(Button b, bool primary = false)
    {
        // Heights are S(52) for primary and S(44) otherwise, so at 144 DPI 78 and 66.
        b.Height = S(primary ? 52 : 44);
        b.Margin = new Padding(0, 0, 0, S(8));
        b.Font = VpnTheme.Font(S(13), true);
        if (b is VpnButton vpnButton)
        {
            vpnButton.Primary = primary;
            vpnButton.RenderScale = presentationPreview ? renderScale : 0f;
        }
        b.BackColor = primary ? coral : VpnTheme.Surface;
        b.ForeColor = primary ? background : ink;
    }

    private string? SelectedProfileId => selectedServerIndex < accountProfiles.Length
        ? accountProfiles[selectedServerIndex].Id
        : null;

    private void SelectServerIndex(int index)
    {
        // Clamped to links, so with three links 7 becomes 2 and with none it becomes 0.
        selectedServerIndex = Math.Clamp(index, 0, Math.Max(0, links.Length - 1));
        // While the list is open or closing only the index is stored; the picker is left
        // untouched.
        if (serverMenuOpen || serverMenuClosing) return;
        var location = SelectedProfileId is { } selected ? VpnAccountProfiles.Location(selected) : null;
        if (location is null)
        {
            if (servers.Items.Count > selectedServerIndex)
                servers.SelectedIndex = selectedServerIndex;
            return;
        }
        // Picks the first item whose profile has the same location, so profiles sharing a location
        // all select one entry.
        for (var itemIndex = 0; itemIndex < servers.Items.Count; itemIndex++)
        {
            if (servers.Items[itemIndex] is ServerMenuItem { ProfileId: { } profileId }
                && VpnAccountProfiles.Location(profileId) == location)
            {
                servers.SelectedIndex = itemIndex;
                return;
            }
        }
    }

    /// <summary>
    /// Opens the notices file only outside preview.
    /// </summary>
    private static class PackageLicenses
    {
        // The third-party notices shipped beside the program.
        internal static void Show(bool preview)
        {
            if (!preview)
                Compat.ShellOpen(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY.txt"));
        }
    }
}
