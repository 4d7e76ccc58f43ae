/*
 * Keeps two kinds of credential on disk: a signed-in account and a guest credential built from a
 * per-installation secret, and the signed-in account always wins when both exist. Every server
 * call goes through Request. Request picks the credential, sends guest credentials to the guest
 * route with a fixed list of allowed operations, and adds extra flags for full accounts. It caps
 * each response at 65,536 bytes and a deadline. Login opens a checked browser URL and polls for a
 * token. All writes go to a temp file first and are then moved over the target.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;

static class VpnAccount
{
    private const string Origin = "https://service.example";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches Request as its own status code.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Test hooks: TestClient replaces Http in Request, and TestDirectory moves all three files,
    /// because the guest and installation paths are built from AccountPath's directory.
    /// </summary>
    internal static HttpClient? TestClient;
    internal static string? TestDirectory;
    internal static TimeSpan RequestDeadline = TimeSpan.FromSeconds(25);

    private static string AccountPath => Path.Combine(
        TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"),
        "account.bin");
    private static string GuestPath => Path.Combine(Path.GetDirectoryName(AccountPath)!, "guest.bin");
    private static string InstallationPath => Path.Combine(Path.GetDirectoryName(AccountPath)!, "guest-installation.bin");

    /// <summary>
    /// True only for a string token with the guest prefix and exactly 43 URL-safe characters. The
    /// \A and \z anchors also reject a trailing newline, and a null credential or missing token
    /// gives false.
    /// </summary>
    internal static bool IsGuest(JsonObject? credential)
    {
        var token = credential?["access_token"]?.GetValue<string>();
        return token is not null && Regex.IsMatch(token, "\\Aaxmg_[A-Za-z0-9_-]{43}\\z");
    }

    internal static JsonObject? ReadGuest()
    {
        try
        {
            // A missing file, a failed reverse transform, bad JSON or a non-object all end in the
            // catch and give null, so callers see no guest.
            var value = JsonNode.Parse(SecretStore.Transform(File.ReadAllBytes(GuestPath), false))!.AsObject();
            return IsGuest(value) && value["guest"]?.GetValue<bool>() == true ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A signed-in account takes precedence, and the stored guest is used only when no account file
    /// reads back.
    /// </summary>
    internal static JsonObject? Effective() => Read() ?? ReadGuest();

    /// <summary>
    /// Readers see either the old file or the whole new one. The finally removes the temp file only
    /// when the move did not happen.
    /// </summary>
    private static void ProtectedWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, SecretStore.Transform(bytes, true));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static async Task<JsonObject> EnsureGuest(CancellationToken cancel = default)
    {
        // A guest is never created while a signed-in account exists. A stored guest is reused
        // without contacting the server.
        if (Read() is not null) throw new InvalidOperationException("account_present");
        if (ReadGuest() is { } existing) return existing;
        string secret;
        // The installation secret is created once and then reused, so every later guest start from
        // this installation sends the same value.
        if (File.Exists(InstallationPath))
            secret = Encoding.UTF8.GetString(SecretStore.Transform(File.ReadAllBytes(InstallationPath), false));
        else
        {
            // 32 random bytes make 44 base64 characters with one '=' pad. Trimming the pad and
            // swapping '+' and '/' leaves the 43-character URL-safe form that the next check
            // requires.
            secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_');
            ProtectedWrite(InstallationPath, Encoding.UTF8.GetBytes(secret));
        }
        if (!Regex.IsMatch(secret, "\\A[A-Za-z0-9_-]{43}\\z")) throw new InvalidDataException("invalid_installation_secret");
        // guest: true forces the guest route even though no credential exists yet, and the request
        // carries no bearer token.
        var response = await Request("start", new JsonObject { ["installation_secret"] = secret,
            ["name"] = Environment.MachineName, ["platform"] = "windows" }, cancel, guest: true);
        if (response.Status != HttpStatusCode.OK) throw new VpnAccountException("guest_unavailable", (int)response.Status);
        var credential = response.Json;
        // The reply is saved only if its token passes IsGuest, it is flagged guest, and
        // speed_limit_bps is exactly 1,000,000.
        if (!IsGuest(credential) || credential["guest"]?.GetValue<bool>() != true || credential["speed_limit_bps"]?.GetValue<int>() != 1_000_000)
            throw new InvalidDataException("invalid_guest_credential");
        ProtectedWrite(GuestPath, Encoding.UTF8.GetBytes(credential.ToJsonString()));
        return credential;
    }

    public static JsonObject? Read()
    {
        // Unlike ReadGuest, the token is not checked here, so any JSON object read from the
        // account file counts as an account.
        try { return JsonNode.Parse(SecretStore.Transform(File.ReadAllBytes(AccountPath), false))?.AsObject(); }
        catch { return null; }
    }

    /// <summary>
    /// Only full-account tokens pass this check, so a guest credential can never be written to the
    /// account file.
    /// </summary>
    internal static void Save(JsonObject account)
    {
        if (!Regex.IsMatch(account["access_token"]?.GetValue<string>() ?? "", "\\Aaxmv_[A-Za-z0-9_-]{43}\\z"))
            throw new InvalidDataException("invalid_account_token");
        Directory.CreateDirectory(Path.GetDirectoryName(AccountPath)!);
        var bytes = Encoding.UTF8.GetBytes(account.ToJsonString());
        var temp = AccountPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, SecretStore.Transform(bytes, true));
            File.Move(temp, AccountPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Only the account file is removed. The guest credential and installation secret stay, so
    /// Effective then falls back to the guest.
    /// </summary>
    public static void Forget()
    {
        if (File.Exists(AccountPath)) File.Delete(AccountPath);
    }

    private static async Task<(HttpStatusCode Status, JsonObject Json)> Request(string path, JsonObject? body,
        CancellationToken cancel, bool authenticated = false, JsonObject? account = null, bool guest = false)
    {
        // Only authenticated calls pick a credential, and an explicit account overrides the stored
        // one.
        var effective = authenticated ? account ?? Effective() : null;
        // A stored guest credential switches the call to guest mode even when the caller did not
        // ask for it.
        guest = guest || IsGuest(effective);
        if (guest && path is not ("start" or "me" or "servers" or "connect" or "heartbeat" or "disconnect"))
            throw new InvalidOperationException("guest_operation_denied");
        if (!guest && authenticated)
        {
            // These edits change the caller's body object in place. For example, a heartbeat body
            // gains transports and dns set to true.
            if (path == "servers") path += "?manual=1&catalog=1&routing=1";
            else if (path == "connect" && body is not null) body["manual"] = true;
            else if (path == "heartbeat" && body is not null) { body["transports"] = true; body["dns"] = true; }
        }
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            (guest ? Origin + "/project/vpn/guest/" : Origin + "/project/vpn/") + path);
        if (body is not null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (authenticated)
        {
            // An authenticated call with no usable credential fails here, before any network
            // traffic.
            var token = effective?["access_token"]?.GetValue<string>() ?? throw new InvalidOperationException("login_required");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        // The linked source fires on caller cancellation or when RequestDeadline runs out,
        // whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(RequestDeadline);
        try
        {
            using var response = await (TestClient ?? Http).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A declared length over the limit is rejected before reading. The loop below enforces
            // the same limit when the length is missing or wrong.
            if (response.Content.Headers.ContentLength is > 65_536)
                throw new InvalidDataException("account_response_too_large");
            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
            {
                if (bytes.Length + read > 65_536) throw new InvalidDataException("account_response_too_large");
                bytes.Write(buffer, 0, read);
            }
            // A body that is not a JSON object throws on a success status. On an error status it
            // becomes an empty object, so callers still get the status code.
            JsonObject? decoded = null;
            try { decoded = JsonNode.Parse(bytes.ToArray()) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
            return (response.StatusCode, decoded is not null ? decoded
                : response.IsSuccessStatusCode ? throw new VpnAccountResponseException("account_response_invalid")
                : new());
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Cancellation the caller did not request can only be the deadline. Caller
            // cancellation passes through unchanged.
            throw new TimeoutException("account_request_timeout");
        }
    }

    public static async Task<JsonObject> Login(CancellationToken cancel) => await LoginPending(cancel);

    /// <summary>
    /// Returns the token response without saving it, so the caller must pass it to Save.
    /// </summary>
    internal static async Task<JsonObject> LoginPending(CancellationToken cancel)
    {
        var start = await Request("login/start", new JsonObject
        {
            ["name"] = Environment.MachineName,
            ["platform"] = "windows"
        }, cancel);
        if (start.Status != HttpStatusCode.OK) throw new InvalidOperationException("account_login_unavailable");
        var complete = start.Json["verification_uri_complete"]!.GetValue<string>();
        // The URL is opened only if it uses https, the expected host on the default port, the
        // fixed path, and no user info.
        if (!Uri.TryCreate(complete, UriKind.Absolute, out var parsed) || parsed.Scheme != "https" ||
            parsed.Host != "cabinet.service.example" || parsed.Port != 443 ||
            parsed.AbsolutePath != "/vpn-login.html" || parsed.UserInfo != "")
            throw new InvalidDataException("account_login_url_invalid");
        Compat.ShellOpen(complete);
        // The limit is 10 minutes of wall-clock time, and each round waits 5 seconds first, so
        // there are at most about 120 polls.
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(5_000, cancel);
            var response = await Request("login/token", new JsonObject
            {
                ["device_code"] = start.Json["device_code"]!.GetValue<string>()
            }, cancel);
            if (response.Status == HttpStatusCode.OK)
            {
                if (!Regex.IsMatch(response.Json["access_token"]?.GetValue<string>() ?? "", "\\Aaxmv_[A-Za-z0-9_-]{43}\\z"))
                    throw new InvalidDataException("invalid_account_token");
                return response.Json;
            }
            // 202 and 429 both keep polling at the same 5-second pace, and any other status ends
            // the login.
            if (response.Status is not (HttpStatusCode.Accepted or (HttpStatusCode)429))
                throw new InvalidOperationException("account_login_denied");
        }
        throw new TimeoutException("account_login_expired");
    }

    public static async Task<JsonObject> Me(CancellationToken cancel) => await Call("me", null, cancel);

    /// <summary>
    /// A non-200 reply becomes VpnAccountException. Its code is the server's string error field
    /// when there is one, otherwise account_unavailable.
    /// </summary>
    internal static async Task<JsonObject> Call(string path, JsonObject? body = null, CancellationToken cancel = default,
        JsonObject? account = null)
    {
        var response = await Request(path, body, cancel, true, account);
        if (response.Status != HttpStatusCode.OK)
            throw new VpnAccountException(response.Json["error"] is JsonValue v && v.TryGetValue<string>(out var code)
                ? code : "account_unavailable", (int)response.Status);
        return response.Json;
    }

    internal static void ImportFile(string filename)
    {
        var path = Path.GetFullPath(filename);
        // Appending the separator keeps a sibling folder whose name only starts the same way from
        // passing the prefix test.
        var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".secrets", "norrorio-vpn")) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length > 8192)
            throw new InvalidDataException("account_import_path");
        // The source file is deleted only after Save succeeds, so a rejected token leaves the file
        // in place.
        Save(JsonNode.Parse(File.ReadAllText(path))!.AsObject());
        File.Delete(path);
    }
}

/// <summary>
/// Carries the HTTP status code next to the code string, which becomes the message.
/// </summary>
internal sealed class VpnAccountException(string code, int status) : Exception(code)
{
    public int Status { get; } = status;
}

internal sealed class VpnAccountResponseException(string code, Exception? cause = null) : IOException(code, cause);
