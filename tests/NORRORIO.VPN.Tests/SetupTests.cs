using System.Diagnostics;

namespace NORRORIO.VPN.Tests;

// The installer, Setup.exe, under Mono. Its COM shortcut step always fails here (exit 1) after the version
// folder is installed, verified and probed; it first makes the shortcut folder "NORRORIO" in the working
// directory (Programs is "" under Mono), so that folder shows that the install got past the probe.
public class SetupTests
{
    static readonly string Setup = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "NORRORIO.VPN.Tests"), "Setup"), "Setup.exe");

    static Process Start(string home, string exe, params string[] args) => Data.Mono(exe, args, home);

    static int Wait(Process process)
    {
        using (process)
        {
            Assert.True(process.WaitForExit(60_000));
            return process.ExitCode;
        }
    }

    static int Run(string home, params string[] args) => Wait(Start(home, Setup, args));

    static string[] Versions(string home) => Directory.GetDirectories(Path.Combine(home, ".local", "share", "Programs", "NORRORIO VPN", "versions"));

    static bool PastProbe(string home) => Directory.Exists(Path.Combine(home, "cwd", "NORRORIO"));

    [Fact]
    public void QuietInstallVerifiesAndProbesThenKeepsTheFolder()
    {
        using var dir = new TempDir();
        Assert.Equal(1, Run(dir.Path, "--quiet"));
        var folder = Assert.Single(Versions(dir.Path));
        Assert.Matches("^0\\.3\\.70-[0-9a-f]{12}$", Path.GetFileName(folder));
        Assert.True(File.Exists(Path.Combine(folder, "payload.json")) && PastProbe(dir.Path));
        // A re-extraction would bring back the zip entry's time.
        var exe = Path.Combine(folder, "NORRORIO.VPN.exe");
        File.SetLastWriteTimeUtc(exe, new DateTime(2001, 1, 1));
        Directory.Delete(Path.Combine(dir.Path, "cwd", "NORRORIO"));
        Assert.Equal(1, Run(dir.Path, "--quiet"));
        Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTimeUtc(exe));
        Assert.True(PastProbe(dir.Path));
    }

    [Fact]
    public void ChangedInstalledFileIsRefused()
    {
        using var dir = new TempDir();
        Run(dir.Path, "--quiet");
        var file = Path.Combine(Assert.Single(Versions(dir.Path)), "routing.json");
        var bytes = File.ReadAllBytes(file);
        bytes[0] ^= 1;
        File.WriteAllBytes(file, bytes);
        Directory.Delete(Path.Combine(dir.Path, "cwd", "NORRORIO"));
        Assert.Equal(1, Run(dir.Path, "--quiet"));
        Assert.False(PastProbe(dir.Path));
    }

    [Fact]
    public void TamperedBundleIsRefused()
    {
        using var dir = new TempDir();
        var copy = Directory.CreateDirectory(Path.Combine(dir.Path, "setup")).FullName;
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Setup)!)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        var exe = Path.Combine(copy, "Setup.exe");
        var bytes = File.ReadAllBytes(exe);
        bytes[bytes.AsSpan().IndexOf("PK\u0003\u0004"u8) + 100] ^= 1;
        File.WriteAllBytes(exe, bytes);
        Assert.Equal(1, Wait(Start(dir.Path, exe, "--quiet")));
        Assert.Empty(Versions(dir.Path));
    }

    [Fact]
    public void OtherArgumentsExitWithTwo()
    {
        using var dir = new TempDir();
        Assert.Equal(2, Run(dir.Path, "--quiet", "--quiet"));
        Assert.Equal(2, Run(dir.Path, "/S"));
        Assert.False(Directory.Exists(Path.Combine(dir.Path, ".local")));
    }

    // Without --quiet the result is a message box (here the shortcut error), which blocks until closed.
    [Fact]
    public void WithoutArgumentsShowsMessageBox()
    {
        using var dir = new TempDir();
        using var process = Start(dir.Path, Setup);
        Assert.False(process.WaitForExit(10_000));
        process.Kill();
        process.WaitForExit();
        Assert.True(PastProbe(dir.Path));
    }
}
