/*
 * Turns pasted text into distinct key links that pass Core.Validate, and merges keys into, or
 * removes them from, a list capped at Limit entries.
 */
namespace NORRORIO.VPN;

internal static class KeyText
{
    public const int Limit = 20;

    public static (string[] Keys, int Rejected) Parse(string text)
    {
        var words = text.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        string[] items = words.Where(x => x.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)).ToArray();
        string[] valid = items.Where(x => { try { Core.Validate(x); return true; } catch { return false; } }).ToArray();
        string[] keys = valid.Distinct().ToArray();
        // Each failed vless item counts as one rejection; non-blank text with no vless item at all
        // counts as one.
        int rejected = items.Length - valid.Length + (items.Length == 0 && !string.IsNullOrWhiteSpace(text) ? 1 : 0);
        return (keys, rejected);
    }

    public static (string[] Keys, int Added, int FirstAdded) Merge(string[] current, string[] incoming)
    {
        var keys = current.ToList();
        int added = 0;
        int first = -1;
        foreach (string key in incoming)
        {
            int index = keys.IndexOf(key);
            if (index < 0)
            {
                keys.Add(key);
                added++;
                index = keys.Count - 1;
            }

            // FirstAdded is the index of the first incoming key, whether new or already present,
            // and -1 when incoming is empty.
            if (first < 0) first = index;
        }

        // The cap is checked after merging, so a merge that would pass 20 keys throws and nothing
        // is returned.
        if (keys.Count > Limit) throw new ArgumentException("Не больше " + Limit + " ключей");
        return (keys.ToArray(), added, first);
    }

    public static string[] Remove(string[] current, int index) => current.Where((_, i) => i != index).ToArray();
}
