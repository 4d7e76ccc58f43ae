/*
 * Helper classes nested in the main window. PageScope recolours and relabels the status area and
 * power button from the status text and the window's flags, switches between three pages while
 * building the routing and settings pages on first use, refits the layout on size, DPI and preview
 * changes, and on each monitor tick recovers a tunnel whose worker has exited. UpdateProgress,
 * UpdateCheck and UpdateRestart carry the state of one update operation: progress is posted to the
 * UI thread and dropped once the operation is replaced or cancelled, a check goes through
 * AutoUpdate.Check or straight to Upgrade, and a restart first releases the connection and app
 * instance on the UI thread. StartupHandler decides on first show whether to connect, and
 * KeyImport backs the dialog that pastes, merges and saves keys.
 */
using System.Threading.Tasks;
namespace NORRORIO.VPN;

sealed partial class MainWindow : Form
{
    sealed partial class PageScope
    {
        internal void RefreshStatus()
        {
            scope.window.RefreshSpeedAction();
            // While the server menu is open or closing, the whole refresh is skipped, so colours
            // and button state keep their last values.
            if (scope.window.serverMenuOpen || scope.window.serverMenuClosing) return;
            string state = scope.window.status.Text;
            // A verified route still does not count as success while the status reads "ПРОВЕРЯЕМ
            // СВЯЗЬ".
            bool success = scope.window.RouteVerified && state != "ПРОВЕРЯЕМ СВЯЗЬ";
            // Error prefixes win over success, and success wins over the warning flags. For
            // example, "НЕ УДАЛОСЬ …" while busy gives Error, and an idle window with none of the
            // four flags set gives Muted.
            Color tone = state.StartsWith("НЕ УДАЛОСЬ") || state.StartsWith("ДОСТУП ПРИОСТАНОВЛЕН") ? VpnTheme.Error : success ? VpnTheme.Ok : scope.window.busy || scope.window.active || scope.window.accountWanted || scope.window.resumePending ? VpnTheme.Warning : VpnTheme.Muted;
            scope.window.status.ForeColor = tone;
            var powerButton = (VpnButton)scope.window.connect;
            powerButton.Running = success;
            string label = powerButton.Text;
            bool cancelAttempt = label.StartsWith("ОТМЕНИТЬ", StringComparison.OrdinalIgnoreCase);
            // The "Подключаем…" label without an arrow appears only while the button is disabled,
            // the window is busy, success is false and the status is in a connecting phase.
            bool establishing = !powerButton.Enabled && scope.window.busy && !success && (state.StartsWith("ПОДКЛЮЧЕНИЕ") || state.StartsWith("ГОТОВИМ") || state == "ПРОВЕРЯЕМ СВЯЗЬ");
            powerButton.DrawArrow = !establishing;
            powerButton.Symbol = cancelAttempt ? VpnActionSymbol.Cancel : (scope.window.active ? VpnActionSymbol.Power : VpnActionSymbol.Arrow);
            // Any other label is shown in sentence case, so "ОТКЛЮЧИТЬ" becomes "Отключить". An
            // empty label stays empty, which keeps the slices from failing.
            powerButton.DisplayLabel = establishing ? "Подключаем…" : cancelAttempt ? "Отменить" : label.Length > 0 ? string.Concat(label[..1],
            label[1..].ToLowerInvariant()) : label;
            powerButton.AccessibleName = powerButton.DisplayLabel;
            signal.SetTone(tone);
            modeHint.Text = scope.window.guestAccess || !scope.window.active ? "" : scope.window.wholePc.Checked ? "VPN для всего компьютера" : "Локальный прокси SOCKS";
            routeNote.Text = scope.window.wholePc.Checked ? "" : "Для системного VPN нужны права администратора.";
            elapsed.Text = success ? "В сети " + VpnFailure.Duration(DateTime.UtcNow - scope.window.connectedAt) : "";
            // "ГОТОВИМ БЕСПЛАТНЫЙ" must be tested before the broader "ГОТОВИМ" prefix. The profile
            // wait is the time since profileWaitStarted, clamped at zero, so a clock value below
            // the start shows 0.
            explanation.Text = state.StartsWith("ГОТОВИМ БЕСПЛАТНЫЙ") ? "Получаем бесплатный доступ…" : state.StartsWith("ГОТОВИМ") ? $"Кабинет готовит профиль VPN · {VpnFailure.Duration(TimeSpan.FromMilliseconds(Math.Max(0, scope.window.ProfileClock() - scope.window.profileWaitStarted)))}" : state == "ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ" || state == "ЗАВЕРШАЕМ ОТМЕНУ" ? "Завершаем запрос в кабинете…" : state == "ПРОВЕРЯЕМ СВЯЗЬ" ? "Проверяем выход в интернет." : state == "ВЫХОД НЕ ПРОВЕРЕН" ? "Повторяем проверку интернета через VPN." : state.StartsWith("ПОДКЛЮЧЕНИЕ") ? "Устанавливаем соединение с сервером…" : state == "ОТКЛЮЧЁН" || success ? "" : scope.window.hint;
            var card = scope.window.guestAccess ? connection : credentials;
            // In guest mode the account note and sign-in button move into the connection card,
            // because the credentials card is hidden for guests.
            if (accountNote.Parent != card) card.Controls.Add(accountNote);
            if (signIn.Parent != card) card.Controls.Add(signIn);
            credentials.Visible = !scope.window.guestAccess;
            FitLayout();
        }
        internal void ShowPage(int index)
        {
            canvas.Visible = index == 0;
            exceptionsHost.Visible = index == 1;
            settingsHost.Visible = index == 2;
            // A page is built on its first visit and rebuilt if it was disposed. In preview it
            // gets fixed sample settings and the window's render scale.
            if (index == 1 && (exceptionsPage == null || exceptionsPage.IsDisposed))
            {
                exceptionsPage = new RoutingEditor(scope.uiPreview ? new RoutingSettings("norrorio", null) : RoutingSettings.Read(), scope.uiPreview ? scope.window.renderScale : 0, true)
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
                settingsPage = new SettingsWindow(scope.uiPreview ? new VpnPreferences(true, true, false, false, 0, true) : VpnPreferences.Read(), scope.window.active, layoutScale, true, scope.uiPreview)
                {
                    TopLevel = false,
                    FormBorderStyle = FormBorderStyle.None,
                    Dock = DockStyle.Fill,
                    MinimumSize = Size.Empty
                };
                settingsPage.AutoConnectDisabled += scope.window.CancelAutomaticStart;
                // The update and licence controls are handed to the settings page as its footer.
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
        internal void ApplyPreviewArea(object sender, EventArgs e)
        {
            // Fitting is off only in preview without a preview work area, and that is also the
            // only case in which the note is shown.
            fitWindow = !scope.uiPreview || scope.window.PreviewWorkArea != null;
            note.Visible = scope.uiPreview && scope.window.PreviewWorkArea == null;
            FitLayout();
        }
        internal void RefitWindow(object sender, EventArgs e)
        {
            FitLayout();
        }
        internal void RefitWindowOnChange(object sender, EventArgs e)
        {
            FitLayout();
        }
        internal void OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            // The reset is posted through BeginInvoke, so it runs after the current DPI message is
            // handled. The delegate is cached and reused on later changes.
            scope.window.BeginInvoke(resetScaleHandler ??= ResetScale);
        }
        internal void ResetScale()
        {
            appliedScale = 0f;
            initialFit = true;
            FitLayout();
        }
        internal void RefreshStatusOnChange(object sender, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnTextChange(object sender, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnEnabledChange(object sender, EventArgs e)
        {
            RefreshStatus();
        }
        internal void RefreshStatusOnCheckChange(object sender, EventArgs e)
        {
            RefreshStatus();
        }
        internal void OnMonitorTick(object sender, EventArgs e)
        {
            // Blocked sites are refreshed with the local port while connected, and with 0
            // otherwise.
            BlockedSites.RefreshIfDue(scope.window.active ? scope.window.port : 0);
            // An exited worker while active and not busy means the tunnel ended on its own. It is
            // logged and recovered, and the duration is not updated on that tick.
            if (scope.window.active && scope.window.worker is { HasExited: true } && !scope.window.busy)
            {
                VpnLog.Write(VpnEvent.TunnelAbsent, VpnReason.WorkerExited);
                scope.window.RecoverAccountTunnel(VpnReason.WorkerExited);
                return;
            }
            scope.window.RefreshConnectedDuration(elapsed);
        }
    }

    sealed class UpdateProgress
    {
        public object operation;

        public PageScope owner;
        internal void Report(string message)
        {
            // BeginInvoke would throw on a disposed window or one without a handle, so the report
            // is dropped there.
            if (owner.scope.window.IsDisposed || !((Control)owner.scope.window).IsHandleCreated) return;
            owner.scope.window.BeginInvoke(new Action(() =>
            {
                // On the UI thread, a report from a replaced or cancelled operation is ignored, so
                // stale progress cannot overwrite the note.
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

        public PageScope owner;
        internal Task<string> RunCheck()
        {
            // Automatic passes go through AutoUpdate.Check, which respects the setting and writes
            // the status note. Manual checks call Upgrade directly and pass no still-current
            // callback.
            return automaticPass ? AutoUpdate.Check(owner.updateRoot, owner.scope.uiPreview, progress, cancellation.Token) : VpnUpdater.Upgrade(owner.updateRoot, owner.scope.uiPreview, progress, null, false, false, null, cancellation.Token);
        }
    }

    sealed class UpdateRestart
    {
        public AppWindow.Lease handoff;

        public bool switching;

        public bool reconnect;

        public bool yieldedInstance;

        public object operation;

        public PageScope owner;
        internal Task<bool> ReleaseForRestart()
        {
            // Asynchronous continuations keep awaiting code from resuming inline inside SetResult
            // on the UI thread.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            owner.scope.window.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Fails while the window is busy. With an app instance, a launch lease is
                    // reserved first, and the release fails if another launch holds it.
                    if (owner.scope.window.busy) throw new InvalidOperationException("vpn_busy");
                    if (owner.scope.window.AppInstance != null)
                        handoff = AppWindow.ReserveLaunch()
                            ?? throw new IOException("launch_in_progress");
                    switching = true;
                    owner.scope.window.busy = true;
                    var transition = owner.scope.window.active || owner.scope.window.accountWanted || owner.scope.window.resumePending;
                    if (transition || owner.scope.window.worker != null)
                    {
                        owner.scope.window.Disconnect(true, VpnReason.Update, true);
                        // The restart is refused unless the worker is confirmed stopped. reconnect
                        // remembers whether a connection was active, wanted or resuming.
                        if (owner.scope.window.workerStopUnconfirmed || owner.scope.window.worker is { HasExited: false })
                            throw new InvalidOperationException("vpn_stop_unconfirmed");
                        reconnect = transition;
                    }
                    owner.scope.window.connect.Enabled = false;
                    owner.scope.window.servers.Enabled = false;
                    owner.scope.window.wholePc.Enabled = false;
                    // The tray icon and window are hidden and the app instance is disposed, and
                    // yieldedInstance records that this happened.
                    if (owner.scope.window.AppInstance != null)
                    {
                        if (owner.scope.window.tray != null) owner.scope.window.tray.Visible = false;
                        owner.scope.window.Hide();
                        owner.scope.window.AppInstance.Dispose();
                        yieldedInstance = true;
                    }
                    // Any exception before this point faults the task instead of completing it,
                    // and the caller sees that failure.
                    done.SetResult(transition);
                }
                catch (Exception e) { done.SetException(e); }
            }));
            return done.Task;
        }

        internal Task<bool> RunRestart()
        {
            // The release is passed to the updater as a callback. The updater awaits it, and the
            // release itself runs on the UI thread.
            return VpnUpdater.RestartPrepared(owner.updateRoot, owner.scope.uiPreview, owner.UpdateReporter(operation),
            (Func<Task<bool>>)ReleaseForRestart);
        }
    }

    sealed class StartupHandler
    {
        public VpnPreferences settings;

        public PageScope owner;

        internal void OnFirstShown(object sender, EventArgs e)
        {
            owner.scope.window.LoadCatalog();
            // The catalog loads before the window hides, and deferConnectOnStart skips both
            // connecting and ClearOrphanGuard.
            if (owner.scope.startMinimized) owner.scope.window.Hide();
            if (owner.scope.deferConnectOnStart) return;
            // An explicit start option overrides the saved AutoConnect. When no connection is
            // made, the orphan guard is cleared instead.
            bool shouldConnect = owner.scope.connectOnStart ?? settings.AutoConnect;
            if (shouldConnect) owner.scope.window.BeginInvoke(owner.scope.connectOnShown ??= owner.scope.ConnectOnShown);
            else
                owner.scope.window.ClearOrphanGuard();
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

        public Form dialog;
        internal int Scaled(int v) => (int)Math.Round(v * scale);
        internal void LayoutButtons()
        {
            int gap = Scaled(10);
            // The row is split into two halves around a 10-unit gap, and save takes the remainder.
            // At scale 1 and width 301, half is 145, so save starts at 155 and is 146 wide.
            int half = (row.ClientSize.Width - gap) / 2;
            paste.SetBounds(0, Scaled(10), half, Scaled(44));
            save.SetBounds(half + gap, Scaled(10), row.ClientSize.Width - half - gap, Scaled(44));
        }
        internal void OnRowResize(object sender, EventArgs e)
        {
            LayoutButtons();
        }
        internal void PasteKeys(object sender, EventArgs e)
        {
            if (window.presentationPreview) return;
            try
            {
                string text = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) { feedback.Text = "В буфере нет текста."; return; }
                // Each parsed key goes on its own line. If nothing parses, the trimmed clipboard
                // text is inserted as is.
                input.Text = string.Join(Environment.NewLine, KeyText.Parse(text).Keys is { Length: > 0 } values ? values : new[] { text.Trim() });
                feedback.Text = "";
            }
            catch { feedback.Text = "Буфер обмена недоступен."; }
        }
        internal void SaveKeys(object sender, EventArgs e)
        {
            if (window.presentationPreview) return;
            try
            {
                var (values, rejected) = KeyText.Parse(input.Text);
                if (values.Length == 0) { feedback.Text = "Нужны ключи VLESS / Reality / XHTTP из бота NORRORIO VPN."; return; }
                // Merge returns the combined list, the number of new keys and the first new index.
                // With no new keys, nothing is saved.
                var (links, added, firstAdded) = KeyText.Merge(window.links, values);
                if (added == 0) { feedback.Text = "Эти ключи уже добавлены."; return; }
                SecretStore.Save(links);
                window.links = links;
                // While connected or busy, the current server stays selected. Otherwise the first
                // added key is selected, and the selection is saved.
                window.RefreshServers(window.active || window.busy ? window.selectedServerIndex : firstAdded);
                (VpnPreferences.Read() with { SelectedServer = window.selectedServerIndex }).Save();
                // Rejected entries are reported only after at least one key was added.
                if (rejected > 0)
                    MessageBox.Show(dialog, "Добавлено ключей: " + added + ". Не подошло: " + rejected + ".", window.Text);
                dialog.DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex) { feedback.Text = ex.Message; }
            catch { feedback.Text = "Не удалось сохранить ключи на этом компьютере."; }
        }
    }
}
