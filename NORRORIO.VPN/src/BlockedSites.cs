/*
 * Supplies the default blocked-domain list as routing entries, preferring a downloaded cache and
 * falling back to the file shipped beside the executable. Parse checks and normalizes raw text. A
 * stamped sidecar stores that result, so later reads skip parsing while the source's path, write
 * time and length are unchanged. RefreshIfDue downloads a new copy in the background at most every
 * 15 minutes. It replaces the cache only when the text passes Parse and is at least half the
 * current size.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN;
/// <summary>The separately maintained default blocked-domain list.</summary>
internal static class BlockedSites {
    internal const string Source = "https://antizapret.prostovpn.org/domains-export.txt";
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MiB, applied to the text's UTF-8 size and to the downloaded byte count.
    /// </summary>
    private const int Limit = 8 << 20;
    /// <summary>
    /// When set, replaces the local application data folder for both the cache and the sidecar.
    /// </summary>
    internal static string? DirectoryOverride;
    private static string Cache => Path.Combine(DirectoryOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"), "antizapret.txt");
    internal static string[] Parse(string text) {
        if (Encoding.UTF8.GetByteCount(text) > Limit) throw new InvalidDataException("domain list too large");
        HashSet<string> seen = new(StringComparer.Ordinal);
        int malformed = 0, total = 0;
        foreach (string line in text.Split('\n')) {
            // Each line loses surrounding whitespace, a leading byte-order mark and a trailing
            // dot; blank and '#' lines are not counted.
            string entry = line.Trim().TrimStart('\ufeff').TrimEnd('.');
            if (entry.Length == 0 || entry.StartsWith('#')) continue;
            total++;
            try {
                // A leading wildcard is dropped; a name without a dot, or one Normalize rejects
                // with ArgumentException, counts as malformed.
                if (entry.StartsWith("*.")) entry = entry[2..];
                if (!entry.Contains('.')) throw new ArgumentException();
                seen.Add(RoutingSettings.Normalize("domain", entry, "proxy").Value);
            } catch (ArgumentException) { malformed++; }
        }
        // Between 1000 and 300000 distinct entries are required, and malformed lines may not
        // exceed the larger of 2 and one percent of counted lines: 50000 lines allow 500 failures,
        // 100 lines only 2.
        if (seen.Count is < 1000 or > 300000 || malformed > Math.Max(2, total / 100))
            throw new InvalidDataException("invalid domain list");
        // The two speedtest entries are added after the count check; ordinal sorting makes equal
        // inputs give identical arrays.
        seen.Add("domain:speedtest.com");
        seen.Add("domain:speedtest.net");
        return [.. seen.Order(StringComparer.Ordinal)];
    }
    /// <summary>
    /// Part of the sidecar stamp; changing it invalidates every existing sidecar.
    /// </summary>
    private const int ReadySchema = 1;
    private static string Ready => Path.Combine(Path.GetDirectoryName(Cache)!, "antizapret.norm");
    private static string[]? Validated(string source) {
        try {
            FileInfo info = new(source);
            // A changed path, write time or length makes the sidecar ignored, and it must also
            // hold more than 1000 entries, each prefixed domain: or full:. A missing source makes
            // Length throw, which yields null.
            string stamp = "v" + ReadySchema + " " + source + " " + info.LastWriteTimeUtc.Ticks + " " + info.Length;
            string[] lines = File.ReadAllLines(Ready);
            if (lines.Length > 1000 && lines[0] == stamp && lines.Skip(1).All(x => x.StartsWith("domain:") || x.StartsWith("full:"))) return lines.Skip(1).ToArray();
        } catch { }
        return null;
    }
    private static string[] RememberReady(string source, string[] parsed) {
        FileInfo info = new(source);
        string stamp = "v" + ReadySchema + " " + source + " " + info.LastWriteTimeUtc.Ticks + " " + info.Length;
        // A sidecar is only a bounded snapshot; its malformed or unavailable
        // state never changes the validity decision or returned domains.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Ready)!);
            string temporary = Ready + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllLines(temporary, parsed.Prepend(stamp), new UTF8Encoding(false));
            File.Move(temporary, Ready, true);
        } catch { }
        return parsed;
    }
    /// <summary>Reads the domain array from the last fetched or the bundled
    /// line-oriented list.</summary>
    public static JsonArray Domains() {
        string[] parsed;
        try {
            // A missing, unreadable or rejected cache falls back to the bundled file; a failure
            // there reaches the caller.
            parsed = Validated(Cache) ?? RememberReady(Cache, Parse(File.ReadAllText(Cache)));
        } catch {
            string bundled = Path.Combine(AppContext.BaseDirectory, "antizapret.txt");
            parsed = Validated(bundled) ?? RememberReady(bundled, Parse(File.ReadAllText(bundled)));
        }
        return new JsonArray([.. parsed.Select(x => JsonValue.Create(x))]);
    }
    private static readonly object Gate = new();
    /// <summary>
    /// Earliest UTC time for the next attempt.
    /// </summary>
    private static DateTime next;
    /// <summary>
    /// Blocks overlapping refreshes.
    /// </summary>
    private static bool running;
    /// <summary>At most one refresh attempt per 15 minutes; with a SOCKS port
    /// the request goes through that local proxy. Failure keeps the
    /// last validated cache or bundled file.</summary>
    public static void RefreshIfDue(int socksPort = 0) {
        lock (Gate) {
            // Claims the slot and moves next 15 minutes ahead before starting, so calls during or
            // soon after an attempt return at once, even when it fails.
            if (running || DateTime.UtcNow < next) return;
            running = true;
            next = DateTime.UtcNow.AddMinutes(15);
        }
        _ = Task.Run(async () => {
            try {
                // A cache younger than six hours is kept, and the next attempt moves to six hours
                // after its write time.
                if (File.Exists(Cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(Cache) < TimeSpan.FromHours(6)) {
                    lock (Gate) next = File.GetLastWriteTimeUtc(Cache).AddHours(6);
                    return;
                }
                // The refresh follows no redirects.
                using SocketsHttpHandler handler = new() { AllowAutoRedirect = false, UseProxy = socksPort > 0,
                    Proxy = socksPort > 0 ? new System.Net.WebProxy("socks5://127.0.0.1:" + socksPort) : null };
                using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(45) };
                using HttpResponseMessage response = await client.GetAsync(Source,
                    HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? contentLength = response.Content.Headers.ContentLength;
                // The limit is checked against the declared length and again while streaming,
                // since the header may be absent or understate the body.
                if (contentLength > Limit) throw new InvalidDataException();
                using Stream stream = await response.Content.ReadAsStreamAsync();
                using MemoryStream body = new();
                byte[] chunk = new byte[16 << 10];
                for (int count; (count = await stream.ReadAsync(chunk)) > 0;) {
                    if (body.Length + count > Limit) throw new InvalidDataException();
                    body.Write(chunk, 0, count);
                }
                // Decoding throws on invalid UTF-8 instead of substituting characters.
                string text = new UTF8Encoding(false, true).GetString(body.ToArray());
                string[] list = Parse(text);
                int before = Domains().Count;
                // Compared with the current list, from cache or bundled file: 20000 current
                // entries need at least 10000 new ones.
                if (list.Length < before / 2) throw new InvalidDataException("suspicious list shrink");
                Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
                // The raw text is stored, not the normalized list; the new write time changes the
                // stamp, so the next Domains call rebuilds the sidecar.
                string temp = Cache + ".tmp";
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                File.Move(temp, Cache, true);
                // Success waits six hours; a failure leaves next at the 15-minute mark set before
                // the attempt.
                lock (Gate) next = DateTime.UtcNow.AddHours(6);
            } catch { }
            finally { lock (Gate) running = false; }
        });
    }
}
