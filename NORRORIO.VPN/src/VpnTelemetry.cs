/*
 * Gathers new lines from rotated JSON-lines logs, rewrites each into a fixed set of allowed event
 * names and bounded fields, and uploads them in batches with bearer authentication. Poll drives
 * each cycle: it locks the folder, loads the persisted State, lets Collect read new lines (each
 * passed through Normalize), trims stale events, saves, then posts up to BatchLimit events and
 * removes those acknowledged. State is written to disk before the request and after each outcome,
 * so the queue, sequence counter and backoff survive restarts. Start runs Poll every 30 seconds on
 * one background loop.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;

internal static class VpnTelemetry
{
	/// <summary>
	/// Maximum queued events; when exceeded, the oldest are removed first and counted in Dropped.
	/// </summary>
	internal const int QueueLimit = 512;
	internal const int BatchLimit = 32;
	/// <summary>
	/// Byte cap on queue.json, checked on save and on load; a larger file is ignored on load and a
	/// fresh State is used.
	/// </summary>
	internal const int StateLimit = 1024 * 1024;
	internal static string? DirectoryOverride;
	/// <summary>
	/// When set, Poll sends through this client instead of Http.
	/// </summary>
	internal static HttpClient? TestClient;
	/// <summary>
	/// Proxy and redirects are off, and the 15-second timeout bounds each upload so a hung server
	/// stalls only one poll.
	/// </summary>
	private static readonly HttpClient Http = new(new HttpClientHandler
	{
		UseProxy = false,
		AllowAutoRedirect = false
	}) { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Set to 1 by the first Start call through Interlocked, so only one polling loop is ever
	/// created.
	/// </summary>
	private static int started;
	internal static string Root => DirectoryOverride ?? Path.Combine(VpnAccount.TestDirectory ?? Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"), "telemetry");

	/// <summary>
	/// Uppercase hex SHA-256 of the UTF-8 text; used for cursor keys and for the account owner, so
	/// the token itself is not stored.
	/// </summary>
	private static string Hash(string value) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
	/// <summary>
	/// Writes to a .tmp file, flushes it to disk, then moves it over the target, so a crash
	/// mid-write leaves the previous queue.json intact. An oversize state throws, and Poll's catch
	/// ends that poll.
	/// </summary>
	private static void Save(string file, State state)
	{
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state);
		if (bytes.Length > StateLimit) throw new InvalidDataException("telemetry_state_limit");
		string next = file + ".tmp";
		using (var s = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { s.Write(bytes); s.Flush(true); }
		File.Move(next, file, true);
	}

	/// <summary>
	/// Persisted queue state: Next is the next sequence number, Cursors maps a file key to a byte
	/// offset, RetryAt is Unix seconds, and Failures counts consecutive unconfirmed uploads.
	/// </summary>
	internal sealed class State
	{
		public string Stream { get; set; } = Guid.NewGuid().ToString();
		public string Owner { get; set; } = "";
		public long Next { get; set; } = 1;
		public List<JsonObject> Queue { get; set; } = [];
		public Dictionary<string, long> Cursors { get; set; } = [];
		public long RetryAt { get; set; }
		public long Dropped { get; set; }
		public int Failures { get; set; }
	}

	/// <summary>
	/// Returns null when the data object is missing or the timestamp won't parse. Observer rows
	/// carry "utc" and nested "data"; other rows use "time" with fields at top level. Observer
	/// names pass only if listed; others must be a defined VpnEvent and become snake_case, e.g.
	/// "ExitProbeFailed" gives "exit_probe_failed"; anything else becomes "diagnostic".
	/// </summary>
	internal static JsonObject? Normalize(JsonObject row)
	{
		bool observer = row["source"]?.ToString() == "external-observer";
		string raw = row["event"]?.ToString() ?? "";
		string name = (observer ? new[] {
			"observer_started", "observer_stopped", "observer_heartbeat", "observed_state_changed", "exit_probe", "observer_error"
		}.Contains(raw) : Enum.TryParse(raw, out VpnEvent parsed) && Enum.IsDefined(parsed))
			? observer ? raw : Regex.Replace(raw, "(?<!^)([A-Z])", "_$1").ToLowerInvariant()
			: "diagnostic";
		JsonObject? data = observer ? row["data"] as JsonObject : row;
		if (data is null || !DateTimeOffset.TryParse(row[observer ? "utc" : "time"]?.ToString(), out DateTimeOffset time)) return null;
		var fields = new JsonObject { ["channel"] = observer ? "external-observer" : row["channel"]?.ToString() == "Worker" ? "worker" : "client" };
		// Missing or undefined reasons become "other"; several enum values share one label.
		fields["reason"] = data["reason"]?.ToString() is string r && Enum.TryParse(r, out VpnReason reason) && Enum.IsDefined(reason) ? reason switch {
			VpnReason.None => "none", VpnReason.User => "user", VpnReason.AutoConnect => "automatic", VpnReason.AccountSwitch => "account_switch",
			VpnReason.Logout => "disconnected", VpnReason.Update => "scheduled", VpnReason.AppExit => "shutdown", VpnReason.Retry => "retry",
			VpnReason.ProfileChanged => "active_profile_changed", VpnReason.ExitProbeFailed => "exit_probe", VpnReason.WorkerExited => "process_stopped",
			VpnReason.TunnelInactive => "unavailable", VpnReason.AccessDenied => "access_denied", VpnReason.LeaseExpired => "session_expired",
			VpnReason.NoProfiles => "profile_missing", VpnReason.AllProfilesFailed => "unavailable", VpnReason.Success => "recovered",
			VpnReason.Cancelled => "cancelled", VpnReason.ParentExited => "process_stopped", VpnReason.StopRequested => "stop_requested",
			VpnReason.NetworkResume => "resume_grace", _ => "other" } : "other";
		// Copied only when the value is a real JSON boolean, not a string.
		foreach ((string key, string id) in new[] { ("active", "active"), ("networkAvailable", "network_available"), ("guest", "guest"), ("ok", "ok") })
			if (data[key] is JsonValue v && v.TryGetValue(out bool b)) fields[id] = b;
		// Kept only within 0 to max, e.g. httpStatus 600 or leaseSeconds 200 is dropped entirely.
		foreach ((string key, string id, int max) in new[] { ("pid", "pid", int.MaxValue), ("httpStatus", "http_status", 599),
			("leaseSeconds", "lease_seconds", 180), ("profiles", "profiles", 100), ("elapsedMs", "elapsed_ms", 600000) })
			if (data[key] is JsonValue v && v.TryGetValue(out int number) && number is >= 0 && number <= max) fields[id] = number;
		if (data["node"]?.ToString() is { } node)
			fields["node"] = Regex.IsMatch(node, "^[a-z0-9][a-z0-9-]{0,31}$") ? node : "other";
		if (data["error"]?.ToString() is { } error)
			fields["error"] = error switch {
				"none" => "none", "cancelled" => "cancelled", "timeout" => "timeout", "http" => "http_error", "socket" => "socket_error",
				"tls" => "tls_error", "account" => "account_http_error", "win32" => "process_error", "invalid_data" => "invalid_data",
				"io" => "io_error", "access" => "access_denied", _ => "other"
			};
		if (data["country"]?.ToString() is { } country && Regex.IsMatch(country, "^[A-Z]{2}$")) fields["country"] = country;
		// For observer rows, the last worker state overrides active, paused and error set above.
		if (observer) {
			if (data["lastWorkerState"] is JsonObject w) {
				foreach (string key in new[] { "running", "paused" })
					if (w[key] is JsonValue v && v.TryGetValue(out bool b)) fields[key == "running" ? "active" : "paused"] = b;
				if (w["error"]?.ToString() is { } e) fields["error"] = e is "other_vpn_not_stopped" or "tunnel_start_failed" or "tunnel_reconfigure_failed" ? "process_error" : e == "state_read_failed" ? "io_error" : "other";
			}
			if (data["processes"] is JsonArray processes) fields["count"] = Math.Min(processes.Count, 100);
		}
		string? version = row["version"]?.ToString();
		// Observer rows take the version of the first process entry that has one.
		if (observer && data["processes"] is JsonArray all) version = all.OfType<JsonObject>().Select(p => p["version"]?.ToString()).FirstOrDefault(v => v is not null);
		// Only a 0.3 release with a one-to-four-digit third part and optional ".0" is reported.
		if (version is not null && Regex.IsMatch(version, @"^0\.3\.\d{1,4}(\.0)?$")) fields["runtime_version"] = version;
		return new JsonObject {
			["at"] = time.ToUniversalTime().ToString("O"), ["event"] = name,
			["level"] = name.Contains("failed") || name == "observer_error" ? "warn" : "info", ["fields"] = fields
		};
	}

	/// <summary>
	/// Reads rotations oldest first (.3 down to the base log, .5 down to the base observer file),
	/// so sequence numbers follow log order. With skipExisting, cursors jump to each file's end so
	/// nothing already written is queued.
	/// </summary>
	private static void Collect(State state, bool skipExisting = false)
	{
		string support = VpnAccount.TestDirectory ?? Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN");
		var paths = new List<string>();
		if (Directory.Exists(VpnLog.Root))
			foreach (string name in new[] { "client", "worker" })
				for (int i = 3; i >= 0; i--) { string path = Path.Combine(VpnLog.Root, name + ".jsonl" + (i == 0 ? "" : "." + i)); if (File.Exists(path)) paths.Add(path); }
		for (int i = 5; i >= 0; i--) { string path = Path.Combine(support, "diagnostics", "observer.jsonl" + (i == 0 ? "" : "." + i)); if (File.Exists(path)) paths.Add(path); }
		foreach (string path in paths) {
			try {
				using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				using var header = new MemoryStream();
				int b;
				while (header.Length < 8192 && (b = stream.ReadByte()) >= 0) { header.WriteByte((byte)b); if (b == 10) break; }
				// The key combines the base name with a hash of the first line (up to 8192 bytes),
				// so a file keeps its cursor after rotation renames it.
				string key = Hash(Path.GetFileName(path).Split('.')[0] + Convert.ToHexString(SHA256.HashData(header.ToArray())));
				if (skipExisting) { state.Cursors[key] = stream.Length; continue; }
				long offset = state.Cursors.GetValueOrDefault(key);
				// A cursor past the end means the file was truncated or replaced, so reading
				// restarts at 0.
				if (offset > stream.Length) offset = 0;
				stream.Position = offset;
				using var line = new MemoryStream();
				int read, bytesRead = 0;
				// At most 512 KiB per file per poll; the rest is read on later polls.
				while (bytesRead++ < 1024 * 512 && (read = stream.ReadByte()) >= 0)
				{
					// Bytes beyond 8192 are not buffered, and such a line is then skipped at its
					// newline.
					if (read != '\n') { if (line.Length < 8192) line.WriteByte((byte)read); continue; }
					try {
						if (line.Length < 8192 && JsonNode.Parse(line.ToArray()) is JsonObject row &&
							Normalize(row) is { } item) {
							item["seq"] = state.Next++;
							state.Queue.Add(item);
							while (state.Queue.Count > QueueLimit) { state.Queue.RemoveAt(0); state.Dropped++; }
						}
					} catch { /*Skip malformed rows without blocking delivery.*/ }
					line.SetLength(0);
					// The cursor moves only after a newline, so a partial trailing line is read
					// again next poll.
					state.Cursors[key] = stream.Position;
				}
			} catch (IOException) { }
		}
		while (state.Cursors.Count > 64) state.Cursors.Remove(state.Cursors.Keys.First());
	}
	internal static async Task Poll(CancellationToken cancel = default)
	{
		try {
		Directory.CreateDirectory(Root);
		// Exclusive lock: a concurrent poll from another process fails to open it, the IOException
		// is caught, and that poll does nothing.
		using var lockFile = new FileStream(Path.Combine(Root, "upload.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		string file = Path.Combine(Root, "queue.json");
		var state = File.Exists(file) && new FileInfo(file).Length <= StateLimit ? JsonSerializer.Deserialize<State>(File.ReadAllBytes(file)) ?? new() : new();
		var token = VpnAccount.Effective()?["access_token"]?.ToString();
		// Without a well-formed token, nothing is collected or sent.
		if (token is null || !Regex.IsMatch(token, "^axm[vg]_[A-Za-z0-9_-]{43}$")) return;
		string owner = Hash(token);
		// On an account change, existing log contents are skipped so earlier events aren't sent
		// under the new token, and a new stream starts at sequence 1.
		if (state.Owner != owner) { Collect(state, true); state.Owner = owner; state.Stream = Guid.NewGuid().ToString(); state.Queue.Clear(); state.Next = 1; state.Failures = 0; state.RetryAt = 0; }
		Collect(state);
		// Drops events older than 29 days or more than 23 hours in the future.
		state.Dropped += state.Queue.RemoveAll(e => !DateTimeOffset.TryParse(e["at"]?.ToString(), out var t) || t < DateTimeOffset.UtcNow.AddDays(-29) || t > DateTimeOffset.UtcNow.AddHours(23));
		// Reports the dropped count as one diagnostic event, making room first if the queue is
		// full.
		if (state.Dropped > 0) { if (state.Queue.Count >= QueueLimit) { state.Queue.RemoveAt(0); state.Dropped++; } state.Queue.Add(new() { ["seq"] = state.Next++, ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["event"] = "diagnostic", ["level"] = "warn", ["fields"] = new JsonObject { ["reason"] = "other", ["dropped"] = state.Dropped } }); state.Dropped = 0; }
		Save(file, state);
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (state.Queue.Count == 0 || now < state.RetryAt) return;
		var selected = state.Queue.Take(BatchLimit).ToArray();
		// Deep copies are needed because a JsonNode can have only one parent; the originals stay
		// in the queue.
		var nodes = selected.Select(e => e.DeepClone()).ToArray();
		string body = new JsonObject { ["schema"] = 1, ["stream_id"] = state.Stream, ["platform"] = "windows", ["app_version"] = "0.3.70", ["events"] = new JsonArray(nodes) }.ToJsonString();
		if (Encoding.UTF8.GetByteCount(body) > 32 * 1024) return;
		// The failure is counted before sending, so a timeout or crash still backs off: 15 *
		// 2^Failures seconds, capped at 900; Failures 1 gives 30 s, 5 gives 480 s, 6 gives 900 s.
		state.Failures = Math.Min(state.Failures + 1, 6); state.RetryAt = now + Math.Min(900, 15 * (1 << state.Failures)); Save(file, state);
		using var req = new HttpRequestMessage(HttpMethod.Post, "https://vpn-service.example/project/vpn/telemetry/events");
		req.Content = new StringContent(body, Encoding.UTF8, "application/json");
		req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using var res = await (TestClient ?? Http).SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
		// On 429, Retry-After as a delay or a date is used, else 60 s, clamped to 15 to 3600 s.
		if (res.StatusCode == (System.Net.HttpStatusCode)429) { state.RetryAt = now + (long)Math.Clamp(res.Headers.RetryAfter?.Delta?.TotalSeconds ?? ((res.Headers.RetryAfter?.Date) is { } date ? (date - DateTimeOffset.UtcNow).TotalSeconds : 60), 15, 3600); Save(file, state); return; }
		// Other errors keep the backoff already saved.
		if (!res.IsSuccessStatusCode) return;
		using var responseStream = await res.Content.ReadAsStreamAsync(cancel);
		using var copy = new MemoryStream();
		byte[] buffer = new byte[1024];
		int count;
		// A response over 4096 bytes is abandoned and the backoff stays.
		while ((count = await responseStream.ReadAsync(buffer, cancel)) > 0) { if (copy.Length + count > 4096) return; copy.Write(buffer, 0, count); }
		var result = JsonNode.Parse(copy.ToArray());
		// Success needs ok true, the same stream id, and ack_seq equal to the last sent sequence.
		long ack = selected[^1]["seq"]!.GetValue<long>();
		if (result is null || result["ok"]?.GetValue<bool>() != true ||
			result["stream_id"]?.ToString() != state.Stream || result["ack_seq"]?.GetValue<long>() != ack) return;
		// Only now are acknowledged events removed and the backoff cleared.
		state.Queue.RemoveAll(e => e["seq"]!.GetValue<long>() <= ack); state.Failures = 0; state.RetryAt = 0; Save(file, state);
		}
		catch { /* Telemetry must not take down the VPN shell. */ }
	}
	/// <summary>
	/// Later calls return at once; the loop keeps running because Poll catches its own errors.
	/// </summary>
	public static void Start()
	{
		if (Interlocked.Exchange(ref started, 1) != 0) return;
		_ = Task.Run(async () => {
			while (true) { await Poll(); await Task.Delay(30_000); }
		});
	}
}
