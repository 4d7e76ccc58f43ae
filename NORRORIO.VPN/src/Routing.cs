/*
 * Loads, validates, saves and compiles the user's routing settings: a mode plus up to 256 rules,
 * each matching a domain, an IP or subnet, or an EXE path and sending it to "proxy" or "direct".
 * Every path goes through Checked, which re-runs Normalize on each rule, so Read, Save and Compile
 * only work with canonical values and never with two rules for one address. CleanHost turns pasted
 * URLs into bare hosts before Normalize validates them. Compile turns the checked rules, plus
 * optional policy and catalog lists, into a JSON routing object whose rules are tried in order.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORRORIO.VPN;

/// <summary>
/// Kind is "domain", "ip" or "process"; Action is "proxy" or "direct". Normalize enforces both.
/// </summary>
sealed record RouteRule(string Kind, string Value, string Action);

sealed record RoutingSettings(string Mode = "norrorio", RouteRule[]? Rules = default)
{
    /// <summary>
    /// Null Rules, as in freshly defaulted settings, reads as an empty rule list.
    /// </summary>
    public RouteRule[] Entries => Rules ?? [];
    public string Title => Mode switch
    {
        "norrorio" => "NORRORIO + мои исключения",
        "vpn" => "Весь интернет через VPN",
        _ => "Только мои адреса через VPN",
    };

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN", "routing-settings.json");

    public static RoutingSettings Read()
    {
        // With no saved file, the mode comes from the Automatic preference: the default mode when
        // it is on, "vpn" when it is off.
        if (!File.Exists(FilePath)) return new(VpnPreferences.Read().Automatic ? "norrorio" : "vpn");
        var text = File.ReadAllText(FilePath);
        // Text over 131072 characters is rejected before parsing.
        if (text.Length > 131072) throw new ArgumentException("Настройки слишком велики");
        return (JsonSerializer.Deserialize<RoutingSettings>(text) ?? throw new ArgumentException("Не удалось прочитать настройки")).Checked();
    }

    public RoutingSettings Checked()
    {
        if (Mode is not ("norrorio" or "vpn" or "custom") || Entries.Length > 256) throw new ArgumentException("Неверный режим или слишком много правил");
        // Stored domain values carry "full:" or "domain:" prefixes; they are turned back into
        // input form, with "=" marking an exact host, so Normalize parses them as if freshly
        // typed.
        var rules = Entries.Select(r => Normalize(r.Kind,
            r.Kind == "domain"
                ? (r.Value.StartsWith("full:") ? "=" + r.Value[5..] : r.Value.StartsWith("domain:") ? r.Value[7..] : r.Value)
                : r.Value, r.Action)).ToArray();
        if (rules.Select(r => r.Kind + ":" + r.Value).Distinct(StringComparer.Ordinal).Count() != rules.Length) throw new ArgumentException("Для одного адреса оставьте одно правило");
        return this with { Rules = rules };
    }

    /// <summary>
    /// Validation runs first, so invalid settings are never written. The JSON goes to a uniquely
    /// named temp file that then replaces the target, so a failed write leaves the old file in
    /// place.
    /// </summary>
    public void Save()
    {
        var checkedValue = Checked();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(checkedValue));
        File.Move(temporary, FilePath, true);
    }

    public static string CleanHost(string input)
    {
        var s = input.Trim();
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) s = s[(scheme + 3)..];
        var pathIndex = s.IndexOfAny(['/', '?', '#']);
        var suffix = pathIndex >= 0 ? s[pathIndex..] : "";
        if (pathIndex >= 0) s = s[..pathIndex];
        var at = s.LastIndexOf('@');
        if (at >= 0) s = s[(at + 1)..];
        if (s.StartsWith('['))
        {
            var end = s.IndexOf(']');
            if (end > 0) s = s[1..end];
        }
        else if (s.Count(c => c == ':') == 1) s = s[..s.IndexOf(':')];
        s = s.Trim().TrimEnd('.').ToLowerInvariant();
        while (s.StartsWith("*.")) s = s[2..];
        if (s.StartsWith("www.")) s = s[4..];
        if (IPAddress.TryParse(s, out _) && Regex.IsMatch(suffix, "^/[0-9]{1,3}$")) s += suffix;
        return s;
    }

    public static string Shown(RouteRule r)
    {
        if (r.Kind != "domain") return r.Value;
        var exact = r.Value.StartsWith("full:");
        var name = r.Value[(r.Value.IndexOf(':') + 1)..];
        try { name = new IdnMapping().GetUnicode(name); } catch { }
        return name + (exact ? " (только он)" : " (и поддомены)");
    }

    public static RouteRule Normalize(string kind, string input, string action)
    {
        if (action is not ("proxy" or "direct")) throw new ArgumentException("Неверный маршрут");
        var value = input.Trim();
        if (value.Length is < 1 or > 1024) throw new ArgumentException("Введите адрес или выберите EXE");
        if (kind == "domain")
        {
            var exact = value.StartsWith('=');
            value = CleanHost(value.TrimStart('='));
            // A domain entry that turns out to be an IP or subnet is re-handled as an "ip" rule.
            if (IPAddress.TryParse(value.Split('/')[0], out _)) return Normalize("ip", value, action);
            if (value.Length == 0 || value.IndexOfAny(['/', ':', '@', '?', '#', ' ']) >= 0) throw new ArgumentException("Не вижу здесь домена");
            value = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant();
            // Each label must be 1 to 63 letters, digits or hyphens and must not start or end with
            // a hyphen. The whole name may be up to 253 characters. All-numeric dotted names are
            // refused so they are entered as IPs.
            if (value.Length > 253 || Regex.IsMatch(value, "^[0-9.]+$") || value.Split('.').Any(label => label.Length is < 1 or > 63 || !Regex.IsMatch(label, "^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$"))) throw new ArgumentException("Некорректный домен; для IP выберите тип IP");
            return new(kind, (exact ? "full:" : "domain:") + value, action);
        }
        if (kind == "ip")
        {
            value = CleanHost(value);
            var parts = value.Split('/');
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address) || parts[0].Contains('%')) throw new ArgumentException("Нужен числовой IP или подсеть");
            // IPAddress.TryParse also accepts shortened or zero-padded IPv4 forms, so four plain
            // dotted decimal parts are required here.
            if (address.AddressFamily == AddressFamily.InterNetwork && (!Regex.IsMatch(parts[0], @"^[0-9]+(\.[0-9]+){3}$") || parts[0].Split('.').Any(s => s.Length > 1 && s.StartsWith('0')))) throw new ArgumentException("Нужен полный IPv4 без ведущих нулей");
            var bytes = address.GetAddressBytes();
            var max = bytes.Length * 8;
            var prefix = max;
            if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > max)) throw new ArgumentException("Неверная длина подсети");
            for (var i = 0; i < bytes.Length; i++) bytes[i] &= (byte)(0xff << Math.Clamp(8 - (prefix - i * 8), 0, 8));
            return new(kind, new IPAddress(bytes) + (parts.Length == 2 ? "/" + prefix : ""), action);
        }
        if (kind == "process")
        {
            value = value.Replace('\\', '/');
            // exe-only: nobody expects "chrome" or "C:" to match a rule
            if (!Regex.IsMatch(value, @"^[A-Za-z]:/[^:*?""<>|\r\n]+\.exe$", RegexOptions.IgnoreCase) || value.Split('/').Any(p => p is "." or "..")) throw new ArgumentException("Выберите полный путь к EXE");
            return new(kind, value, action);
        }
        throw new ArgumentException("Неизвестный тип правила");
    }

    public JsonObject Compile(JsonNode policy, bool tun, JsonArray? blocked = null, JsonObject? catalog = null)
    {
        var checkedValue = Checked();
        // Process rules can match only traffic that enters through the "tun" inbound, which exists
        // only in whole-PC mode.
        if (!tun && checkedValue.Entries.Any(r => r.Kind == "process")) throw new ArgumentException("Для правил приложений включите «Для всего ПК»");
        // DNS traffic on port 53 is matched first and always goes to the "dns-out" outbound.
        var rules = new JsonArray(new JsonObject { ["type"] = "field", ["port"] = "53", ["outboundTag"] = "dns-out" });
        foreach (var rule in checkedValue.Entries)
        {
            Add(rule.Kind, new JsonArray(rule.Value), rule.Action);
            if (rule.Kind == "process") rules.Last()!.AsObject()["inboundTag"] = new JsonArray("tun"); // full mode only
        }
        // User rules are added before the catalog and policy lists, so they take precedence;
        // within norrorio every proxy list is placed before the direct lists.
        if (checkedValue.Mode == "norrorio")
        {
            if (catalog != null)
            {
                Add("domain", RouteCatalog.List(catalog, "proxy"), "proxy");
                Add("ip", RouteCatalog.List(catalog, "proxy_ip"), "proxy");
            }
            if (blocked != null) Add("domain", blocked, "proxy");
            Add("domain", policy["ProxySites"]!, "proxy");
            Add("ip", policy["ProxyIp"]!, "proxy");
            if (catalog != null)
            {
                Add("domain", RouteCatalog.List(catalog, "direct"), "direct");
                Add("ip", RouteCatalog.List(catalog, "direct_ip"), "direct");
            }
            Add("domain", policy["DirectSites"]!, "direct");
            Add("ip", policy["DirectIp"]!, "direct");
        }
        else
        {
            // In the "vpn" and custom modes, private address ranges still go direct.
            Add("ip", new JsonArray("geoip:private"), "direct");
        }
        // The custom mode ends with a catch-all direct rule, so only addresses named by user proxy
        // rules reach the proxy.
        if (checkedValue.Mode == "custom") rules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = "direct" });
        // "IPIfNonMatch" is used only when no user IP rules exist and the mode is not custom;
        // otherwise the strategy is "IPOnDemand".
        return new() { ["domainStrategy"] = checkedValue.Mode != "custom" && !checkedValue.Entries.Any(r => r.Kind == "ip") ? "IPIfNonMatch" : "IPOnDemand", ["rules"] = rules };

        void Add(string kind, JsonNode values, string target)
        {
            // AsArray throws if a policy or catalog value is not an array. Empty lists add no
            // rule.
            if (values.AsArray().Count == 0) return;
            // The values are deep-cloned because a JsonNode can belong to only one parent, and the
            // same policy nodes may be reused across calls.
            rules.Add(new JsonObject { ["type"] = "field", [kind] = values.DeepClone(), ["outboundTag"] = target });
        }
    }
}
