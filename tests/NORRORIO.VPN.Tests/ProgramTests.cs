/*
 * Tests the worker's poll step and the command-line entry point. Poll optionally writes a
 * requested config and a reload.json with its path and nonce, then runs Program.WorkerCommand
 * once. Its start and stop callbacks log to calls. Poll then checks that reload.json was consumed
 * and returns state.json. Main is private, so it is reached through reflection, and each command
 * line's exit code is compared.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

public class WorkerCommandTests
{
    const string Nonce = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// An ordered log of "start &lt;json&gt;" or "stop". xUnit makes a new instance per test, so
    /// each test starts with an empty log.
    /// </summary>
    readonly List<string> calls = [];

    // Runs one poll with the running config in "cfg"; with a reload, path is the requested config, N its name.
    JsonNode Poll(TempDir dir, string? path = null, string nonce = Nonce, string config = "{}")
    {
        Directory.CreateDirectory(Path.Combine(dir.Path, "cfg"));
        string reload = Path.Combine(dir.Path, "reload.json");
        if (path != null)
        {
            // N becomes the nonce. For example, "cfg/N.json" names <nonce>.json next to the
            // running config.
            path = Path.Combine(dir.Path, path.Replace("N", Nonce));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, config);
            File.WriteAllText(reload, new JsonObject { ["path"] = path, ["nonce"] = nonce }.ToJsonString());
        }
        Program.WorkerCommand(dir.Path, Path.Combine(dir.Path, "cfg", "first.json"),
            node => { calls.Add("start " + node.ToJsonString()); if (node.ContainsKey("fail")) throw new IOException(); }, () => calls.Add("stop"));
        Assert.False(File.Exists(reload));
        return JsonNode.Parse(File.ReadAllText(Path.Combine(dir.Path, "state.json")))!;
    }

    [Fact]
    public void PauseStopsTheCoreOnce()
    {
        using var dir = new TempDir();
        File.WriteAllText(Path.Combine(dir.Path, "pause"), "");
        // A pause file stops the core and reports paused. The second poll must not stop it again.
        Assert.Equal("""{"running":false,"paused":true}""", Poll(dir).ToJsonString());
        Poll(dir);
        Assert.Equal(new[] { "stop" }, calls);
    }

    [Fact]
    public void ReloadRestartsWithTheNamedConfigAndDeletesIt()
    {
        using var dir = new TempDir();
        Assert.Equal($$"""{"running":true,"nonce":"{{Nonce}}"}""", Poll(dir, "cfg/N.json", config: """{"a":1,"norrorioGuard":["10.0.0.0/8"]}""").ToJsonString());
        // norrorioGuard is removed before the config reaches start, and the named file is deleted
        // afterwards.
        Assert.Equal(new[] { "stop", """start {"a":1}""" }, calls);
        Assert.False(File.Exists(Path.Combine(dir.Path, "cfg", Nonce + ".json")));
    }

    // The config holds "fail", so a reload that passed the checks would show as start in the calls.
    [Theory]
    [InlineData("0123456789ABCDEF0123456789abcdef", "cfg/N.json", "stop")]
    [InlineData(Nonce, "cfg2/N.json", "stop")]
    [InlineData(Nonce, "cfg/sub/N.json", "stop")]
    [InlineData(Nonce, "cfg/xN.json", "stop")]
    [InlineData(Nonce, "cfg/N.json", "stop,start,stop")]
    public void RefusedReloadLeavesTheCoreStopped(string nonce, string path, string expected)
    {
        using var dir = new TempDir();
        var state = Poll(dir, path, nonce, """{"fail":true}""");
        Assert.Equal((false, "tunnel_reconfigure_failed", nonce), ((bool)state["running"]!, (string)state["error"]!, (string)state["nonce"]!));
        Assert.Equal(expected.Split(','), calls.Select(c => c.Split(' ')[0]));
    }
}

public class ProgramMainTests
{
    static int Main(params string[] args) =>
        (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Theory]
    [InlineData(0, "--update-probe", "101", "0.3.70")]
    [InlineData(1, "--update-probe", "73", "0.3.42")]
    [InlineData(2, "--update-probe", "101")]
    [InlineData(2, "--update-start", "a", "b", "bogus")]
    [InlineData(2, "--tun-probe", "a", "b", "901")]
    [InlineData(2, "--bogus")]
    [InlineData(1, "--preview-settings-tab", "out.png", "1", "bogus")]
    public void CommandsMatchNameAndArgumentCount(int code, params string[] args)
    {
        using var dir = new TempDir();
        Assert.Equal(code, Main(args));
    }

    [Theory]
    [InlineData("current", "Версия 0.3.70 актуальна.")]
    [InlineData("idle", "Версия 0.3.70")]
    public void SettingsTabPreviewWritesShotAndStatus(string mode, string status)
    {
        using var dir = new TempDir();
        string shot = Path.Combine(dir.Path, "tab.png");
        Assert.Equal(0, Main("--preview-settings-tab", shot, "1", mode));
        var report = JsonNode.Parse(File.ReadAllText(shot + ".json"))!;
        // The saved image must match the client size given in the report.
        using (var image = Image.FromFile(shot)) Assert.Equal(((int)report["clientWidth"]!, (int)report["clientHeight"]!), (image.Width, image.Height));
        // The tooltip must carry the whole status as the page shows it.
        Assert.Equal((mode, status, status, true), ((string)report["state"]!, (string)report["status"]!, (string)report["fullStatus"]!, (bool)report["tooltipComplete"]!));
    }
}
