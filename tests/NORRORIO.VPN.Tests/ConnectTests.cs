/*
 * Covers the link checks, the generated core config, the command-line probe and a full
 * connect/disconnect from the main window against the local node, then VpnHealth's failure and
 * grace timing. The connect tests share the node's state, so the probe's location change is undone
 * in a finally block before the later test that expects loc=NL. VpnHealth works only from the
 * millisecond timestamps it is given, so its tests need no clock.
 */
using System.Text.Json.Nodes;
using static NORRORIO.VPN.Tests.AccountStubTests;

namespace NORRORIO.VPN.Tests;

// Connecting in proxy mode through the core stand-in (libXray.so) to the node in stubs/server.py.
public class ConnectTests
{
    /// <summary>
    /// Reality over tcp and TLS over xhttp are expected as unsupported_protocol. A non-GUID user id
    /// and the trojan and hysteria2 schemes are expected as invalid_link.
    /// </summary>
    [Theory]
    [InlineData("vless://00000000-0000-4000-8000-000000000001@127.0.0.1:443?security=reality&type=tcp&pbk=A&sni=example.com", "unsupported_protocol")]
    [InlineData("vless://00000000-0000-4000-8000-000000000001@127.0.0.1:443?security=tls&type=xhttp&pbk=A&sni=example.com", "unsupported_protocol")]
    [InlineData("vless://not-a-guid@127.0.0.1:443?security=reality&type=xhttp&pbk=A&sni=example.com", "invalid_link")]
    [InlineData("trojan://00000000-0000-4000-8000-000000000001@127.0.0.1:443", "invalid_link")]
    [InlineData("hysteria2://00000000-0000-4000-8000-000000000001@127.0.0.1:443?sni=example.com&pinSHA256=AB", "invalid_link")]
    public void BadLinksAreRefusedBeforeTheCore(string link, string error)
    {
        using var dir = new TempDir();
        // The error code travels as the ArgumentException message, so the message text is compared
        // exactly.
        Assert.Equal(error, Assert.Throws<ArgumentException>(() => Core.Make(link, true, 1080)).Message);
    }

    [Fact]
    public void MakeRoutesHealthAndRelayAheadOfTheRules()
    {
        using var dir = new TempDir();
        // healthPort adds a second inbound, and relayPort becomes the port of the first DNS
        // server.
        var config = Core.Make(Data.Key(), true, 1080, settings: new RoutingSettings("norrorio", null), healthPort: 1081, relayPort: 5300);
        Assert.Equal("A", Core.Validate(Data.Key()));
        var proxy = config["outbounds"]![0]!;
        Assert.Equal(("proxy", "127.0.0.1", 443), ((string)proxy["tag"]!, (string)proxy["settings"]!["vnext"]![0]!["address"]!, (int)proxy["settings"]!["vnext"]![0]!["port"]!));
        Assert.Equal(new[] { 1080, 1081 }, config["inbounds"]!.AsArray().Select(i => (int)i!["port"]!));
        var rules = config["routing"]!["rules"]!.AsArray();
        // The local resolver's inbound goes direct at index 0 and the health inbound goes to the
        // proxy at index 1, both ahead of any routing rule.
        Assert.Equal(("norrorio-local-resolver", "direct"), ((string)rules[0]!["inboundTag"]![0]!, (string)rules[0]!["outboundTag"]!));
        Assert.Equal(("health", "proxy"), ((string)rules[1]!["inboundTag"]![0]!, (string)rules[1]!["outboundTag"]!));
        Assert.Equal(5300, (int)config["dns"]!["servers"]![0]!["port"]!);
    }

