/*
 * Handles sign-out, loads the server country list with a per-account cache, and turns a connect
 * request into a leased session. RequestConnection and Toggle call LoadCatalog. LoadCatalog fills
 * serverCatalog through ApplyCountryCatalogue, and also accountProfiles and links unless a
 * connection is wanted. Toggle then gets a lease generation and passes untried profiles to
 * TryAccountProfiles, which tries each profile's transports in order. catalogueRequest and
 * accountEpoch are bumped for each new request, so results from an older call that finish after an
 * await are dropped. The shared flags busy, accountWanted, active and workerStopUnconfirmed block
 * re-entry on every path.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;

namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Does nothing while a connect or login is in progress. After confirmation it disconnects with
    /// the Logout reason before forgetting the stored account, then empties the profile, catalogue
    /// and link arrays.
    /// </summary>
    void LogoutAccount()
    {
        if (busy || accountLoginPending) return;
        if (MessageBox.Show(this, "Выйти из аккаунта NORRORIO на этом компьютере? VPN отключится.", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        Disconnect(true, VpnReason.Logout);
        VpnAccount.Forget();accountProfiles = serverCatalog = [];links = [];
        RefreshServers(0);RefreshAccountLabel(null);
    }
    static string CountryCataloguePath => Path.Combine(VpnPreferences.DirectoryPath, "country-catalogue.json");
    /// <summary>
    /// A saved location string or a server index above zero counts as a choice, so index 0 alone
    /// means no choice.
    /// </summary>
    bool HasCountryChoice()
    {
        var preferences = VpnPreferences.Read();
        return !string.IsNullOrWhiteSpace(preferences.SelectedLocation) || preferences.SelectedServer > 0;
    }
    void ShowCountryChoice()
    {
        status.Text = "ВЫБЕРИТЕ СТРАНУ";hint = "Выберите страну в списке серверов.";
        UpdateTray();
    }
    /// <summary>
    /// A signed-in user with no saved country is not connected: the catalogue is loaded first if it
    /// is empty and not already loading. Every other case goes to Toggle, which also disconnects.
    /// </summary>
    async Task RequestConnection()
    {
        if (!busy && !active && !accountWanted && VpnAccount.Read() is not null && !HasCountryChoice())
        {
            if (!catalogueLoading && serverCatalog.Length == 0) await LoadCatalog();
            ShowCountryChoice();return;
        }
        await Toggle();
    }
    /// <summary>
    /// Only items whose probe host parses as an IP literal and whose port is in 1–65535 get a probe
    /// endpoint. A profile is usable only when it is both supported and available, and its name
    /// gets a suffix otherwise. Every link starts empty.
    /// </summary>
    void ApplyCountryCatalogue(JsonArray items)
    {
        probeEndpoints.Clear();
        foreach (var item in items)
        {
            if (item?["probe"] is JsonObject probe && probe["host"]?.GetValue<string>() is { } host && probe["port"]?.GetValue<int>() is { } probePort && probePort > 0 && probePort <= 65535 && IPAddress.TryParse(host, out _))
                probeEndpoints[item["id"].GetValue<string>()] = (host, probePort);
        }
        var entries = items.OfType<JsonObject>().Select(n => new VpnAccountProfile(
            n["id"].GetValue<string>(), n["name"].GetValue<string>() + (!VpnAccountProfiles.Supported(n) ? " · нужна новая версия" : n["available"].GetValue<bool>() ? "" : " · недоступен"),
            n["revision"].GetValue<string>(), "", n["manual"]?.GetValue<bool>() ?? false, null, null, VpnAccountProfiles.Supported(n) && n["available"].GetValue<bool>())).ToArray();
        serverCatalog = entries;
        // While a connection is wanted, only serverCatalog changes and the visible profiles stay
        // as they are.
        if (accountWanted) return;
        var preferences = VpnPreferences.Read();
        var selected = SelectedProfileId;
        accountProfiles = entries;
        links = entries.Select(_ => "").ToArray();
        // The selection is kept by id across the rebuild. A saved location overrides it with that
        // location's representative, or with -1 when no profile matches.
        int index = Array.FindIndex(accountProfiles, p => p.Id == selected);
        if (preferences.SelectedLocation is { } location)
        {
            var candidates = accountProfiles.Where(p => VpnAccountProfiles.Location(p.Id) == location).ToArray();
            index = candidates.Length == 0 ? -1 : Array.IndexOf(accountProfiles, VpnAccountProfiles.LocationRepresentative(candidates));
        }
        // Example: a saved location with no match gives index -1, so RefreshServers(0) runs and
        // the next line clears the selection. With no location and no id match, the saved server
        // index is used.
        RefreshServers(index >= 0 ? index : preferences.SelectedLocation is null ? preferences.SelectedServer : 0);
        if (preferences.SelectedLocation is not null && index < 0) servers.SelectedIndex = -1;
    }
    /// <summary>
    /// The request number is taken before any await, even when there is no account. Guests get an
    /// empty catalogue. Other accounts are keyed by a hash of their token: the cache is shown
    /// first, then the live list is fetched, applied and written back.
    /// </summary>
    async Task LoadCatalog()
    {
        var account = VpnAccount.Effective();var request = ++catalogueRequest;
        if (account is null) return;
        var token = account["access_token"].GetValue<string>();
        if (VpnAccount.IsGuest(account))
        {
            catalogueOwner = null;catalogueLoading = catalogueCached = catalogueFailed = false;serverCatalog = [];
            if (!accountWanted) { accountProfiles = [];links = [];RefreshServers(0); }
        }
        else
        {
            catalogueLoading = true;catalogueFailed = false;
            // The cache file is tagged with this hash, so it holds no raw token but still tells
            // accounts apart.
            var owner = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token)));
            if (catalogueOwner != owner)
            {
                // Clearing first means a failed or foreign cache never leaves the previous
                // account's countries on screen.
                catalogueOwner = owner;catalogueCached = false;ApplyCountryCatalogue([]);
                try
                {
                    var cached = JsonNode.Parse(File.ReadAllText(CountryCataloguePath));
                    if (cached?["owner"]?.GetValue<string>() == owner && cached["servers"] is JsonArray cachedItems)
                    {
                        ApplyCountryCatalogue(cachedItems);catalogueCached = cachedItems.Count > 0;
                    }
                }
                catch {}
            }
            refreshConnectionPresentation?.Invoke();
            try
            {
                var catalogue = await VpnAccount.Call("servers", account: account);
                // A newer LoadCatalog started during the await, so this response is dropped.
                if (catalogueRequest != request) return;
                var items = catalogue["servers"].AsArray();
                if (catalogue["routing"] is { } routing) RouteCatalog.Save(routing);
                ApplyCountryCatalogue(items);catalogueCached = false;
                try
                {
                    Directory.CreateDirectory(VpnPreferences.DirectoryPath);
                    // DeepClone is required because a JsonNode can have only one parent, and items
                    // still belongs to the response.
                    File.WriteAllText(CountryCataloguePath, new JsonObject { ["owner"] = owner, ["servers"] = items.DeepClone() }.ToJsonString());
                }
                catch {}
            }
            catch
            {
                // On failure, whatever list is already shown stays, and catalogueCached reports
                // whether anything is shown.
                if (catalogueRequest == request) { catalogueFailed = true;catalogueCached = serverCatalog.Length > 0; }
            }
            finally
            {
                // Only the newest request clears the loading state, so an abandoned call cannot
                // end a newer load early.
                if (catalogueRequest == request) { catalogueLoading = false;refreshConnectionPresentation?.Invoke(); }
            }
        }
        try
        {
            var me = await VpnAccount.Call("me", account: account);
            if (catalogueRequest != request) return;
            // The account call runs for guests as well, but only a non-guest gets the email copied
            // into the saved account.
            if (!VpnAccount.IsGuest(account) && me["email"] is not null)
            {
                account["email"] = me["email"].DeepClone();
                VpnAccount.Save(account);
            }
            RefreshAccountLabel(me);
        }
        catch {}
        if (catalogueRequest == request) await MeasureServerList();
    }
    /// <summary>
    /// Bumps accountEpoch so that running connect loops see they are stale. The server-side release
    /// for the captured generation is started without waiting, and only if a generation was issued.
    /// </summary>
    void ReleaseAccountSession()
    {
        accountWanted = false;
        var generation = accountGeneration;
        var account = VpnAccount.Effective();
        accountEpoch++;
        accountGeneration = 0;leaseUntil = 0;connectedServer = null;connectedLink = null;
        if (generation > 0 && account is not null) _ = Release(generation, account);
    }
    /// <summary>
    /// Failures are swallowed, so the fire-and-forget callers never see an exception.
    /// </summary>
    static async Task Release(long generation, JsonObject account)
    {
        try { await VpnAccount.Call("disconnect", new JsonObject { ["generation"] = generation }, account: account); } catch {}
    }
    /// <summary>
    /// A test hook can replace the tick source that drives Toggle's profile-wait limits.
    /// </summary>
    long ProfileClock() => TestProfileClock?.Invoke() ?? Environment.TickCount64;
    bool CancellingProfile => profileWait?.IsCancellationRequested == true;
    /// <summary>
    /// Returns true while any wait exists, even one already cancelled, so a repeated press is
    /// absorbed. Only the first press disables the button and cancels.
    /// </summary>
    bool CancelProfileWait()
    {
        var wait = profileWait;if (wait is null) return false;
        if (!wait.IsCancellationRequested) { connect.Enabled = false;status.Text = "ОТМЕНЯЕМ ПОДКЛЮЧЕНИЕ";wait.Cancel(); }
        return true;
    }
    /// <summary>
    /// A manual press cancels a pending wait or auto-connect, or disconnects if a connection is
    /// active or wanted. Otherwise it makes sure an account exists (creating a guest for a manual
    /// press), takes a new epoch, loads the catalogue, gets a generation, and loops over the
    /// profiles.
    /// </summary>
    async Task Toggle(bool automaticRequest = false)
    {
        if (!automaticRequest && CancelProfileWait()) return;
        if (!automaticRequest) { autoConnectCancellation?.Cancel();autoRetried = false; }
        if (busy || accountLoginPending) return;
        if (active || accountWanted)
        {
            if (!automaticRequest) Disconnect(true, VpnReason.User);
            return;
        }
        if (VpnAccount.Effective() is null)
        {
            if (automaticRequest) { status.Text = "ВЫБЕРИТЕ ДОСТУП";return; }
            busy = true;connect.Enabled = false;status.Text = "ГОТОВИМ БЕСПЛАТНЫЙ ДОСТУП";
            try { await VpnAccount.EnsureGuest();RefreshAccountLabel(null); }
            catch (Exception error) { Log(VpnEvent.TunnelFailed, VpnReason.None, null, error);status.Text = "НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ";hint = AccountError(error);return; }
            finally { busy = false;connect.Enabled = true; }
        }
        var credential = VpnAccount.Effective()?["access_token"]?.GetValue<string>();
        // An automatic resume that started under a different token is abandoned, so it never
        // connects another account.
        if (automaticRequest && resumeCredential is not null && resumeCredential != credential) { CancelResume();return; }
        connectionIntent = true;resumeCredential = credential;resumePending = false;waitingForOtherVpn = false;
        if (automaticRequest && VpnPreferences.Read().WholePc)
        {
            try { VpnSwitch.RequireUnoccupied(OtherVpnDiscovery); }
            catch (OtherVpnActiveException) { WaitForOtherVpn();return; }
            catch (VpnSwitchException) { WaitForOtherVpn();status.Text = "НЕ УДАЛОСЬ ПРОВЕРИТЬ ДРУГИЕ VPN";hint = "Повторим проверку автоматически.";return; }
        }
        // Anything that bumps accountEpoch, such as ReleaseAccountSession, makes the checks below
        // this line bail out.
        var connectEpoch = ++accountEpoch;
        Log(VpnEvent.ConnectRequested, automaticRequest ? VpnReason.AutoConnect : VpnReason.User);
        busy = true;connect.Enabled = servers.Enabled = false;accountWanted = true;status.Text = "ПОДКЛЮЧЕНИЕ";
        using var wait = new CancellationTokenSource();
        try
        {
            await LoadCatalog();
            if (connectEpoch != accountEpoch || !accountWanted) return;
            var response = await VpnAccount.Call("connect", new JsonObject());
            // Zero marks "no session" in this code, so a missing, non-integer or non-positive
            // generation is rejected.
            if (response["generation"] is not JsonValue fetched || !fetched.TryGetValue<long>(out var generation) || generation <= 0) throw new VpnAccountResponseException("invalid_generation");
            // If the user cancelled or changed account while the request was running, the
            // generation is released under the token that obtained it.
            if (connectEpoch != accountEpoch || !accountWanted || credential != VpnAccount.Effective()?["access_token"]?.GetValue<string>())
            {
                if (credential is not null) _ = Release(generation, new JsonObject { ["access_token"] = credential });
                return;
            }
            accountGeneration = generation;
            var started = ProfileClock();
            var guest = VpnAccount.IsGuest(VpnAccount.Effective());
            // Example: a guest whose wait started at 1000 ms loops again at 200000 (199000 <
            // 210000), but stops at 211000 and throws.
            const int normalLimit = 90_000;
            const int guestLimit = 210_000;
            var tried = new HashSet<string>();
            do
            {
                await WaitForProfiles(connectEpoch, started, guest, tried, wait);
                if (!accountWanted || connectEpoch != accountEpoch) return;
                // The message tells apart "nothing was ever usable" from "everything failed". Only
                // no_available_servers produces the waiting-for-profile hint below.
                if (!accountProfiles.Any(p => p.Link.Length > 0 && !tried.Contains(p.Id))) throw new IOException(tried.Count == 0 ? "no_available_servers" : "all_servers_unavailable");
                if (await TryAccountProfiles(tried: tried, explicitHandover: !automaticRequest)) { resumePending = false;resumeFailures = 0;return; }
                if (workerStopUnconfirmed || !accountWanted || connectEpoch != accountEpoch) return;
            } while (accountProfiles.Any(p => p.Link.Length == 0 && !tried.Contains(p.Id)) && ProfileClock() - started < (guest ? guestLimit : normalLimit));
            throw new IOException("all_servers_unavailable");
        }
        catch (OtherVpnActiveException) when (automaticRequest)
        {
            if (connectEpoch != accountEpoch || !connectionIntent) return;
            Disconnect(true, VpnReason.Retry);
            if (!workerStopUnconfirmed)
                WaitForOtherVpn();
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
            if (connectEpoch != accountEpoch || !accountWanted) return;
            var generation = accountGeneration;
            var account = VpnAccount.Effective();
            accountGeneration = 0;
            Disconnect(true, VpnReason.User);
            if (account is not null && generation > 0)
            {
                status.Text = "ЗАВЕРШАЕМ ОТМЕНУ";
                await Release(generation, account);
                if (!IsDisposed) status.Text = "ОТКЛЮЧЁН";
            }
        }
        catch (Exception error)
        {
            if (connectEpoch != accountEpoch || !connectionIntent) return;
            Log(VpnEvent.TunnelFailed, VpnReason.None, null, error);
            // Retryable errors schedule a deferred resume, and the rest show mapped text. Nothing
            // more happens while the worker stop is unconfirmed.
            var retryable = Retryable(error);Disconnect(true, retryable ? VpnReason.Retry : VpnReason.TunnelFailure);
            if (workerStopUnconfirmed) return;
            if (retryable)
            {
                DeferResume(VpnReason.Retry, true);
                if (error.Message == "no_available_servers")
                { hint = "Профиль ещё не готов. Повторим запрос автоматически.";status.Text = "ОЖИДАЕМ ПРОФИЛЬ"; }
            }
            else status.Text = "НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ";
            if (!retryable) hint = AccountError(error);
        }
        finally
        {
            busy = false;connect.Enabled = true;servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective());UpdateTray();
        }
    }
    /// <summary>
    /// Maps error codes carried in the message to user text. Anything unmatched gets the generic
    /// connectivity text.
    /// </summary>
    static string AccountError(Exception error) => error.Message switch
    {
        "connection_limit" => "Уже подключены 5 устройств. Отключите одно из них и повторите.",
        "invalid_token" or "login_required" => "Войдите в аккаунт NORRORIO заново.",
        "revocation_pending" => "Завершаем прежнее подключение. Повторите через несколько секунд.",
        "session_expired" => "Сессия истекла. Подключитесь заново.",
        _ => "Нет связи с VPN. Проверьте интернет и повторите подключение."
    };
    bool HasAutomaticProfile() => accountProfiles.Any(p => !p.Manual && p.Link.Length > 0);
    /// <summary>
    /// Sets the next exit check five seconds from now and relabels the button as cancel.
    /// </summary>
    void ShowServerWait()
    {
        busy = false;
        hint = "VPN отключён. Подключится автоматически, когда сервер станет доступен.";
        connect.Text = "ОТМЕНИТЬ ПОДКЛЮЧЕНИЕ";
        status.Text = "ИЩЕМ ДОСТУПНЫЙ СЕРВЕР";
        nextExitCheck = Environment.TickCount64 + 5_000;
    }
    /// <summary>
    /// Until a server is connected, a saved location replaces the preferred id and is then narrowed
    /// to that location's representative. Each step returns false once the connection is unwanted,
    /// the epoch has moved or the lease has run out. Switch errors and native code 1223 propagate,
    /// while other start failures move on to the next transport.
    /// </summary>
    async Task<bool> TryAccountProfiles(string preferred = null, bool skipPreferred = false, ISet<string> tried = null, bool explicitHandover = false)
    {
        preferred ??= SelectedProfileId;
        if (connectedServer is null && !skipPreferred && VpnPreferences.Read().SelectedLocation is { } selectedLocation) preferred = selectedLocation;
        if (!accountProfiles.Any(p => p.Link.Length > 0))
        {
            Log(VpnEvent.TunnelFailed, VpnReason.NoProfiles);
            Disconnect(false, VpnReason.NoProfiles);
            return false;
        }
        if (connectedServer is null && !skipPreferred && preferred is not null)
        {
            var choices = accountProfiles.Where(p => VpnAccountProfiles.Location(p.Id) == VpnAccountProfiles.Location(preferred) && p.Link.Length > 0).ToArray();
            if (choices.Length > 0) preferred = VpnAccountProfiles.LocationRepresentative(choices).Id;
        }
        if (accountProfiles.Any(p => p.Id == preferred && p.Link.Length == 0)) hint = "Выбранный сервер недоступен. Переключаемся на рабочий.";
        var profiles = accountProfiles;
        var attemptEpoch = accountEpoch;
        // With no set, every linked profile passes. With a set, Add admits only ids not yet tried
        // and records them as it goes.
        foreach (var i in VpnAccountProfiles.Order(profiles, preferred, skipPreferred).Where(i => profiles[i].Link.Length > 0 && tried?.Add(profiles[i].Id) != false))
        {
            if (!accountWanted || Environment.TickCount64 >= leaseUntil) return false;
            var id = profiles[i].Id;
            foreach (var transport in TransportOrder(profiles[i]))
            {
                if (!accountWanted || attemptEpoch != accountEpoch || Environment.TickCount64 >= leaseUntil) return false;
                // In Toggle-driven passes the lease is refreshed at most every five seconds.
                // Transient failures are only logged, while expired-session and non-retryable
                // errors propagate.
                if (tried is not null && Environment.TickCount64 >= nextHeartbeat)
                {
                    nextHeartbeat = Environment.TickCount64 + 5_000;
                    try { await RefreshLease(); } catch (Exception error) when (Retryable(error) && !ExpiredSession(error)) { if (accountWanted && attemptEpoch == accountEpoch) Log(VpnEvent.LeaseFailed, VpnReason.Retry, null, error); }
                    if (!accountWanted || attemptEpoch != accountEpoch || Environment.TickCount64 >= leaseUntil) return false;
                }
                // The lookup uses the current accountProfiles rather than the snapshot, so a
                // profile that is gone or no longer lists this transport is skipped.
                var selected = Array.FindIndex(accountProfiles, p => p.Id == id && p.AllTransports.Contains(transport));
                if (selected < 0) continue;
                Log(VpnEvent.TunnelAttempt, VpnReason.Retry, id);
                // The previous tunnel is stopped first, and no new one starts unless that stop is
                // confirmed.
                Disconnect(false, VpnReason.Retry);
                if (workerStopUnconfirmed || !accountWanted) return false;
                SelectServerIndex(selected);
                status.Text = "ПОДКЛЮЧЕНИЕ · " + VpnAccountProfiles.Title(id, accountProfiles[selected].Name);
                if (selected < links.Length) links[selected] = transport.Link;
                try
                {
                    if (TestStartTunnel is not null) { await TestStartTunnel(id);active = true; }
                    else await StartAccountTunnel(explicitHandover);
                    if (!accountWanted || Environment.TickCount64 >= leaseUntil) { Disconnect(true, !accountWanted ? VpnReason.Cancelled : VpnReason.LeaseExpired); return false; }
                    // The exit is rechecked after 20 s when the route is verified, or after 5 s
                    // when it is not.
                    health.Reset();connectedServer = id;connectedLink = transport.Link;connectedTransport = transport.Type;nextExitCheck = Environment.TickCount64 + (RouteVerified ? 20_000 : 5_000);
                    if (RouteVerified) Log(VpnEvent.TunnelReady, VpnReason.Success);
                    else Log(VpnEvent.ProbeSuspected, VpnReason.RouteUnverified);
                    if (skipPreferred && preferred is not null && VpnAccountProfiles.Location(preferred) != VpnAccountProfiles.Location(id))
                    {
                        var name = accountProfiles.FirstOrDefault(p => p.Id == preferred)?.Name ?? preferred;
                        hint = VpnAccountProfiles.Title(preferred, name) + " недоступен — переключил на " + VpnAccountProfiles.Title(id, accountProfiles[selected].Name);
                    }
                    return true;
                }
                catch (VpnSwitchException) { throw; }
                catch (Win32Exception cancelled) when (cancelled.NativeErrorCode == 1223) { throw; }
                catch (Exception error) { Log(VpnEvent.TunnelFailed, VpnReason.Retry, id, error);Disconnect(false, VpnReason.Retry);if (workerStopUnconfirmed || !accountWanted) return false; }
            }
        }
        return false;
    }
    /// <summary>
    /// Guests and busy states are ignored. The chosen profile is preferred but others may be used
    /// instead. If all of them fail, it shows the server wait when inactive, or schedules a recheck
    /// when still active.
    /// </summary>
    async Task SwitchAccountServer(int index)
    {
        if (VpnAccount.IsGuest(VpnAccount.Effective())) return;
        if (index < 0 || index >= accountProfiles.Length || busy) return;
        busy = true;Log(VpnEvent.ConnectRequested, VpnReason.User, accountProfiles[index].Id);
        try
        {
            if (!await TryAccountProfiles(preferred: accountProfiles[index].Id))
            {
                if (workerStopUnconfirmed || !accountWanted) return;
                if (!active) ShowServerWait();
                else { status.Text = "СЕРВЕРЫ НЕ ОТВЕЧАЮТ";nextExitCheck = Environment.TickCount64 + 5_000; }
            }
        }
        finally { busy = false;servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective());UpdateTray(); }
    }
    Task RecoverAccountTunnel(VpnReason reason = VpnReason.TunnelInactive) => RecoverAccountTunnelWithLease(reason, false);
    /// <summary>
    /// Proxy-only mode and preview count as verified once active, while whole-PC mode needs the
    /// last check to report Verified.
    /// </summary>
    bool RouteVerified => active && (presentationPreview || !wholePc.Checked || lastReadiness == RouteReadiness.Verified);
    /// <summary>
    /// Outside tests, whole-PC mode traces the system routes. Otherwise proxy reachability alone
    /// decides, and no country is returned.
    /// </summary>
    async Task<RouteEvidence> CheckActiveRoute(int proxyPort)
    {
        if (TestStartTunnel is null && wholePc.Checked)
            return await SystemRouteHealth.Check(proxyPort, activeRoutes, SystemRouteHealth.Trace, VpnHealth.Reachable, (host, family) => SystemRouteHealth.Trace(host, null, family));
        return new RouteEvidence(await VpnHealth.Reachable(proxyPort)
            ? RouteReadiness.Verified
            : RouteReadiness.Unverified, null);
    }
    /// <summary>
    /// Stores the readiness that RouteVerified reads, then shows the proxy address, an unverified
    /// exit, or connected with the country when it is known.
    /// </summary>
    void ShowRouteEvidence(RouteEvidence evidence)
    {
        lastReadiness = evidence.State;
        UpdateTray();
        if (!wholePc.Checked) status.Text = $"ПРОКСИ ПОДКЛЮЧЁН\n127.0.0.1:{port}";
        else status.Text = evidence.State == RouteReadiness.Unverified
            ? "ВЫХОД НЕ ПРОВЕРЕН"
            : "VPN ПОДКЛЮЧЁН" + (evidence.Country is null ? "" : " · " + evidence.Country);
    }
}
