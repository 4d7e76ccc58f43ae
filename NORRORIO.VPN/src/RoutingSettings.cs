/*
 * Holds the routing mode and the user's exception rules as an immutable record, and reads and
 * writes them as JSON under local application data. Every path runs through Checked, which
 * re-applies Normalize to each entry and rejects duplicates, so Read, Save and Compile all work on
 * cleaned rules. CleanHost and Shown convert between user input and the stored "domain:", "full:",
 * IP or EXE-path forms. Compile turns the checked settings plus an external policy and catalog
 * into an ordered rule array and a domain strategy.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;

internal sealed record RouteRule(string Kind, string Value, string Action);

/// <summary>
/// Mode must be one of three strings and Rules may be null; Checked enforces both and fills Rules
/// with normalized copies.
/// </summary>
internal sealed record RoutingSettings(string Mode = "norrorio", RouteRule[]? Rules = null)
{
    public RouteRule[] Entries => Rules ?? [];
    public string Title => Mode switch { "norrorio" => "NORRORIO + мои исключения", "vpn" => "Весь интернет через VPN", _ => "Только мои адреса через VPN" };
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN", "routing-settings.json");

    public static RoutingSettings Read()
    {
        // With no saved file, the mode comes from the Automatic preference and the rule list is
        // empty.
        if (!File.Exists(FilePath)) return new(VpnPreferences.Read().Automatic ? "norrorio" : "vpn");
        string json = File.ReadAllText(FilePath);
        // The limit counts characters and is applied only after the whole file has been read.
        if (json.Length > 131_072) throw new ArgumentException("Настройки слишком велики");
        // Deserializing the JSON literal null returns null, which is turned into an error; loaded
        // rules are re-validated rather than trusted as stored.
        return (JsonSerializer.Deserialize<RoutingSettings>(json) ?? throw new ArgumentException("Не удалось прочитать настройки")).Checked();
    }

    public RoutingSettings Checked()
    {
        if (Mode is not ("norrorio" or "vpn" or "custom") || Entries.Length > 256) throw new ArgumentException("Неверный режим или слишком много правил");
        // Stored domain values are turned back into input form so that Normalize accepts them
        // again, e.g. "full:a.com" becomes "=a.com", then "full:a.com" once more.
        RouteRule[] normalized = Entries.Select(r => Normalize(r.Kind, r.Kind == "domain"
            ? r.Value.StartsWith("full:") ? "=" + r.Value[5..] : r.Value.StartsWith("domain:") ? r.Value[7..] : r.Value
            : r.Value, r.Action)).ToArray();
        // Duplicates are keyed by kind and value only, so the same address with both proxy and
        // direct is also rejected.
        if (normalized.Select(r => r.Kind + ":" + r.Value).Distinct(StringComparer.Ordinal).Count() != normalized.Length)
            throw new ArgumentException("Для одного адреса оставьте одно правило");
        return this with { Rules = normalized };
    }
    public void Save()
    {
        RoutingSettings value = Checked();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The temporary name is unique and sits in the same folder, and the overwriting Move
        // replaces the settings file in one step instead of writing it in place.
        string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, FilePath, true);
    }

    public static string CleanHost(string input)
    {
        string value = input.Trim();
        int scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value[(scheme + 3)..];
        int path = value.IndexOfAny(['/', '?', '#']);
        string suffix = path >= 0 ? value[path..] : "";
        if (path >= 0) value = value[..path];
        int at = value.LastIndexOf('@');
        if (at >= 0) value = value[(at + 1)..];
        if (value.StartsWith('['))
        {
            int close = value.IndexOf(']');
            if (close > 0) value = value[1..close];
        }
        else if (value.Count(c => c == ':') == 1) value = value[..value.IndexOf(':')];
        value = value.Trim().TrimEnd('.').ToLowerInvariant();
        while (value.StartsWith("*.")) value = value[2..];
        if (value.StartsWith("www.")) value = value[4..];
        if (IPAddress.TryParse(value, out _) && Regex.IsMatch(suffix, "^/[0-9]{1,3}$")) value += suffix;
        return value;
    }

    public static string Shown(RouteRule r)
    {
        if (r.Kind != "domain") return r.Value;
        bool exact = r.Value.StartsWith("full:");
        // Drops the "domain:" or "full:" prefix; if the punycode cannot be converted back, the
        // ASCII form is shown instead.
        string value = r.Value[(r.Value.IndexOf(':') + 1)..];
        try { value = new IdnMapping().GetUnicode(value); } catch { }
        return exact ? value + " (только он)" : value + " (и поддомены)";
    }

    public static RouteRule Normalize(string kind, string input, string action)
    {
        if (action is not ("proxy" or "direct")) throw new ArgumentException("Неверный маршрут");
        string value = input.Trim();
        if (value.Length < 1 || value.Length > 1024) throw new ArgumentException("Введите адрес или выберите EXE");

        if (kind == "domain")
        {
            bool exact = value.StartsWith('=');
            value = CleanHost(value.TrimStart('='));
            // An IP typed as a domain is handled as an IP rule.
            if (IPAddress.TryParse(value.Split('/')[0], out _)) return Normalize("ip", value, action);
            if (value.Length == 0 || value.IndexOfAny(['/', ':', '@', '?', '#', ' ']) >= 0) throw new ArgumentException("Не вижу здесь домена");
            // GetAscii converts internationalized names to punycode and throws on names that break
            // the STD3 rules.
            value = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant();
            // Digits-and-dots names are rejected so that IP-like text is never stored as a domain;
            // each label must be 1 to 63 letters, digits or inner hyphens.
            if (value.Length > 253 || Regex.IsMatch(value, "^[0-9.]+$") || value.Split('.').Any(label => label.Length is < 1 or > 63 || !Regex.IsMatch(label, "^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$")))
                throw new ArgumentException("Некорректный домен; для IP выберите тип IP");
            return new(kind, (exact ? "full:" : "domain:") + value, action);
        }
        if (kind == "ip")
        {
            value = CleanHost(value);
            string[] parts = value.Split('/');
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? address) || parts[0].Contains('%')) throw new ArgumentException("Нужен числовой IP или подсеть");
            // IPAddress.TryParse also accepts short or octal-looking forms such as "10.1", so IPv4
            // must have four decimal parts with no leading zeros.
            if (address!.AddressFamily == AddressFamily.InterNetwork && (!Regex.IsMatch(parts[0], "^[0-9]+(\\.[0-9]+){3}$") || parts[0].Split('.').Any(s => s.Length > 1 && s.StartsWith('0'))))
                throw new ArgumentException("Нужен полный IPv4 без ведущих нулей");
            byte[] bytes = address.GetAddressBytes();
            int bits = bytes.Length * 8;
            // With no prefix, bits stays at the full address length and no mask is applied.
            if (parts.Length == 2 && !(int.TryParse(parts[1], out bits) && bits >= 0 && bits <= bytes.Length * 8)) throw new ArgumentException("Неверная длина подсети");
            for (int i = 0; i < bytes.Length; i++) bytes[i] &= (byte)(0xff << (8 - Math.Clamp(bits - i * 8, 0, 8)));
            return new(kind, new IPAddress(bytes) + (parts.Length == 2 ? "/" + bits : ""), action);
        }
        if (kind == "process")
        {
            // Backslashes become forward slashes before the check, and "." or ".." segments are
            // refused.
            value = value.Replace('\\', '/');
            if (!Regex.IsMatch(value, "^[A-Za-z]:/[^:*?\"<>|\\r\\n]+\\.exe$", RegexOptions.IgnoreCase) || value.Split('/').Any(p => p is "." or ".."))
                throw new ArgumentException("Выберите полный путь к EXE");
            return new(kind, value, action);
        }
        throw new ArgumentException("Неизвестный тип правила");
    }

    /// <summary>
    /// Rules are appended in the order they should apply, so changing the order of the Add calls
    /// changes routing.
    /// </summary>
    public JsonObject Compile(JsonNode policy, bool tun, JsonArray? blocked = null, JsonObject? catalog = null, bool russianWebExit = false)
    {
        RoutingSettings settings = Checked();
        if (!tun && settings.Entries.Any(r => r.Kind == "process")) throw new ArgumentException("Для правил приложений включите «Для всего ПК»");
        // DNS traffic on port 53 always goes to dns-out first.
        JsonArray rules = [new JsonObject { ["type"] = "field", ["port"] = "53", ["outboundTag"] = "dns-out" }];
        void Add(string kind, JsonNode values, string target)
        {
            // Empty lists add no rule, and DeepClone is needed because a JsonNode can have only
            // one parent.
            if (values.AsArray().Count > 0) rules.Add(new JsonObject { ["type"] = "field", [kind] = values.DeepClone(), ["outboundTag"] = target });
        }
        void AddCatalog(string kind, string key)
        {
            // With russianWebExit on, catalog direct entries first send TCP 80/443 to "ru-it15"
            // and UDP 443 to "ru-no-quic", and only then does everything else go direct.
            JsonArray values = RouteCatalog.List(catalog, key);
            if (russianWebExit && values.Count > 0)
            {
                rules.Add(new JsonObject { ["type"] = "field", [kind] = values.DeepClone(), ["network"] = "tcp", ["port"] = "80,443", ["outboundTag"] = "ru-it15" });
                rules.Add(new JsonObject { ["type"] = "field", [kind] = values.DeepClone(), ["network"] = "udp", ["port"] = "443", ["outboundTag"] = "ru-no-quic" });
            }
            Add(kind, values, "direct");
        }

        foreach (RouteRule r in settings.Entries)
        {
            // The rule's action, "proxy" or "direct", is used directly as the outbound tag.
            Add(r.Kind, new JsonArray(r.Value), r.Action);
            // Process rules apply only to traffic from the tun inbound.
            if (r.Kind == "process") rules.Last()!.AsObject()["inboundTag"] = new JsonArray("tun");
        }
        if (settings.Mode == "norrorio")
        {
            // For .exe rows the imported smart-routing profile is authoritative:
            // these inbound=tun direct rules must precede global ProxySites.
            JsonArray smartDirects = RouteCatalog.List(catalog, "direct_processes");
            if (tun && smartDirects.Count > 0)
            {
                Add("process", smartDirects, "direct");
                rules.Last()!.AsObject()["inboundTag"] = new JsonArray("tun");
            }
            if (catalog != null)
            {
                Add("domain", RouteCatalog.List(catalog, "proxy"), "proxy");
                Add("ip", RouteCatalog.List(catalog, "proxy_ip"), "proxy");
            }
            // Blocked addresses beat NORRORIO direct rules.
            if (blocked != null) Add("domain", blocked, "proxy");
            // The policy must contain ProxySites, ProxyIp, DirectSites and DirectIp as arrays;
            // these user-independent lists come after the user's own entries.
            Add("domain", policy["ProxySites"]!, "proxy");
            Add("ip", policy["ProxyIp"]!, "proxy");
            if (catalog != null) { AddCatalog("domain", "direct"); AddCatalog("ip", "direct_ip"); }
            Add("domain", policy["DirectSites"]!, "direct");
            Add("ip", policy["DirectIp"]!, "direct");
        }
        else Add("ip", new JsonArray("geoip:private"), "direct");
        // The final catch-all sends everything not matched above direct, so custom mode proxies
        // only the listed entries.
        if (settings.Mode == "custom") rules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = "direct" });
        return new()
        {
            ["domainStrategy"] = settings.Mode != "custom" && !settings.Entries.Any(r => r.Kind == "ip") ? "IPIfNonMatch" : "IPOnDemand",
            ["rules"] = rules
        };
    }
}
