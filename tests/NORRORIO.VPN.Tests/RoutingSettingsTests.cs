/*
 * Covers RoutingSettings. Normalize turns a typed domain, IP or process path into a canonical
 * value or throws. Checked refuses duplicates found after normalization, bad modes and oversized
 * lists. Compile builds the routing object from the user rules, an optional blocked list, Policy
 * and an optional catalog. Summary flattens each rule to outboundTag=firstValue, adding @tun when
 * the rule names an inbound, so whole rule orders compare as one string.
 */
using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

public class RoutingSettingsTests
{
    /// <summary>
    /// Scheme, user, www, port and path are stripped and the case lowered into domain:. A leading =
    /// and *. give full:, and a trailing dot is dropped. An IDN becomes punycode. A CIDR typed as a
    /// domain becomes ip with its host bits cleared. Process paths keep their case but get forward
    /// slashes.
    /// </summary>
    [Theory]
    [InlineData("domain", " https://user@WWW.Example.COM:8080/path?q ", "domain domain:example.com")]
    [InlineData("domain", "=*.Sub.Example.com.", "domain full:sub.example.com")]
    [InlineData("domain", "пример.рф", "domain domain:xn--e1afmkfd.xn--p1ai")]
    [InlineData("domain", "192.0.2.7/24", "ip 192.0.2.0/24")]
    [InlineData("ip", "[2001:db8::1]/32", "ip 2001:db8::/32")]
    [InlineData("ip", "2001:db8::1", "ip 2001:db8::1")]
    [InlineData("process", @"c:\Apps\My App\run.EXE", "process c:/Apps/My App/run.EXE")]
    public void NormalizeCleansInput(string kind, string input, string expected)
    {
        var rule = RoutingSettings.Normalize(kind, input, "direct");
        Assert.Equal(expected + " direct", $"{rule.Kind} {rule.Value} {rule.Action}");
    }

    /// <summary>
    /// Refused: the block action, a leading hyphen, five dotted numbers, short or zero-padded IPv4,
    /// an IPv6 zone, a bare file name, a path containing .., and the kind app.
    /// </summary>
    [Theory]
    [InlineData("domain", "a.com", "block")]
    [InlineData("domain", "-a.com", "proxy")]
    [InlineData("domain", "1.2.3.4.5", "proxy")]
    [InlineData("ip", "10.1", "proxy")]
    [InlineData("ip", "010.0.0.1", "proxy")]
    [InlineData("ip", "fe80::1%2", "proxy")]
    [InlineData("process", "run.exe", "proxy")]
    [InlineData("process", "C:/a/../run.exe", "proxy")]
    [InlineData("app", "x", "proxy")]
    public void NormalizeRefusesBadInput(string kind, string input, string action) =>
        Assert.ThrowsAny<ArgumentException>(() => RoutingSettings.Normalize(kind, input, action));

    [Theory]
    [InlineData("domain:a.com", "WWW.a.com", true)]
    [InlineData("10.1.2.3/8", "10.0.0.0/8", true)]
    [InlineData("full:a.com", "domain:a.com", false)]
    public void CheckedRefusesDuplicatesWhateverTheAction(string first, string second, bool refused)
    {
        var settings = new RoutingSettings("vpn", [new("domain", first, "proxy"), new("domain", second, "direct")]);
        if (refused) Assert.Throws<ArgumentException>(() => settings.Checked());
        else Assert.Equal(new[] { "full:a.com", "domain:a.com" }, settings.Checked().Entries.Select(r => r.Value));
    }

    [Theory]
    [InlineData("all", 0)]
    [InlineData("vpn", 257)]
    public void CheckedRefusesBadModeOrTooManyRules(string mode, int count) =>
        Assert.Throws<ArgumentException>(() => new RoutingSettings(mode, [.. Enumerable.Range(0, count).Select(i => new RouteRule("domain", $"s{i}.com", "proxy"))]).Checked());

    static readonly JsonNode Policy = JsonNode.Parse("""{"ProxySites":["domain:p.com"],"ProxyIp":["1.1.1.1"],"DirectSites":["domain:d.ru"],"DirectIp":[]}""")!;

    static string Summary(JsonObject compiled) => string.Join(" ", compiled["rules"]!.AsArray().Select(r =>
        r!["outboundTag"] + ((r["domain"] ?? r["ip"] ?? r["process"]) is JsonArray a ? "=" + a[0] : "") + (r["inboundTag"] is null ? "" : "@tun")));

    [Fact]
    public void CompileOrdersUserRulesBeforeBlockedAndPolicy()
    {
        var compiled = new RoutingSettings("norrorio", [new("domain", "a.com", "direct")]).Compile(Policy, false, new JsonArray("domain:b.com"));
        // dns-out comes first, then user rules, then the blocked list to proxy, then policy proxy
        // sites and IPs, then policy direct sites.
        Assert.Equal("dns-out direct=domain:a.com proxy=domain:b.com proxy=domain:p.com proxy=1.1.1.1 direct=domain:d.ru", Summary(compiled));
        Assert.Equal("IPIfNonMatch", (string)compiled["domainStrategy"]!);
    }

    /// <summary>
    /// Custom and vpn modes add geoip:private direct, and custom also adds a final catch-all
    /// direct. In those modes tun switches IPOnDemand to IPIfNonMatch. A catalog's direct processes
    /// follow the user rules and its proxy sites precede the policy ones. Each catalog direct site
    /// gets ru-it15 and ru-no-quic rules before its plain direct rule.
    /// </summary>
    [Theory]
    [InlineData("custom", "domain", "x.com", false, null, "dns-out proxy=domain:x.com direct=geoip:private direct", "IPOnDemand")]
    [InlineData("vpn", "ip", "10.0.0.0/8", false, null, "dns-out proxy=10.0.0.0/8 direct=geoip:private", "IPOnDemand")]
    [InlineData("vpn", "process", "C:/a.exe", true, null, "dns-out proxy=C:/a.exe@tun direct=geoip:private", "IPIfNonMatch")]
    [InlineData("norrorio", "domain", "x.com", true, """{"proxy":["domain:cp.com"],"direct":["domain:c.ru"],"direct_processes":["C:/d.exe"]}""",
        "dns-out proxy=domain:x.com direct=C:/d.exe@tun proxy=domain:cp.com proxy=domain:p.com proxy=1.1.1.1 ru-it15=domain:c.ru ru-no-quic=domain:c.ru direct=domain:c.ru direct=domain:d.ru", "IPIfNonMatch")]
    public void CompileModes(string mode, string kind, string value, bool tun, string? catalog, string rules, string strategy)
    {
        var compiled = new RoutingSettings(mode, [new(kind, value, "proxy")])
            .Compile(Policy, tun, catalog: catalog == null ? null : JsonNode.Parse(catalog)!.AsObject(), russianWebExit: true);
        Assert.Equal(rules, Summary(compiled));
        Assert.Equal(strategy, (string)compiled["domainStrategy"]!);
    }

    [Fact]
    public void CompileRefusesAppRulesWithoutTun() =>
        Assert.Throws<ArgumentException>(() => new RoutingSettings("vpn", [new("process", "C:/a.exe", "proxy")]).Compile(Policy, false));
}
