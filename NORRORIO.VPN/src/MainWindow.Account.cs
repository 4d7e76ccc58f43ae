/*
 * Handles the account side of the tray window: browser sign-in, starting or reloading an elevated
 * tunnel worker, and scheduling automatic resumes. StartAccountWorker passes a config to the
 * worker through files in a per-session control directory and polls that directory's state file
 * until the worker reports a result. ObserveNetwork samples availability and a physical-interface
 * signature. A signature change clears failed transports, resets health tracking and defers a
 * resume while a connection is intended. LoginAccount saves a snapshot of the current account
 * state, switches to the new credential and rolls back on failure. The shared flags busy,
 * accountWanted, connectionIntent and resumePending keep these paths from overlapping.
 */
namespace NORRORIO.VPN;

using System.Diagnostics;
using System.Text.Json.Nodes;

sealed partial class MainWindow : Form
{
    /// <summary>
    /// When set, these static hooks replace the firewall guard presence check and the elevated
    /// clear process in ClearOrphanGuard.
    /// </summary>
    internal static Func<bool>? TestGuardPresent;
    internal static Action? TestGuardClear;
    int healthPort;
    /// <summary>
    /// resumeAt is an Environment.TickCount64 deadline in milliseconds, and resumeFailures selects
    /// the DeferResume backoff step.
    /// </summary>
    bool resumePending;
    long resumeAt;
    string? resumeCredential;
    int resumeFailures;
    /// <summary>
    /// DeferResume does nothing unless this is set. LoginAccount sets it to whether a reconnect was
    /// requested, and CancelResume clears it.
    /// </summary>
    bool connectionIntent;
    bool waitingForOtherVpn;
    /// <summary>
    /// Last physical-network signature. It stays null until the first sample, so that first sample
    /// is never counted as a change.
    /// </summary>
    string? networkSignature;
    string? russianExitNetwork;
    bool activeRussianExit;
    long nextNetworkSample;
    internal Func<bool>? TestNetworkAvailable;
    internal Func<string>? TestNetworkSignature;
    long nextLogSummary;
    bool? observedNetwork;

    Label accountLabel = null!;
    Label accountPolicy = null!;
    Button accountButton = null!;
    LinkLabel accountLogout = null!;

    CancellationTokenSource? loginCancellation;
    /// <summary>
    /// Generation returned by the connect call. Zero means none is held, and a non-zero old
    /// generation is released after a successful switch.
    /// </summary>
    long accountGeneration;
    long accountEpoch;
    /// <summary>
    /// Lease end as a TickCount64 value in milliseconds. Log reports the seconds left, clamped to
    /// 0..180.
    /// </summary>
    long leaseUntil;
    long nextHeartbeat;
    long nextExitCheck;
    bool accountTicking;
    bool accountWanted;
    bool accountLoginPending;
    string? connectedServer;
    string? connectedLink;
    string? connectedTransport;
    bool workerStopUnconfirmed;
    internal Action<Process>? TestStopWorker;
    internal Func<string, Task>? TestStartTunnel;
    internal Func<CancellationToken, Task<JsonObject>>? TestLoginAccount;
    internal bool TestAccountMode;

    bool catalogueLoading;
    bool catalogueCached;
    bool catalogueFailed;
    int catalogueRequest;
    string? catalogueOwner;
    CancellationTokenSource? profileWait;
    long profileWaitStarted;
    internal Func<long>? TestProfileClock;
    internal Func<CancellationToken, Task>? TestProfilePollDelay;
    NodeDnsRelay? dnsRelay;
    (string Host, int Port)? appliedDns;
    long nextDnsCheck;
    int latencyRound;
    const string SpeedPrompt = "Проверить скорость";
    (DateTime Connected, string Server, int Port)? speedSession;
    CancellationTokenSource? speedRequest;
    const int SpeedTestBytes = 1_048_576;
    bool active;
    bool busy;
    bool exiting, trayNoticeShown, autoRetried;
    bool dropNotice;
    DateTime connectedAt;
    int selectedServerIndex;
    bool serverMenuOpen;
    bool serverMenuClosing;
    NotifyIcon tray = null!;
    ContextMenuStrip trayMenu = null!;
    ToolStripMenuItem trayConnect = null!;
    ToolStripMenuItem trayCancelWait = null!;
    int port;
    Process? worker;
    string? control;
    CancellationTokenSource? autoConnectCancellation;
    BottomNavigation navigation = null!;
    Action? refreshConnectionPresentation;
    internal Size? PreviewWorkArea;
    readonly float renderScale;
    readonly bool presentationPreview;
    readonly bool resumeExistingOnLaunch;
    internal AppWindow.Lease AppInstance = null!;
    internal bool TestUpdateMode;

