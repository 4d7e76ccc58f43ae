using System.Drawing;

namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    private readonly VpnHealth health = new();
    internal Func<IReadOnlyList<OtherVpn>> OtherVpnDiscovery = VpnSwitch.Discover;
    private VpnAccountProfile[] accountProfiles = Array.Empty<VpnAccountProfile>();
    // Полный каталог без фильтра и без активной ссылки.
    private VpnAccountProfile[] serverCatalog = Array.Empty<VpnAccountProfile>();
    private bool guestAccess = true;
    private readonly HashSet<string> badTransports = new();
    private RoutingSettings activeRoutes = new("norrorio", null);
    private RouteReadiness lastReadiness = RouteReadiness.Unverified;
    internal Func<int, (string, int), Task<bool>> ProbeResolver = TunnelResolver.Answers;
    private readonly Dictionary<string, string> measuredLatency = new();
    private readonly Dictionary<string, (string, int)> probeEndpoints = new();
    private readonly VpnButton speed = new()
    {
        Name = "ConnectionSpeed", Text = "Проверить скорость",
        AccessibleName = "Проверить скорость", DrawArrow = false,
    };
    private readonly Color background = VpnTheme.Bg;
    private readonly Color ink = VpnTheme.Ink;
    private readonly Color coral = VpnTheme.Coral;
    private readonly Label status = new() { Text = "ОТКЛЮЧЁН", AutoSize = false };
    private readonly ComboBox servers = new VpnComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox automatic = new VpnCheckBox
    {
        Text = "NORRORIO · РФ и локальная сеть напрямую", Checked = true, AutoSize = false,
    };
    private readonly CheckBox wholePc = new VpnCheckBox { Text = "Для всего ПК", Checked = true, AutoSize = false };
    private readonly Button connect = new VpnButton { Text = "ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО" };
    private string[] links = Array.Empty<string>();
    private string hint = "";
    private readonly System.Windows.Forms.Timer monitor = new() { Interval = 1000 };

    internal MainWindow(bool uiPreview, float previewScale = 1.0f,
        bool startMinimized = false, bool? connectOnStart = null,
        bool deferConnectOnStart = false)
    {
        presentationPreview = uiPreview;
        renderScale = uiPreview ? previewScale : DeviceDpi / 96f;
        resumeExistingOnLaunch = connectOnStart == true;
        if (!uiPreview) ShellIdentity.Register();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(DeviceDpi, DeviceDpi);
        Text = "NORRORIO VPN";
        ClientSize = new Size(S(440), S(650));
        BackColor = background;
        ForeColor = ink;
        StartPosition = FormStartPosition.CenterScreen;
        VpnTheme.Window(this);
        Font = VpnTheme.Font(S(14), false);
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "NORRORIO.VPN.ico")); }
        catch { }
        var canvas = new Panel { Dock = DockStyle.Fill, BackColor = background };
        Controls.Add(canvas);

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
        servers.DrawMode = DrawMode.OwnerDrawFixed;
        servers.ItemHeight = S(38);
        serverCard.Controls.Add(servers);
        speed.Font = VpnTheme.Font(S(12), false);
        speed.RenderScale = uiPreview ? renderScale : 0f;
        speed.Quiet = true;
        serverCard.Controls.Add(speed);
        speed.Click += async (_, _) => await ProbeServers();
        monitor.Tick += ObserveConnection;
        Disposed += (_, _) => TunnelResolver.Reset();
        servers.DropDown += OpenServerGroups;
        servers.DropDownClosed += async (_, _) =>
        {
            if (serverMenuOpen)
            {
                serverMenuClosing = true;
                try { BeginInvoke(() => CommitServerChoice()); }
                catch (InvalidOperationException exception)
                {
                    VpnLog.Failure("server_choice", exception,
                        "значение сервера не было записано из-за конкурентного закрытия.",
                        eventName: VpnEvent.SettingsApplied, channel: VpnLogChannel.Client);
                }
            }
        };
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
        forget.LinkClicked += async (_, _) =>
        {
            try { await StopAccountProfile(); }
            catch (Exception exception)
            { VpnLog.Failure("account_read", exception, eventName: VpnEvent.SettingsApplied); }
            try
            {
                await Session.CheckedSession(AccountSession.Uri, HttpMethod.Post, path: null,
                    headerHandle: null, userIntent: true);
            }
            catch (Exception exception)
            { VpnLog.Failure("session_apply", exception, eventName: VpnEvent.SettingsApplied); }
            forgetRelaySecret = false;
            AccountSession.StartOver();
            VpnPreferences.ForgetRelaySecret(VpnPreferences.Read());
            CommitBuiltInServers(Array.Empty<VpnAccountProfile>());
            relayOrigins = null;
            SetActiveProfile(null);
            RefreshAccountLabel(Array.Empty<VpnAccountProfile>());
            ShowPage(2);
        };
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
        var exceptions = new VpnButton
        {
            Text = "НАСТРОЙКИ", DrawArrow = true,
            Font = VpnTheme.Font(S(11), true), RenderScale = uiPreview ? renderScale : 0f,
        };
        routes.Controls.Add(exceptions);
        exceptions.Click += (_, _) => SwitchExceptionMode();

        var keyLabel = L("", 14, true);
        keyLabel.ForeColor = ink;
        keyLabel.TextAlign = ContentAlignment.MiddleCenter;
        credentials.Controls.Add(keyLabel);
        var keyNote = L("", 12, false);
        keyNote.TextAlign = ContentAlignment.MiddleCenter;
        connection.Controls.Add(keyNote);
        var import = new VpnButton { Text = "Войти через кабинет NORRORIO", DrawArrow = true };
        Style(import);
        import.Click += async (_, _) =>
        {
            if (!guestAccess && !AccountSession.Uri.IsAbsoluteUri)
            {
                ShowPage(2);
                return;
            }
            if (active || activation is not null || busy)
                Disconnect(false, VpnReason.ProfileSwitch, false);
            WarnRunningSwitch(active);
            VpnLog.Write(new VpnLogRecord(VpnEvent.SubscriptionImport, VpnReason.ProfileIsolation,
                "pc-relay-auth", null, null, null, null, VpnLogChannel.Relay));
            using var wait = BeginProfileWait();
            LogProfileWait("net_check_begin",
                $"начало проверки сетевого доступа NORRORIO: {health.Detail ?? health.Value.ToString()}.");
            if (!await health.Confirmed(wait.Token))
            {
                if (wait.Token.IsCancellationRequested)
                {
                    LogProfileWait("net_check_cancel", "закрыто аккаунт NORRORIO во время проверки сетевого доступа.");
                    return;
                }
                guestAccess = false;
                AccountSession.StartOver();
                RefreshAccountLabel(null);
                profileWait?.Cancel();
                CommitBuiltInServers(Array.Empty<VpnAccountProfile>());
                relayOrigins = null;
                activeProfileId = null;
                accountWanted = false;
                ClearResume();
                MessageBox.Show(this,
                    "Сначала настройте сеть этого ПК: VPN заработает после успешной проверки.",
                    "NORRORIO VPN",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LogProfileWait("net_check_fail",
                    "кабинет NORRORIO отказал во время проверки сетевого доступа.");
                ShowPage(2);
                return;
            }
            guestAccess = true;
            if (!guestResync)
            {
                guestResync = true;
                var http = LinkServers.CreateClient();
                try
                {
                    await AccountCookies.SynchronizeAsync(http, resyncRelay: true, wait.Token);
                    var refreshed = LinkServers.Load(AccountSession.Uri);
                    if (refreshed.Length == 0)
                        throw new InvalidOperationException("Кабинет не выдал активных серверов подключения.");
                    CommitBuiltInServers(refreshed);
                    relayOrigins = null;
                }
                catch (OperationCanceledException)
                {
                    LogProfileWait("session_verify_cancel",
                        "отмена ожидания сессии NORRORIO; настройки не менялись.");
                    return;
                }
                catch (Exception exception)
                {
                    ResetBenignLease(exception, "session_verify",
                        "не удалось подтвердить свежую сессию NORRORIO; ссылки обновятся после успешной проверки.",
                        eventName: VpnEvent.SettingsApplied, channel: VpnLogChannel.Relay);
                }
                finally { http.Dispose(); guestResync = false; }
            }
            VpnLog.Code(LogCode.ClientSessionConfirmed);
            ShowPage(2);
            var confirmed = await health.Confirmed(wait.Token);
            LogProfileWait("session_verify_check", $"проверка свежей сессии NORRORIO: confirmed={confirmed}.");
            if (!confirmed)
            {
                if (wait.Token.IsCancellationRequested)
                {
                    LogProfileWait("session_verify_cancel", "закрыто аккаунт NORRORIO во время проверки свежей сессии.");
                    return;
                }
                guestAccess = false;
                AccountSession.StartOver();
                MessageBox.Show(this,
                    "Страница NORRORIO составлена, но сервер её не принял. Настройки Wi‑Fi и DNS не менялись.",
                    "NORRORIO VPN", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshAccountLabel(null);
                connect.Enabled = true;
                accountWanted = false;
                ClearResume();
                LogProfileWait("session_verify_fail", VpnEvent.SessionVerification(false));
                ShowPage(2);
            }
        };
        void refresh(object? _, EventArgs __) { try { RefreshAccountLabel(null); } catch { } }
        connection.Controls.Add(import);
        accountLabel = keyLabel;
        accountPolicy = keyNote;
        accountLogout = forget;
        accountButton = import;

        var bot = new LinkLabel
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
        credentials.Controls.Add(bot);
        bot.LinkClicked += (_, _) => OpenCabinet();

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
        var nextAutoCheck = DateTime.UtcNow.AddSeconds(45);
        var updateRoot = VpnUpdater.Root;
        UpdateOperation? updateOperation = null;
        CancellationTokenSource? updateCancellation = null;
        string? stagedUpdate = null;
        long updateBegan = 0;
        if (!uiPreview)
        {
            AutoUpdate.Started(updateRoot);
            var preferences = VpnPreferences.Read();
            autoUpdate.Checked = AutoUpdate.Enabled(preferences);
            var line = AutoUpdate.FirstLaunch(updateRoot, preferences)
                ?? AutoUpdate.Line(updateRoot, preferences);
            var state = AutoUpdate.Read(updateRoot)?.State;
            var failed = state == "error" || state == "failed";
            ShowUpdateResult(line, failed);
            autoUpdate.CheckedChanged += UpdateDecision;
            monitor.Tick += PollUpdate;
        }
        update.Click += async (_, _) => await CheckForUpdate();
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
        var note = L(uiPreview
            ? "ПРЕДПРОСМОТР · БЕЗ КЛЮЧЕЙ И СЕТЕВОГО ПОДКЛЮЧЕНИЯ"
            : "", 10, true);
        note.Visible = uiPreview;
        canvas.Controls.Add(note);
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
            (keyLabel, 14, true), (keyNote, 12, false), (import, 13, true),
            (bot, 12, false), (forget, 11, false),
        ];
        var fittedFonts = new List<Font>();
        Disposed += (_, _) =>
        {
            foreach (var fitted in fittedFonts) fitted.Dispose();
            fittedFonts.Clear();
        };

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
        pages.BringToFront();
        Control? exceptionsPage = null;
        Control? settingsPage = null;
        foreach (var moved in new Control[] { autoUpdate, update, updateNote, licenses })
            moved.Parent?.Controls.Remove(moved);
        navigation.Changed += ShowPage;
        routes.Visible = false;
        refreshConnectionPresentation = RefreshPresentation;
        Load += (_, _) => LayoutWindow();
        canvas.ClientSizeChanged += (_, _) => LayoutWindow();
        ResizeEnd += (_, _) => LayoutWindow();
        DpiChanged += (_, _) => LayoutWindow();
        status.TextChanged += (_, _) => RefreshPresentation();
        connect.TextChanged += refresh;
        connect.EnabledChanged += refresh;
        wholePc.CheckedChanged += (_, _) => RefreshPresentation();
        RefreshPresentation();
        if (uiPreview)
        {
            servers.Items.Add("Амстердам");
            servers.SelectedIndex = 0;
            return;
        }

        var settings = VpnPreferences.Read();
        automatic.Checked = settings.Automatic;
        wholePc.Checked = settings.WholePc;
        automatic.CheckedChanged += async (_, _) => await RequestConnection();
        wholePc.CheckedChanged += async (_, _) => await RequestConnection();
        VpnLog.Write(VpnEvent.Started, VpnReason.None);
        VpnTelemetry.Start();
        links = [];
        RefreshServers(0);
        accountLabel = keyLabel;
        accountPolicy = keyNote;
        accountLogout = forget;
        accountButton = import;
        RefreshAccountLabel(null);
        EnableTray(true);
        monitor.Tick += async (_, _) =>
        {
            var valueBefore = health.Value;
            await health.CheckPublicAddress();
            if ((valueBefore == VpnHealth.Status.Confirmed) != (health.Value == VpnHealth.Status.Confirmed))
                ObserveConnection(this, EventArgs.Empty);
        };
        monitor.Tick += UI;
        monitor.Start();
        Shown += async (_, _) =>
        {
            VpnLog.Code(LogCode.ClientWindowShownState(active, busy));
            if (resumeExistingOnLaunch) ResumeStatus("Авто: сохранённый сеанс. Обращаемся…",
                muted: true, visible: true);
            if (offerImport != null) await UseAccess(offerImport, deferConnectOnStart);
            if (resumeExistingOnLaunch) await Resume();
            catalogRefreshSafe = true;
        };
    }

    private void RefreshConnectedDuration(Label elapsed)
    {
        if (RouteVerified && !busy)
            elapsed.Text = "В сети " + VpnFailure.Duration(DateTime.UtcNow - connectedAt);
    }

    internal void EnableTray(bool notify = true)
    {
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
        tray.Text = busy ? "NORRORIO VPN · подключение"
            : RouteVerified ? "NORRORIO VPN · подключён"
            : active ? "NORRORIO VPN · выход не проверен"
            : accountWanted ? "NORRORIO VPN · ищем сервер"
            : "NORRORIO VPN · отключён";
        if (trayConnect is not null)
        {
            trayConnect.Text = active ? "Отключить" : accountWanted ? "Отменить подключение" : resumePending ? "Подключить сейчас" : "Подключить";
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
        if (AppInstance?.Held == false) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    internal void ExitApplication()
    {
        autoConnectCancellation?.Cancel();
        exiting = true;
        Close();
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == 0x8029)
        {
            RestoreWindow();
            return;
        }
        base.WndProc(ref message);
    }

    private void Style(Button b, bool primary = false)
    {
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
        selectedServerIndex = Math.Clamp(index, 0, Math.Max(0, links.Length - 1));
        if (serverMenuOpen || serverMenuClosing) return;
        var location = SelectedProfileId is { } selected ? VpnAccountProfiles.Location(selected) : null;
        if (location is null)
        {
            if (servers.Items.Count > selectedServerIndex)
                servers.SelectedIndex = selectedServerIndex;
            return;
        }
        for (var item = 0; item < servers.Items.Count; item++)
        {
            if (servers.Items[item] is ServerMenuItem { ProfileId: { } profileId }
                && VpnAccountProfiles.Location(profileId) == location)
            {
                servers.SelectedIndex = item;
                return;
            }
        }
    }
}
