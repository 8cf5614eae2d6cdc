using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    /// <summary>
    /// Window beneath the panel in background-only mode: paints the rail, grid and cells at 80 %
    /// opacity and hands its mouse and drag input to the panel.
    /// </summary>
    internal sealed class DockBackdropForm : Form {
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;
        private readonly LauncherForm owner;
        private Size layoutSize;
        private int railWidth, tileSize, gap, columns, rows;
        private bool collapsed;
        private Point scrollPosition;
        private int hoverIndex = -1;

        public DockBackdropForm(LauncherForm owner) {
            this.owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Opacity = 0.8;
            BackColor = Color.FromArgb(14, 16, 15);
            AllowDrop = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override bool ShowWithoutActivation {
            get { return true; }
        }

        public void UpdateLayout(Size size, int railWidth, int tileSize, int gap, int columns, int rows, bool collapsed, Point scrollPosition) {
            layoutSize = size;
            this.railWidth = railWidth;
            this.tileSize = tileSize;
            this.gap = gap;
            this.columns = columns;
            this.rows = rows;
            this.collapsed = collapsed;
            this.scrollPosition = scrollPosition;
            Invalidate();
        }

        protected override void WndProc(ref Message m) {
            // A click must not activate the backdrop: activation would raise it above the panel.
            if (m.Msg == WmMouseActivate) { m.Result = (IntPtr)MaNoActivate; return; }
            base.WndProc(ref m);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            owner.HandleBackdropMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            owner.HandleBackdropMouseMove(e);
            SetHover(owner.BackdropTileIndex(e.Location));
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            owner.HandleBackdropMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Leaving onto a tile's opaque icon keeps that cell lit; leaving the window clears it.
            Point cursor = PointToClient(Cursor.Position);
            SetHover(ClientRectangle.Contains(cursor) ? owner.BackdropTileIndex(cursor) : -1);
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            // The right button opens the context menu and must not press the rail buttons.
            if (e.Button == MouseButtons.Left) owner.HandleBackdropClick(e.Location);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left) owner.HandleBackdropDoubleClick(e.Location);
        }

        protected override void OnDragEnter(DragEventArgs e) {
            base.OnDragEnter(e);
            owner.HandleBackdropDrag(PointToClient(new Point(e.X, e.Y)), e, false);
        }

        protected override void OnDragOver(DragEventArgs e) {
            base.OnDragOver(e);
            owner.HandleBackdropDrag(PointToClient(new Point(e.X, e.Y)), e, false);
        }

        protected override void OnDragDrop(DragEventArgs e) {
            base.OnDragDrop(e);
            owner.HandleBackdropDrag(PointToClient(new Point(e.X, e.Y)), e, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Color.FromArgb(14, 16, 15));
            using (SolidBrush rail = new SolidBrush(Color.FromArgb(20, 22, 21))) g.FillRectangle(rail, 0, 0, railWidth, layoutSize.Height);
            if (collapsed) return;
            // Scrolled cells must not spill onto the rail.
            g.SetClip(new Rectangle(railWidth, 0, layoutSize.Width - railWidth, layoutSize.Height));
            using (SolidBrush cell = new SolidBrush(Color.FromArgb(30, 33, 31)))
            using (SolidBrush hover = new SolidBrush(Color.FromArgb(48, 52, 49))) {
                for (int i = 0; i < columns * rows; i++) {
                    int x = railWidth + scrollPosition.X + (i % columns) * (tileSize + gap);
                    int y = scrollPosition.Y + (i / columns) * (tileSize + gap);
                    g.FillRectangle(i == hoverIndex ? hover : cell, x, y, tileSize, tileSize);
                }
            }
        }

        private void SetHover(int index) {
            if (index == hoverIndex) return;
            hoverIndex = index;
            Invalidate();
        }
    }
}
