using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

public class VpnPreferencesTests
{
    [Fact]
    public void SavedPreferencesReadBack()
    {
        using var dir = new TempDir();
        var saved = new VpnPreferences(Automatic: false, SelectedServer: 3, AutoUpdate: true, AdBlock: true, SelectedLocation: "berlin");
        saved.Save();
        Assert.Equal(saved, VpnPreferences.Read());
        VpnPreferences.Save(true, false); // changes the mode only
        Assert.Equal(saved with { Automatic = true, WholePc = false }, VpnPreferences.Read());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{")]
    [InlineData("null")]
    public void UnreadableFileGivesDefaults(string? content)
    {
        using var dir = new TempDir();
        if (content != null) File.WriteAllText(Path.Combine(dir.Path, "preferences.json"), content);
        Assert.Equal(new VpnPreferences(), VpnPreferences.Read());
    }
}

public class BlockedSitesTests
{
    static string List(int distinct, int repeats, int bad) => string.Join("\n",
        Enumerable.Range(0, distinct).Select(i => $"site{i}.example")
            .Concat(Enumerable.Range(0, repeats).Select(i => i % 2 == 0 ? $"*.SITE{i}.example." : $"\ufeffsite{i}.example"))
            .Concat(Enumerable.Range(0, bad).Select(i => $"-bad{i}.example"))
            .Concat(["# comment", "", "  "]));

    [Fact]
    public void ParseNormalizesDeduplicatesAndSorts()
    {
        var parsed = BlockedSites.Parse(List(1000, 4, 3));
        Assert.Equal(1002, parsed.Length);
        Assert.Equal(parsed.OrderBy(x => x, StringComparer.Ordinal), parsed);
        Assert.Contains("domain:site0.example", parsed);
        Assert.Contains("domain:speedtest.net", parsed);
        Assert.All(parsed, x => Assert.StartsWith("domain:", x));
    }

    [Theory]
    [InlineData(999, 1, 0, false)]
    [InlineData(1000, 0, 10, true)]
    [InlineData(1000, 0, 11, false)]
    public void ParseNeedsThousandDistinctAndFewBadLines(int distinct, int repeats, int bad, bool accepted)
    {
        string text = List(distinct, repeats, bad);
        if (accepted) Assert.Equal(distinct + 2, BlockedSites.Parse(text).Length);
        else Assert.Equal("invalid domain list", Assert.Throws<InvalidDataException>(() => BlockedSites.Parse(text)).Message);
    }

    [Fact]
    public void ParseRefusesMoreThanEightMebibytes() =>
        Assert.Equal("domain list too large", Assert.Throws<InvalidDataException>(() => BlockedSites.Parse(new string('a', (8 << 20) + 1))).Message);
}

public class VpnLogTests
{
    [Fact]
    public void WrittenRecordReadsBackWithoutFreeText()
    {
        using var dir = new TempDir();
        VpnLog.Write(VpnEvent.LeaseSummary, VpnReason.Retry, node: "Secret Node", error: new TimeoutException("secret"),
            leaseSeconds: 300, channel: VpnLogChannel.Worker);
        string line = Assert.Single(File.ReadAllLines(Path.Combine(dir.Path, "worker.jsonl")));
        var record = JsonNode.Parse(line)!.AsObject();
        Assert.Equal(("LeaseSummary", "Retry", "Worker", "other", "timeout", 180),
            ((string)record["event"]!, (string)record["reason"]!, (string)record["channel"]!, (string)record["node"]!, (string)record["error"]!, (int)record["leaseSeconds"]!));
        Assert.False(record.ContainsKey("profiles"));
        Assert.DoesNotContain("ecret", line);
    }

    [Fact]
    public void FullFileRotatesBeforeAppend()
    {
        using var dir = new TempDir();
        string file = Path.Combine(dir.Path, "client.jsonl");
        File.WriteAllText(file, new string('x', VpnLog.MaxBytes));
        File.WriteAllText(file + ".1", "older");
        VpnLog.Write(VpnEvent.Started);
        Assert.Equal(VpnLog.MaxBytes, new FileInfo(file + ".1").Length);
        Assert.Equal("older", File.ReadAllText(file + ".2"));
        Assert.Contains("\"Started\"", Assert.Single(File.ReadAllLines(file)));
    }
}
