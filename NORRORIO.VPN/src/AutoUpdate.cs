/*
 * Keeps the auto-update setting and a small JSON status note on disk, and turns updater results
 * into the one status line shown to the user. Check runs VpnUpdater.Upgrade and records the
 * outcome with Write, while Started and RolledBack adjust a pending note after a restart. Set and
 * Check share a generation counter under StateLock: a toggle bumps it, so a check begun before the
 * toggle stops and leaves the note alone.
 */
namespace NORRORIO.VPN;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class AutoUpdate {
    public const bool Default = true;
    internal static readonly object StateLock = new();
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);
    /// <summary>
    /// Raised by every Set. A check compares its snapshot with this value to learn whether the
    /// setting changed meanwhile.
    /// </summary>
    private static long generation;
    public const string Welcome = "Автообновление включено";

    public static void Set(string root, bool enabled) {
        lock (StateLock) {
            generation++;
            (VpnPreferences.Read() with { AutoUpdate = enabled }).Save();
            // The note is deleted so a line written under the previous setting does not linger.
            Clear(root);
        }
    }

    public static bool Enabled(VpnPreferences value) => value.AutoUpdate ?? Default;

    /// <summary>
    /// Due when never checked, when the clock went back, or after six hours. With last at 09:00,
    /// 14:59 is not due and 15:00 is.
    /// </summary>
    public static bool Due(DateTime last, DateTime now) => last == default || now < last || now - last >= Every;

    public static string? FirstLaunch(string root, VpnPreferences value) {
        string marker = Path.Combine(root, "auto-update.told");
        if (File.Exists(marker))
            return null;
        try {
            // The marker is written before the setting is read, so the welcome is offered at most
            // once per root. If the marker cannot be written, nothing is shown.
            Directory.CreateDirectory(root);
            File.WriteAllText(marker, "0.3.70");
        } catch {
            return null;
        }
        if (!Enabled(value))
            return null;
        return Welcome;
    }

    private static string NotePath(string root) => Path.Combine(root, "auto-update.json");

    public sealed record Note(string State, int Code, string Text);

    public static Note? Read(string root) {
        try {
            return JsonSerializer.Deserialize<Note>(File.ReadAllText(NotePath(root)));
        } catch {
            return null;
        }
    }

    public static void Write(string root, string state, int code, string text) {
        try {
            Directory.CreateDirectory(root);
            string path = NotePath(root);
            // Writing to a unique temporary file and moving it over the note means readers see the
            // old or the new JSON, never a partial one. Any failure is ignored and leaves the old
            // note in place.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Note(state, code, text)));
            File.Move(temporary, path, true);
        } catch { }
    }

    public static void Clear(string root) {
        try {
            File.Delete(NotePath(root));
        } catch { }
    }

    public static string Line(string root, VpnPreferences value) {
        Note? note = Read(root);
        // A failure note is shown even with auto-update off, so a rollback message stays visible.
        if (note?.State == "failed")
            return note.Text;
        // For example, an ok note with code 50 gives the version line, and an ok note with code 101
        // gives its own text. An error note with code 0 also gives its text, because error is not
        // one of the listed states.
        if (!Enabled(value) || note == null || note.Code < 101 && note.State is "updated" or "ok" or "pending")
            return "Версия 0.3.70";
        return note.Text;
    }

    public static void Started(string root) {
        var note = Read(root);
        // Only a pending note with code 101 becomes updated on start; other pending notes are left
        // for RolledBack.
        if (note is { State: "pending", Code: 101 })
            Write(root, "updated", note.Code, "Обновлено до 0.3.70");
    }

    public static void RolledBack(string root, string version) {
        var note = Read(root);
        if (note is not { State: "pending" })
            return;
        // Turning the setting off makes later checks return early instead of fetching the same
        // version again. A failed save is ignored.
        Write(root, "failed", note.Code, "Версия " + version + " не запустилась — возвращена прежняя. Автообновление выключено.");
        try {
            (VpnPreferences.Read() with{ AutoUpdate = false }).Save();
        } catch { }
    }

    internal static string Reason(Exception exception) {
        // Arms are tried in order, so the arms matching specific messages must stay above the
        // broad type arms. A TaskCanceledException not matched earlier reads as a lost connection.
        return exception switch {
            TimeoutException { Message: "metadata_body_idle" } => "сервер перестал передавать данные",
            TimeoutException { Message: "download_body_idle" } => "сервер перестал передавать данные",
            TimeoutException { Message: "transfer_deadline" } => "истекло время загрузки",
            TimeoutException { Message: "candidate_probe_timeout" } => "скачанная версия не ответила при проверке запуска",
            TimeoutException or HttpRequestException or TaskCanceledException => "нет связи с сервером обновлений",
            InvalidDataException { Message: "metadata_transport" or "transport_status" } => "сервер обновлений не ответил",
            InvalidDataException { Message: "artifact_changed" or "download_limit" } => "файл не совпал с контрольной суммой",
            InvalidDataException { Message: "candidate_probe" } => "скачанная версия не прошла проверку запуска",
            FormatException or JsonException or InvalidDataException => "подпись или состав обновления не подтверждены",
            _ => "обновление не подготовлено",
        };
    }

    public static async Task<string> Check(
        string root,
        bool smoke = false,
        Action<string>? status = null,
        CancellationToken cancellation = default
    ) {
        long generationSnapshot;
        lock (StateLock) {
            // The snapshot and the enabled check happen under one lock, so a concurrent Set falls
            // strictly before or after them.
            generationSnapshot = generation;
            if (!Enabled(VpnPreferences.Read()))
                return Line(root, VpnPreferences.Read());
        }
        string result;
        try {
            // The callback lets the updater ask mid-run whether the setting is still on and
            // unchanged since the snapshot.
            string upgraded = await VpnUpdater.Upgrade(root, smoke, status ?? (_ => { }), null, false, false, () => {
                lock (StateLock) {
                    return generationSnapshot == generation && Enabled(VpnPreferences.Read());
                }
            }, cancellation);
            lock (StateLock) {
                if (generationSnapshot != generation || !Enabled(VpnPreferences.Read()))
                    return Line(root, VpnPreferences.Read());
            }
            var prepared = VpnUpdater.Prepared(root);
            if (prepared != null)
                return VpnUpdater.PreparedLine(prepared);
            var existing = Read(root);
            // A pending note with a code above 101 carries its own message and is returned
            // unchanged.
            if (existing?.State == "pending" && existing.Code > 101)
                return existing.Text;
            Match other = Regex.Match(upgraded, @"^Более новая или текущая версия уже установлена \((\d+\.\d+\.\d+)\)");
            // When the updater reports an installed version other than the running one, the result
            // says that update is ready and is saved as an ok note with code 101.
            if (other.Success && other.Groups[1].Value != "0.3.70") {
                result = "Обновление " + other.Groups[1].Value + " готово · применится при следующем запуске";
                Write(root, "ok", 101, result);
                return result;
            }
            result = upgraded.StartsWith("Сервер предлагает старую") || upgraded.StartsWith("Установлена последняя") || upgraded.StartsWith("Более новая")
                ? "Версия 0.3.70 · проверено в " + DateTime.Now.ToString("HH:mm")
                : upgraded;
            // A just-updated note survives routine checks, so its message stays until the
            // updater's text starts with the server prefix.
            if (existing is { State: "updated", Code: 101 } && !upgraded.StartsWith("Сервер")) {
                result = existing.Text;
            } else {
                Write(root, "ok", 101, result);
            }
            return result;
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            throw;
        } catch (Exception exception) {
            result = "Не удалось проверить — " + Reason(exception);
            Write(root, "error", 0, result);
        }
        return result;
    }
}