    [Fact]
    public void ProbeReportsTheExitCountryAndFailsOnABadLink()
    {
        using var dir = new TempDir();
        // The node reports FI so the probe result differs from the default NL. The finally
        // restores NL even when the probe fails.
        Post("/__stub/config", new() { ["loc"] = "FI" }).Wait();
        string link = Path.Combine(dir.Path, "link"), report = Path.Combine(dir.Path, "report.json");
        File.WriteAllText(link, Data.Key() + "\n");
        try { Assert.Equal(0, Exe(dir.Path, "--probe", link, report)); }
        finally { Post("/__stub/config", new() { ["loc"] = "NL" }).Wait(); }
        var ok = JsonNode.Parse(File.ReadAllText(report))!;
        Assert.Equal((true, "FI"), ((bool)ok["success"]!, (string)ok["country"]!));
        // Swapping xhttp for grpc gives a link the probe cannot use: exit code 1 and probe_failed
        // in the same report file.
        File.WriteAllText(link, Data.Key().Replace("xhttp", "grpc"));
        Assert.Equal(1, Exe(dir.Path, "--probe", link, report));
        Assert.Equal("probe_failed", (string)JsonNode.Parse(File.ReadAllText(report))!["error"]!);
    }

    [Fact]
    public void AccountConnectsThroughTheCoreAndDisconnects()
    {
        using var dir = new TempDir();
        VpnAccount.Save(Token("connect@service.example"));
        new VpnPreferences(WholePc: false, SelectedLocation: "de").Save();
        using var window = Window();
        window.TestStartTunnel = null;
        try
        {
            Run(window, "RequestConnection");
            var port = Get<int>(window, "port");
            Assert.Equal("ПРОКСИ ПОДКЛЮЧЁН\n127.0.0.1:" + port, Get<Label>(window, "status").Text);
            Assert.Contains("loc=NL", Task.Run(() => Program.Trace(port)).Result); // off the window's thread
            // The second call, made while connected, is expected to disconnect. Core.Stop in the
            // finally still stops the core if an assertion throws first.
            Run(window, "RequestConnection");
        }
        finally { Core.Stop(); }
        Assert.Equal("ОТКЛЮЧЁН", Get<Label>(window, "status").Text);
        Assert.Empty(State()["sessions"]!.AsArray());
        Assert.ThrowsAny<Exception>(() => Task.Run(() => Program.Trace(Get<int>(window, "port"))).Result);
    }
}

public class VpnHealthTests
{
    /// <summary>
    /// Failures 25 s apart fail on the third, at 51 s. At 15 s apart the third, 30 s after the
    /// first, does not fail, but the fourth, 45 s after the first, does. Rounds about 10 s apart
    /// never fail within 29 s.
    /// </summary>
    [Theory]
    [InlineData(new long[] { 1_000, 26_000, 51_000 }, new[] { false, false, true })]
    [InlineData(new long[] { 1_000, 16_000, 31_000, 46_000 }, new[] { false, false, false, true })]
    [InlineData(new long[] { 1_000, 10_000, 20_000, 30_000 }, new[] { false, false, false, false })]
    public void ThirdSpacedFailureOverFortyFiveSecondsFails(long[] times, bool[] expected)
    {
        var health = new VpnHealth();
        Assert.Equal(expected, times.Select(health.FailedRound));
    }

    [Fact]
    public void ResumeGraceAndRecoveryCooldownHoldFailuresBack()
    {
        var health = new VpnHealth();
        health.Observe(1_000, true);
        health.FailedRound(1_000);
        Assert.True(health.Observe(40_000, true)); // a gap over 30 s is a resume
        Assert.False(health.Suspected);
        // This failure comes 20 s after the resume at 40 s and is held back.
        Assert.False(health.FailedRound(60_000));
        Assert.False(health.Observe(70_000, true));
        Assert.True(health.MayProbe(70_000));
        health.Recovered(70_000);
        // Recovered at 70 s. A network-down observation at 80 s reports neither a resume nor
        // readiness.
        Assert.False(health.Observe(80_000, false) || health.NetworkReady(80_000));
        Assert.True(health.Observe(81_000, true)); // the network coming back is a resume too
        Assert.False(health.FailedRound(180_000));
        Assert.True(health.MayProbe(190_000));
    }
}
