/*
 * Downloads, checks, stages and activates update packages under a root folder, and at startup
 * hands control to an activated version. Upgrade fetches metadata with Latest, downloads the zip
 * with Download, then checks it, unpacks it with Extract, compares the payload with VerifyFolder
 * and test-runs it with Probe before moving the stage into the versions folder. It then either
 * records the release as pending, or starts it through Ready and rewrites active.json once the
 * child confirms. Redirect reads active.json at startup, verifies and starts that version, and on
 * failure restores previous.json. Acknowledge is the child side of the Ready handshake, writing
 * the receipt file that Ready polls for.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace NORRORIO.VPN;

internal static class VpnUpdater
{
    /// <summary>
    /// When set, replaces the default root, so Root and every path that Redirect and Acknowledge
    /// build follow it.
    /// </summary>
    internal static string? RootOverride;
    /// <summary>
    /// 512 MiB cap on the sum of declared entry lengths, applied in both Extract and VerifyFolder.
    /// </summary>
    private const long UnpackedLimit = 512L * 1024L * 1024L;

    public static string Root => RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN", "updates");

    /// <summary>
    /// Used only when it returns non-null. Each caller wraps the client in using, so the client is
    /// disposed after one request.
    /// </summary>
    internal static Func<HttpClient>? TestClientFactory;
    private static HttpClient Client()
    {
        var client = TestClientFactory?.Invoke();
        if (client is null)
        {
            // Redirects are off, so a 3xx reply is not OK and fails in both Download and Latest
            // instead of being followed to another host.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromMinutes(3);
        }
        return client;
    }

    private static async Task Download(string url, string path, long limit)
    {
        // release.Url comes from downloaded metadata, so only URLs under the fixed prefix with no
        // query or fragment are fetched.
        if (!url.StartsWith("https://downloads.example/vpn/updates/", StringComparison.Ordinal) || url.Contains('?') || url.Contains('#'))
            throw new InvalidDataException("transport_origin");
        using var client = Client();
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // ContentLength is nullable. A missing header compares false and falls through to the byte
        // counting below. Any status other than exactly 200 fails.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > limit)
            throw new InvalidDataException("transport_status");
        await using var input = await response.Content.ReadAsStreamAsync();
        // CreateNew fails if the file already exists. Upgrade passes a freshly created stage
        // folder, so the file is new.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[65536];
        long count = 0;
        int n;
        while ((n = await input.ReadAsync(buffer)) > 0)
        {
            // Bytes are counted before each write, so at most limit bytes reach disk. With limit
            // 100, reads of 64 and 64 give 128, which throws before the second write.
            count += n;
            if (count > limit) throw new InvalidDataException("download_limit");
            await output.WriteAsync(buffer.AsMemory(0, n));
        }
    }

    public static async Task<VpnRelease> Latest()
    {
        using var client = Client();
        using var response = await client.GetAsync("https://downloads.example/vpn/updates/windows-x64/latest.json", HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > 8192)
            throw new InvalidDataException("metadata_transport");
        await using var input = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        var buffer = new byte[1024];
        int n;
        while ((n = await input.ReadAsync(buffer)) > 0)
        {
            // Checked before writing. With 8000 bytes buffered and a 1024-byte read, 9024 exceeds
            // 8192 and throws.
            if (output.Length + n > 8192) throw new InvalidDataException("metadata_limit");
            output.Write(buffer, 0, n);
        }
        return VpnRelease.Parse(System.Text.Encoding.UTF8.GetString(output.ToArray()));
    }

    /// <summary>
    /// Rejects names that are empty, rooted, use backslashes or colons, contain "." or ".."
    /// segments or empty "//" segments, or carry the Unix symbolic-link type in the high 16 bits of
    /// the external attributes.
    /// </summary>
    private static string EntryName(ZipArchiveEntry entry)
    {
        var name = entry.FullName;
        if (name.Length == 0 || name.StartsWith('/') || name.Contains('\\') || name.Contains(':') ||
            name.Split('/').Any(p => p is "." or "..") || name.Contains("//") ||
            ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            throw new InvalidDataException("zip_path");
        return name;
    }

    /// <summary>
    /// Lazily yields every file beneath dir, and throws on any reparse point, including dir itself,
    /// instead of following it. The checks run only as the result is enumerated.
    /// </summary>
    private static IEnumerable<string> Walk(string dir)
    {
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("reparse_directory");
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            var attrs = File.GetAttributes(entry);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("reparse_entry");
            if ((attrs & FileAttributes.Directory) != 0)
                foreach (var child in Walk(entry)) yield return child;
            else yield return entry;
        }
    }

    public static void Extract(string zip, string destination)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zip);
        // Case-insensitive with trailing slashes trimmed, so a folder entry "a/" and a file "A"
        // count as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        if (archive.Entries.Count > 4096)
            throw new InvalidDataException("zip_count");
        foreach (var item in archive.Entries)
        {
            var name = EntryName(item);
            if (!names.Add(name.TrimEnd('/'))) throw new InvalidDataException("zip_duplicate");
            var result = Path.GetFullPath(Path.Combine(destination, name));
            // Requiring the separator after the destination rejects sibling folders that share its
            // prefix, and also rejects the destination itself.
            if (!result.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("zip_escape");
            // Entries ending in '/' are directories and have no content to copy.
            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(result);
                continue;
            }
            // The total uses the declared Length before any reading. The copy loop then holds the
            // real bytes to that same figure, so the cap cannot be bypassed.
            total += item.Length;
            if (item.Length < 0 || total > UnpackedLimit) throw new InvalidDataException("zip_size");
            Directory.CreateDirectory(Path.GetDirectoryName(result)!);
            using var input = item.Open();
            // CreateNew makes a second write to the same path throw instead of overwriting.
            using var output = new FileStream(result, FileMode.CreateNew);
            var buffer = new byte[65536];
            long copied = 0;
            int n;
            while ((n = input.Read(buffer)) > 0)
            {
                copied += n;
                if (copied > item.Length) throw new InvalidDataException("zip_length");
                output.Write(buffer, 0, n);
            }
            // Both overlong and short entries fail, so each file on disk matches its declared
            // length exactly.
            if (copied != item.Length) throw new InvalidDataException("zip_truncated");
        }
    }

    /// <summary>
    /// Checks release.zip against the release, then requires the payload folder to hold exactly the
    /// zip's files with equal lengths and SHA-256 hashes. It runs on the stage, on an already
    /// existing target, on the prior active version, and in Redirect before any launch.
    /// </summary>
    public static void VerifyFolder(string versionDir, VpnRelease release)
    {
        var zip = Path.Combine(versionDir, "release.zip");
        release.CheckFile(zip);
        var payload = Path.Combine(versionDir, "payload");
        using var archive = ZipFile.OpenRead(zip);
        // Materialized first, so reparse points anywhere in the payload fail before any hashing.
        var existing = Walk(payload).ToArray();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        if (archive.Entries.Count > 4096)
            throw new InvalidDataException("zip_count");
        foreach (var entry in archive.Entries)
        {
            var name = EntryName(entry);
            // Directory entries are skipped. Walk yields only files, so empty folders on disk do
            // not affect the set comparison below.
            if (name.EndsWith('/')) continue;
            if (!names.Add(name)) throw new InvalidDataException("zip_duplicate");
            total += entry.Length;
            if (total > UnpackedLimit) throw new InvalidDataException("zip_size");
            var file = Path.Combine(payload, name);
            if (!File.Exists(file) || new FileInfo(file).Length != entry.Length)
                throw new InvalidDataException("payload_missing");
            using var stream = entry.Open();
            // Compared as strings with VpnRelease.Hash of the extracted file, so both must use the
            // same text form.
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            if (VpnRelease.Hash(file) != hash)
                throw new InvalidDataException("payload_changed");
        }
        // Disk paths get forward slashes to match zip names. Missing files already failed above,
        // so this set comparison catches extra files.
        if (!existing.Select(p => Path.GetRelativePath(payload, p).Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(names))
            throw new InvalidDataException("payload_extra");
    }

    /// <summary>
    /// Writes the text to a uniquely named sibling, then moves it over the target, so readers never
    /// see a partly written file.
    /// </summary>
    private static void Atomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Code and Sha together name the folder, so the same code with a different hash gets a
    /// separate folder.
    /// </summary>
    private static string DirectoryFor(string root, VpnRelease release) => Path.Combine(root, "versions", release.Code + "-" + release.Sha);

    private static Process Spawn(string exe, IEnumerable<string> args)
    {
        // ArgumentList passes each argument separately, with no manual quoting.
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info) ?? throw new IOException("child_start");
    }

    private static async Task Probe(string folder, VpnRelease release)
    {
        // The candidate must exit with code 0 within 25 seconds. On a timeout or any other wait
        // failure, it is killed and the error rethrown.
        using var child = Spawn(Path.Combine(folder, "payload", "NORRORIO.VPN.exe"), ["--update-probe", release.Code.ToString(), release.Version]);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        try { await child.WaitForExitAsync(timeout.Token); }
        catch { try { child.Kill(); } catch { } throw; }
        if (child.ExitCode != 0) throw new InvalidDataException("candidate_probe");
    }

    /// <summary>
    /// Starts the candidate with a receipt path and a fresh nonce, then polls 200 times at 100 ms,
    /// about 20 seconds, for Acknowledge's receipt. A matching receipt must be followed by one more
    /// second of running. On success the caller owns the process; on any failure it is killed and
    /// disposed.
    /// </summary>
    private static async Task<Process> Ready(string folder, string root, VpnRelease release, bool smoke, string mode = "normal")
    {
        var nonce = Guid.NewGuid().ToString("N");
        var receipt = Path.Combine(root, "ready-" + nonce + ".json");
        var child = Spawn(Path.Combine(folder, "payload", "NORRORIO.VPN.exe"), ["--update-start", receipt, nonce, smoke ? "smoke" : mode]);
        try
        {
            for (var i = 0; i < 200; i++)
            {
                if (child.HasExited) throw new InvalidDataException("candidate_exited");
                if (File.Exists(receipt))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(receipt));
                    var json = doc.RootElement;
                    // A missing property throws from GetProperty and reaches the catch below,
                    // which kills the child.
                    if (json.GetProperty("nonce").GetString() != nonce || json.GetProperty("code").GetInt32() != release.Code || json.GetProperty("version").GetString() != release.Version)
                        throw new InvalidDataException("readiness_mismatch");
                    await Task.Delay(1000);
                    if (child.HasExited) throw new InvalidDataException("candidate_unhealthy");
                    return child;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("readiness_timeout");
        }
        catch
        {
            try { if (!child.HasExited) child.Kill(); } catch { }
            child.Dispose();
            throw;
        }
    }

    public static async Task<string> Upgrade(string root, bool smoke, Action<string> status, Func<Task>? beforeSwitch = null, bool resume = false, bool launch = true, Func<bool>? prepareAllowed = null)
    {
        // A normal run must target Root itself. A smoke run must sit under the user profile's tmp
        // folder and never at Root.
        if (!smoke && !Path.GetFullPath(root).Equals(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("update_root");
        if (smoke)
        {
            var smokeRoot = Path.GetFullPath(root);
            if (!smokeRoot.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tmp") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || Path.GetFullPath(root).Equals(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("smoke_root");
        }
        Directory.CreateDirectory(root);
        // FileShare.None keeps this handle exclusive for the whole method, so a second Upgrade on
        // the same root fails to open it rather than running alongside.
        using var guard = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        status("Проверяем подписанную версию…");
        var release = await Latest();
        // Only codes above 73 continue: lower codes are refused as downgrades, and 73 is reported
        // as already current.
        if (release.Code < 73) return "Сервер предлагает старую версию. Понижение отклонено.";
        if (release.Code == 73) return "Установлена последняя версия (0.3.42).";
        var active = Path.Combine(root, "active.json");
        var before = File.Exists(active) ? File.ReadAllText(active) : null;
        // A damaged active install throws here, before anything is downloaded.
        if (before is not null)
        {
            var previous = VpnRelease.Parse(before);
            VerifyFolder(DirectoryFor(root, previous), previous);
            if (previous.Code >= release.Code) return "Более новая или текущая версия уже установлена (" + previous.Version + ").";
        }
        // The finally block deletes the stage if it still exists. After Directory.Move it no
        // longer does, so the installed target is kept.
        var stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            status("Скачиваем " + release.Version + "…");
            await Download(release.Url, Path.Combine(stage, "release.zip"), release.Size);
            // Rechecked under AutoUpdate.StateLock after the download, so the work is dropped if
            // preparing was disallowed meanwhile.
            if (!launch && prepareAllowed is not null)
                lock (AutoUpdate.StateLock) { if (!prepareAllowed()) { Directory.Delete(stage, true); return "Автообновление выключено; загрузка отменена."; } }
            release.CheckFile(Path.Combine(stage, "release.zip"));
            File.WriteAllText(Path.Combine(stage, "release.json"), release.Text);
            Extract(Path.Combine(stage, "release.zip"), Path.Combine(stage, "payload"));
            VerifyFolder(stage, release);
            await Probe(stage, release);
            var target = DirectoryFor(root, release);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            foreach (var path in new[] { root, Path.Combine(root, "versions"), stage })
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("update_reparse");
            // A target left by an earlier run is verified in place, and the new stage is deleted
            // in finally.
            if (Directory.Exists(target)) VerifyFolder(target, release);
            else Directory.Move(stage, target);

            if (!launch)
            {
                lock (AutoUpdate.StateLock)
                {
                    if (prepareAllowed is not null && !prepareAllowed()) return "Автообновление выключено; подготовленная версия не активирована.";
                    // Raw text is compared with what was read at the start. Both values are null
                    // when active.json never existed.
                    if ((File.Exists(active) ? File.ReadAllText(active) : null) != before) throw new IOException("active_changed_during_update");
                    if (before is not null) Atomic(Path.Combine(root, "previous.json"), before);
                    var message = "Найдена " + release.Version + " — установится при следующем запуске";
                    // The release is only marked pending here. It runs when Redirect next reads
                    // active.json.
                    AutoUpdate.Write(root, "pending", release.Code, message);
                    Atomic(active, release.Text);
                    return message;
                }
            }
            if (beforeSwitch is not null) await beforeSwitch();
            status("Запускаем проверенную версию…");
            // smoke overrides this mode inside Ready.
            using var ready = await Ready(target, root, release, smoke, resume ? "resume" : "updated");
            try
            {
                // active.json changes only after the candidate reports ready. If it changed
                // meanwhile, or any write fails, the running candidate is killed.
                if ((File.Exists(active) ? File.ReadAllText(active) : null) != before) throw new IOException("active_changed_during_update");
                if (before is not null) Atomic(Path.Combine(root, "previous.json"), before);
                Atomic(active, release.Text);
                // The Process object is disposed on return, but Dispose does not end the child,
                // which keeps running.
                Atomic(Path.Combine(root, "last-receipt.json"), System.Text.Json.JsonSerializer.Serialize(new { release.Version, release.Code, release.Sha, ready.Id, state = "ready", smoke }));
            }
            catch
            {
                try { if (!ready.HasExited) ready.Kill(); } catch { }
                throw;
            }
            return "Обновление установлено: " + release.Version;
        }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
    }

    /// <summary>
    /// Returns true once the version named in active.json is verified, probed and reported ready.
    /// Returns false when there is no such file, when the code is 73 or lower, or after a rollback.
    /// </summary>
    public static bool Redirect(bool autostart = false, bool smoke = false)
    {
        var active = Path.Combine(Root, "active.json");
        if (!File.Exists(active)) return false;
        var text = File.ReadAllText(active);
        try
        {
            var release = VpnRelease.Parse(text);
            if (release.Code <= 73) return false;
            var folder = DirectoryFor(Root, release);
            VerifyFolder(folder, release);
            // Async steps are awaited synchronously because this method is not async.
            Probe(folder, release).GetAwaiter().GetResult();
            using var ready = Ready(folder, Root, release, smoke, autostart ? "startup" : "normal").GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            try
            {
                // Rolls back only if active.json still holds the text read at the start, so a
                // newer write is not overwritten. If previous.json fails to parse or verify, no
                // active.json remains, and the next call returns false early.
                if (File.Exists(active) && File.ReadAllText(active) == text)
                {
                    File.Move(active, Path.Combine(Root, "failed-active.json"), true);
                    var previous = Path.Combine(Root, "previous.json");
                    if (File.Exists(previous))
                    {
                        var old = VpnRelease.Parse(File.ReadAllText(previous));
                        VerifyFolder(DirectoryFor(Root, old), old);
                        Atomic(active, old.Text);
                    }
                }
            }
            catch { }
            try
            {
                // The fallback label is used when the failed text cannot be parsed. Errors in
                // reporting are swallowed, so the method still returns false.
                var failedVersion = "из обновления";
                try { failedVersion = VpnRelease.Parse(text).Version; } catch { }
                AutoUpdate.RolledBack(Root, failedVersion);
            }
            catch { }
            return false;
        }
    }

    public static void Acknowledge(string path, string nonce)
    {
        // Accepts only 32 lowercase hex digits, the Guid "N" form that Ready creates, and a file
        // name built from that same nonce.
        if (!System.Text.RegularExpressions.Regex.IsMatch(nonce, "\\A[0-9a-f]{32}\\z") || Path.GetFileName(path) != "ready-" + nonce + ".json")
            throw new InvalidDataException("readiness_path");
        var full = Path.GetFullPath(path);
        // The receipt must lie under Root or under the user profile's tmp folder, where smoke
        // roots are allowed.
        var allowed = full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "tmp") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!allowed) throw new InvalidDataException("readiness_owner");
        // The code and version are fixed, so Ready accepts this receipt only when its release has
        // code 73 and version "0.3.42".
        Atomic(full, System.Text.Json.JsonSerializer.Serialize(new { nonce, code = 73, version = "0.3.42" }));
    }
}
