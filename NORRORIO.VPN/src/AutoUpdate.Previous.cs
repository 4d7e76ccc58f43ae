/*
 * Manages background automatic updates: the on/off preference, a small JSON note on disk holding
 * the last outcome, and a generation counter that invalidates checks still in flight. Check runs
 * VpnUpdater.Upgrade, turns its result into a status line and usually stores it as a note. Line
 * later chooses between that note and the plain version text. Set bumps the generation under
 * StateLock, so a check started before a toggle discards its result. Started and RolledBack turn a
 * pending note into updated or failed after a restart.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;
internal static class AutoUpdate {
    public const bool Default = true;
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);
    public sealed record Note(string State, int Code, string Text);
    internal static readonly object StateLock = new();
    /// <summary>
    /// Incremented only by Set under StateLock; Check captures it and treats any change as a sign
    /// that its result is stale.
    /// </summary>
    private static long generation;
    public const string Welcome = "Автообновление включено";
    public static void Set(string root, bool enabled) {
        lock (StateLock) {
            generation++;
            (VpnPreferences.Read() with { AutoUpdate = enabled }).Save();
            Clear(root);
        }
    }
    /// <summary>
    /// Writes a marker once per data root. Returns the welcome text only on that first call and
    /// only when updates are enabled, and null whenever the marker exists or cannot be written.
    /// </summary>
    public static string? FirstLaunch(string root, VpnPreferences value) {
        string marker = Path.Combine(root, "auto-update.told");
        if (File.Exists(marker)) return null;
        try { Directory.CreateDirectory(root); File.WriteAllText(marker, VpnUpdater.CurrentVersion); }
        catch { return null; }
        return Enabled(value) ? Welcome : null;
    }
    private static string NotePath(string root) => Path.Combine(root, "auto-update.json");
    public static bool Enabled(VpnPreferences value) => value.AutoUpdate ?? Default;
    /// <summary>
    /// A default timestamp means never checked, and a clock that moved backwards also forces a
    /// check. Example: last at 10:00 is not due at 15:59 and is due at 16:00.
    /// </summary>
    public static bool Due(DateTime last, DateTime now)
        => last == default || now < last || now - last >= Every;
    public static Note? Read(string root) {
        try { return JsonSerializer.Deserialize<Note>(File.ReadAllText(NotePath(root))); }
        catch { return null; }
    }
    public static void Write(string root, string state, int code, string text) {
        try {
            Directory.CreateDirectory(root);
            // The note goes to a uniquely named temp file and is moved over the old one, so
            // readers never see half-written JSON; on any failure the old note stays.
            string tmp = NotePath(root) + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Note(state, code, text)));
            File.Move(tmp, NotePath(root), true);
        } catch { }
    }
    public static void Clear(string root) { try { File.Delete(NotePath(root)); } catch { } }
    public static string Line(string root, VpnPreferences value) {
        Note? note = Read(root);
        // A failed note always wins, even with updates off, so the rollback message stays visible.
        if (note?.State == "failed") return note.Text;
        // The plain version is shown when updates are off, when no note exists, or when a note has
        // code below 0x49 and state updated, ok or pending; otherwise the note's text is shown.
        return !Enabled(value) || note is null || note.Code < 0x49 && note.State is "updated" or "ok" or "pending"
            ? "Версия " + VpnUpdater.CurrentVersion
            : note.Text;
    }
    public static void Started(string root) {
        Note? note = Read(root);
        // Only a pending note with code 0x49 becomes updated, naming the version now running.
        if (note is { State: "pending", Code: 0x49 }) Write(root, "updated", note.Code, "Обновлено до " + VpnUpdater.CurrentVersion);
    }
    public static void RolledBack(string root, string version) {
        Note? note = Read(root);
        // Without a pending note nothing is recorded and the preference is left unchanged.
        if (note is not { State: "pending" }) return;
        Write(root, "failed", note.Code, "Версия " + version + " не запустилась — возвращена прежняя. Автообновление выключено.");
        try { (VpnPreferences.Read() with { AutoUpdate = false }).Save(); } catch { }
    }
    /// <summary>
    /// InvalidDataException is matched first by its message; any other message falls to the general
    /// signature case.
    /// </summary>
    private static string Reason(Exception e) => e switch {
        HttpRequestException or TaskCanceledException or TimeoutException
            => "нет связи с сервером обновлений",
        InvalidDataException { Message: "metadata_transport" or "transport_status" }
            => "сервер обновлений не ответил",
        InvalidDataException { Message: "artifact_changed" or "download_limit" }
            => "файл не совпал с контрольной суммой",
        InvalidDataException { Message: "candidate_probe" }
            => "скачанная версия не прошла проверку запуска",
        InvalidDataException { }
        or FormatException or JsonException
            => "подпись или состав обновления не подтверждены",
        _ => "обновление не подготовлено"
    };
    public static async Task<string> Check(string root, bool smoke = false) {
        long pass;
        lock (StateLock) {
            pass = generation;
            // Reading preferences inside the lock keeps a concurrent Set from landing between the
            // generation capture and the enabled test.
            if (!Enabled(VpnPreferences.Read())) return Line(root, VpnPreferences.Read());
        }
        // Passed to Upgrade and rechecked afterwards; it turns false once Set has run or updates
        // were switched off.
        bool stillCurrent() => pass == generation && Enabled(VpnPreferences.Read());
        string message;
        try {
            string result = await VpnUpdater.Upgrade(root, smoke, _ => { }, null, false, false, stillCurrent);
            // A stale pass returns the current line and writes no note.
            lock (StateLock) { if (!stillCurrent()) return Line(root, VpnPreferences.Read()); }
            if (result.StartsWith("Найдена ")) return result;
            Note? sticky = Read(root);
            // A pending note with a code above 0x49 is sticky, and its text replaces the result.
            if (sticky is { State: "pending", Code: > 0x49 }) return sticky.Text;
            Match latest = Regex.Match(result, @"^Более новая или текущая версия уже установлена \((\d+\.\d+\.\d+)\)");
            // An already installed version that differs from the running one is reported as ready
            // for the next start.
            if (latest.Success && latest.Groups[1].Value != VpnUpdater.CurrentVersion) {
                message = "Обновление " + latest.Groups[1].Value + " готово · применится при следующем запуске";
                Write(root, "ok", 0x49, message);
                return message;
            }
            message = result.StartsWith("Сервер предлагает старую") || result.StartsWith("Установлена последняя")
                || result.StartsWith("Более новая")
                ? "Версия " + VpnUpdater.CurrentVersion + " · проверено в " + DateTime.Now.ToString("HH:mm")
                : result;
            // An updated note with code 0x49 keeps its text unless the result starts with the
            // server prefix; otherwise the message is stored with code 0x49.
            if (sticky?.State == "updated" && sticky.Code == 0x49 && !result.StartsWith("Сервер")) message = sticky.Text;
            else Write(root, "ok", 0x49, message);
        } catch (Exception e) {
            message = "Не удалось проверить — " + Reason(e);
            // State error with code 0 falls outside Line's routine states, so Line shows this
            // text.
            Write(root, "error", 0, message);
        }
        return message;
    }
}
