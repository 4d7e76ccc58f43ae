/*
 * Appends one JSON line per event to client.jsonl or worker.jsonl under a logs folder and rotates
 * the file at 256 KiB into three numbered archives. Records carry only coarse values: an error
 * category label, clamped numbers, and node names limited to a short pattern. A named mutex per
 * file path serialises writers across processes. If the mutex cannot be taken within 25 ms, the
 * record is dropped, and Write swallows every exception so logging never disturbs the caller.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace NORRORIO.VPN;
internal static class VpnLog
{
    internal const int MaxBytes = 262_144, Archives = 3;
    internal static string? DirectoryOverride;
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// The first matching arm wins, so derived types get their base type's label. For example,
    /// FileNotFoundException is logged as "io".
    /// </summary>
    static string Error(Exception? e) => e switch
    {
        null => "none",
        OperationCanceledException => "cancelled",
        TimeoutException => "timeout",
        HttpRequestException => "http",
        SocketException => "socket",
        AuthenticationException => "tls",
        VpnAccountException => "account",
        Win32Exception => "win32",
        InvalidDataException => "invalid_data",
        IOException => "io",
        UnauthorizedAccessException => "access",
        _ => "other",
    };
    /// <summary>
    /// DirectoryOverride replaces the whole path, while VpnAccount.TestDirectory replaces only the
    /// parent of "logs".
    /// </summary>
    internal static string Root => DirectoryOverride ?? Path.Combine(
        VpnAccount.TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"),
        "logs");
    public static void Write(VpnEvent evt, VpnReason reason = VpnReason.None,
        string? node = null, Exception? error = null, bool? active = null, int? leaseSeconds = null,
        int? profiles = null, VpnLogChannel channel = VpnLogChannel.Client,
        bool? networkAvailable = null, bool? guest = null)
    {
        try
        {
            // A name outside the pattern, such as "DE-1" with capitals, is logged as "other".
            var safeNode = node == null ? null : Regex.IsMatch(node, "^[a-z0-9][a-z0-9-]{0,31}$") ? node : "other";
            var record = new
            {
                time = DateTimeOffset.UtcNow,
                version = "0.3.42",
                schema = 73,
                pid = Environment.ProcessId,
                channel = channel.ToString(),
                evt = Enum.IsDefined(evt) ? evt.ToString() : "Unknown",
                reason = Enum.IsDefined(reason) ? reason.ToString() : VpnReason.None.ToString(),
                node = safeNode,
                err = error == null ? null : Error(error),
                status = error is VpnAccountException { Status: >= 100 and <= 599 } account ? (int?)account.Status : null,
                active, network_available = networkAvailable, guest,
                lease_time_left_s = leaseSeconds.HasValue ? (int?)Math.Clamp(leaseSeconds.Value, 0, 180) : null,
                profiles = profiles.HasValue ? (int?)Math.Clamp(profiles.Value, 0, 100) : null,
            };
            var line = JsonSerializer.Serialize(record, Json) + "\n";
            var data = Encoding.UTF8.GetBytes(line);
            var dir = Path.GetFullPath(Root);
            var path = Path.Combine(dir, channel == VpnLogChannel.Worker ? "worker.jsonl" : "client.jsonl");
            // The lock name comes from a hash of the upper-cased full path, so spellings of the
            // path that differ only in case share one lock within the session.
            using var mutex = new Mutex(false, "Local\\NORRORIO.VPN.Log." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Substring(0, 24));
            bool owned = false;
            try
            {
                // An abandoned mutex means the previous holder died without releasing it. The wait
                // still acquires it, so writing continues.
                try { owned = mutex.WaitOne(25); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return;
                Directory.CreateDirectory(dir);
                // Rotation runs when the next record would push the file past MaxBytes. It moves
                // .2→.3, .1→.2 and the live file→.1, overwriting the oldest archive.
                if (File.Exists(path) && new FileInfo(path).Length + data.Length > MaxBytes)
                {
                    for (var archive = Archives; archive >= 1; archive--)
                    {
                        var oldPath = archive == 1 ? path : path + "." + (archive - 1);
                        var newPath = path + "." + archive;
                        if (File.Exists(oldPath)) File.Move(oldPath, newPath, true);
                    }
                }
                // The share flags let other processes keep reading the file, or rename it during
                // rotation, while this write is in progress.
                using var log = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                log.Write(data);
            }
            finally { if (owned) mutex.ReleaseMutex(); }
        }
        catch { }
    }
}
