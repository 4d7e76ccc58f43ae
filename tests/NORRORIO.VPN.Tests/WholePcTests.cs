using System.Diagnostics;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

// Whole-PC mode: the tunnel worker as the window starts it, the firewall guard through stubs/netsh.exe
// (its rules in XDG_DATA_HOME/NORRORIO-stub/firewall.json) and other VPNs through the rasapi32 stand-in.
public class WholePcTests
{
    // Starts `--tun-worker` for this process with a tun config that carries the catalogue's guard.
    static Process Worker(TempDir dir, long? startTicks = null, string? handover = null)
    {
        var config = Core.Make(Data.Key(), true, Program.FreePort(), tun: true, settings: new RoutingSettings("norrorio", null));
        config["norrorioGuard"] = new JsonArray("198.18.0.0/15");
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir.Path, "runtime")).FullName, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, config.ToJsonString());
        Directory.CreateDirectory(Path.Combine(dir.Path, "control"));
        using var self = Process.GetCurrentProcess();
        var args = new[] { "--tun-worker", self.Id.ToString(), (startTicks ?? self.StartTime.ToUniversalTime().Ticks).ToString(), path, Path.Combine(dir.Path, "control"), handover };
        return Data.Mono(Path.Combine(AppContext.BaseDirectory, "NORRORIO.VPN.exe"), args.Where(a => a != null)!);
    }

    // state.json as soon as it is whole.
    static JsonNode State(TempDir dir)
    {
        var path = Path.Combine(dir.Path, "control", "state.json");
        for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(50))
            try { return JsonNode.Parse(File.ReadAllText(path))!; }
            catch (Exception) when (clock.Elapsed < TimeSpan.FromSeconds(30)) { }
    }

    static int Stop(TempDir dir, Process worker, string text)
    {
        File.WriteAllText(Path.Combine(dir.Path, "control", "stop"), text);
        Assert.True(worker.WaitForExit(20_000));
        return worker.ExitCode;
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("keep\n", true)]
    public void WorkerRunsTheCoreAndKeepsTheGuardOnlyWhenAsked(string stop, bool kept)
    {
        using var dir = new TempDir();
        using var worker = Worker(dir);
        Assert.True((bool)State(dir)["running"]!);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "runtime"))); // the config is read and deleted
        // the guard goes in after state.json
        for (var clock = Stopwatch.StartNew(); !FirewallGuard.Present() && clock.Elapsed < TimeSpan.FromSeconds(20);) Thread.Sleep(100);
        Assert.True(FirewallGuard.Present());
        Assert.Equal(0, Stop(dir, worker, stop));
        Assert.Equal(kept, FirewallGuard.Present());
    }

    [Fact]
    public void WorkerForAnotherParentStartsNothing()
    {
        using var dir = new TempDir();
        using var worker = Worker(dir, startTicks: 1);
        Assert.True(worker.WaitForExit(20_000));
        Assert.Equal(3, worker.ExitCode);
        Assert.False(File.Exists(Path.Combine(dir.Path, "control", "state.json")));
    }

    [Fact]
    public void OtherVpnStopsTheWorkerUnlessHandedOver()
    {
        using var dir = new TempDir();
        var ras = Path.Combine(dir.Path, "ras.txt");
        File.WriteAllText(ras, "Work VPN\nModem\tmodem\n");
        Environment.SetEnvironmentVariable("NORRORIO_RAS_FILE", ras);
        try
        {
            Assert.Throws<OtherVpnActiveException>(() => VpnSwitch.RequireUnoccupied(VpnSwitch.Discover));
            using (var refused = Worker(dir))
            {
                Assert.Equal("other_vpn_active", (string)State(dir)["error"]!);
                Assert.True(refused.WaitForExit(20_000));
                Assert.Equal(1, refused.ExitCode);
            }
            Assert.Contains("Work VPN", File.ReadAllText(ras));
            File.Delete(Path.Combine(dir.Path, "control", "state.json"));
            using var worker = Worker(dir, handover: "manual-handover");
            Assert.True((bool)State(dir)["running"]!);
            Assert.DoesNotContain("Work VPN", File.ReadAllText(ras)); // hung up; the modem line is no VPN and stays
            Assert.Contains("Modem", File.ReadAllText(ras));
            Assert.Equal(0, Stop(dir, worker, ""));
        }
        finally { Environment.SetEnvironmentVariable("NORRORIO_RAS_FILE", null); }
    }

    [Fact]
    public void GuardTakesValidRangesAndReplacesItsOneRule()
    {
        using var dir = new TempDir();
        var config = new JsonObject { ["norrorioGuard"] = new JsonArray("198.18.0.0/15", "10.0.0.0/4", "fe80::1%3/64", "198.18.0.0/15", "bad") };
        Assert.Equal(new[] { "198.18.0.0/15" }, FirewallGuard.Take(config));
        Assert.False(config.ContainsKey("norrorioGuard"));
        Assert.False(FirewallGuard.Install([]));
        Assert.True(FirewallGuard.Install(["198.18.0.0/15"]));
        Assert.True(FirewallGuard.Install(["203.0.113.0/24", "2001:db8::/32"]));
        var rule = Assert.Single(JsonNode.Parse(File.ReadAllText(Path.Combine(dir.Path, "NORRORIO-stub", "firewall.json")))!.AsArray())!;
        Assert.Equal(("203.0.113.0/24,2001:db8::/32", FirewallGuard.LocalNotTunnel), ((string)rule["remoteip"]!, (string)rule["localip"]!));
        FirewallGuard.Remove(VpnReason.User);
        Assert.False(FirewallGuard.Present());
    }
}
