/*
 * Keeps user preferences as a JSON record in preferences.json under local app data, unless
 * DirectoryOverride redirects it. Save writes the new file under a unique temporary name and then
 * moves it over the old one, so the file is replaced whole instead of being rewritten in place.
 */
using System.Text.Json;
namespace NORRORIO.VPN;
internal sealed record VpnPreferences(bool Automatic = true, bool WholePc = true,
    bool StartWithWindows = false, bool AutoConnect = false, int SelectedServer = 0, bool LocalDirect = true,
    bool? AutoUpdate = null, bool AdBlock = false, string? SelectedLocation = null)
{
    internal static string? DirectoryOverride;
    internal static string DirectoryPath => DirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN");
    static string FilePath => Path.Combine(DirectoryPath, "preferences.json");
    /// <summary>
    /// A missing file, unreadable JSON or a literal null all yield the record defaults.
    /// </summary>
    public static VpnPreferences Read() { try { return JsonSerializer.Deserialize<VpnPreferences>(File.ReadAllText(FilePath)) ?? new(); } catch { return new(); } }
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, FilePath, true);
    }
    /// <summary>
    /// Reads the current file so that only these two fields change and the others are kept.
    /// </summary>
    public static void Save(bool automatic, bool wholePc) => (Read() with { Automatic = automatic, WholePc = wholePc }).Save();
}
