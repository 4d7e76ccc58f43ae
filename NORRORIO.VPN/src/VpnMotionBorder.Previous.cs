/*
 * Animates a coral border with a darker highlight that travels around an owner control. A 50 ms
 * WinForms timer invalidates the owner while CanAnimate holds. Refresh re-checks CanAnimate on
 * owner events and keeps resize and visibility handlers attached to the owner's current form. Draw
 * renders one frame along a given outline, and the owner's disposal disposes this object.
 */
namespace NORRORIO.VPN;
internal sealed class VpnMotionBorder : IDisposable
{
    private readonly Control owner;
    private readonly Func<bool> active;
    private Form? form;
    internal bool IsAnimating => timer.Enabled;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
    // Negative means real time; tests may select a deterministic phase.
    internal float PhaseOverride = -1;
    public VpnMotionBorder(Control owner, Func<bool> active)
    {
        this.owner = owner;
        this.active = active;
        // When conditions lapse mid-run, Refresh switches the timer off instead of repainting.
        timer.Tick += (_, _) => { if (CanAnimate) owner.Invalidate(); else Refresh(); };
        owner.VisibleChanged += (_, _) => Refresh();
        owner.EnabledChanged += (_, _) => Refresh();
        owner.ParentChanged += (_, _) => Refresh();
        owner.HandleCreated += (_, _) => Refresh();
        owner.Disposed += (_, _) => Dispose();
    }
    private bool CanAnimate => active() && owner.Visible && (form?.Visible ?? false)
        && owner.Enabled && owner.IsHandleCreated && form?.WindowState != FormWindowState.Minimized
        && SystemInformation.UIEffectsEnabled;
    public void Refresh()
    {
        var next = owner.FindForm();
        // The owner's form can change on reparenting, so the old form's handlers are removed
        // before the new form is hooked.
        if (!ReferenceEquals(next, form))
        {
            if (form != null)
            {
                form.Resize -= FormResized;
                form.VisibleChanged -= FormResized;
            }
            form = next;
            if (form != null)
            {
                form.Resize += FormResized;
                form.VisibleChanged += FormResized;
            }
        }
        timer.Enabled = CanAnimate;
    }
    private void FormResized(object? sender, EventArgs e) => Refresh();
    // Coordinates are in the device coordinate space of g.
    public void Draw(Graphics g, System.Drawing.Drawing2D.GraphicsPath outline, float scale)
    {
        using var flat = (System.Drawing.Drawing2D.GraphicsPath)outline.Clone();
        // The flattening tolerance grows with scale, so the point density follows the display
        // scaling.
        flat.Flatten(null, .7f * scale);
        var points = flat.PathPoints;
        if (points.Length < 2) return;
        float total = 0;
        // The total perimeter includes the closing segment from the last point back to the first.
        for (var i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            total += MathF.Sqrt(MathF.Pow(b.X - a.X, 2) + MathF.Pow(b.Y - a.Y, 2));
        }
        float travelled = 0;
        // The highlight completes one lap every 3200 ms of TickCount64.
        float phase = PhaseOverride >= 0 ? PhaseOverride : Environment.TickCount64 % 3200 / 3200f;
        for (var i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            var length = MathF.Sqrt(MathF.Pow(b.X - a.X, 2) + MathF.Pow(b.Y - a.Y, 2));
            // Segments are cut into pieces about 4*scale long so the colour can vary along them,
            // for example 3 pieces for length 10 at scale 1.
            var parts = Math.Max(1, (int)Math.Ceiling(length / (4 * scale)));
            for (var p = 0; p < parts; p++)
            {
                var start = (float)p / parts;
                var end = (float)(p + 1) / parts;
                var p1 = new PointF(a.X + (b.X - a.X) * start, a.Y + (b.Y - a.Y) * start);
                var p2 = new PointF(a.X + (b.X - a.X) * end, a.Y + (b.Y - a.Y) * end);
                // This is the piece midpoint's fraction of the perimeter, shifted by phase. Adding
                // 2 keeps the value positive before % 1, because C# % keeps the sign of negative
                // operands.
                float centre = ((travelled + length * (start + end) / 2) / total - phase + 2) % 1;
                // This is the wrap-around distance from position .15, so intensity is 1 at .15 and
                // fades to Coral beyond .055 either side.
                float cyclic = Math.Min(Math.Abs(centre - .15f), 1 - Math.Abs(centre - .15f));
                float intensity = Math.Max(0, 1 - cyclic / .055f);
                // Pieces between .29 and .79 are drawn at 30% opacity, while the highlight at .15
                // stays fully opaque.
                float alpha = centre < .29f || centre > .79f ? 1 : .3f;
                var c = VpnTheme.Coral;
                using var pen = new Pen(Color.FromArgb((int)(255 * alpha),
                    (int)(c.R + (VpnTheme.Ink.R - c.R) * intensity),
                    (int)(c.G + (VpnTheme.Ink.G - c.G) * intensity),
                    (int)(c.B + (VpnTheme.Ink.B - c.B) * intensity)), 1.6f * scale)
                { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                g.DrawLine(pen, p1, p2);
            }
            travelled += length;
        }
    }
    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
        if (form != null)
        {
            form.Resize -= FormResized;
            form.VisibleChanged -= FormResized;
        }
    }
}