    /// <summary>
    /// On a thread-pool task, checks for a firewall guard and, if one is present, starts this
    /// executable elevated and hidden with --guard-clear, then waits up to 30 seconds. Every
    /// exception is swallowed, including the one Process.Start throws when the elevation prompt is
    /// declined.
    /// </summary>
    void ClearOrphanGuard()
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (!(TestGuardPresent?.Invoke() ?? FirewallGuard.Present()))
                    return;
                if (TestGuardClear != null)
                {
                    TestGuardClear();
                    return;
                }
                var clear = new ProcessStartInfo(Application.ExecutablePath!)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                clear.ArgumentList.Add("--guard-clear");
                using var p = Process.Start(clear);
                p?.WaitForExit(30_000);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Writes the config to a new file, then either asks the live worker to reload it or starts a
    /// new elevated worker. It then polls state.json every 300 ms, up to 120 times (about 36
    /// seconds), until the worker reports running or an error, or exits. It throws
    /// OperationCanceledException as soon as accountWanted turns false, and the finally block
    /// deletes the config file on every path.
    /// </summary>
    async Task StartAccountWorker(JsonObject config, bool explicitHandover)
    {
        // Unless the caller is handing over from another VPN explicitly, RequireUnoccupied is
        // checked before anything is written.
        if (!explicitHandover)
            VpnSwitch.RequireUnoccupied(OtherVpnDiscovery);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".secrets", "norrorio-vpn", "runtime");
        Directory.CreateDirectory(dir);
        var guard = RouteCatalog.List(RouteCatalog.Load(), "guard_ip");
        if (guard.Count > 0)
        {
            // The config is cloned, so adding the guard list leaves the caller's JsonObject
            // unchanged.
            config = (JsonObject)config.DeepClone();
            config["norrorioGuard"] = guard;
        }
        // Each call gets a new random file name, so separate starts never share a config file.
        var configPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(configPath, config.ToJsonString());
        // The nonce ties a reused worker's state report to this reload. A fresh worker skips the
        // check because its control directory is new.
        var nonce = Guid.NewGuid().ToString("N");
        // Reuse needs both a process that has not exited and a known control directory.
        var reused = worker is { HasExited: false } && control != null;
        try
        {
            if (reused)
            {
                var reload = Path.Combine(control!, "reload.json");
                // The request is written to a temporary file and moved over reload.json with
                // overwrite, so the final name is replaced in one step and is never seen
                // half-written.
                var tmp = reload + ".tmp";
                File.WriteAllText(tmp, new JsonObject { ["path"] = configPath, ["nonce"] = nonce }.ToJsonString());
                File.Move(tmp, reload, true);
            }
            else
            {
                // The field is cleared with the disposal, so a start that throws (a declined
                // elevation prompt) leaves no disposed process for the next call to check.
                worker?.Dispose();
                worker = null;
                // Each new worker gets a fresh, randomly named control directory under local
                // application data.
                control = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN", "sessions", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(control);
                using var current = Process.GetCurrentProcess();
                var start = new ProcessStartInfo(Application.ExecutablePath!) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory };
                // The worker receives its flag, this process's id and its UTC start ticks, the
                // config path and the control directory. The id and start time together identify
                // this process instance.
                string[] values = ["--tun-worker", current.Id.ToString(), current.StartTime.ToUniversalTime().Ticks.ToString(), configPath, control];
                foreach (var value in values)
                    start.ArgumentList.Add(value);
                if (explicitHandover)
                    start.ArgumentList.Add("manual-handover");
                worker = Process.Start(start);
            }

