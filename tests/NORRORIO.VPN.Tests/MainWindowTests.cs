/*
 * Drives real MainWindow instances through their controls: tab navigation, the licences link, the
 * key dialog and the server drop-down. Client builds a window with a deferred start, runs the body
 * and always calls ExitApplication. Keys returns the dialog result and the bottom-docked feedback
 * label. Protected WinForms hooks are raised through reflection where no public trigger exists.
 * Outcomes are read back from SecretStore and VpnPreferences.
 */
using System.Reflection;
using static NORRORIO.VPN.Tests.Data;

namespace NORRORIO.VPN.Tests;

public class MainWindowTests
{
    [Fact]
    public void NavigationShowsOnePageAndBuildsEachOnce()
    {
        using var dir = new TempDir();
        using var window = new MainWindow(true, 1f);
        window.Show();
        // The connection page is found as the brand header's parent. The routing and settings
        // lookups use SingleOrDefault, so a page that has not been built yet reads as hidden.
        var pages = new Func<Control?>[] { () => All(window).OfType<VpnBrandHeader>().Single().Parent,
            () => All(window).OfType<RoutingEditor>().SingleOrDefault(), () => All(window).OfType<SettingsWindow>().SingleOrDefault() };
        string Shown(string tab)
        {
            All(window).OfType<Button>().Single(b => b.Text == tab).PerformClick();
            // Returns one digit per page in the array's order, 1 when visible. For example, "001"
            // means only settings is shown.
            return string.Concat(pages.Select(p => p() is { Visible: true } ? 1 : 0));
        }
        Assert.Equal("001", Shown("Настройки"));
        var settings = pages[2]()!;
        Assert.Contains(All(settings), c => c.Name == "update-action"); // the update footer moved onto the page
        Assert.Equal("010", Shown("Исключения"));
        window.SelectPreviewPage(2);
        // Reaching settings through SelectPreviewPage must return the same control instance, which
        // shows the page was built once.
        Assert.Same(settings, pages[2]());
        Assert.True(settings.Visible);
        Assert.Equal("100", Shown("Подключение"));
    }

    // A real window. With no stored account and a deferred start its Shown handler neither loads a
    // catalogue nor connects; it is shown so that ExitApplication stops its timer and tray.
    static void Client(Action<MainWindow> test)
    {
        // Points telemetry at a fixed temp folder and makes the guard check report absent before
        // the window is built.
        VpnTelemetry.DirectoryOverride = Path.Combine(Path.GetTempPath(), "norrorio-test-telemetry");
        MainWindow.TestGuardPresent = () => false;
        using var window = new MainWindow(false, 1f, false, null, true);
        window.Show();
        try { test(window); } finally { window.ExitApplication(); }
    }

    // Pastes the keys into the key dialog and presses ДОБАВИТЬ; returns the result and the feedback line.
    static (DialogResult, string) Keys(MainWindow window, params string[] keys)
    {
        using var dialog = window.KeyDialog(1f);
        dialog.Show();
        All(dialog).OfType<TextBox>().Single().Text = string.Join("\r\n", keys);
        All(dialog).OfType<VpnButton>().Single(b => b.Text == "ДОБАВИТЬ").PerformClick();
        return (dialog.DialogResult, All(dialog).OfType<Label>().Single(l => l.Dock == DockStyle.Bottom).Text);
    }

    [Fact]
    public void LicencesLinkOpensWithoutClosingTheWindow()
    {
        using var dir = new TempDir();
        Client(window =>
        {
            All(window).OfType<Button>().Single(b => b.Text == "Настройки").PerformClick();
            var link = All(window).OfType<LinkLabel>().Single(l => l.Text == "Компоненты и лицензии");
            // LinkLabel has no public click, so OnLinkClicked is invoked through reflection. The
            // test passes if this throws nothing and the window then exits normally.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
        });
    }

    static ComboBox Menu(MainWindow window) => All(window).OfType<VpnComboBox>().Single();

    [Fact]
    public void KeyDialogSavesNewKeysAndListsThem()
    {
        using var dir = new TempDir();
        Client(window =>
        {
            // An invalid key keeps the dialog open (None) with the hint line, and nothing is
            // stored.
            Assert.Equal((DialogResult.None, "Нужны ключи VLESS / Reality / XHTTP из бота NORRORIO VPN."), Keys(window, "vless://bad"));
            Assert.Empty(SecretStore.Load());
            Assert.Equal((DialogResult.OK, ""), Keys(window, Key(1), Key(2)));
            Assert.Equal(new[] { Key(1), Key(2) }, SecretStore.Load());
            // The profile file must not hold the key text in readable form.
            Assert.DoesNotContain("vless", File.ReadAllText(Path.Combine(dir.Path, "NORRORIO", "VPN", "profiles.bin")));
            Assert.Equal(new[] { "A", "A" }, Menu(window).Items.Cast<object>().Select(i => i.ToString()));
        });
    }

    [Theory]
    [InlineData(1, "Эти ключи уже добавлены.")]
    [InlineData(21, "Не больше 20 ключей")]
    public void KeyDialogRefusesKnownKeysAndOverflow(int incoming, string message)
    {
        using var dir = new TempDir();
        Client(window =>
        {
            Keys(window, Key(1));
            // Row 1 re-adds a known key. Row 21 sends keys 1 to 21, which exceeds 20. Both keep
            // the dialog open and leave only key 1 stored.
            Assert.Equal((DialogResult.None, message), Keys(window, [.. Enumerable.Range(1, incoming).Select(i => Key(i))]));
            Assert.Equal(new[] { Key(1) }, SecretStore.Load());
        });
    }

    [Fact]
    public void ServerMenuPickIsSavedAndFollowsNewKeys()
    {
        using var dir = new TempDir();
        Client(window =>
        {
            var menu = Menu(window);
            Assert.Equal("Сервер появится после подключения", Assert.Single(menu.Items.Cast<object>()).ToString());
            Keys(window, Key(1), Key(2), Key(3));
            Assert.Equal((3, -1), (menu.Items.Count, menu.SelectedIndex)); // no country chosen yet
            menu.SelectedIndex = 2; // as the drop-down does before it reports the user's pick
            // Raises SelectionChangeCommitted, the event a user pick fires. The saved preference
            // becomes server 2 with the location cleared.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(menu, [EventArgs.Empty]);
            Assert.Equal((2, null), (VpnPreferences.Read().SelectedServer, VpnPreferences.Read().SelectedLocation));
            Keys(window, Key(4), Key(1)); // the first new key is selected
            // Key 4 is appended at index 3 and key 1 is already known, so there are four items and
            // index 3 is both selected and saved.
            Assert.Equal((3, 4, 3), (menu.SelectedIndex, menu.Items.Count, VpnPreferences.Read().SelectedServer));
        });
    }
}
