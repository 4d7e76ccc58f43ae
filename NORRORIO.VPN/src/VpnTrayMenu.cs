/*
 * Builds the tray context menu. Under high contrast it keeps the system renderer and default font;
 * otherwise it applies a themed font, a renderer that colours item text by enabled state, and a
 * flat dark colour table. The font is kept so the menu can dispose of it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NORRORIO.VPN;

internal sealed class VpnTrayMenu : ContextMenuStrip {
    private readonly Font brandedFont;

    public VpnTrayMenu() {
        ShowImageMargin = false;
        // Returning here leaves brandedFont null, which the null check in Dispose relies on.
        if (SystemInformation.HighContrast) {
            RenderMode = ToolStripRenderMode.System;
            return;
        }
        brandedFont = VpnTheme.Font(10F);
        Font = brandedFont;
        Renderer = new TrayRenderer();
    }

    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        if (disposing) brandedFont?.Dispose();
    }

    private sealed class TrayRenderer : ToolStripProfessionalRenderer {
        public TrayRenderer() : base(new TrayColors()) => RoundedEdges = false;
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs args) {
            // Disabled items get the muted colour, while enabled items get the ink colour.
            args.TextColor = args.Item.Enabled ? VpnTheme.Ink : VpnTheme.Muted;
            base.OnRenderItemText(args);
        }
    }

    private sealed class TrayColors : ProfessionalColorTable {
        private static readonly Color Selected = Color.FromArgb(51, 56, 60);
        private static readonly Color Border = Color.FromArgb(69, 75, 80);
        public TrayColors() => UseSystemColors = false;
        public override Color ToolStripDropDownBackground => VpnTheme.Surface;
        public override Color MenuBorder => Border;
        public override Color MenuItemSelected => Selected;
        public override Color MenuItemBorder => Selected;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => VpnTheme.Surface;
    }
}
