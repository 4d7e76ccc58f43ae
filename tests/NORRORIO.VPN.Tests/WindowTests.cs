namespace NORRORIO.VPN.Tests;

public class WindowTests
{
    static IEnumerable<Control> All(Control parent) => Data.All(parent);

    [Fact]
    public void SettingsToggleSavesPreferences()
    {
        using var dir = new TempDir();
        new VpnPreferences(SelectedServer: 4).Save();
        using var window = new SettingsWindow(VpnPreferences.Read(), previewScale: 1f);
        window.Show();
        window.AdBlock.Checked = true;
        Assert.Equal(new VpnPreferences(SelectedServer: 4, AdBlock: true), VpnPreferences.Read());
    }

    [Fact]
    public void SettingsToggleIsRestoredWhenSaveFails()
    {
        using var dir = new TempDir();
        string blocker = Path.Combine(dir.Path, "file");
        File.WriteAllText(blocker, "");
        VpnPreferences.DirectoryOverride = blocker;
        using var window = new SettingsWindow(new VpnPreferences(), previewScale: 1f);
        window.Show();
        window.AdBlock.Checked = true;
        Assert.False(window.AdBlock.Checked);
        Assert.Contains(All(window).OfType<Label>(), l => l.Text.StartsWith("Не удалось сохранить"));
    }

    [Fact]
    public void RoutingEditorAddsRuleAndSavesMode()
    {
        using var dir = new TempDir();
        new VpnPreferences(Automatic: false).Save();
        Assert.Equal("vpn", RoutingSettings.Read().Mode); // with no routing file the mode follows the preferences
        new RoutingSettings("vpn", [new("domain", "a.com", "direct")]).Save();
        using var editor = new RoutingEditor(RoutingSettings.Read(), 1f);
        editor.Show();
        var mode = All(editor).OfType<ComboBox>().Single();
        Assert.Equal(1, mode.SelectedIndex);
        using var dialog = editor.RuleDialog(add: true)!;
        dialog.Show();
        All(dialog).OfType<TextBox>().Single().Text = "https://WWW.Example.com/page";
        All(dialog).OfType<VpnButton>().Single(b => b.Text == "ДОБАВИТЬ").PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        var via = All(editor).OfType<ListBox>().Single(l => l.Parent!.Text == "Через VPN");
        Assert.Equal("2. example.com", Assert.Single(via.Items.Cast<object>()).ToString());
        mode.SelectedIndex = 2;
        var saved = RoutingSettings.Read();
        Assert.Equal("custom", saved.Mode);
        Assert.Equal(new RouteRule[] { new("domain", "domain:a.com", "direct"), new("domain", "domain:example.com", "proxy") }, saved.Entries);
    }
}
