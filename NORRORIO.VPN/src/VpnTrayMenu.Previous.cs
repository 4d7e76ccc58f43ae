/*
 * Builds the tray context menu with VpnTheme's font and colors, or falls back to the Windows
 * system renderer when high contrast is on. The constructor chooses the path once. On the themed
 * path, TrayRenderer colors item text and TrayColors supplies background, border, selection and
 * separator colors to the professional renderer. The menu owns the font it creates and disposes it
 * with itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NORRORIO.VPN;

internal sealed class VpnTrayMenu : ContextMenuStrip
{
    private readonly Font? brandedFont;

    public VpnTrayMenu()
    {
        ShowImageMargin = false;
        if (SystemInformation.HighContrast)
        {
            // Honor Windows system contrast roles rather than forcing a custom palette.
            RenderMode = ToolStripRenderMode.System;
            // Returning here leaves brandedFont null, which is why Dispose uses a null-conditional
            // call.
            return;
        }

        brandedFont = VpnTheme.Font(10);
        Font = brandedFont;
        Renderer = new TrayRenderer();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Only the managed disposal path releases the font.
        if (disposing) brandedFont?.Dispose();
    }

    private sealed class TrayRenderer : ToolStripProfessionalRenderer
    {
        public TrayRenderer() : base(new TrayColors())
        {
            // Turning off rounded edges gives the menu square corners.
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs args)
        {
            // Disabled items are drawn in the muted color so they read as unavailable.
            args.TextColor = args.Item.Enabled ? VpnTheme.Ink : VpnTheme.Muted;
            base.OnRenderItemText(args);
        }
    }

    private sealed class TrayColors : ProfessionalColorTable
    {
        private static readonly Color Selected = Color.FromArgb(0x33, 0x38, 0x3C);
        private static readonly Color Border = Color.FromArgb(0x45, 0x4B, 0x50);

        public TrayColors()
        {
            // Without this, the table would return system colors instead of the overridden ones.
            UseSystemColors = false;
        }

        public override Color ToolStripDropDownBackground => VpnTheme.Surface;
        public override Color MenuBorder => Border;
        public override Color MenuItemSelected => Selected;
        public override Color MenuItemBorder => Selected;
        public override Color SeparatorDark => Border;
        /// <summary>
        /// Setting the light separator line to the background hides it, leaving only the dark
        /// border-colored line.
        /// </summary>
        public override Color SeparatorLight => VpnTheme.Surface;
    }
}
