/*
 * Validates, caches and loads a JSON route catalog, and turns it into a DNS server list that sends
 * catalog domains to a proxied or a direct resolver. RoutingEditor is a WinForms window that edits
 * one RoutingSettings value as two lists, "Через VPN" and "Без VPN", taken from a single ordered
 * rule array. Every edit builds a new settings record and passes it to Persist. Persist checks and
 * saves the record, replaces the draft and redraws both lists. The saving flag blocks the mode
 * combo's change handler while code itself resets the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows.Forms;

namespace NORRORIO.VPN;

internal static class RouteCatalog
{
    /// <summary>
    /// Prefixed names must be lowercase: geosite:/geoip: names allow up to 64 characters, and
    /// domain:/full: values allow up to 253 characters of letters, digits, dots and hyphens.
    /// </summary>
    static readonly Regex Entry = new("^((geosite|geoip):[a-z0-9!@._-]{1,64}|(domain|full):[a-z0-9.-]{1,253})$");
    static readonly Regex Cidr = new("^([0-9.]{7,15}/[0-9]{1,2}|[0-9a-fA-F:]{2,39}/[0-9]{1,3})$");
    static readonly Regex Ipv4 = new("^[0-9]{1,3}(\\.[0-9]{1,3}){3}$");
    /// <summary>
    /// When set, replaces the LocalAppData\NORRORIO\VPN folder; the file name stays
    /// route-catalog.json.
    /// </summary>
    internal static string? DirectoryOverride;
    static string Cache => Path.Combine(DirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN"), "route-catalog.json");
    /// <summary>
    /// Builds a new object holding only the known keys, with version defaulting to 0. As written it
    /// returns that object or throws; one bad entry rejects the whole catalog instead of being
    /// skipped.
    /// </summary>
    public static JsonObject? Checked(JsonNode raw)
    {
        var source = raw.AsObject(); var result = new JsonObject { ["version"] = source["version"]?.GetValue<int>() ?? 0 };
        // A missing key yields an empty list. Entries are trimmed before checking. A non-string or
        // null entry makes GetValue or the null dereference throw, which also rejects the catalog.
        static void CopyList(string key, Func<string, bool> ok, int limit, JsonObject source, JsonObject result)
        {
            var entries = source[key]?.AsArray() ?? new JsonArray();
            if (entries.Count > limit) throw new InvalidDataException("route_catalog_too_large");
            var list = new JsonArray();
            foreach (var entry in entries) { var v = entry!.GetValue<string>().Trim(); if (v.Length > 255 || !ok(v)) throw new InvalidDataException("route_catalog_entry"); list.Add(v); }
            result[key] = list;
        }
        bool Ip(string v) => v.StartsWith("geoip:") ? Entry.IsMatch(v) : Cidr.IsMatch(v) || Ipv4.IsMatch(v);
        // The four domain and IP lists each allow 512 entries, and guard_ip allows only 64 CIDR
        // entries.
        CopyList("proxy", Entry.IsMatch, 512, source, result); CopyList("direct", Entry.IsMatch, 512, source, result); CopyList("proxy_ip", Ip, 512, source, result); CopyList("direct_ip", Ip, 512, source, result); CopyList("guard_ip", Cidr.IsMatch, 64, source, result);
        // Each app entry must be dotted word segments with at least one dot: "a.b" passes,
        // "notepad" fails.
        CopyList("direct_apps", v => Regex.IsMatch(v, "^[A-Za-z0-9_]+(\\.[A-Za-z0-9_]+)+$"), 200, source, result);
        var dns = source["dns_direct"]?.GetValue<string>() ?? ""; if (dns.Length > 0) { if (!Ipv4.IsMatch(dns) || dns.Split('.').Any(p => int.Parse(p) > 255)) throw new InvalidDataException("route_catalog_dns"); result["dns_direct"] = dns; }
        return result;
    }
    /// <summary>
    /// Validates before writing, so an invalid catalog never reaches disk. Writing to .tmp and then
    /// moving it over the cache means a reader sees either the old file or the new one. Any failure
    /// returns false.
    /// </summary>
    public static bool Save(JsonNode raw)
    {
        try { var catalog = Checked(raw) ?? throw new InvalidDataException("route_catalog"); Directory.CreateDirectory(Path.GetDirectoryName(Cache)!); var tmp = Cache + ".tmp"; File.WriteAllText(tmp, catalog.ToJsonString()); File.Move(tmp, Cache, true); return true; } catch { return false; }
    }
    /// <summary>
    /// Tries the cache first. If it is missing, unreadable or invalid, it falls back to
    /// route-catalog.json next to the executable, and returns null when both fail.
    /// </summary>
    public static JsonObject? Load()
    {
        try { if (File.Exists(Cache)) return Checked(JsonNode.Parse(File.ReadAllText(Cache))!); } catch { }
        try { return Checked(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "route-catalog.json")))!); } catch { return null; }
    }
    /// <summary>
    /// Deep-cloned because a System.Text.Json node can belong to only one parent, and callers
    /// attach the result to new objects.
    /// </summary>
    public static JsonArray List(JsonObject? catalog, string key) => catalog?[key]?.AsArray().DeepClone().AsArray() ?? new JsonArray();
    /// <summary>
    /// remote is always the last server. With a catalog that has dns_direct, up to two
    /// domain-scoped servers come before it: a copy of remote for proxy domains and dns_direct on
    /// port 53 for direct domains. Both skip fallback.
    /// </summary>
    public static JsonArray DnsServers(JsonNode remote, JsonObject? catalog)
    {
        var servers = new JsonArray(); var direct = catalog?["dns_direct"]?.GetValue<string>() ?? "";
        // Turns a plain address string into {"address": …} so "domains" can be added; object
        // servers are cloned, leaving the caller's node untouched.
        JsonObject Copy(JsonNode r) { var c = r as JsonObject; return c == null ? new JsonObject { ["address"] = r.GetValue<string>() } : (JsonObject)c.DeepClone(); }
        if (catalog != null && direct.Length > 0)
        {
            var proxy = List(catalog, "proxy"); var directDomains = List(catalog, "direct");
            if (proxy.Count > 0) { var proxied = Copy(remote); proxied["domains"] = proxy; proxied["skipFallback"] = true; servers.Add(proxied); }
            if (directDomains.Count > 0) servers.Add(new JsonObject { ["address"] = direct, ["port"] = 53, ["domains"] = directDomains, ["skipFallback"] = true });
        }
        // Cloned because remote still belongs to the caller's tree.
        servers.Add(remote.DeepClone()); return servers;
    }
}
internal sealed class RoutingEditor : Form
{
    /// <summary>
    /// Index is the rule's position in the full draft.Entries array, which holds both lists, so
    /// Delete, Move and RuleDialog address rules by it. It is shown 1-based.
    /// </summary>
    private sealed record Row(int Index, RouteRule Rule)
    {
        public override string ToString()
        {
            static string Unicode(string v)
            {
                // Drops the prefix up to the first colon and converts punycode labels to Unicode;
                // if the conversion throws, the ASCII text stays. "full:example.com" is shown as
                // "=example.com".
                var full = v.StartsWith("full:"); var value = v[(v.IndexOf(':') + 1)..]; try { value = new IdnMapping().GetUnicode(value); } catch { }
                return (full ? "=" : "") + value; }
            return $"{Index + 1}. {(Rule.Kind == "process" ? "Приложение: " : Rule.Kind == "ip" ? "IP: " : "")}{(Rule.Kind == "domain" ? Unicode(Rule.Value) : Rule.Value)}";
        }
    }
    private RoutingSettings draft; private readonly float scale; private readonly ComboBox mode; private readonly ListBox via; private readonly ListBox direct;
    /// <summary>
    /// selectedAction records which list was last touched so RuleDialog knows where to read the
    /// selection; lastSaveError carries Persist's failure message to the rule dialog.
    /// </summary>
    private readonly Label feedback; private bool saving; private string lastSaveError = ""; private string selectedAction = "proxy";
    /// <summary>
    /// Scales design pixels, e.g. at scale 1.5 S(440) gives 660.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * scale);
    public RoutingEditor(RoutingSettings value, float previewScale = 0, bool embedded = false)
    {
        // A positive previewScale replaces the DPI-derived scale (DPI/96).
        scale = previewScale > 0 ? previewScale : DisplayDpi.Of(this) / 96f; draft = value.Checked();
        Text = "NORRORIO VPN · Через VPN и без VPN"; ClientSize = new(S(440), S(650)); StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(DisplayDpi.Of(this), DisplayDpi.Of(this));
        Font = VpnTheme.Font(S(13)); BackColor = VpnTheme.Bg; ForeColor = VpnTheme.Ink; Padding = new(S(16)); AutoScroll = false;
        mode = new VpnComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        // An unknown Mode gives index -1, which leaves the combo blank. The change handler is
        // attached later, so this first selection saves nothing.
        mode.Items.AddRange(["NORRORIO + мои исключения", "Весь интернет через VPN", "Только мой список «Через VPN»"]); mode.SelectedIndex = Array.IndexOf(["norrorio", "vpn", "custom"], draft.Mode);
        mode.Font = VpnTheme.Font(S(14)); mode.Height = S(44); mode.BackColor = VpnTheme.Surface; mode.ForeColor = VpnTheme.Ink;
        var hint = new Label { Dock = DockStyle.Top, Height = S(48), ForeColor = VpnTheme.Muted, Text = "Меньший номер действует раньше. Применится при следующем подключении." };
        var group = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        group.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        group.Controls.Add(Group("Через VPN", via = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = false, IntegralHeight = false, BorderStyle = BorderStyle.None }, "proxy"), 0, 0);
        group.Controls.Add(Group("Без VPN", direct = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = false, IntegralHeight = false, BorderStyle = BorderStyle.None }, "direct"), 1, 0);
        feedback = new Label { Dock = DockStyle.Bottom, Height = S(38), ForeColor = VpnTheme.Muted, Text = "" };
        // group is brought to the front so the Fill-docked panel is laid out last and takes the
        // space left by the top and bottom docks.
        Controls.Add(group); Controls.Add(hint); Controls.Add(mode); Controls.Add(feedback); group.BringToFront(); VpnTheme.Window(this); Render();
        // A mode change is saved at once; the saving check stops Persist's own reselection from
        // saving again.
        mode.SelectedIndexChanged += (_, _) => { if (!saving && mode.SelectedIndex >= 0) Persist(draft with { Mode = new[] { "norrorio", "vpn", "custom" }[mode.SelectedIndex] }); };
    }
    private VpnButton Button(string text, Action action, bool primary = false) { var b = new VpnButton { Text = text, Width = S(160), Height = S(36), Primary = primary, DrawArrow = false, Font = VpnTheme.Font(S(10), true), RenderScale = scale, Margin = new Padding(S(3)) }; b.Click += (_, _) => action(); return b; }
    private GroupBox Group(string title, ListBox list, string action)
    {
        var box = new GroupBox { Text = title, Dock = DockStyle.Fill, ForeColor = VpnTheme.Ink, Padding = new Padding(S(8)), Font = VpnTheme.Font(S(13), true) };
        list.BackColor = VpnTheme.Surface; list.ForeColor = VpnTheme.Ink; list.Font = VpnTheme.Font(S(13)); list.ItemHeight = S(38);
        VpnTheme.DarkScroll(list);
        // Owner drawing highlights the selected row, truncates long rules with an ellipsis, and
        // uses NoPrefix so "&" shows as written.
        list.DrawMode = DrawMode.OwnerDrawFixed; list.DrawItem += (_, e) => { if (e.Index < 0) return; using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? VpnTheme.Line : VpnTheme.Surface); e.Graphics.FillRectangle(brush, e.Bounds); TextRenderer.DrawText(e.Graphics, list.Items[e.Index]?.ToString() ?? "", list.Font, Rectangle.Inflate(e.Bounds, -S(6), 0), VpnTheme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix); };
        // Selecting or double-clicking sets selectedAction, which RuleDialog reads to pick the
        // list.
        list.SelectedIndexChanged += (_, _) => selectedAction = action; list.DoubleClick += (_, _) => Edit(false, action);
        var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 2, RowCount = 3, Height = S(102) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < 3; i++) buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));
        void Add(string label, Action run) { var b = Button(label, run); b.Dock = DockStyle.Fill; buttons.Controls.Add(b); }
        // The six buttons fill the 2×3 grid row by row: add/edit, delete/move, earlier/later.
        Add("+ ДОБАВИТЬ", () => Edit(true, action)); Add("ИЗМЕНИТЬ", () => Edit(false, action)); Add("УДАЛИТЬ", () => Delete(list)); Add(action == "proxy" ? "→ БЕЗ VPN" : "→ ЧЕРЕЗ VPN", () => Move(list, action)); Add("РАНЬШЕ", () => MoveRule(list, -1)); Add("ПОЗЖЕ", () => MoveRule(list, 1));
        box.Controls.Add(list); box.Controls.Add(buttons); return box;
    }
    private void Delete(ListBox list)
    {
        if (list.SelectedItem is not Row row) return;
        var entries = draft.Entries.ToList(); entries.RemoveAt(row.Index); Persist(draft with { Rules = [.. entries] });
    }
    private void Move(ListBox list, string action)
    {
        if (list.SelectedItem is not Row row) return;
        var entries = draft.Entries.ToArray();
        // Flips the action so the rule moves to the other list. Passing it as focus keeps it
        // selected there, because Render matches record values.
        entries[row.Index] = row.Rule with { Action = action == "proxy" ? "direct" : "proxy" };
        Persist(draft with { Rules = entries }, entries[row.Index]);
    }
    private void MoveRule(ListBox list, int step)
    {
        if (list.SelectedItem is not Row row) return;
        var entries = draft.Entries.ToList();
        // The step moves the rule within the combined array, so it may pass a rule from the other
        // list. For [A proxy, B direct, C proxy], moving C earlier gives [A, C, B]: the VPN list
        // still shows A before C, and only the numbers change.
        var target = Math.Clamp(row.Index + step, 0, entries.Count - 1);
        var rule = entries[row.Index]; entries.RemoveAt(row.Index); entries.Insert(target, rule);
        Persist(draft with { Rules = [.. entries] }, rule);
    }
    /// <summary>
    /// Returns false while a save is in progress. The draft changes only after Checked and Save
    /// succeed, so on failure the lists keep their earlier state.
    /// </summary>
    private bool Persist(RoutingSettings next, RouteRule? focus = null)
    {
        if (saving) return false;
        try
        {
            next = next.Checked(); next.Save(); draft = next;
            feedback.ForeColor = VpnTheme.Muted; feedback.Text = focus == null ? "Сохранено" : "Сохранено: " + RoutingSettings.Shown(focus);
            // Set while code resets the combo and redraws, so SelectedIndexChanged does not call
            // Persist again.
            saving = true;
            try { mode.SelectedIndex = Array.IndexOf(["norrorio", "vpn", "custom"], draft.Mode); Render(focus); }
            finally { saving = false; }
            return true;
        }
        catch (Exception exception)
        {
            lastSaveError = exception.Message;
            feedback.ForeColor = VpnTheme.Coral; feedback.Text = "Не удалось сохранить. Список не изменён.";
            saving = true;
            // Puts the combo back on the draft's mode, so a rejected mode change is visibly
            // undone.
            try { mode.SelectedIndex = Array.IndexOf(["norrorio", "vpn", "custom"], draft.Mode); }
            finally { saving = false; }
            return false;
        }
    }
    private void Render(RouteRule? focus = null)
    {
        // Rebuilds both lists from the combined array. Each Row keeps its overall index, and the
        // focused rule is selected again by record equality.
        via.Items.Clear(); direct.Items.Clear();
        for (var i = 0; i < draft.Entries.Length; i++)
        {
            var rule = draft.Entries[i]; var list = rule.Action == "proxy" ? via : direct;
            var index = list.Items.Add(new Row(i, rule)); if (rule == focus) list.SelectedIndex = index;
        }
    }
    private void Edit(bool add, string action)
    {
        // Set before RuleDialog, which reads it to find the list and the selection.
        selectedAction = action;
        using var dialog = RuleDialog(add); if (dialog == null) return;
        dialog.ShowDialog(this);
    }
    internal Form? RuleDialog(bool add = false)
    {
        // Returns null when editing with nothing selected; the caller owns and disposes the
        // returned form.
        var list = selectedAction == "proxy" ? via : direct;
        var row = add ? null : list.SelectedItem as Row;
        if (!add && row == null) return null;
        var index = row?.Index ?? -1; var existing = row?.Rule;
        // An edited rule keeps its own action; a new rule takes the list the dialog was opened
        // from.
        var action = existing?.Action ?? selectedAction;
        var dialog = new Form { Text = (add ? "Добавить в список «" : "Изменить правило «") + (action == "proxy" ? "Через VPN" : "Без VPN") + "»", ClientSize = new(S(440), S(480)), StartPosition = FormStartPosition.CenterScreen, BackColor = VpnTheme.Bg, ForeColor = VpnTheme.Ink, Font = VpnTheme.Font(S(14)), Padding = new(S(16)), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(DisplayDpi.Of(this), DisplayDpi.Of(this)) };
        VpnTheme.Window(dialog);
        var kind = new VpnComboBox { RenderScale = scale, Font = VpnTheme.Font(S(14)), Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList }; kind.Items.AddRange(["Сайт (домен)", "IP-адрес / подсеть", "Приложение Windows"]); kind.SelectedIndex = existing?.Kind switch { "ip" => 1, "process" => 2, _ => 0 };
        // Shows an existing domain the way the list does: "domain:" removed, "full:" shown as "=".
        var input = new TextBox { AutoSize = false, Height = S(44), Font = VpnTheme.Font(S(14)), Dock = DockStyle.Top, Text = existing?.Value.Replace("domain:", "").Replace("full:", "=") ?? "", BackColor = VpnTheme.Surface, ForeColor = VpnTheme.Ink };
        // Choosing an .exe also switches the kind to a Windows application.
        VpnButton choose = Button("ВЫБРАТЬ ПРИЛОЖЕНИЕ", () => { using var d = new OpenFileDialog { Filter = "Приложения Windows (*.exe)|*.exe", CheckFileExists = true }; if (d.ShowDialog(dialog) == DialogResult.OK) { kind.SelectedIndex = 2; input.Text = d.FileName; } }); choose.Dock = DockStyle.Top; choose.Height = S(50);
        var help = new Label { Dock = DockStyle.Top, Height = S(150), ForeColor = VpnTheme.Muted, Text = (action == "proxy" ? "Будет работать через VPN." : "Будет работать напрямую, без VPN.") + "\nexample.com (с поддоменами), 192.0.2.0/24 или EXE." };
        VpnButton save = Button("ДОБАВИТЬ", () =>
        {
            try
            {
                // Normalize throws on bad input, which goes to the "Проверьте адрес" message.
                // index -1 means the new rule is added at the end of the combined array.
                var rule = RoutingSettings.Normalize(new[] { "domain", "ip", "process" }[kind.SelectedIndex], input.Text, action);
                var entries = draft.Entries.ToList(); if (index < 0) entries.Add(rule); else entries[index] = rule;
                // The dialog closes only when the save succeeds; otherwise Persist's error is
                // shown and the input stays for another try.
                if (Persist(draft with { Rules = [.. entries] }, rule)) dialog.DialogResult = DialogResult.OK;
                else MessageBox.Show(dialog, lastSaveError, "Не удалось сохранить");
            }
            catch (Exception exception) { MessageBox.Show(dialog, exception.Message, "Проверьте адрес"); }
        }, true); save.Dock = DockStyle.Bottom; save.Height = S(48);
        // Top-docked controls added later are placed higher, so kind ends up topmost, then input,
        // the picker button and the help; save sits at the bottom.
        dialog.Controls.Add(help); dialog.Controls.Add(choose); dialog.Controls.Add(input); dialog.Controls.Add(kind); dialog.Controls.Add(save);
        return dialog;
    }
}