            for (var i = 0; i < 120; i++)
            {
                if (!accountWanted)
                    throw new OperationCanceledException();
                var statePath = Path.Combine(control!, "state.json");
                if (File.Exists(statePath))
                {
                    JsonNode? state = null;
                    // A partly written or unparsable state file leaves state null and is read
                    // again on the next pass.
                    try { state = JsonNode.Parse(File.ReadAllText(statePath)); } catch { }
                    if (state != null)
                    {
                        // A fresh worker's state is accepted as it is. A reused worker's state
                        // counts only when its nonce matches, so a running flag left from the
                        // previous config is not taken as success.
                        var same = !reused || state["nonce"]?.GetValue<string>() == nonce;
                        if (same && state["running"]?.GetValue<bool>() == true)
                            return;
                        // other_vpn_active becomes OtherVpnActiveException and
                        // other_vpn_not_stopped becomes VpnSwitchException with the worker's
                        // message. Any other error becomes IOException tunnel_start_failed.
                        if (same && state["error"]?.GetValue<string>() == "other_vpn_active")
                            throw new OtherVpnActiveException();
                        if (same && state["error"]?.GetValue<string>() == "other_vpn_not_stopped")
                            throw new VpnSwitchException(state["message"]!.GetValue<string>());
                        if (same && state["error"] != null)
                            throw new IOException("tunnel_start_failed");
                    }
                }
                // Exit is checked after the state file, so a final state written just before the
                // worker exits is still read.
                if (worker?.HasExited == true)
                    throw new IOException("worker_stopped");
                await Task.Delay(300);
            }
            throw new TimeoutException("tunnel_start_timeout");
        }
        finally
        {
            if (File.Exists(configPath))
                File.Delete(configPath);
        }
    }

    /// <summary>
    /// Always cancels a pending automatic connect. Only while waiting for another VPN does it also
    /// clear the resume state and reset the status, button and hint to the disconnected texts.
    /// </summary>
    void CancelAutomaticStart()
    {
        autoConnectCancellation?.Cancel();
        if (!waitingForOtherVpn)
            return;
        CancelResume();
        status.Text = "ОТКЛЮЧЁН";
        connect.Text = "ПОДКЛЮЧИТЬ";
        hint = "";
    }

    /// <summary>
    /// Sets a fixed 5-second recheck without touching resumeFailures, so waiting for another VPN
    /// never grows the backoff.
    /// </summary>
    void WaitForOtherVpn()
    {
        waitingForOtherVpn = resumePending = true;
        resumeAt = Environment.TickCount64 + 5_000;
        status.Text = "РАБОТАЕТ ДРУГОЙ VPN";
        hint = "NORRORIO VPN подключится после его отключения.";
        connect.Text = "ПОДКЛЮЧИТЬ СЕЙЧАС";
    }

    bool NetworkAvailable() =>
        TestNetworkAvailable?.Invoke() ?? System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

    /// <summary>
    /// An expired session is recognised only as a 409 account error whose message is
    /// session_expired.
    /// </summary>
    static bool ExpiredSession(Exception e) =>
        e is VpnAccountException { Status: 409 } && e.Message == "session_expired";

    /// <summary>
    /// InvalidDataException is never retried; LoginAccount throws it for mismatched generations and
    /// bad leases. Retries cover an expired session, 408, 429, any status of 500 or more, 409
    /// revocation_pending, and HTTP, timeout, cancellation and IO failures. For example, a 503
    /// retries and a 403 does not.
    /// </summary>
    static bool Retryable(Exception e) =>
        e is not InvalidDataException &&
        (ExpiredSession(e) ||
         e is VpnAccountException { Status: >= 500 or 408 or 429 } ||
         e is VpnAccountException { Status: 409, Message: "revocation_pending" } ||
         e is HttpRequestException or TimeoutException or TaskCanceledException or IOException);

    /// <summary>
    /// Clears all resume state, including the stored credential and the backoff count.
    /// </summary>
    void CancelResume()
    {
        connectionIntent = resumePending = false;
        resumeCredential = null;
        resumeFailures = 0;
        waitingForOtherVpn = false;
    }
    /// <summary>
    /// While waiting for another VPN this shows that wait instead. Otherwise the status text
    /// depends on network availability at the moment of the call.
    /// </summary>
    void ShowResume()
    {
        if (waitingForOtherVpn)
        {
            WaitForOtherVpn();
            return;
        }
        status.Text = NetworkAvailable() ? "ПОВТОРЯЕМ ПОДКЛЮЧЕНИЕ" : "ОЖИДАЕМ ВОССТАНОВЛЕНИЯ СЕТИ";
        hint = "Подключится автоматически. Отмена — в меню значка в трее.";
        connect.Text = "ПОДКЛЮЧИТЬ СЕЙЧАС";
    }
    /// <summary>
    /// Acts only when a resume is pending and nothing is connected, wanted or in progress. It then
    /// records and performs a user disconnect.
    /// </summary>
    void CancelAutoReconnect()
    {
        if (!resumePending || active || accountWanted || busy)
            return;
        Log(VpnEvent.Disconnect, VpnReason.User);
        Disconnect(true, VpnReason.User, false);
    }
    /// <summary>
    /// A failure takes its delay from the current count before raising it: 5 s, 15 s, 30 s, then 60
    /// s from the fourth failure on. The count stops at 3, so later failures stay at 60 s. Other
    /// deferrals, such as network changes, wait 30 s and leave the count alone.
    /// </summary>
    void DeferResume(VpnReason reason, bool failure = false)
    {
        if (!connectionIntent)
            return;
        resumePending = true;
        var delay = failure ? (resumeFailures switch { 0 => 5_000, 1 => 15_000, 2 => 30_000, _ => 60_000 }) : 30_000;
        if (failure && resumeFailures < 3) resumeFailures++;
        resumeAt = Environment.TickCount64 + delay;
        ShowResume();
        Log(VpnEvent.ResumeDeferred, reason);
    }
    static string PhysicalNetworkSignature() => string.Join(";",
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                n.NetworkInterfaceType is not (System.Net.NetworkInformation.NetworkInterfaceType.Loopback or
                    System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) &&
                !n.Name.Contains("NORRORIO", StringComparison.OrdinalIgnoreCase) &&
                !n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.Id)
            .Select(n => n.Id + ":" + string.Join(",",
                n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).OrderBy(a => a))));

    /// <summary>
    /// Nothing is written in presentation preview unless test account mode is on. The lease figure
    /// is the remaining milliseconds divided by 1000 and clamped, so 45,500 ms left logs 45.
    /// </summary>
    void Log(VpnEvent evt, VpnReason reason = VpnReason.None, string? node = null, Exception? error = null)
    {
        if (presentationPreview && !TestAccountMode)
            return;
        VpnLog.Write(evt, reason, node ?? connectedServer, error, active,
            leaseUntil > 0 ? (int)Math.Clamp((leaseUntil - Environment.TickCount64) / 1000, 0, 180) : 0,
            accountProfiles.Count(p => p.Link.Length > 0), guest: guestAccess);
    }
    void ObserveNetwork()
    {
        try
        {
            // Availability is checked on every call, but the signature is sampled at most every 5
            // seconds.
            var now = Environment.TickCount64;
            var available = NetworkAvailable();
            var changed = false;
            if (now >= nextNetworkSample)
            {
                nextNetworkSample = now + 5_000;
                var signature = TestNetworkSignature?.Invoke() ?? PhysicalNetworkSignature();
                // The first sample only sets the baseline and never counts as a change.
                changed = networkSignature != null && networkSignature != signature;
                networkSignature = signature;
                // Transports marked bad on the previous network are tried again on the new one.
                if (changed)
                    badTransports.Clear();
            }
            var observed = health.Observe(now, available);
            if (changed)
            {
                // After a change, health gets a 30-second grace period, its cooldown is cleared
                // and it is reset. When connected, the next exit check is moved no later than the
                // end of that grace.
                health.GraceUntil = now + 30_000;
                health.CooldownUntil = 0;
                health.Reset();
                if (active)
                    nextExitCheck = Math.Min(nextExitCheck, health.GraceUntil);
            }
            if (observed || changed)
            {
                // A resume is deferred, with the 30-second non-failure delay, only when a
                // connection is intended, none is active and no profile wait is running.
                if (connectionIntent && !active && profileWait == null)
                    DeferResume(VpnReason.NetworkResume);
                Log(VpnEvent.NetworkChanged, VpnReason.NetworkResume);
            }
            // Availability is logged only when it changes. observedNetwork starts null, so the
            // first call always logs.
            if (observedNetwork != available)
            {
                observedNetwork = available;
                VpnLog.Write(VpnEvent.PresentationChanged, VpnReason.Success, channel: VpnLogChannel.Client, networkAvailable: available);
            }
        }
        catch
        {
        }
    }
    VpnTransport[] TransportOrder(VpnAccountProfile p)
    {
        // Before the first sample, an empty signature is used as the memory key.
        var remembered = TransportMemory.Get(networkSignature ?? "", p.Id);
        // Transports marked bad for this profile, keyed "id|type", are dropped. The remembered
        // transport goes first, and because OrderBy is stable the rest keep their order.
        return p.AllTransports
            .Where(t => !badTransports.Contains(p.Id + "|" + t.Type))
            .OrderBy(t => t.Type == remembered ? 0 : 1)
            .ToArray();
    }
    /// <summary>
    /// Acts only for a failed exit probe with a known server and transport. It marks the current
    /// transport bad and returns true if any remain. Otherwise it clears that server's bad marks,
    /// so the next attempt starts from the full list, and returns false.
    /// </summary>
    bool NextTransport(VpnReason reason)
    {
        if (reason is not VpnReason.ExitProbeFailed || connectedServer == null || connectedTransport == null)
            return false;
        badTransports.Add(connectedServer + "|" + connectedTransport);
        var p = accountProfiles.FirstOrDefault(x => x.Id == connectedServer);
        if (p != null && TransportOrder(p).Length > 0)
            return true;
        badTransports.RemoveWhere(k => k.StartsWith(connectedServer + "|", StringComparison.Ordinal));
        return false;
    }
    /// <summary>
    /// A saved email is masked to its first character and 13 asterisks, so "user@x" shows
    /// "u*************". guestAccess becomes true when no account is saved. The connect text
    /// changes only while disconnected with no profile wait.
    /// </summary>
    void RefreshAccountLabel(JsonObject? me = null)
    {
        if (accountLabel == null || presentationPreview && !TestAccountMode)
            return;
        var account = VpnAccount.Read();
        var email = me?["email"]?.GetValue<string>() ?? account?["email"]?.GetValue<string>();
        guestAccess = account == null;
        accountLabel.Text = email is { Length: > 0 } ? email[..1] + new string('*', 13) :
            VpnAccount.ReadGuest() == null ? "БЕСПЛАТНЫЙ ДОСТУП" : "ГОСТЕВОЙ ДОСТУП";
        if (accountButton != null)
            accountButton.Text = account == null ? "Войти через кабинет NORRORIO" : "Сменить аккаунт";
        if (accountLogout != null)
            accountLogout.Visible = account != null;
        var policy = account == null
            ? "Бесплатный доступ · до 1\u00A0Мбит/с"
            : me == null ? "Лимит устройств — по аккаунту NORRORIO"
            : me["admin"]?.GetValue<bool>() == true ? "Администратор NORRORIO · безлимит устройств"
            : "До 5 устройств одновременно";
        if (accountPolicy != null)
            accountPolicy.Text = policy;
        if (!active && profileWait == null)
            connect.Text = account == null ? "ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО" : "ПОДКЛЮЧИТЬ";
        if (me != null)
            hint = policy;
        refreshConnectionPresentation?.Invoke();
    }

    /// <summary>
    /// Returns at once while busy or while another login is pending. A reconnect is decided at the
    /// start: if a tunnel is active or wanted, the new account must yield a live lease and a usable
    /// server before it replaces the old one.
    /// </summary>
    async Task LoginAccount()
    {
        if (busy || accountLoginPending)
            return;
        Log(VpnEvent.LoginStarted, VpnReason.AccountSwitch);
        var reconnect = active || accountWanted;
        // The effective credential and the saved account are kept so the catch block can roll
        // back.
        var previous = VpnAccount.Effective();
        var previousAccount = VpnAccount.Read();
        var oldStatus = status.Text;
        var oldHint = hint;
        long oldGeneration = 0, oldLease = 0;
        VpnAccountProfile[] oldProfiles = [], oldCatalog = [];
        string? oldServer = null;
        JsonObject? pending = null;
        long pendingGeneration = 0, pendingLeaseUntil = 0;
        var switched = false;
        var restore = false;
        var held = false;
        connect.Enabled = false;
        servers.Enabled = false;
        if (accountButton != null)
            accountButton.Enabled = false;
        // The whole sign-in, including heartbeat polling, is limited to 10 minutes. The token
        // source is exposed through loginCancellation.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try
        {
            loginCancellation = cancel;
            accountLoginPending = true;
            status.Text = "ВХОД В БРАУЗЕРЕ";
            hint = "Подтвердите вход на странице кабинета NORRORIO.";
            pending = await (TestLoginAccount?.Invoke(cancel.Token) ?? VpnAccount.LoginPending(cancel.Token));
            var me = await VpnAccount.Call("me", null, cancel.Token, pending);
            cancel.Token.ThrowIfCancellationRequested();
            if (me["email"] != null)
                pending["email"] = me["email"]!.DeepClone();
            JsonObject? heartbeat = null;
            var ready = Array.Empty<VpnAccountProfile>();
            if (reconnect)
            {
                var connected = await VpnAccount.Call("connect", new JsonObject(), cancel.Token, pending);
                pendingGeneration = connected["generation"]!.GetValue<long>();
                var deadline = Environment.TickCount64 + 90_000;
                // Sends a heartbeat every 2 s for up to 90 s until some profile has a link. Each
                // reply must echo the generation and give expires_in from 1 to 180, so expires_in
                // 60 sets the pending lease to 60,000 ms after that reply.
                do
                {
                    heartbeat = await VpnAccount.Call("heartbeat", new JsonObject { ["generation"] = pendingGeneration }, cancel.Token, pending);
                    if (heartbeat["generation"]!.GetValue<long>() != pendingGeneration)
                        throw new InvalidDataException("generation_mismatch");
                    var expires = heartbeat["expires_in"]!.GetValue<int>();
                    if (expires is < 1 or > 180)
                        throw new InvalidDataException("invalid_lease");
                    pendingLeaseUntil = Environment.TickCount64 + expires * 1000L;
                    ready = VpnAccountProfiles.Parse(heartbeat);
                    if (ready.Any(p => p.Link.Length > 0))
                        break;
                    await Task.Delay(2_000, cancel.Token);
                } while (Environment.TickCount64 < deadline);
                if (!ready.Any(p => p.Link.Length > 0))
                    throw new IOException("no_available_servers");
            }
            // Waits for any other operation to release busy before touching shared state.
            while (busy)
                await Task.Delay(100, cancel.Token);
            // If that wait outlasted the pending lease, the switch is abandoned.
            if (reconnect && Environment.TickCount64 >= pendingLeaseUntil)
                throw new IOException("session_expired");
            cancel.Token.ThrowIfCancellationRequested();
            busy = held = true;
            // The old values are saved only after busy is taken, so nothing else changes them in
            // between.
            oldGeneration = accountGeneration;
            oldLease = leaseUntil;
            oldProfiles = accountProfiles;
            oldCatalog = serverCatalog;
            oldServer = connectedServer;
            // From here switched is true, and any failure is rolled back in the catch block.
            VpnAccount.Save(pending);
            switched = true;
            accountEpoch++;
            accountGeneration = 0;
            // Without a reconnect the current connection is torn down. With one, the new profiles
            // are installed and tried in place.
            if (!reconnect)
                Disconnect(false, VpnReason.AccountSwitch, false);
            accountProfiles = [];
            serverCatalog = [];
            links = [];
            RefreshAccountLabel(me);
            if (reconnect)
            {
                // Once the generation is adopted, pendingGeneration is zeroed so the finally block
                // does not release it.
                accountGeneration = pendingGeneration;
                accountWanted = true;
                pendingGeneration = 0;
                leaseUntil = pendingLeaseUntil;
                nextHeartbeat = Environment.TickCount64;
                accountProfiles = ready;
                links = ready.Select(p => p.Link).ToArray();
                RefreshServers(0);
                if (!await TryAccountProfiles(null, false, null, false))
                    throw new IOException("all_servers_unavailable");
            }
            else
            {
                status.Text = "АККАУНТ ПОДКЛЮЧЁН";
            }
            // The old generation is released under the previous credential only after the new
            // connection has succeeded.
            if (oldGeneration > 0 && previous != null)
                Release(oldGeneration, previous);
            connectionIntent = reconnect;
            resumeCredential = pending["access_token"]?.GetValue<string>();
            resumePending = false;
            resumeFailures = 0;
            Log(VpnEvent.LoginResult, VpnReason.Success);
        }
        catch (Exception e)
        {
            Log(VpnEvent.LoginResult, e is OperationCanceledException ? VpnReason.Cancelled : VpnReason.LoginFailed, error: e);
            // Rollback releases any generation taken under the new credential and restores the
            // saved account, or forgets it if there was none. When a previous credential existed,
            // it also restores the old lease, profiles and server and asks for a restore.
            if (switched)
            {
                var failedGeneration = accountGeneration;
                accountEpoch++;
                accountGeneration = 0;
                Disconnect(false, VpnReason.AccountSwitch, false);
                if (failedGeneration > 0 && pending != null)
                    Release(failedGeneration, pending);
                if (previousAccount != null)
                    VpnAccount.Save(previousAccount);
                else
                    VpnAccount.Forget();
                if (previous != null)
                {
                    accountGeneration = oldGeneration;
                    leaseUntil = oldLease;
                    accountProfiles = oldProfiles;
                    serverCatalog = oldCatalog;
                    links = oldProfiles.Select(p => p.Link).ToArray();
                    accountWanted = reconnect;
                    RefreshServers(Math.Max(0, Array.FindIndex(oldProfiles, p => p.Id == oldServer)));
                    restore = reconnect;
                }
                RefreshAccountLabel();
            }
            // The old status is kept only for a reconnect that is still active. Otherwise the text
            // tells a cancelled sign-in from a failed one.
            status.Text = reconnect && active ? oldStatus : e is OperationCanceledException ? "ВХОД ОТМЕНЁН" : "ВХОД НЕ ЗАВЕРШЁН";
            hint = e.Message == "connection_limit" ? "У нового аккаунта уже подключены 5 устройств." : oldHint;
        }
        finally
        {
            // A non-zero pendingGeneration was obtained from connect but never adopted, so it is
            // released here on every exit path.
            if (pendingGeneration > 0 && pending != null)
                Release(pendingGeneration, pending);
            accountLoginPending = false;
            loginCancellation = null;
            // busy is cleared only when this sign-in took it, never while another operation holds it.
            if (held)
                busy = false;
            connect.Enabled = true;
            // The server list stays disabled while the effective credential is a guest one.
            servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective());
            if (accountButton != null)
                accountButton.Enabled = true;
        }
        // The restore runs after finally, once busy is cleared and the controls are enabled again.
        // It takes busy again, renews the lease and tries the previously connected server first.
        if (restore)
        {
            busy = true;
            try
            {
                await RefreshLease(default);
                if (!await TryAccountProfiles(oldServer, false, null, false))
                    throw new IOException("all_servers_unavailable");
            }
            catch (Exception restoreError)
            {
                Log(VpnEvent.RecoveryResult, VpnReason.AllProfilesFailed, error: restoreError);
                hint = AccountError(restoreError);
            }
            finally
            {
                busy = false;
            }
            return;
        }
        // After any switch that did not end in a restore, the catalogue is reloaded for the
        // account now in effect.
        if (switched)
            await LoadCatalog();
    }
}
