/*
 * Keeps a leased session alive and repairs it. RefreshLease sends the heartbeat for the current
 * generation and merges the profiles it returns into the server list. WaitForProfiles polls it
 * until Toggle has an untried profile with a link. AccountTick runs every second: it resumes a
 * deferred connect, renews the lease, probes the exit of a live tunnel and retries a wanted one
 * that is down. RecoverAccountTunnelWithLease reconnects under the lease already held. Results of
 * an await are dropped when accountEpoch or accountGeneration moved meanwhile, and busy keeps the
 * recovery from overlapping Toggle, SwitchAccountServer and LoginAccount.
 */
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Throws session_expired when no generation is held. The reply must echo the generation and
    /// give a lease of 1 to 180 seconds, and a guest may get at most one profile. Returns the
    /// server's connection state, or null when the session changed during the call.
    /// </summary>
    async Task<string?> RefreshLease(CancellationToken cancellation = default)
    {
        var generation = accountGeneration;var epoch = accountEpoch;
        if (generation == 0) throw new InvalidOperationException("session_expired");
        var beat = await VpnAccount.Call("heartbeat", new JsonObject { ["generation"] = generation }, cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (generation != accountGeneration || epoch != accountEpoch || !accountWanted) return null;
        if (beat["generation"]!.GetValue<long>() != generation) throw new InvalidDataException("generation_mismatch");
        var seconds = beat["expires_in"]!.GetValue<int>();
        if (seconds is < 1 or > 180) throw new InvalidDataException("invalid_lease");
        var profiles = VpnAccountProfiles.Parse(beat);
        if (VpnAccount.IsGuest(VpnAccount.Effective()) && profiles.Length > 1) throw new InvalidDataException("multiple_guest_profiles");
        leaseUntil = Environment.TickCount64 + seconds * 1000L;nextHeartbeat = Environment.TickCount64 + 30_000;
        // Catalogue entries are replaced by the leased profile with the same id, and leased
        // profiles the catalogue lacks are appended. The selection is kept by id.
        var selected = SelectedProfileId;
        accountProfiles = serverCatalog.Length == 0 ? profiles :
            serverCatalog.Select(p => profiles.FirstOrDefault(v => v.Id == p.Id) ?? p).Concat(profiles.Where(p => !serverCatalog.Any(c => c.Id == p.Id))).ToArray();
        links = accountProfiles.Select(p => p.Link).ToArray();
        RefreshServers(Math.Max(0, Array.FindIndex(accountProfiles, p => p.Id == selected)));RefreshAccountLabel(beat);
        if (VpnAccount.IsGuest(VpnAccount.Effective()) && profiles.Any(p => !measuredLatency.ContainsKey(p.Id))) await MeasureServerList();
        if (Environment.TickCount64 >= nextLogSummary) { Log(VpnEvent.LeaseSummary);nextLogSummary = Environment.TickCount64 + 300_000; }
        return beat["state"]?.GetValue<string>();
    }
    /// <summary>
    /// Renews the lease every 2 s until a linked profile not yet in tried appears, the epoch moves
    /// or the time limit passes: 210 s for a guest, 180 s for a first wait the server reports as
    /// pending, 90 s otherwise. Meanwhile the button offers to cancel through wait.
    /// </summary>
    async Task WaitForProfiles(long epoch, long started, bool guest, HashSet<string> tried, CancellationTokenSource wait)
    {
        profileWait = wait;profileWaitStarted = started;
        status.Text = "ГОТОВИМ ПОДКЛЮЧЕНИЕ";connect.Text = "ОТМЕНИТЬ ПОДКЛЮЧЕНИЕ";connect.Enabled = true;UpdateTray();
        try
        {
            while (accountWanted && epoch == accountEpoch)
            {
                var state = await RefreshLease(wait.Token);wait.Token.ThrowIfCancellationRequested();
                if (accountProfiles.Any(p => p.Link.Length > 0 && !tried.Contains(p.Id))) break;
                refreshConnectionPresentation?.Invoke();
                int limit = guest ? 210 : state == "pending" && tried.Count == 0 ? 180 : 90;
                if (ProfileClock() - started >= limit * 1000L) break;
                await (TestProfilePollDelay?.Invoke(wait.Token) ?? Task.Delay(2_000, wait.Token));
            }
        }
        finally
        {
            profileWait = null;
            if (!IsDisposed) { connect.Enabled = false;connect.Text = guest ? "ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО" : "ПОДКЛЮЧИТЬ"; }
        }
    }
    /// <summary>
    /// The one-second account loop. Toggle and the recovery are started, not awaited, so the lease
    /// is still renewed while they hold busy. accountTicking only keeps this tick's own awaits
    /// (heartbeat, exit probe, DNS check) from overlapping the next tick.
    /// </summary>
    async Task AccountTick()
    {
        // The network is sampled on every tick, even while an earlier tick is still awaiting,
        // because VpnHealth reads a gap of over 30 s between samples as a sleep and resume.
        ObserveNetwork();
        if (accountTicking || IsDisposed) return;
        accountTicking = true;
        try
        {
            var now = Environment.TickCount64;
            // Toggle clears resumePending itself, and returns at once while busy or connected.
            if (resumePending && now >= resumeAt) _ = Toggle(true);
            if (accountGeneration > 0 && accountWanted && now >= nextHeartbeat)
            {
                // As in TryAccountProfiles, a failed heartbeat is retried after 5 s; a success
                // moves the next one 30 s on.
                var epoch = accountEpoch;nextHeartbeat = now + 5_000;
                try { await RefreshLease(); }
                catch (Exception error)
                {
                    if (epoch != accountEpoch || !accountWanted) return;
                    if (ExpiredSession(error) || Environment.TickCount64 >= leaseUntil)
                    {
                        Log(VpnEvent.LeaseExpired, VpnReason.LeaseExpired, null, error);
                        Disconnect(true, VpnReason.LeaseExpired);
                        return;
                    }
                    Log(VpnEvent.LeaseFailed, VpnReason.Retry, null, error);
                }
            }
            now = Environment.TickCount64;
            if (accountWanted && !busy && now >= nextExitCheck)
            {
                // A wanted tunnel that is down (ShowServerWait) is retried every 5 s once the
                // network is ready.
                if (!active) { if (health.NetworkReady(now)) _ = RecoverAccountTunnel(); }
                else if (health.MayProbe(now))
                {
                    // The next check is armed before probing, so a probe that throws is not
                    // repeated every second.
                    var epoch = accountEpoch;nextExitCheck = now + 15_000;
                    var evidence = await CheckActiveRoute(healthPort);
                    if (!active || busy || epoch != accountEpoch) return;
                    ShowRouteEvidence(evidence);
                    now = Environment.TickCount64;
                    if (evidence.State == RouteReadiness.Verified)
                    {
                        if (health.Suspected) Log(VpnEvent.ProbeHealthy, VpnReason.Success);
                        health.Recovered(now);
                    }
                    else
                    {
                        Log(VpnEvent.ProbeSuspected, VpnReason.ExitProbeFailed);
                        // Enough spaced failures move to the connected server's next transport, or
                        // to another server once it has none left.
                        if (health.FailedRound(now)) _ = RecoverAccountTunnelWithLease(VpnReason.ExitProbeFailed, !NextTransport(VpnReason.ExitProbeFailed));
                    }
                }
            }
            if (active && !busy && accountProfiles.FirstOrDefault(p => p.Id == connectedServer) is { } profile) await RefreshActiveDns(profile);
        }
        catch {}
        finally { accountTicking = false; }
    }
    /// <summary>
    /// Reconnects under the current generation, preferring the connected server unless
    /// skipConnected is set. All servers failing while down shows the server wait, an expired
    /// lease disconnects with LeaseExpired (which defers a resume), and any other error gives up
    /// the session and defers a resume, so Toggle later takes a new generation.
    /// </summary>
    async Task RecoverAccountTunnelWithLease(VpnReason reason, bool skipConnected)
    {
        if (busy || !accountWanted) return;
        busy = true;
        var epoch = accountEpoch;
        Log(VpnEvent.RecoveryStarted, reason);
        try
        {
            await RefreshLease();
            if (!accountWanted || epoch != accountEpoch) return;
            var recovered = await TryAccountProfiles(preferred: connectedServer, skipPreferred: skipConnected);
            Log(VpnEvent.RecoveryResult, recovered ? VpnReason.Success : VpnReason.AllProfilesFailed);
            if (recovered) { resumePending = false;resumeFailures = 0;return; }
            if (workerStopUnconfirmed || !accountWanted || epoch != accountEpoch) return;
            if (Environment.TickCount64 >= leaseUntil) Disconnect(true, VpnReason.LeaseExpired);
            else if (!active) ShowServerWait();
        }
        catch (Exception error)
        {
            Log(VpnEvent.RecoveryResult, VpnReason.AllProfilesFailed, null, error);
            if (workerStopUnconfirmed || !accountWanted || epoch != accountEpoch) return;
            if (ExpiredSession(error) || Environment.TickCount64 >= leaseUntil) Disconnect(true, VpnReason.LeaseExpired);
            else { Disconnect(true, VpnReason.Retry);DeferResume(reason, true); }
        }
        finally { busy = false;servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective());UpdateTray(); }
    }
}
