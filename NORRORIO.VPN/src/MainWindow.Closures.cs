using System.Threading.Tasks;
namespace NORRORIO.VPN;

sealed partial class MainWindow : Form
{
    sealed partial class at
    {
        internal void RefreshStatus()
        {
            ra.qf.RefreshSpeedAction();
            if (ra.qf.serverMenuOpen || ra.qf.serverMenuClosing) return;
            string state = ra.qf.status.Text;
            bool success = ra.qf.RouteVerified && state != "ПРОВЕРЯЕМ СВЯЗЬ";
            Color tone = state.StartsWith("НЕ УДАЛОСЬ") || state.StartsWith("ДОСТУП ПРИОСТАНОВЛЕН") ? VpnTheme.Error : success ? VpnTheme.Ok : ra.qf.busy || ra.qf.active || ra.qf.accountWanted || ra.qf.resumePending ? VpnTheme.Warning : VpnTheme.Muted;
            ra.qf.status.ForeColor = tone;
            var powerButton = (VpnButton)ra.qf.connect;
            powerButton.Running = success;
            string label = powerButton.Text;
            bool cancelAttempt = label.StartsWith("ОТМЕНИТЬ", StringComparison.OrdinalIgnoreCase);
            bool guardReconnect = !powerButton.Enabled && ra.qf.busy && !success && (state.StartsWith("ПОДКЛЮЧЕНИЕ") || state.StartsWith("ГОТОВИМ") || state == "ПРОВЕРЯЕМ СВЯЗЬ");
            powerButton.DrawArrow = !guardReconnect;
            powerButton.Symbol = cancelAttempt ? VpnActionSymbol.Cancel : (ra.qf.active ? VpnActionSymbol.Power : VpnActionSymbol.Arrow);
            powerButton.DisplayLabel = guardReconnect ? "Подключаем…" : cancelAttempt ? "Отменить" : label.Length > 0 ? string.Concat(label[..1],
            label[1..].ToLowerInvariant()) : label;
            powerButton.AccessibleName = powerButton.DisplayLabel;
            signal.SetTone(tone);
            modeHint.Text = ra.qf.guestAccess || !ra.qf.active ? "" : ra.qf.wholePc.Checked ? "VPN для всего компьютера" : "Локальный прокси SOCKS";
            routeNote.Text = ra.qf.wholePc.Checked ? "" : "Для системного VPN нужны права администратора.";
            elapsed.Text = success ? "В сети " + VpnFailure.Duration(DateTime.UtcNow - ra.qf.connectedAt) : "";
            explanation.Text = state.StartsWith("ГОТОВИМ БЕСПЛАТНЫЙ") ? "Получаем бесплатный доступ…" : state.StartsWith("ГОТОВИМ") ? $"Кабинет готовит профиль VPN · {VpnFailure.Duration(TimeSpan.FromMilliseconds(Math.Max(0, ra.qf.ProfileClock() - ra.qf.profileWaitStarted)))}" : state == "ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ" || state == "ЗАВЕРШАЕМ ОТМЕНУ" ? "Завершаем запрос в кабинете…" : state == "ПРОВЕРЯЕМ СВЯЗЬ" ? "Проверяем выход в интернет." : state == "ВЫХОД НЕ ПРОВЕРЕН" ? "Повторяем проверку интернета через VPN." : state.StartsWith("ПОДКЛЮЧЕНИЕ") ? "Устанавливаем соединение с сервером…" : state == "ОТКЛЮЧЁН" || success ? "" : ra.qf.hint;
            var card = ra.qf.guestAccess ? connection : credentials;
            if (accountNote.Parent != card) card.Controls.Add(accountNote);
            if (signIn.Parent != card) card.Controls.Add(signIn);
            credentials.Visible = !ra.qf.guestAccess;
            rr();
        }
        internal void ShowPage(int index)
        {
            canvas.Visible = index == 0;
            exceptionsHost.Visible = index == 1;
            settingsHost.Visible = index == 2;
            if (index == 1 && (exceptionsPage == null || exceptionsPage.IsDisposed))
            {
                exceptionsPage = new RoutingEditor(ra.uiPreview ? new RoutingSettings("norrorio", null) : RoutingSettings.Read(), ra.uiPreview ? ra.qf.renderScale : 0, true)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    MinimumSize = Size.Empty
                };
#pragma warning disable CA2000
                exceptionsHost.Controls.Add(exceptionsPage);
#pragma warning restore CA2000
                exceptionsPage.Show();
            }
            if (index == 2 && (settingsPage == null || settingsPage.IsDisposed))
            {
                settingsPage = new SettingsWindow(ra.uiPreview ? new VpnPreferences(true, true, false, false, 0, true) : VpnPreferences.Read(), ra.qf.active, layoutScale, true, ra.uiPreview)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    MinimumSize = Size.Empty
                };
                settingsPage.AutoConnectDisabled += ra.qf.CancelAutomaticStart;
                settingsPage.AttachFooter(autoUpdate, update, updateNote, licenses);
#pragma warning disable CA2000
                settingsHost.Controls.Add(settingsPage);
#pragma warning restore CA2000
                settingsPage.Show();
                settingsPage.BringToFront();
            }
            if (index == 1) exceptionsHost.BringToFront();
            if (index == 2) settingsHost.BringToFront();
            if (index == 0) canvas.BringToFront();
        }
        internal void ApplyPreviewArea(object a, EventArgs e)
        {
            fitWindow = !ra.uiPreview || ra.qf.PreviewWorkArea != null;
            note.Visible = ra.uiPreview && ra.qf.PreviewWorkArea == null;
            rr();
        }
        internal void RefitWindow(object a, EventArgs e)
        {
            rr();
        }
        internal void RefitWindowOnChange(object a, EventArgs e)
        {
            rr();
        }
        internal void OnDpiChanged(object a, DpiChangedEventArgs e)
        {
            ra.qf.BeginInvoke(rb ??= ResetScale);
        }
        internal void ResetScale()
        {
            appliedScale = 0f;
            initialFit = true;
            rr();
        }
        internal void RefreshStatusOnChange(object a, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnTextChange(object a, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnEnabledChange(object a, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnCheckChange(object a, EventArgs e)
        {
            RefreshStatus();
        }
        internal void OnMonitorTick(object a, EventArgs e)
        {
            BlockedSites.RefreshIfDue(ra.qf.active ? ra.qf.port : 0);
            if (ra.qf.active && ra.qf.worker is { HasExited: true } && !ra.qf.busy)
            {
                VpnLog.Write(VpnEvent.TunnelAbsent, VpnReason.WorkerExited);
                ra.qf.RecoverAccountTunnel(VpnReason.WorkerExited);
                return;
            }
            ra.qf.RefreshConnectedDuration(elapsed);
        }
    }

    sealed class UpdateProgress
    {
        public object operation;

        public at owner;
        internal void Report(string message)
        {
            if (owner.ra.qf.IsDisposed || !((Control)owner.ra.qf).IsHandleCreated) return;
            owner.ra.qf.BeginInvoke(new Action(() =>
            {
                if (owner.updateOperation != operation || owner.updateCancellation?.IsCancellationRequested == true) return;
                owner.updateNote.Text = message;
            }));
        }
    }

    sealed class UpdateCheck
    {
        public bool automaticPass;

        public Action<string> progress;

        public CancellationTokenSource cancellation;

        public at owner;
        internal Task<string> RunCheck()
        {
            return automaticPass ? AutoUpdate.Check(owner.updateRoot, owner.ra.uiPreview, progress, cancellation.Token) : VpnUpdater.Upgrade(owner.updateRoot, owner.ra.uiPreview, progress, null, false, false, null, cancellation.Token);
        }
    }

    sealed class UpdateRestart
    {
        public AppWindow.Lease handoff;

        public bool switching;

        public bool reconnect;

        public bool yieldedInstance;

        public object operation;

        public at owner;
        internal Task<bool> ReleaseForRestart()
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            owner.ra.qf.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (owner.ra.qf.busy) throw new InvalidOperationException("vpn_busy");
                    if (owner.ra.qf.AppInstance != null)
                        handoff = AppWindow.ReserveLaunch()
                            ?? throw new IOException("launch_in_progress");
                    switching = true;
                    owner.ra.qf.busy = true;
                    var transition = owner.ra.qf.active || owner.ra.qf.accountWanted || owner.ra.qf.resumePending;
                    if (transition || owner.ra.qf.worker != null)
                    {
                        owner.ra.qf.Disconnect(true, VpnReason.Update, true);
                        if (owner.ra.qf.workerStopUnconfirmed || owner.ra.qf.worker is { HasExited: false })
                            throw new InvalidOperationException("vpn_stop_unconfirmed");
                        reconnect = transition;
                    }
                    owner.ra.qf.connect.Enabled = false;
                    owner.ra.qf.servers.Enabled = false;
                    owner.ra.qf.wholePc.Enabled = false;
                    if (owner.ra.qf.AppInstance != null)
                    {
                        if (owner.ra.qf.tray != null) owner.ra.qf.tray.Visible = false;
                        owner.ra.qf.Hide();
                        owner.ra.qf.AppInstance.Dispose();
                        yieldedInstance = true;
                    }
                    done.SetResult(transition);
                }
                catch (Exception e) { done.SetException(e); }
            }));
            return done.Task;
        }

        internal Task<bool> RunRestart()
        {
            return VpnUpdater.RestartPrepared(owner.updateRoot, owner.ra.uiPreview, owner.re(operation),
            (Func<Task<bool>>)ReleaseForRestart);
        }
    }

    sealed class StartupHandler
    {
        public VpnPreferences settings;

        public at owner;

        internal void OnFirstShown(object a, EventArgs e)
        {
            owner.ra.qf.LoadCatalog();
            if (owner.ra.startMinimized) owner.ra.qf.Hide();
            if (owner.ra.deferConnectOnStart) return;
            bool shouldConnect = owner.ra.connectOnStart ?? settings.AutoConnect;
            if (shouldConnect) owner.ra.qf.BeginInvoke(owner.ra.qh ??= owner.ra.qz);
            else
                owner.ra.qf.ClearOrphanGuard();
        }
    }

    sealed class LocationFilter
    {
        public string location;
        internal bool Matches(VpnAccountProfile profile) => VpnAccountProfiles.Location(profile.Id) == location;
    }

    sealed class KeyImport
    {
        public float scale;

        public Panel row;

        public VpnButton paste;

        public VpnButton save;

        public MainWindow window;

        public Label feedback;

        public TextBox input;

        public Form d;
        internal int Scaled(int v) => (int)Math.Round(v * scale);
        internal void LayoutButtons()
        {
            int gap = Scaled(10);
            int w = (row.ClientSize.Width - gap) / 2;
            paste.SetBounds(0, Scaled(10), w, Scaled(44));
            save.SetBounds(w + gap, Scaled(10), row.ClientSize.Width - w - gap, Scaled(44));
        }
        internal void OnRowResize(object a, EventArgs e)
        {
            LayoutButtons();
        }
        internal void PasteKeys(object a, EventArgs e)
        {
            if (window.presentationPreview) return;
            try
            {
                string text = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) { feedback.Text = "В буфере нет текста."; return; }
                input.Text = string.Join(Environment.NewLine, KeyText.Parse(text).Item1 is { Length: > 0 } values ? values : new[] { text.Trim() });
                feedback.Text = "";
            }
            catch { feedback.Text = "Буфер обмена недоступен."; }
        }
        internal void SaveKeys(object a, EventArgs e)
        {
            if (window.presentationPreview) return;
            try
            {
                var (values, rejected) = KeyText.Parse(input.Text);
                if (values.Length == 0) { feedback.Text = "Нужны ключи VLESS / Reality / XHTTP из бота NORRORIO VPN."; return; }
                var (links, added, skipped) = KeyText.Merge(window.links, values);
                if (added == 0) { feedback.Text = "Эти ключи уже добавлены."; return; }
                SecretStore.Save(links);
                window.links = links;
                window.RefreshServers(window.active || window.busy ? window.selectedServerIndex : skipped);
                (VpnPreferences.Read() with { SelectedServer = window.selectedServerIndex }).Save();
                if (rejected > 0)
                    MessageBox.Show(d, "Добавлено ключей: " + added + ". Не подошло: " + rejected + ".", window.Text);
                d.DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex) { feedback.Text = ex.Message; }
            catch { feedback.Text = "Не удалось сохранить ключи на этом компьютере."; }
        }
    }
}
