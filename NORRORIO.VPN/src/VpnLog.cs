/*
 * Appends one JSON line per event to client.jsonl or worker.jsonl in a per-user folder, which
 * tests can override. Each record holds only enum names, small clamped numbers, a sanitized node
 * id and an exception category, never message text. A named mutex derived from the file path
 * serializes writers across processes. The file rotates into three numbered archives before it
 * would pass 256 KiB. Any failure, including a busy lock, drops the record.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace NORRORIO.VPN;

internal static class VpnLog
{
    internal const int MaxBytes = 262144, Archives = 3;
    internal static string? DirectoryOverride;
    private static readonly JsonSerializerOptions Json = new()
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// The first matching arm wins, and anything not listed becomes other.
    /// </summary>
    private static string Error(Exception? e) => e switch
    {
        null => "none", OperationCanceledException => "cancelled",
        TimeoutException => "timeout", HttpRequestException => "http",
        SocketException => "socket", AuthenticationException => "tls",
        VpnAccountException => "account", System.ComponentModel.Win32Exception => "win32",
        InvalidDataException => "invalid_data", IOException => "io",
        UnauthorizedAccessException => "access", _ => "other"
    };

    /// <summary>
    /// DirectoryOverride wins outright; otherwise TestDirectory, when set, replaces the local
    /// application data folder but still gets a logs subfolder.
    /// </summary>
    internal static string Root => DirectoryOverride ??
        Path.Combine(VpnAccount.TestDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NORRORIO", "VPN"), "logs");

    public static void Write(VpnEvent evt, VpnReason reason = VpnReason.None,
        string? node = null, Exception? error = null, bool? active = null,
        int? leaseSeconds = null, int? profiles = null,
        VpnLogChannel channel = VpnLogChannel.Client, bool? networkAvailable = null,
        bool? guest = null)
    {
        try
        {
            // Node ids that do not match the short lowercase pattern are logged as other, so free
            // text never reaches the file.
            var safeNode = node == null ? null : Regex.IsMatch(node, "^[a-z0-9][a-z0-9-]{0,31}$")
                ? node : "other";
            // net48's HttpRequestException carries no error kind or status code, so only the
            // account exception's status is recorded.
            string? httpError = null;
            // Values outside 100 to 599 are dropped in the record.
            var status = (error as VpnAccountException)?.Status;
            // Lease seconds and profile counts are clamped, so a 300-second lease is written as
            // 180, and null fields are omitted by the serializer options.
            var record = new {
                time = DateTimeOffset.UtcNow, version = "0.3.70", versionCode = 101,
                pid = Environment.ProcessId, channel = channel.ToString(),
                @event = Enum.IsDefined(evt) ? evt.ToString() : "Unknown",
                reason = Enum.IsDefined(reason) ? reason.ToString() : "None",
                node = safeNode,
                error = error is null ? null : Error(error),
                httpError,
                httpStatus = status is >= 100 and <= 599 ? status : null,
                active = active, networkAvailable = networkAvailable,
                guest = guest,
                leaseSeconds = leaseSeconds is { } lease ? Math.Clamp(lease, 0, 180) : (int?)null,
                profiles = profiles is { } count ? Math.Clamp(count, 0, 100) : (int?)null
            };
            var line = JsonSerializer.Serialize(record, Json) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            var root = Path.GetFullPath(Root);
            var file = Path.Combine(root, channel == VpnLogChannel.Worker
                ? "worker.jsonl" : "client.jsonl");
            // Hashing the upper-cased full path gives every process the same mutex name for the
            // same file, whatever the casing of the path.
            using var mutex = new Mutex(false, "Local\\NORRORIO.VPN.Log." + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(file.ToUpperInvariant()))).Substring(0, 24));
            var locked = false;
            try
            {
                // The wait is at most 25 ms, and an abandoned mutex still grants ownership, so it
                // counts as locked.
                try { locked = mutex.WaitOne(25); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) return;
                Directory.CreateDirectory(root);
                // Rotation happens before the append, whenever the new line would push the file
                // past MaxBytes.
                if (File.Exists(file) && new FileInfo(file).Length + bytes.Length > MaxBytes)
                {
                    // Runs from the oldest slot down: .2 overwrites .3, .1 moves to .2, and the
                    // live file moves to .1, so the append below starts a new file.
                    for (var position = Archives; position >= 1; position--)
                    {
                        var source = position == 1 ? file : $"{file}.{position - 1}";
                        var target = $"{file}.{position}";
                        if (File.Exists(source)) File.Move(source, target, true);
                    }
                }
                // These sharing flags let other processes read, append or rotate the file while
                // this handle is open.
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                stream.Write(bytes);
            }
            finally { if (locked) mutex.ReleaseMutex(); }
        }
        catch { /* Logging must never affect tunnel liveness or user interaction. */ }
    }
}
