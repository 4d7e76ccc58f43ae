/*
 * Draws an animated border along an outline the owning control supplies while a connection is
 * pending, and drives repaints with a 50 ms timer. Refresh keeps the timer running only while the
 * active callback returns true, the owner and its form are visible, enabled and not minimized, and
 * UI effects are on. Events on the owner and the form call Refresh again whenever any of these can
 * change. Each tick invalidates the owner so that its paint code can call Draw with the current
 * outline.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NORRORIO.VPN;

/// <summary>Shared connection-pending border. The owning surface passes its exact path.</summary>
internal sealed class VpnMotionBorder : IDisposable
{
    private readonly Control owner;
    private readonly Func<bool> active;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
    private Form? form;
    /// <summary>
    /// Zero or more freezes the animation phase; the default of -1 uses the clock.
    /// </summary>
    internal float PhaseOverride = -1;
    internal bool IsAnimating => timer.Enabled;

    public VpnMotionBorder(Control owner, Func<bool> active)
    {
        this.owner = owner;
        this.active = active;
        // Once animation is no longer allowed, Refresh switches the timer off instead of
        // repainting.
        timer.Tick += (_, _) => { if (CanAnimate) owner.Invalidate(); else Refresh(); };
        owner.VisibleChanged += (_, _) => Refresh();
        owner.EnabledChanged += (_, _) => Refresh();
        owner.ParentChanged += (_, _) => Refresh();
        owner.HandleCreated += (_, _) => Refresh();
        owner.Disposed += (_, _) => Dispose();
    }

    private bool CanAnimate => active() && owner.Visible && (form?.Visible ?? false) &&
        owner.Enabled && owner.IsHandleCreated &&
        form?.WindowState != FormWindowState.Minimized && SystemInformation.UIEffectsEnabled;

    public void Refresh()
    {
        var current = owner.FindForm();
        // Handlers are moved only when the form changes, so the current form always carries
        // exactly one handler pair.
        if (!ReferenceEquals(current, form))
        {
            if (form != null) { form.Resize -= FormResized; form.VisibleChanged -= FormResized; }
            form = current;
            if (form != null) { form.Resize += FormResized; form.VisibleChanged += FormResized; }
        }
        timer.Enabled = CanAnimate;
    }

    private void FormResized(object? sender, EventArgs e) => Refresh();

    public void Draw(Graphics g, GraphicsPath outline, float scale)
    {
        using var path = (GraphicsPath)outline.Clone();
        // Flattening turns curves into straight edges, with a tolerance that follows the drawing
        // scale.
        path.Flatten(null, 0.7f * scale);
        var points = path.PathPoints;
        if (points.Length < 2) return;
        float perimeter = 0;
        // The perimeter includes the closing edge from the last point back to the first.
        for (int i = 0; i < points.Length; i++) {
            var a = points[i]; var b = points[(i + 1) % points.Length];
            perimeter += MathF.Sqrt(MathF.Pow(b.X - a.X, 2) + MathF.Pow(b.Y - a.Y, 2));
        }
        // The phase goes once around the loop every 3.2 seconds.
        float position = 0, phase = PhaseOverride >= 0 ? PhaseOverride :
            (Environment.TickCount64 % 3200) / 3200f;
        const float segment = 0.15f, glow = 0.055f;

        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Length];
            float length = MathF.Sqrt(MathF.Pow(b.X - a.X, 2) + MathF.Pow(b.Y - a.Y, 2));
            // Each edge is cut into pieces of about 4 scaled pixels so the color can change along
            // it.
            int steps = Math.Max(1, (int)Math.Ceiling(length / (4f * scale)));
            for (int step = 0; step < steps; step++)
            {
                float fraction = step / (float)steps, nextFraction = (step + 1) / (float)steps;
                var start = new PointF(a.X + (b.X - a.X) * fraction,
                    a.Y + (b.Y - a.Y) * fraction);
                var end = new PointF(a.X + (b.X - a.X) * nextFraction,
                    a.Y + (b.Y - a.Y) * nextFraction);
                var middle = position + length * (fraction + nextFraction) / 2;
                // Adding 2 keeps the value positive before the modulo, because the clock phase is
                // below 1.
                var angle = (middle / perimeter - phase + 2) % 1;
                // The distance to the highlight at 0.15 wraps around the loop, and within 0.055
                // the color blends from Coral toward Ink. An angle of 0.18 gives a distance of
                // 0.03 and a blend of about 0.45.
                var distance = Math.Min(Math.Abs(angle - segment),
                    1 - Math.Abs(angle - segment));
                var blend = Math.Max(0, 1 - distance / glow);
                // Pieces with an angle between 0.29 and 0.79 are drawn at 30 percent alpha.
                var alpha = angle < 0.29f || angle > 0.79f ? 1f : 0.3f;
                var coral = VpnTheme.Coral;
                var color = Color.FromArgb((int)(255 * alpha),
                    (int)(coral.R + (VpnTheme.Ink.R - coral.R) * blend),
                    (int)(coral.G + (VpnTheme.Ink.G - coral.G) * blend),
                    (int)(coral.B + (VpnTheme.Ink.B - coral.B) * blend));
                using var pen = new Pen(color, 1.6f * scale) { StartCap = LineCap.Round,
                    EndCap = LineCap.Round };
                g.DrawLine(pen, start, end);
            }
            position += length;
        }
    }

    public void Dispose()
    {
        timer.Stop(); timer.Dispose();
        // Removing the form handlers stops a longer-lived form from keeping this instance
        // reachable through its events.
        if (form != null) { form.Resize -= FormResized; form.VisibleChanged -= FormResized; }
    }
}
