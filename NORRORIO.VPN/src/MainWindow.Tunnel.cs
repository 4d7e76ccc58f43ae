/*
 * Runs the main window's server menu, key import dialog and tunnel lifecycle. Account profiles and
 * imported links share one index space: the first accountProfiles.Length entries of links belong
 * to profiles, and any later entries are plain imported keys. StartAccountTunnel picks two free
 * ports and builds a config. It then starts either a separate worker process (whole-PC mode) or
 * the in-process core, and checks the exit route before recording the connection time. Disconnect
 * undoes this in stages. It first tries to pause the worker through files in its control
 * directory, then asks it to stop, then kills it. If no stop is confirmed, the window stays in a
 * failed-stop state.
 */
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace NORRORIO.VPN;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Combo box entry whose Label is what the list shows. ProfileId is set for account profiles;
    /// LegacyLink is set for imported links that have no profile.
    /// </summary>
    private sealed record ServerMenuItem(string Label, string? ProfileId, string? LegacyLink = null)
    {
        public override string ToString() => Label;
    }

    private void RefreshServers(int select = 0)
    {
        // The index is kept inside the link range. With 3 links, select 5 becomes 2; with no links
        // it becomes 0.
        selectedServerIndex = Math.Clamp(select, 0, Math.Max(0, links.Length - 1));
        // While the drop-down is open or closing, only the index is stored and the items are left
        // untouched.
        if (serverMenuOpen || serverMenuClosing) return;
        var guest = VpnAccount.IsGuest(VpnAccount.Effective());
        servers.BeginUpdate();
        try {
            servers.Items.Clear();
            // Only profiles that have a matching link are listed. They are grouped by location,
            // and each group shows one representative profile.
            foreach (var group in accountProfiles.Take(links.Length)
                .GroupBy(p => VpnAccountProfiles.Location(p.Id)))
            {
                var p = VpnAccountProfiles.LocationRepresentative(group);
                var title = VpnAccountProfiles.Title(p.Id, p.Name);
                if (title == "Амстердам") title = "Нидерланды (Амстердам)";
                // Adds an unavailable suffix unless the title already carries a " · " qualifier.
                if (!VpnAccountProfiles.ReadyForChoice(p) && !title.Contains(" · ")) title += " · недоступен";
                var label = (guest ? "Авто · " : "") + title;
                if (measuredLatency.TryGetValue(p.Id, out var latency)) label += " · TCP " + latency;
                servers.Items.Add(new ServerMenuItem(label, p.Id));
            }
            // Links past the profile count are imported keys. If Validate throws, that entry gets
            // an unavailable label and the rest of the rebuild continues.
            for (var i = accountProfiles.Length; i < links.Length; i++) {
                string label;
                try { label = Core.Validate(links[i]); }
                catch { label = "Сервер недоступен"; }
                servers.Items.Add(new ServerMenuItem(label, null, links[i]));
            }
            // The placeholder is a plain string, not a ServerMenuItem.
            if (servers.Items.Count == 0) servers.Items.Add(guest ? "Автовыбор сервера" : "Сервер появится после подключения");
            SelectServerIndex(selectedServerIndex);
            // A signed-in user who is not a guest, is idle and has chosen no country sees no
            // selection.
            if (!guest && !active && !accountWanted && !HasCountryChoice()) servers.SelectedIndex = -1;
        } finally {
            servers.EndUpdate();
            // Guests cannot pick a server, and nobody can pick one while busy.
            servers.Enabled = !guest && !busy;
            refreshConnectionPresentation?.Invoke();
        }
    }
    private void Dropped()
    {
        // Nothing happens without a tray icon. With auto-connect enabled, only the first drop
        // schedules a reconnect, after 3 seconds. That reconnect runs only if the window is still
        // idle and not exiting. Later drops set dropNotice and show a balloon instead.
        if (tray is null) return;
        if (VpnPreferences.Read().AutoConnect && !autoRetried) {
            autoRetried = true;
            BeginInvoke(async () => { await Task.Delay(3000); if (!active && !busy && !exiting) await Toggle(true); });
            return;
        }
        dropNotice = true;
        tray.ShowBalloonTip(5000, "NORRORIO VPN", "VPN отключился. Нажмите, чтобы подключить снова.", ToolTipIcon.Warning);
    }
    private void Forget()
    {
        var removedIndex = selectedServerIndex;
        // With no links the index is 0, and 0 is not less than 0, so nothing is removed.
        if (removedIndex >= links.Length) return;
        if (active || busy) { MessageBox.Show(this, "Этот сервер сейчас используется. Сначала отключите VPN.", Text); return; }
        // The default button is No, so pressing Enter cancels.
        if (MessageBox.Show(this, "Удалить ключ «" + servers.SelectedItem + "» с этого компьютера? В боте он останется.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try {
            var remaining = KeyText.Remove(links, removedIndex);
            // The store is saved before links is replaced, so a failed save leaves the in-memory
            // list unchanged. The selection moves back one entry: removing index 2 selects 1, and
            // removing 0 keeps 0.
            SecretStore.Save(remaining); links = remaining; RefreshServers(Math.Max(0, removedIndex - 1));
            (VpnPreferences.Read() with { SelectedServer = selectedServerIndex }).Save();
        } catch { MessageBox.Show(this, "Не удалось сохранить список ключей.", Text); }
    }
    private void Import()
    {
        // The dialog is disposed when the modal loop returns.
        using var form = KeyDialog(renderScale);
        form.ShowDialog(this);
    }
 internal Form KeyDialog(float scale){
  int Px(int value)=>(int)Math.Round(value*scale);
  var dialog=new Form{Text="NORRORIO VPN · персональные ключи",ClientSize=new(Px(440),Px(330)),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,StartPosition=FormStartPosition.CenterParent,BackColor=background,ForeColor=ink,Font=VpnTheme.Font(Px(13),false),Padding=new(Px(16))};
  var heading=new Label{Text="Добавить ключи",Dock=DockStyle.Top,Height=Px(34),Font=VpnTheme.Font(Px(18),true),ForeColor=ink};
  var text=new Label{Text="Ключи из бота NORRORIO VPN, по одному в строке.",Dock=DockStyle.Top,Height=Px(46),ForeColor=VpnTheme.Muted};
  var input=new TextBox{Multiline=true,AcceptsReturn=true,WordWrap=true,ScrollBars=ScrollBars.None,Dock=DockStyle.Fill,BackColor=VpnTheme.Surface,ForeColor=ink,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Consolas",Px(11),GraphicsUnit.Pixel),AccessibleName="Ключи VLESS, по одному в строке"};
  var feedback=new Label{Text="",Dock=DockStyle.Bottom,Height=Px(30),ForeColor=coral,TextAlign=ContentAlignment.MiddleLeft};
  var row=new Panel{Dock=DockStyle.Bottom,Height=Px(56),BackColor=background};var paste=new VpnButton{Text="ИЗ БУФЕРА",DrawArrow=false,Font=VpnTheme.Font(Px(13),true),RenderScale=presentationPreview?scale:0,BackColor=VpnTheme.Surface,ForeColor=ink};
  var save=new VpnButton{Text="ДОБАВИТЬ",Primary=true,DrawArrow=true,Font=VpnTheme.Font(Px(13),true),RenderScale=presentationPreview?scale:0,BackColor=coral,ForeColor=background};row.Controls.Add(paste);row.Controls.Add(save);
  void ArrangeButtons(){int gap=Px(10);int half=(row.ClientSize.Width-gap)/2;paste.SetBounds(0,Px(10),half,Px(44));save.SetBounds(half+gap,Px(10),row.ClientSize.Width-half-gap,Px(44));}
  row.ClientSizeChanged+=(_,_)=>ArrangeButtons();ArrangeButtons();
  paste.Click+=(_,_)=>{
   if(presentationPreview)return;
   try
   {
    var clipboard=Clipboard.GetText();
    if(string.IsNullOrWhiteSpace(clipboard)){feedback.Text="В буфере нет текста.";return;}
    var (parsed,_)=KeyText.Parse(clipboard);input.Text=string.Join(Environment.NewLine,parsed!=null&&parsed.Length>0?parsed:new[]{clipboard.Trim()});feedback.Text="";
   }
   catch
   {
    feedback.Text="Буфер обмена недоступен.";
   }
  };
  save.Click+=(_,_)=>{
   if(presentationPreview)return;
   try
   {
    var (parsed,skipped)=KeyText.Parse(input.Text);
    if(parsed.Length==0){feedback.Text="Нужны ключи VLESS / Reality / XHTTP из бота NORRORIO VPN.";return;}
    var (merged,added,selectedIndex)=KeyText.Merge(links,parsed);
    if(added==0){feedback.Text="Эти ключи уже добавлены.";return;}
    SecretStore.Save(merged);links=merged;RefreshServers(active||busy?selectedServerIndex:selectedIndex);(VpnPreferences.Read() with{SelectedServer=selectedServerIndex}).Save();
    if(skipped>0)MessageBox.Show(dialog,$"Добавлено ключей: {added}. Не подошло: {skipped}.",Text);
    dialog.DialogResult=DialogResult.OK;
   }
   catch(ArgumentException e)
   {feedback.Text=e.Message;}
   catch{feedback.Text="Не удалось сохранить ключи на этом компьютере.";}
  };
  dialog.Controls.Add(input);dialog.Controls.Add(row);dialog.Controls.Add(feedback);dialog.Controls.Add(text);dialog.Controls.Add(heading);input.BringToFront();VpnTheme.Window(dialog);
  // The dialog's fonts are its own, so they go with it.
  dialog.Disposed+=(_,_)=>{foreach(var f in new[]{dialog.Font,heading.Font,input.Font,paste.Font,save.Font})f.Dispose();};return dialog;
 }
    /// <summary>
    /// Font size is passed through S, and text is muted on a transparent background.
    /// </summary>
    private Label L(string value, int size = 13, bool bold = false) => new() {
        Text = value, AutoSize = false, Font = VpnTheme.Font(S(size), bold), ForeColor = VpnTheme.Muted, BackColor = Color.Transparent, Margin = Padding.Empty
    };
    internal async Task ConnectWhenNetworkReady()
    {
        // A pending auto-connect is cancelled before the state checks, even when this call then
        // returns early.
        autoConnectCancellation?.Cancel();
        if (active || busy) return;
        if (VpnAccount.Effective() is null) { status.Text = "ВЫБЕРИТЕ ДОСТУП"; return; }
        // A saved account with no chosen country gets the country choice instead, unless the app
        // was launched to resume an existing session.
        if (VpnAccount.Read() is not null && !resumeExistingOnLaunch && !HasCountryChoice())
        {
            ShowCountryChoice();
            return;
        }
        connectionIntent = true;
        // The token is remembered for a later resume.
        resumeCredential = VpnAccount.Effective()?["access_token"]?.GetValue<string>();
        if (NetworkAvailable()) await Toggle(true);
        else {
            DeferResume(VpnReason.NetworkResume, false);
            status.Text = "ОЖИДАЕМ СЕТЬ";
        }
    }
    private async Task StartAccountTunnel(bool explicitHandover)
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) throw new InvalidOperationException("no_network");
        wholePc.Checked = VpnPreferences.Read().WholePc;
        var routes = RoutingSettings.Read();
        // Routing rules for individual processes are refused unless whole-PC mode is on; the
        // exception tells the caller the start failed.
        if (!wholePc.Checked && routes.Entries.Any(r => r.Kind == "process"))
        {
            MessageBox.Show(this, "Для правил приложений включите «Для всего ПК».", Text);
            throw new InvalidOperationException("process_requires_tun");
        }
        var guest = VpnAccount.IsGuest(VpnAccount.Effective());
        // Only profile indices supply DNS; imported links get null.
        var dns = selectedServerIndex < accountProfiles.Length ? accountProfiles[selectedServerIndex].Dns : null;
        port = Program.FreePort();
        // Draws again until the health port differs from the proxy port.
        do healthPort = Program.FreePort(); while (healthPort == port);
        // Only accounts that are not guests get a DNS relay. Guests get health checks in the
        // config instead.
        appliedDns = Core.DnsTarget(dns, VpnPreferences.Read().AdBlock); if (!guest) dnsRelay = new NodeDnsRelay(healthPort, port, appliedDns);
        var config = Core.Make(links[selectedServerIndex], automatic.Checked, port, wholePc.Checked, routes, guest: guest, healthPort: healthPort, dns: dns, relayPort: dnsRelay?.Port ?? 0);
        if (wholePc.Checked) await StartAccountWorker(config, explicitHandover);
        else await Task.Run(() => Core.Start(config));
        lastReadiness = RouteReadiness.Unverified;
        // active is set before the route check, so the exception below leaves active true.
        active = true;
        connect.Text = "ОТКЛЮЧИТЬ"; status.Text = "ПРОВЕРЯЕМ СВЯЗЬ";
        automatic.Enabled = false; wholePc.Enabled = false;
        activeRoutes = routes;
        var initialRoute = await CheckActiveRoute(healthPort);
        if (initialRoute.State == RouteReadiness.Failed) throw new IOException("exit_unavailable");
        connectedAt = DateTime.UtcNow;
        ShowRouteEvidence(initialRoute);
        nextDnsCheck = 0;
        var idle = wholePc.Checked;
        // The checkbox state is copied before the background task starts, so the task never reads
        // the control.
        _ = Task.Run(() => MemoryTrim.Run(idle)); UpdateTray();
    }
    private void Disconnect(bool releaseAccount = true, VpnReason reason = VpnReason.None, bool confirmCoreStop = false)
    {
        // Only an in-process core, with no worker, is stopped through stopXray when confirmation
        // is asked for. In that case Core.Stop is skipped further down.
        var coreStoppedDirectly = confirmCoreStop && active && worker is null;
        if (coreStoppedDirectly) Core.Invoke("stopXray");
        workerStopUnconfirmed = false;
        if (releaseAccount)
        {
            // A lease expiry defers a resume, Retry keeps any pending resume, and every other
            // reason cancels it.
            if (reason == VpnReason.LeaseExpired) DeferResume(VpnReason.LeaseExpired, false);
            else if (reason != VpnReason.Retry) CancelResume();
        }
        if (active || accountWanted) Log(VpnEvent.Disconnect, reason);
        if (releaseAccount) ReleaseAccountSession();
        if (control is not null)
        {
            var paused = false;
            // Pausing is tried only for a live worker. That happens either when the account is
            // kept, or when the connection is still wanted and the reason is Retry or
            // LeaseExpired.
            if ((!releaseAccount || connectionIntent && (reason == VpnReason.Retry || reason == VpnReason.LeaseExpired)) && worker is not null && !worker.HasExited)
            {
                try {
                    var pause = Path.Combine(control, "pause");
                    File.WriteAllText(pause, "");
                    // Waits up to 30 × 100 ms, that is 3 seconds, for the worker to delete the
                    // pause file.
                    for (var attempt = 0; attempt < 30 && File.Exists(pause) && !worker.HasExited; attempt++) Thread.Sleep(100);
                    var state = JsonNode.Parse(File.ReadAllText(Path.Combine(control, "state.json")));
                    // Success needs the worker alive, the pause file consumed, and state.json
                    // reporting paused true and running false. Any read or parse error counts as
                    // failure.
                    paused = !worker.HasExited && !File.Exists(pause) && state?["paused"]?.GetValue<bool>() == true && state["running"]?.GetValue<bool>() == false;
                } catch { }
                if (!paused) { if (!releaseAccount) ReleaseAccountSession(); CancelResume(); Log(VpnEvent.TunnelFailed, reason, null, new TimeoutException("worker_pause_timeout")); }
            }
            if (!paused)
            {
                try {
                    // The stop file contains "keep" when the connection is still wanted, and is
                    // empty otherwise.
                    File.WriteAllText(Path.Combine(control, "stop"), connectionIntent ? "keep" : "");
                    if (worker is not null) {
                        if (TestStopWorker is not null) TestStopWorker(worker);
                        else if (!worker.WaitForExit(8000)) {
                            worker.Kill(true);
                            if (!worker.WaitForExit(3000)) throw new TimeoutException("worker_stop_timeout");
                        }
                    }
                    // Control and worker are cleared only after the exit is confirmed.
                    control = null; worker?.Dispose(); worker = null;
                } catch (Exception ex) {
                    workerStopUnconfirmed = true;
                    if (accountWanted || accountGeneration > 0) ReleaseAccountSession();
                    CancelResume();
                    Log(VpnEvent.WorkerFailed, reason, null, ex);
                    // active stays true so the window keeps offering disconnect. The early return
                    // skips Core.Stop, the relay disposal and the idle reset.
                    active = true;
                    status.Text = "НЕ УДАЛОСЬ ОСТАНОВИТЬ VPN";
                    hint = "Остановка не подтверждена. Повторите отключение; автоматическое восстановление приостановлено.";
                    connect.Text = "ПОВТОРИТЬ ОТКЛЮЧЕНИЕ"; connect.Enabled = true;
                    UpdateTray();
                    return;
                }
            }
        }
        // The orphan guard is cleared only when no connection is wanted and no worker remains.
        if (!connectionIntent && worker is null) ClearOrphanGuard();
        if (!coreStoppedDirectly) Core.Stop();
        dnsRelay?.Dispose(); dnsRelay = null; appliedDns = null;
        active = false; hint = ""; connect.Text = "ПОДКЛЮЧИТЬ"; status.Text = "ОТКЛЮЧЁН";
        servers.Enabled = !VpnAccount.IsGuest(VpnAccount.Effective()); automatic.Enabled = true; wholePc.Enabled = true;
        RefreshAccountLabel();
        if (resumePending) ShowResume();
        UpdateTray();
    }

}
