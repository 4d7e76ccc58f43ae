/*
 * Keeps a signed-in account and a fallback guest credential on disk and makes the HTTPS calls that
 * obtain and use them. Stored files pass through SecretStore.Transform, true when writing and
 * false when reading, and are written to a temporary file first. Request is the single path to the
 * service: it picks the credential, limits which paths a guest may call, adds fields for full
 * accounts and caps response size; Call turns non-OK replies into VpnAccountException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace NORRORIO.VPN;

static class VpnAccount
{
    const string Origin = "https://norrorio.tech";
    /// <summary>
    /// Redirects are not followed and no proxy is used; the 20-second client timeout sits inside
    /// the longer per-request deadline used by Request.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
    internal static HttpClient? TestClient;
    internal static string? TestDirectory;
    internal static TimeSpan RequestDeadline = TimeSpan.FromSeconds(25);
    static string AccountPath => Path.Combine(
        TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"),
        "account.bin");
    static string GuestPath => Path.Combine(Path.GetDirectoryName(AccountPath)!, "guest.bin");
    static string InstallationPath => Path.Combine(Path.GetDirectoryName(AccountPath)!, "guest-installation.bin");

    internal static bool IsGuest(JsonObject? credential)
    {
        var token = credential?["access_token"]?.GetValue<string>();
        // Guest tokens are the axmg_ prefix plus exactly 43 URL-safe characters; full account
        // tokens use axmv_ instead, see Save.
        return token != null && System.Text.RegularExpressions.Regex.IsMatch(token, "\\Aaxmg_[A-Za-z0-9_-]{43}\\z");
    }

    internal static JsonObject? ReadGuest()
    {
        try
        {
            var value = JsonNode.Parse(SecretStore.Transform(File.ReadAllBytes(GuestPath), false))!.AsObject();
            // Any unreadable file, parse error or non-boolean guest field lands in the catch, so
            // callers see only null or a guest-shaped credential flagged guest: true.
            return IsGuest(value) && value["guest"]?.GetValue<bool>() == true ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A saved account takes precedence; the guest credential is used only when no account file
    /// reads back.
    /// </summary>
    internal static JsonObject? Effective() => Read() ?? ReadGuest();

    static void ProtectedWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh GUID per write keeps concurrent writers off each other's temporary file, and the
        // finally removes it when the move did not happen.
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(pending, SecretStore.Transform(bytes, true));
            File.Move(pending, path, true);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    internal static async Task<JsonObject> EnsureGuest(CancellationToken cancel = default)
    {
        if (Read() != null) throw new InvalidOperationException("account_present");
        var existing = ReadGuest();
        if (existing != null)
        {
            return existing;
        }
        string secret;
        // The installation secret is created once and reused, so later guest starts present the
        // same value; a stored secret failing the shape check throws rather than being replaced.
        if (File.Exists(InstallationPath))
        {
            secret = Encoding.UTF8.GetString(SecretStore.Transform(File.ReadAllBytes(InstallationPath), false));
        }
        else
        {
            // 32 random bytes give 44 base64 characters ending in one '='; trimming it and
            // swapping + and / yields the 43-character URL-safe form the next check expects.
            secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            ProtectedWrite(InstallationPath, Encoding.UTF8.GetBytes(secret));
        }
        if (!System.Text.RegularExpressions.Regex.IsMatch(secret, "\\A[A-Za-z0-9_-]{43}\\z"))
        {
            throw new InvalidDataException("invalid_installation_secret");
        }
        // Sent without a bearer token to the guest base path; guest: true also restricts the call
        // to the guest path list.
        var (status, result) = await Request("start", new JsonObject
        {
            ["installation_secret"] = secret,
            ["name"] = Environment.MachineName,
            ["platform"] = "windows"
        }, cancel, guest: true);
        if (status != HttpStatusCode.OK) throw new VpnAccountException("guest_unavailable", (int)status);
        // The reply is stored only if it carries a guest-shaped token, guest: true and a
        // speed_limit_bps of exactly 1000000.
        if (!IsGuest(result) || result["guest"]?.GetValue<bool>() != true || result["speed_limit_bps"]?.GetValue<int>() != 1000000)
        {
            throw new InvalidDataException("invalid_guest_credential");
        }
        ProtectedWrite(GuestPath, Encoding.UTF8.GetBytes(result.ToJsonString()));
        return result;
    }

    public static JsonObject? Read()
    {
        try { return JsonNode.Parse(SecretStore.Transform(File.ReadAllBytes(AccountPath), false))?.AsObject(); }
        catch { return null; }
    }

    internal static void Save(JsonObject account)
    {
        // Only axmv_ tokens are accepted, which keeps guest credentials out of the account file.
        if (!System.Text.RegularExpressions.Regex.IsMatch(account["access_token"]?.GetValue<string>() ?? "", "\\Aaxmv_[A-Za-z0-9_-]{43}\\z"))
            throw new InvalidDataException("invalid_account_token");
        Directory.CreateDirectory(Path.GetDirectoryName(AccountPath)!);
        var pending = AccountPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(pending, SecretStore.Transform(Encoding.UTF8.GetBytes(account.ToJsonString()), true));
            File.Move(pending, AccountPath, true);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
        }
    }

    public static void Forget()
    {
        // Only the account file is removed; the guest and installation files remain, so Effective
        // falls back to a stored guest credential.
        if (File.Exists(AccountPath)) File.Delete(AccountPath);
    }

    static async Task<(HttpStatusCode Status, JsonObject Body)> Request(string path, JsonObject? body, CancellationToken cancel, bool authenticated = false, JsonObject? account = null, bool guest = false)
    {
        // An explicit account wins over the stored one, and nothing is looked up for
        // unauthenticated calls.
        var credential = authenticated ? account ?? Effective() : null;
        guest = guest || IsGuest(credential);
        // Guest-mode calls outside this list fail before anything is sent.
        if (guest && path is not ("start" or "me" or "servers" or "connect" or "heartbeat" or "disconnect")) throw new InvalidOperationException("guest_operation_denied");
        // Full accounts get extra flags: servers gains a query string, while connect and heartbeat
        // bodies are changed in place, so the caller's object keeps the added fields.
        if (!guest && authenticated)
        {
            if (path == "servers") path += "?manual=1&catalog=1&routing=1";
            else if (path == "connect" && body != null) body["manual"] = true;
            else if (path == "heartbeat" && body != null) { body["transports"] = true; body["dns"] = true; }
        }
        using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, (guest ? "https://norrorio.tech/project/vpn/guest/" : "https://norrorio.tech/project/vpn/") + path);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (authenticated)
        {
            // An authenticated call with no stored or supplied token throws login_required without
            // contacting the service.
            var bearer = credential?["access_token"]?.GetValue<string>() ?? throw new InvalidOperationException("login_required");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source cancels on the caller's token or after RequestDeadline, covering the
        // body reads that follow the headers as well.
        deadline.CancelAfter(RequestDeadline);
        try
        {
            using var response = await (TestClient ?? Http).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // The 64 KiB cap is checked against the declared length and again while reading, since
            // the header may be absent.
            if (response.Content.Headers.ContentLength is > 65536) throw new InvalidDataException("account_response_too_large");
            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
            {
                // Sixteen full 4096-byte reads reach exactly 65536 bytes and pass; any further
                // byte throws.
                if (bytes.Length + read > 65536) throw new InvalidDataException("account_response_too_large");
                bytes.Write(buffer, 0, read);
            }
            var value = JsonNode.Parse(bytes.ToArray())?.AsObject() ?? throw new InvalidDataException("account_response_invalid");
            return (response.StatusCode, value);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Cancellation not requested by the caller, including the client's own timeout, is
            // reported as a timeout instead.
            throw new TimeoutException("account_request_timeout");
        }
    }

    public static Task<JsonObject> Login(CancellationToken cancel) => LoginPending(cancel);

    internal static async Task<JsonObject> LoginPending(CancellationToken cancel)
    {
        var (status, start) = await Request("login/start", new JsonObject { ["name"] = Environment.MachineName, ["platform"] = "windows" }, cancel);
        if (status != HttpStatusCode.OK) throw new InvalidOperationException("account_login_unavailable");
        var uri = start!["verification_uri_complete"]!.GetValue<string>();
        // The link is opened only if it is https on port 443 to cabinet.norrorio.tech at
        // /vpn-login.html with no user info.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var verification) ||
            verification.Scheme != "https" || verification.Host != "cabinet.norrorio.tech" ||
            verification.Port != 443 || verification.AbsolutePath != "/vpn-login.html" || verification.UserInfo != "")
            throw new InvalidDataException("account_login_url_invalid");
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        // Polls every 5 seconds for 10 minutes, about 120 attempts; 202 and 429 mean keep waiting,
        // and any other non-OK status ends the login.
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(5000, cancel);
            var (pollStatus, value) = await Request("login/token", new JsonObject { ["device_code"] = start["device_code"]!.GetValue<string>() }, cancel);
            if (pollStatus == HttpStatusCode.OK)
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(value["access_token"]?.GetValue<string>() ?? "", "\\Aaxmv_[A-Za-z0-9_-]{43}\\z"))
                    throw new InvalidDataException("invalid_account_token");
                // The token is returned, not saved; saving is left to the caller.
                return value;
            }
            if (pollStatus is not HttpStatusCode.Accepted and not HttpStatusCode.TooManyRequests) throw new InvalidOperationException("account_login_denied");
        }
        throw new TimeoutException("account_login_expired");
    }

    public static async Task<JsonObject> Me(CancellationToken cancel) => await Call("me", null, cancel);

    internal static async Task<JsonObject> Call(string path, JsonObject? body, CancellationToken cancel = default, JsonObject? account = null)
    {
        var (status, result) = await Request(path, body, cancel, true, account);
        // The server's error string becomes the exception code, falling back to
        // account_unavailable, and the HTTP status travels with it.
        if (status != HttpStatusCode.OK) throw new VpnAccountException(result["error"]?.GetValue<string>() ?? "account_unavailable", (int)status);
        return result;
    }

    internal static void ImportFile(string filename)
    {
        var full = Path.GetFullPath(filename);
        // Imports are accepted only from ~/.secrets/norrorio-vpn; the trailing separator stops a
        // sibling such as norrorio-vpn2 from matching the prefix.
        var allowed = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".secrets", "norrorio-vpn")) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) || new FileInfo(full).Length > 8192)
            throw new InvalidDataException("account_import_path");
        Save(JsonNode.Parse(File.ReadAllText(full))!.AsObject());
        // The source is deleted only after Save accepted and wrote it, so a rejected file stays in
        // place.
        File.Delete(full);
    }
}

sealed class VpnAccountException(string code, int status) : Exception(code) { public int Status { get; } = status; }

internal record VpnTransport(string Type, string Link);
/// <summary>
/// AllTransports falls back to a single xhttp transport on Link when Transports is null or empty.
/// </summary>
internal record VpnAccountProfile(string Id, string Name, string Revision, string Link,
    bool Manual = false, VpnTransport[]? Transports = null, JsonObject? Dns = null)
{ public VpnTransport[] AllTransports => Transports is { Length: > 0 } ? Transports : [new VpnTransport("xhttp", Link)]; }
