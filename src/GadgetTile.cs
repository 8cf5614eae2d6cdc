using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    /// <summary>
    /// One owner-drawn grid cell: icon, label below it, a running bar and a drop border.
    /// </summary>
    internal sealed class GadgetTile : Control {
        private readonly Image icon;
        private readonly int iconSize;
        private readonly string label;
        private bool running;
        private bool dropHighlight;

        public GadgetTile(TileModel model, int index, int size, bool recycleBinFull, bool backgroundOnly) {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Size = new Size(size, size);
            // With background-only transparency the cell itself is see-through; the backdrop draws it.
            BackColor = backgroundOnly ? LauncherForm.TransparencyMask : Color.FromArgb(30, 33, 31);
            ForeColor = Color.WhiteSmoke;
            Target = model.Target;
            TileIndex = index;
            label = model.Label;
            iconSize = size * 3 / 5;
            bool ownIcon = !string.IsNullOrWhiteSpace(model.IconSource);
            if (model.RecycleBin != null)
                icon = ShellTools.RenderRecycleBinIcon(recycleBinFull ? model.RecycleBin.FullIconSource : model.RecycleBin.EmptyIconSource, recycleBinFull, iconSize);
            else if (model.Note != null && !ownIcon) icon = ShellTools.RenderNoteIcon(iconSize);
            else if (model.Macro != null && !ownIcon) icon = ShellTools.RenderMacroIcon(iconSize);
            else icon = ShellTools.RenderIcon(model.IconSource, model.Target, index, iconSize);
        }

        public Color RunningIndicatorColor { get; set; }
        public string Target { get; private set; }
        public int TileIndex { get; private set; }

        public void SetApplicationRunning(bool running) {
            if (this.running == running) return;
            this.running = running;
            Invalidate();
        }

        public void SetDropHighlight(bool highlight) {
            if (dropHighlight == highlight) return;
            dropHighlight = highlight;
            Invalidate();
        }

        public void PerformTileClick() {
            OnClick(EventArgs.Empty);
        }

        protected override void OnClick(EventArgs e) {
            // Control raises Click for every mouse button; a right click only opens the menu.
            MouseEventArgs mouse = e as MouseEventArgs;
            if (mouse == null || mouse.Button == MouseButtons.Left) base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            int textHeight = Font.Height;
            int top = (Height - iconSize - 2 - textHeight) / 2;
            e.Graphics.DrawImage(icon, new Rectangle((Width - iconSize) / 2, top, iconSize, iconSize));
            TextRenderer.DrawText(e.Graphics, label, Font, new Rectangle(2, top + iconSize + 2, Width - 4, textHeight), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (running) {
                using (SolidBrush brush = new SolidBrush(RunningIndicatorColor)) e.Graphics.FillRectangle(brush, Width / 3, Height - 3, Width / 3, 3);
            }
            if (dropHighlight) {
                using (Pen pen = new Pen(Color.FromArgb(215, 238, 88), 2)) e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) icon.Dispose();
            base.Dispose(disposing);
        }
    }
}
