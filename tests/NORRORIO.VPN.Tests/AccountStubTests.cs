/*
 * Runs the built executable against the stub service with a per-test home folder, then checks its
 * exit codes and the files it leaves there. It also opens an off-screen MainWindow and reaches its
 * private fields and methods by reflection. Post and State share one HttpClient, and Token walks
 * the device sign-in with the stub approving it, so the reply can be imported or saved directly.
 * Most tests reset the stub first. Window methods must go through Run so their awaits have a
 * pumped message loop to resume on.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;

namespace NORRORIO.VPN.Tests;

// The account commands and the window's account paths against stubs/server.py (bash stubs/setup.sh start).
public class AccountStubTests
{
    static readonly HttpClient Http = new();

    internal static async Task<JsonObject> Post(string path, JsonObject? body = null)
    {
        // Callers block on it on the window's thread.
        using var reply = await Http.PostAsync("https://service.example" + path, new StringContent((body ?? new()).ToJsonString(), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
        return JsonNode.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false))!.AsObject();
    }

    internal static JsonObject State() => JsonNode.Parse(Http.GetStringAsync("https://service.example/__stub/state").Result)!.AsObject();

    // The device flow done by hand: the token reply is what --account-import takes.
    internal static JsonObject Token(string email, bool reset = true)
    {
        // Passing reset false keeps the stub's existing accounts, which the sign-in test needs for
        // a second account. The codes are cloned because a JsonNode that already has a parent
        // cannot be added to another object.
        if (reset) Post("/__stub/reset").Wait();
        var start = Post("/project/vpn/login/start", new() { ["platform"] = "windows", ["name"] = "test" }).Result;
        Post("/__stub/approve", new() { ["code"] = start["user_code"]!.DeepClone(), ["email"] = email }).Wait();
        return Post("/project/vpn/login/token", new() { ["device_code"] = start["device_code"]!.DeepClone() }).Result;
    }

    // The built exe under Mono, HOME in the temp folder.
    internal static int Exe(string home, params string[] args)
    {
        using var process = Data.Mono(Path.Combine(AppContext.BaseDirectory, "NORRORIO.VPN.exe"), args, home);
        // A run that does not exit within 60 s fails the test instead of hanging it.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    static string Import(string home, string content)
    {
        // Each import gets a fresh random file name, so repeated imports in one home never
        // collide.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".secrets", "norrorio-vpn")).FullName, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, content);
        return file;
    }

    [Fact]
    public void AccountImportSavesTokenAndRefusesMalformedFile()
    {
        using var dir = new TempDir();
        var bad = Import(dir.Path, "{\"access_token\":\"axmv_short\"}");
        // A short access_token makes the import exit with 1 and leaves the source file in place. A
        // real token exits with 0, deletes the source and writes account.bin.
        Assert.Equal(1, Exe(dir.Path, "--account-import", bad));
        Assert.True(File.Exists(bad));
        var good = Import(dir.Path, Token("import@service.example").ToJsonString());
        Assert.Equal(0, Exe(dir.Path, "--account-import", good));
        Assert.False(File.Exists(good));
        Assert.True(File.Exists(Path.Combine(dir.Path, ".local", "share", "NORRORIO", "VPN", "account.bin")));
    }

    [Fact]
    public void AccountStatusReportsServerAccountAndPreferences()
    {
        using var dir = new TempDir();
        var token = Token("status@service.example");
        Post("/__stub/config", new() { ["connection_limit"] = 3 }).Wait();
        Assert.Equal(0, Exe(dir.Path, "--account-import", Import(dir.Path, token.ToJsonString())));
        var report = Path.Combine(dir.Path, "status.json");
        // The report goes to the path given after --account-status. It must show the stub's limit
        // of 3 and version 0.3.70, with autostart off and wholePc on before any autostart command.
        Assert.Equal(0, Exe(dir.Path, "--account-status", report));
        var status = JsonNode.Parse(File.ReadAllText(report))!;
        Assert.Equal(("status@service.example", false, 3, "0.3.70", false, true),
            ((string)status["email"]!, (bool)status["admin"]!, (int)status["connection_limit"]!, (string)status["version"]!, (bool)status["autostart"]!, (bool)status["wholePc"]!));
    }

    [Fact]
    public void AccountAutostartNeedsAccountThenTurnsStartupOn()
    {
        using var dir = new TempDir();
        // Without an imported account the command exits with 4. Afterwards it exits with 0, sets
        // all three preference flags and writes a Run value into Mono's registry file, where the
        // quote after the exe path is XML-escaped.
        Assert.Equal(4, Exe(dir.Path, "--account-autostart"));
        Assert.Equal(0, Exe(dir.Path, "--account-import", Import(dir.Path, Token("auto@service.example").ToJsonString())));
        Assert.Equal(0, Exe(dir.Path, "--account-autostart"));
        var preferences = JsonNode.Parse(File.ReadAllText(Path.Combine(dir.Path, ".local", "share", "NORRORIO", "VPN", "preferences.json")))!;
        Assert.All(new[] { "StartWithWindows", "AutoConnect", "WholePc" }, key => Assert.True((bool)preferences[key]!));
        var run = File.ReadAllText(Path.Combine(dir.Path, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml"));
        Assert.Contains("NORRORIO.VPN.exe&quot; --autostart", run);
    }

    // A preview window with the test hooks; its private steps run by reflection while the message loop is pumped.
    internal static MainWindow Window(List<string>? started = null)
    {
        // The window is placed far off screen so it can be shown unseen. Network checks always
        // succeed, and a tunnel start only records the location id in started.
        var window = new MainWindow(true) { TestAccountMode = true, StartPosition = FormStartPosition.Manual, Location = new(-16000, -16000) };
        window.TestNetworkAvailable = () => true;
        window.TestStartTunnel = id => { started?.Add(id); return Task.CompletedTask; };
        window.Show();
        return window;
    }

    internal static T Get<T>(MainWindow w, string field) => (T)typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;

    internal static void Run(MainWindow w, string method, params object?[] args)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            // A method that returns no Task counts as finished at once. With the
            // WindowsFormsSynchronizationContext, awaits inside the method resume through the
            // message queue, which DoEvents drains every 5 ms for up to 60 s. GetResult then
            // rethrows the method's own exception.
            var task = typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, args) as Task ?? Task.CompletedTask;
            for (var clock = Stopwatch.StartNew(); !task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(5)) Application.DoEvents();
            Assert.True(task.IsCompleted, method + " timed out");
            task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    [Fact]
    public void FirstRunConnectStartsGuest()
    {
        using var dir = new TempDir();
        Post("/__stub/reset").Wait();
        var started = new List<string>();
        using var window = Window(started);
        // With no accounts on the stub, the window offers free access. Connecting creates one
        // guest account, starts location de and logs a guest/start request.
        Assert.Equal("ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО", Get<Button>(window, "connect").Text);
        Run(window, "RequestConnection");
        Assert.Equal(new[] { "de" }, started);
        Assert.NotNull(VpnAccount.ReadGuest());
        var state = State();
        Assert.Equal("guest", (string)Assert.Single(state["accounts"]!.AsArray())!["kind"]!);
        Assert.Contains(state["requests"]!.AsArray(), r => (string)r!["path"]! == "/project/vpn/guest/start");
    }

    [Fact]
    public void SignInShowsAccountCachesCountriesPerAccountAndSignOutClearsThem()
    {
        using var dir = new TempDir();
        Post("/__stub/reset").Wait();
        string[] Countries(MainWindow w) => Get<ComboBox>(w, "servers").Items.Cast<object>().Select(i => i.ToString()!.Split('·')[0].Trim()).ToArray();
        using (var window = Window())
        {
            Run(window, "LoginAccount"); // the login page is opened through stubs/xdg-open, which approves the sign-in
            var email = (string)VpnAccount.Read()!["email"]!;
            Assert.EndsWith("@service.example", email);
            // The masked e-mail keeps only its first character, followed by 13 asterisks.
            Assert.Equal(email[..1] + new string('*', 13), Get<Label>(window, "accountLabel").Text);
            Assert.Equal("До 5 устройств одновременно", Get<Label>(window, "accountPolicy").Text);
            Assert.Equal(new[] { "Германия", "Нидерланды" }, Countries(window));
        }
        var first = VpnAccount.Read()!;
        Post("/__stub/fail", new() { ["path"] = "servers", ["status"] = 503, ["count"] = 2 }).Wait();
        using var again = Window();
        Run(again, "LoadCatalog"); // the server fails: the same account gets its cached list
        Assert.Equal(new[] { "Германия", "Нидерланды" }, Countries(again));
        // The second token is fetched without a reset so the stub keeps the first account. The
        // first account is saved back afterwards so that sign-out runs on it.
        VpnAccount.Save(Token("other@service.example", reset: false));
        Run(again, "LoadCatalog"); // another account never sees it
        Assert.Equal(new[] { "Сервер появится после подключения" }, Countries(again));
        VpnAccount.Save(first);
        // Sign-out asks first; the question is answered Yes.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer ticks only because Run pumps the message loop, and each tick answers Yes on
        // every modal form open at that moment.
        answer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) f.DialogResult = DialogResult.Yes; };
        answer.Start();
        Run(again, "LogoutAccount");
        Assert.Null(VpnAccount.Read());
        Assert.Equal("БЕСПЛАТНЫЙ ДОСТУП", Get<Label>(again, "accountLabel").Text);
        Assert.Equal("ПОДКЛЮЧИТЬСЯ БЕСПЛАТНО", Get<Button>(again, "connect").Text);
    }

    [Fact]
    public void FailedSignInLeavesBusyToTheOperationHoldingIt()
    {
        using var dir = new TempDir();
        using var window = Window();
        // Another operation takes busy while the browser step is pending, and then that step fails.
        window.TestLoginAccount = _ =>
        {
            // busy is set from inside the login hook, so it is already true when the failure
            // reaches LoginAccount, and the assertion requires it to stay true.
            typeof(MainWindow).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
            return Task.FromException<JsonObject>(new IOException("login_denied"));
        };
        Run(window, "LoginAccount");
        Assert.Equal(("ВХОД НЕ ЗАВЕРШЁН", true), (Get<Label>(window, "status").Text, Get<bool>(window, "busy")));
    }

    [Theory]
    [InlineData(409, "connection_limit", "НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ", "Уже подключены 5 устройств. Отключите одно из них и повторите.")]
    [InlineData(401, "invalid_token", "НЕ УДАЛОСЬ ПОДКЛЮЧИТЬСЯ", "Войдите в аккаунт NORRORIO заново.")]
    [InlineData(429, "rate_limited", "ПОВТОРЯЕМ ПОДКЛЮЧЕНИЕ", "Подключится автоматически. Отмена — в меню значка в трее.")]
    public void ConnectErrorIsShownInTheWindowsWords(int status, string error, string title, string hint)
    {
        using var dir = new TempDir();
        VpnAccount.Save(Token("limit@service.example"));
        new VpnPreferences(SelectedLocation: "de").Save();
        // The connect endpoint answers with the given status and error. No tunnel may start, and
        // the status label and the private hint field must show the matching wording.
        Post("/__stub/fail", new() { ["path"] = "connect", ["status"] = status, ["error"] = error }).Wait();
        var started = new List<string>();
        using var window = Window(started);
        Run(window, "RequestConnection");
        Assert.Empty(started);
        Assert.Equal((title, hint), (Get<Label>(window, "status").Text, Get<string>(window, "hint")));
    }
}
