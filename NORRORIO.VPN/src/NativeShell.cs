/*
 * Builds a settings window that stacks toggle rows and notes in a centred column, saves each
 * toggle change to stored preferences, and can also host update controls passed in from outside.
 * The constructor and AttachFooter add entries to the shared flow list, and Arrange lays those
 * entries out top to bottom and records RequiredHeight. Saving rolls the toggles back to the
 * stored values if writing fails. Two static helpers register the process identity and the login
 * autostart entry. Two small records carry route and exit information.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsLabel = System.Windows.Forms.Label;

namespace NORRORIO.VPN;

internal sealed class SettingsWindow : Form
{
	internal readonly CheckBox StartWithWindows;
	internal readonly CheckBox AutoConnect;
	internal readonly CheckBox WholePcMode;
	internal readonly CheckBox LocalDirect;
	internal readonly CheckBox AdBlock;
	readonly Panel body;
	/// <summary>
	/// Multiplier from design pixels to device pixels, fixed at construction; S applies it with
	/// rounding, so at 1.5 S(440) gives 660.
	/// </summary>
	readonly float scale;
	WinFormsLabel? updateStatus;
	Button? updateButton;
	bool arranging;
	/// <summary>
	/// Raised only after a successful save that was triggered by the AutoConnect toggle being
	/// switched off.
	/// </summary>
	internal event Action? AutoConnectDisabled;
	int S(int v) => (int)Math.Round(v * scale);
	/// <summary>
	/// A positive preview scale also switches on preview networking, so the tooltip shows a sample
	/// subnet instead of querying the machine's networks.
	/// </summary>
	public SettingsWindow(VpnPreferences value, bool connected = false, float previewScale = 0, bool embedded = false)
		: this(value, connected, previewScale, embedded, previewScale > 0) { }
	/// <summary>
	/// The long auto-pop delay leaves time to read multi-line tooltips; the tooltip object is
	/// disposed together with the form.
	/// </summary>
	readonly ToolTip tips = new() { AutoPopDelay = 30_000, InitialDelay = 300, ReshowDelay = 100, ShowAlways = true };
	/// <summary>
	/// Stays empty until AttachFooter runs; after that it mirrors the rewritten update note.
	/// </summary>
	internal string FullUpdateStatus { get; private set; } = "";
	internal SettingsWindow(VpnPreferences value, bool connected, float displayScale,
		bool embedded, bool previewNetwork)
	{
		// Without an explicit scale, the window's DPI is divided by 96, so a 144 DPI display gives
		// 1.5.
		scale = displayScale > 0 ? displayScale : DisplayDpi.Of(this) / 96f;
		Text = "NORRORIO VPN · Настройки";
		ClientSize = new System.Drawing.Size(S(440), S(650));
		StartPosition = FormStartPosition.CenterParent;
		AutoScaleMode = AutoScaleMode.Dpi;
		AutoScaleDimensions = new System.Drawing.SizeF(DisplayDpi.Of(this), DisplayDpi.Of(this));
		Font = VpnTheme.Font(S(13), false);
		BackColor = VpnTheme.Bg;
		ForeColor = VpnTheme.Ink;
		Padding = Padding.Empty;
		AutoScroll = false;
		var header = new WinFormsLabel { Text = "Настройки", Font = VpnTheme.Font(S(20), true), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoSize = false, UseMnemonic = false };
		StartWithWindows = ToggleRow("Запускать вместе с Windows", value.StartWithWindows);
		AutoConnect = ToggleRow("Подключаться автоматически", value.AutoConnect);
		WholePcMode = ToggleRow("VPN для всего компьютера", value.WholePc);
		LocalDirect = ToggleRow("Локальная сеть — напрямую", value.LocalDirect);
		AdBlock = ToggleRow("Блокировать рекламу и трекеры", value.AdBlock);
		string[] localNetworks = previewNetwork ? ["192.168.1.0/24"] : LocalNetwork.Connected();
		tips.SetToolTip(LocalDirect, LocalShort() + "\n" + LocalNetwork.Describe(localNetworks));
		tips.SetToolTip(WholePcMode, "Включено — весь трафик компьютера через VPN. Выключено — только программы, настроенные на локальный SOCKS-прокси.");
		tips.SetToolTip(AdBlock, "Резолвер узла отвечает «нет такого адреса» рекламе и трекерам.");
		var routes = new VpnButton { Text = "ЧЕРЕЗ VPN / БЕЗ VPN", Font = VpnTheme.Font(S(13), true), RenderScale = scale };
		routes.Click += (_, _) =>
		{
			using var editor = new RoutingEditor(RoutingSettings.Read(), 0f, false);
			editor.ShowDialog(this);
		};
		var feedback = Note("");
		// Clears a success message after 2.5 seconds; the tick checks the colour so that a coral
		// error message stays on screen.
		var toast = new System.Windows.Forms.Timer { Interval = 2_500 };
		toast.Tick += (_, _) => { toast.Stop(); if (feedback.ForeColor == VpnTheme.Muted) feedback.Text = ""; };
		Disposed += (_, _) => toast.Dispose();
		body = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = VpnTheme.Bg };
	// flow is a field initializer, so it already exists here even though it is declared further
	// down.
	flow.Add((header, false, S(4)));
		foreach (var control in new[] { StartWithWindows, AutoConnect, WholePcMode, LocalDirect,
		AdBlock }) flow.Add((control, false, S(2)));
		if (!embedded) flow.Add((routes, false, S(6)));
		flow.Add((feedback, true, S(4)));
		bool saving = false;
		foreach (var entry in flow)
		{
			body.Controls.Add(entry.Control);
			// Only rows whose height depends on their text re-run the layout when that text
			// changes.
			if (entry.OwnsText) entry.Control.TextChanged += (_, _) => Arrange();
		}
		void Save(object? sender, EventArgs args)
		{
			// Blocks re-entry while the rollback below sets Checked, because each of those
			// assignments raises CheckedChanged into this method again.
			if (saving) return;
			// Read, mutate and write as one unit; a sibling editor can't lose fields in between.
			var before = VpnPreferences.Read();
			// Starts from freshly read preferences rather than the constructor's value, so fields
			// this window does not edit keep whatever was last saved.
			var next = before with { StartWithWindows = StartWithWindows.Checked, AutoConnect = AutoConnect.Checked, WholePc = WholePcMode.Checked, LocalDirect = LocalDirect.Checked,
			AdBlock = AdBlock.Checked };
			try
			{
				// Registry errors thrown here skip next.Save and go to the rollback path.
				StartupRegistration.Configure(next.StartWithWindows);
				next.Save();
				feedback.ForeColor = VpnTheme.Muted;
				// Changing whole-PC mode while connected gets a message saying it applies from the
				// next connection.
				feedback.Text = ReferenceEquals(sender, WholePcMode) && connected
					? "Сохранено · со следующего подключения" : "Сохранено";
				toast.Stop(); toast.Start();
				if (ReferenceEquals(sender, AutoConnect) && !next.AutoConnect) AutoConnectDisabled?.Invoke();
			}
			catch
			{
				// Restores the startup entry to its stored state; a second failure is swallowed so
				// the toggle rollback still runs.
				try { StartupRegistration.Configure(before.StartWithWindows); } catch { }
				saving = true;
				try
				{
					StartWithWindows.Checked = before.StartWithWindows;
					AutoConnect.Checked = before.AutoConnect;
					WholePcMode.Checked = before.WholePc;
					LocalDirect.Checked = before.LocalDirect;
					AdBlock.Checked = before.AdBlock;
				}
				finally { saving = false; }
				feedback.ForeColor = VpnTheme.Coral;
				feedback.Text = "Не удалось сохранить. Переключатели возвращены в прежнее состояние.";
			}
		}
		Controls.Add(body);
		body.ClientSizeChanged += (_, _) => Arrange();
		VpnTheme.Window(this);
		Arrange();
		Disposed += (_, _) => tips.Dispose();
		// Handlers are attached last, so the initial Checked values set by ToggleRow and the first
		// layout never trigger a save.
		StartWithWindows.CheckedChanged += Save;
		AutoConnect.CheckedChanged += Save;
		WholePcMode.CheckedChanged += Save;
		LocalDirect.CheckedChanged += Save;
		AdBlock.CheckedChanged += Save;
	}

	WinFormsLabel Note(string text) => new()
	{
		Text = text,
		AutoSize = false,
		ForeColor = VpnTheme.Muted,
		BackColor = VpnTheme.Bg,
		Font = VpnTheme.Font(S(12), false),
		TextAlign = System.Drawing.ContentAlignment.TopLeft,
		UseMnemonic = false
	};
	VpnCheckBox ToggleRow(string text, bool on) => new()
	{
		Text = text,
		Checked = on,
		AutoSize = false,
		Font = VpnTheme.Font(S(14), false),
		RenderScale = scale,
		ShowState = true,
		AccessibleName = text
	};
	/// <summary>
	/// Lists at most three networks and counts the rest; with five networks it shows three plus a
	/// count of two.
	/// </summary>
	static string LocalShort()
	{
		var networks = LocalNetwork.Shown;
		return "Мимо VPN: " + string.Join(" · ", networks.Take(3)) +
			(networks.Length > 3 ? " и ещё " + (networks.Length - 3) : "") +
			", а также сети этого ПК.";
	}
	// Update controls live on this page. Matching the page width and scale avoids a second settings window.
	internal void AttachFooter(CheckBox autoUpdate, Button update, Label updateNote, Control licenses)
	{
		if (autoUpdate is VpnCheckBox mark)
		{
			mark.ShowState = true;
			mark.RenderScale = scale;
		}
		autoUpdate.Font = VpnTheme.Font(S(14), false);
		autoUpdate.BackColor = VpnTheme.Bg;
		updateStatus = updateNote;
		updateNote.Name = "update-status";
		updateNote.AutoEllipsis = false;
		updateNote.UseMnemonic = false;
		updateNote.Font = VpnTheme.Font(S(12), false);
		updateNote.TextAlign = System.Drawing.ContentAlignment.TopLeft;
		updateNote.BackColor = VpnTheme.Bg;
		updateNote.ForeColor = VpnTheme.Muted;
		if (update is VpnButton button)
		{
			button.Quiet = false;
			button.RenderScale = scale;
		}
		update.Font = VpnTheme.Font(S(13), true);
		if (licenses is WinFormsLabel license)
		{
			license.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			license.Font = VpnTheme.Font(S(12), false);
		}
		// Moves each supplied control from its current parent into the body panel.
		foreach (var control in new Control[] { autoUpdate, updateNote, update, licenses })
		{
			control.Parent?.Controls.Remove(control);
			body.Controls.Add(control);
		}
		// Clears any existing flow entries for these controls before they are re-added below, so
		// none of them appears twice.
		flow.RemoveAll(x => ReferenceEquals(x.Control, autoUpdate) || ReferenceEquals(x.Control, updateNote)
		 || ReferenceEquals(x.Control, update) || ReferenceEquals(x.Control, licenses));
		var title = Note("Обновление приложения");
		title.Font = VpnTheme.Font(S(16), true);
		title.ForeColor = VpnTheme.Ink;
		var current = Note("Установлена 0.3.70");
		var detailsLink = new System.Windows.Forms.LinkLabel
		{
			Text = "Подробности",
			AutoSize = false,
			LinkColor = VpnTheme.Muted,
			ActiveLinkColor = VpnTheme.Ink,
			BackColor = VpnTheme.Bg,
			Font = VpnTheme.Font(S(12), false),
			LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline
		};
		var channel = Note("");
		detailsLink.LinkClicked += (_, _) =>
		{
			// The link toggles the channel note between filled and empty; an empty note takes zero
			// height in Arrange.
			channel.Text = channel.Text.Length == 0 ? "Стабильный канал · Windows x64" : "";
			Arrange();
		};
		foreach (var control in new Control[] { title, current, detailsLink, channel })
			body.Controls.Add(control);
		flow.Add((autoUpdate, false, S(6)));
		flow.Add((title, true, S(3)));
		flow.Add((current, true, S(3)));
		flow.Add((updateNote, true, S(6)));
		flow.Add((detailsLink, false, 0));
		flow.Add((channel, true, 0));
		flow.Add((licenses, false, 0));
		updateButton = update;
		bool changing = false;
		// Rewrites known raw status texts into shorter wording, then copies the result into
		// FullUpdateStatus, the tooltip and the accessible description.
		void SyncStatus()
		{
			// Assigning updateNote.Text raises TextChanged, which calls back here; the flag stops
			// that second pass.
			if (changing) return;
			changing = true;
			try
			{
				if (updateNote.Text == "Версия 0.3.42" || updateNote.Text == "Автообновление включено")
					updateNote.Text = "";
				else if (updateNote.Text == "Обновлено до 0.3.70")
					updateNote.Text = "Обновление установлено.";
				else if (updateNote.Text.StartsWith("Установлена последняя версия (", StringComparison.Ordinal))
					updateNote.Text = "Версия 0.3.70 актуальна.";
				else
				{
					// Matches only the exact sentence ending in a three-part dotted number, which
					// is captured as group 1.
					var downloaded = System.Text.RegularExpressions.Regex.Match(
						updateNote.Text,
						@"^Более новая или текущая версия уже установлена \((\d+\.\d+\.\d+)\)\.$");
					if (downloaded.Success)
						updateNote.Text = "Обновление " + downloaded.Groups[1].Value +
							" готово.\nПрименится при следующем запуске.";
				}
				FullUpdateStatus = updateNote.Text;
				tips.SetToolTip(updateNote, FullUpdateStatus);
				updateNote.AccessibleDescription = FullUpdateStatus;
			}
			finally { changing = false; }
		}
		updateNote.TextChanged += (_, _) => { SyncStatus(); Arrange(); };
		SyncStatus();
		Arrange();
	}
	readonly System.Collections.Generic.List<(Control Control, bool OwnsText, int GapAfter)>
		flow = [];
	internal int RequiredHeight { get; private set; }
	/// <summary>
	/// Guarded against re-entry because SetBounds and text changes can raise events that call
	/// Arrange again.
	/// </summary>
	void Arrange()
	{
		if (arranging || body is null) return;
		arranging = true;
		try
		{
			body.AutoScroll = false;
			body.AutoScrollMinSize = System.Drawing.Size.Empty;
			int view = body.ClientSize.Width;
			// Column width is the panel width minus 32, limited to between 200 and 560 scaled
			// pixels; a 440-wide panel at scale 1 gives 408, and with left equal to 16 the column
			// is centred.
			int width = Math.Max(S(200), Math.Min(view - S(32), S(560)));
			int left = Math.Max(0, (view - width) / 2);
			int y = S(10);
			foreach (var (control, ownsText, stackGap) in flow)
			{
				int rowWidth = width;
				if (updateButton is not null && ReferenceEquals(control, updateStatus))
					rowWidth -= S(152);
				int height = control switch
				{
					CheckBox => Math.Max(S(42), TextRenderer.MeasureText(control.Text, control.Font, new System.Drawing.Size(Math.Max(1, rowWidth - S(44)), int.MaxValue), TextFormatFlags.WordBreak).Height + S(14)),
					Button _ => S(42),
					System.Windows.Forms.LinkLabel => S(22),
					WinFormsLabel _ when ownsText => control.Text.Length == 0 ? 0 : TextRenderer.MeasureText(control.Text, control.Font, new System.Drawing.Size(rowWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + S(2),
					_ => S(30)
				};
				if (ReferenceEquals(control, updateStatus) && updateButton is not null)
				{
					// The status row is made at least as tall as the button placed beside it.
					height = Math.Max(height, S(32));
					updateButton.SetBounds(left + width - S(144), y, S(144), S(32));
				}
				control.SetBounds(left, y, rowWidth, height);
				// Rows with zero height also skip their gap, so hidden notes leave no space.
				y += height + (height == 0 ? 0 : stackGap);
			}
			// Final y plus a bottom margin, available to callers sizing a host for this content.
			RequiredHeight = y + S(8);
		}
		finally { arranging = false; }
	}
}

internal static class ShellIdentity
{
	internal const string Id = "NORRORIO.VPN";
	internal const string DisplayName = "NORRORIO VPN";
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern int SetCurrentProcessExplicitAppUserModelID(string id);
	/// <summary>
	/// The process ID is set before the registry write, so it stays in effect even if writing the
	/// key fails.
	/// </summary>
	public static void Register()
	{
		SetCurrentProcessExplicitAppUserModelID(Id);
		// Explicit AUMIDs need an HKCU registration to carry their display fields.
		try
		{
			// Per-user key whose DisplayName, IconUri and ShowInSettings values describe the ID;
			// the icon path points next to the executable.
			using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + Id, true);
			key.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
			key.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "NORRORIO.VPN.ico"), RegistryValueKind.String);
			key.SetValue("ShowInSettings", 1, RegistryValueKind.DWord);
		}
		catch { }
	}
}

internal static class StartupRegistration
{
	const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	/// <summary>
	/// Quotes the full path so paths containing spaces survive, and appends the autostart flag.
	/// </summary>
	internal static string Command(string exe) => "\"" + Path.GetFullPath(exe) + "\" --autostart";
	public static void Configure(bool enabled)
	{
		using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, true);
		// Exceptions are not caught here; the settings Save relies on them to trigger its
		// rollback.
		if (enabled) key.SetValue("NORRORIO VPN", Command(Application.ExecutablePath!), Microsoft.Win32.RegistryValueKind.String);
		else key.DeleteValue("NORRORIO VPN", false);
	}
}
/// <summary>
/// Country is optional and defaults to null.
/// </summary>
internal record RouteEvidence(RouteReadiness State, string? Country = null);
/// <summary>
/// Both addresses may be null; UsesNorrorioInterface defaults to false.
/// </summary>
internal record ExitTrace(System.Net.IPAddress? Exit, string? Country,
	System.Net.IPAddress? Destination, bool UsesNorrorioInterface = false);
