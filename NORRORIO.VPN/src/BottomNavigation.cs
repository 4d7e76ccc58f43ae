/*
 * Draws a three-tab bottom navigation bar for a WinForms window: a docked table layout with three
 * equal-width columns, each holding an owner-drawn button with a line icon and a caption. A button
 * click goes through SelectPage, which stores the index, sets each button's Selected flag,
 * repaints the buttons and raises Changed. The constructor selects the first tab without raising
 * the event. SetDisplayScale resizes the bar and passes the new scale to every button before
 * repainting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRORIO.VPN;

internal sealed class BottomNavigation : TableLayoutPanel
{
    private readonly NavButton[] buttons;
    public event Action<int>? Changed;
    public int SelectedIndex { get; private set; }
    public BottomNavigation(float scale)
    {
        // Height is 78 logical pixels times the scale, so a scale of 1.5 gives 117.
        Dock = DockStyle.Bottom; Height = (int)Math.Round(78 * scale); ColumnCount = 3; RowCount = 1;
        BackColor = VpnTheme.Bg; Margin = Padding.Empty; Padding = Padding.Empty;
        buttons = new NavButton[3];
        string[] labels = ["Подключение", "Исключения", "Настройки"];
        for (var i = 0; i < 3; i++)
        {
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
            // The handler captures this per-iteration copy, because a lambda capturing i would see
            // its final value of 3.
            var index = i;
            var button = buttons[i] = new NavButton(labels[i], i, scale) { Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = labels[i], TabIndex = i };
            button.Click += (_, _) => SelectPage(index);
            Controls.Add(button, i, 0);
        }
        // Passing false means Changed is not raised for the initial selection.
        SelectPage(0, false);
    }
    /// <summary>
    /// The index is not range-checked; a value outside 0 to 2 leaves every button unselected.
    /// </summary>
    internal void SelectPage(int index, bool notify = true)
    {
        SelectedIndex = index;
        for (var i = 0; i < buttons.Length; i++) { buttons[i].Selected = i == index; buttons[i].Invalidate(); }
        if (notify) Changed?.Invoke(index);
    }
    internal void SetDisplayScale(float scale)
    {
        // Math.Max keeps the height at least 1 pixel when the scale is zero or tiny.
        Height = Math.Max(1, (int)Math.Round(78 * scale));
        foreach (var button in buttons) { button.DisplayScale = scale; button.Invalidate(); }
    }
    private sealed class NavButton : Button
    {
        private readonly int icon;
        /// <summary>
        /// OnPaint reads both fields, so callers invalidate the button after changing them.
        /// </summary>
        internal float DisplayScale;
        public bool Selected;
        public NavButton(string caption, int icon, float scale)
        {
            Text = caption; this.icon = icon; DisplayScale = scale; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            // UserPaint hands all drawing to OnPaint, and double buffering avoids flicker on
            // repaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var scale = DisplayScale; var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.Clear(Selected ? VpnTheme.Surface : VpnTheme.Bg);
            using var pen = new Pen(Selected ? VpnTheme.Coral : VpnTheme.Muted, 2 * scale);
            var cx = Width / 2f; var top = 26 * scale;
            using var topBorder = new Pen(VpnTheme.Line, scale);
            g.DrawLine(topBorder, 0, 0, Width, 0);
            if (Selected)
            {
                using var marker = new SolidBrush(VpnTheme.Coral);
                g.FillRectangle(marker, cx - 16 * scale, 0, 32 * scale, 2 * scale);
            }
            if (icon == 0) { g.DrawArc(pen, cx - 10 * scale, top - 9 * scale, 20 * scale, 20 * scale, -45, 270); g.DrawLine(pen, cx, top - 13 * scale, cx, top - 1 * scale); }
            else if (icon == 1) { for (var i = 0; i < 3; i++) g.DrawLine(pen, cx - 9 * scale, top + (i - 1) * 7 * scale, cx + 9 * scale, top + (i - 1) * 7 * scale); }
            else { g.DrawEllipse(pen, cx - 8 * scale, top - 8 * scale, 16 * scale, 16 * scale); g.DrawEllipse(pen, cx - 3 * scale, top - 3 * scale, 6 * scale, 6 * scale); for (var i = 0; i < 8; i++) { var a = i * Math.PI / 4; g.DrawLine(pen, cx + (float)Math.Cos(a) * 9 * scale, top + (float)Math.Sin(a) * 9 * scale, cx + (float)Math.Cos(a) * 12 * scale, top + (float)Math.Sin(a) * 12 * scale); } }
            // The caption fills a band from 45 to 70 logical pixels, centred below the icon.
            TextRenderer.DrawText(g, Text, VpnTheme.Font(12 * scale, true, GraphicsUnit.Pixel), new Rectangle(0, (int)(45 * scale), Width, (int)(25 * scale)), Selected ? VpnTheme.Coral : VpnTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
