/*
 * A borderless popup that shows a subgrid's title and tiles in a scrolling panel, placed below its
 * anchor tile or above it when there is no room below. The constructor clamps the tile size to the
 * range 72 to 128 and sizes the grid from it and the gap, capped to the anchor screen's working
 * area. It then builds the tiles, a context menu and a one-second timer that refreshes
 * running-application indicators. BuildTiles pads or trims the shared Subgrid.Tiles list in place
 * to columns × rows. A file dropped on a tile goes to the owner's AssignSubgridIcon, or else to
 * AssignSubgridTarget, and either success rebuilds the tiles. A click launches through the owner
 * and may close the popup. RepositionFromOwner re-derives the anchor from the owner's current
 * location.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuickStartGadget {
    /// <summary>
    /// A borderless window with a subgrid's title and tiles, opened next to the tile that holds it.
    /// </summary>
    internal sealed class SubgridPopupForm : Form {
        private const int Pad = 8;
        private const int TitleHeight = 28;
        /// <summary>
        /// Receives the configure, assign and launch calls, and its location turns anchorOffset
        /// back into screen coordinates.
        /// </summary>
        private readonly LauncherForm owner;
        private readonly GadgetSettings settings;
        /// <summary>
        /// The anchor tile relative to the owner's location, so the popup follows the owner.
        /// </summary>
        private readonly Rectangle anchorOffset;
        private readonly Panel grid;
        private readonly int tileSize;
        private readonly ContextMenuStrip menu;
        private readonly System.Windows.Forms.Timer runningTimer;

        public SubgridPopupForm(LauncherForm owner, GadgetSettings settings, SubgridModel subgrid, Rectangle anchorBounds) {
            this.owner = owner;
            this.settings = settings;
            Subgrid = subgrid;
            anchorOffset = anchorBounds;
            anchorOffset.Offset(-owner.Left, -owner.Top);
            Text = subgrid.Title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = Color.FromArgb(14, 16, 15);
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Segoe UI", 8F);

            // For example, a TileSize of 64 becomes 72 and a TileSize of 200 becomes 128.
            tileSize = Math.Max(72, Math.Min(128, settings.TileSize));
            // Gaps fall only between tiles: 2 columns of 96 with a gap of 8 give 2 × 96 + 1 × 8 =
            // 200.
            int gridWidth = subgrid.Columns * tileSize + (subgrid.Columns - 1) * settings.Gap;
            int gridHeight = subgrid.Rows * tileSize + (subgrid.Rows - 1) * settings.Gap;
            // Capped at the work area as the main grid is; a larger subgrid scrolls.
            Rectangle area = Screen.FromRectangle(anchorBounds).WorkingArea;
            // Each side takes the full grid or the room left on the work area, whichever is
            // smaller. Math.Max keeps at least one tile's size visible even on a very small work
            // area.
            Size visible = new Size(Math.Min(gridWidth, Math.Max(tileSize, area.Width - 2 * Pad - 16)),
                Math.Min(gridHeight, Math.Max(tileSize, area.Height - TitleHeight - Pad - 16)));
            // The width adds Pad on both sides, and the height adds the title row above the grid
            // and Pad below it.
            ClientSize = new Size(visible.Width + 2 * Pad, TitleHeight + visible.Height + Pad);
            Label title = new Label {
                Text = subgrid.Title, Location = new Point(Pad, 0), Size = new Size(visible.Width, TitleHeight),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false,
                ForeColor = Color.FromArgb(215, 238, 88), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
            };
            // AutoScrollMinSize is the full grid size, so the panel shows scroll bars whenever the
            // visible size was capped below it.
            grid = new Panel { Location = new Point(Pad, TitleHeight), Size = visible, AutoScroll = true, AutoScrollMinSize = new Size(gridWidth, gridHeight) };
            Controls.Add(title);
            Controls.Add(grid);
            BuildTiles();

            menu = new ContextMenuStrip();
            // The menu text is chosen by the settings' language rather than fixed.
            menu.Items.Add(Localization.Pick(settings, "Konfigurieren ...", "Configure ..."), null, delegate { owner.ConfigureFromSubgrid(); });
            menu.Items.Add(Localization.Pick(settings, "Schließen", "Close"), null, delegate { Close(); });
            ContextMenuStrip = menu;

            // Size is the window size that ClientSize has just set, so placement accounts for the
            // whole popup.
            Location = PlaceBeside(anchorBounds, Size);
            runningTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            runningTimer.Tick += delegate { UpdateRunningIndicators(); };
            // Once a second the indicators are refreshed, and the refresh takes one process
            // snapshot for all tiles.
            runningTimer.Start();
        }

        public SubgridModel Subgrid { get; private set; }

        public void RepositionFromOwner() {
            Rectangle anchor = anchorOffset;
            // The stored offset is shifted by the owner's current position, so the popup keeps its
            // place relative to the owner after the owner moves.
            anchor.Offset(owner.Location);
            Location = PlaceBeside(anchor, Size);
        }

        /// <summary>
        /// Below the anchor, or above it when below runs past the work area, clamped to the work area
        /// of the anchor's screen. NoteViewerForm places itself the same way.
        /// </summary>
        internal static Point PlaceBeside(Rectangle anchorBounds, Size size) {
            Rectangle area = Screen.FromRectangle(anchorBounds).WorkingArea;
            Point desired = new Point(anchorBounds.Left, anchorBounds.Bottom);
            // For example, an anchor with Top 500 and Bottom 560, a popup 300 high and a work-area
            // bottom of 800 give 560 + 300 = 860 > 800, so Y becomes 500 − 300 = 200.
            if (desired.Y + size.Height > area.Bottom) desired.Y = anchorBounds.Top - size.Height;
            // After the above-or-below choice, the clamp keeps the whole popup inside the work
            // area.
            return LauncherForm.ClampLocationToWorkingArea(desired, size, area);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // KeyPreview is on, so Escape closes the popup even while a tile has focus.
            if (e.KeyCode == Keys.Escape) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // The timer is stopped before it is disposed, so no refresh runs against a closed
            // form.
            runningTimer.Stop();
            runningTimer.Dispose();
            menu.Dispose();
            base.OnFormClosed(e);
        }

        private void BuildTiles() {
            grid.SuspendLayout();
            // The loop walks a copy of the collection, because disposing a child removes it from
            // grid.Controls.
            foreach (Control child in grid.Controls.Cast<Control>().ToArray()) child.Dispose();
            grid.Controls.Clear();
            // The model's own list is padded, so a drop on a placeholder has an index the owner
            // accepts and the new tile is saved.
            int slots = Subgrid.Columns * Subgrid.Rows;
            while (Subgrid.Tiles.Count < slots) Subgrid.Tiles.Add(new SubgridTileModel { Label = "KACHEL " + (Subgrid.Tiles.Count + 1), Target = "", IconSource = "" });
            while (Subgrid.Tiles.Count > slots) Subgrid.Tiles.RemoveAt(Subgrid.Tiles.Count - 1);
            // The colour is parsed once per build and given to every tile.
            Color indicator = IndicatorColorSettings.Parse(settings.RunningIndicatorColor);
            for (int i = 0; i < slots; i++) {
                // Each handler captures its own copy of the slot index, since the loop variable
                // keeps changing.
                int index = i;
                GadgetTile control = new GadgetTile(Subgrid.Tiles[i].ToTileModel(), i, tileSize, false, false);
                control.RunningIndicatorColor = indicator;
                // AutoScrollPosition is zero or negative after scrolling, so adding it places
                // tiles relative to the scrolled origin. For example, with 2 columns, slot 5 lands
                // in column 1, row 2.
                control.Location = new Point(grid.AutoScrollPosition.X + (i % Subgrid.Columns) * (tileSize + settings.Gap),
                    grid.AutoScrollPosition.Y + (i / Subgrid.Columns) * (tileSize + settings.Gap));
                control.AllowDrop = true;
                control.DragEnter += delegate(object sender, DragEventArgs e) {
                    string path = LauncherForm.FirstDroppedPath(e.Data);
                    // Icon files show as a copy and any other path as a link; a drop without a
                    // usable path is refused.
                    e.Effect = path == null ? DragDropEffects.None : (LauncherForm.IsIconFile(path) ? DragDropEffects.Copy : DragDropEffects.Link);
                    control.SetDropHighlight(path != null);
                };
                control.DragLeave += delegate { control.SetDropHighlight(false); };
                control.DragDrop += delegate(object sender, DragEventArgs e) {
                    control.SetDropHighlight(false);
                    string path = LauncherForm.FirstDroppedPath(e.Data);
                    if (path == null) return;
                    // The || tries the icon first and tries the target only when the icon call
                    // returns false. Tiles are rebuilt only if one of them reports a change.
                    if (owner.AssignSubgridIcon(Subgrid, index, path) || owner.AssignSubgridTarget(Subgrid, index, path)) BuildTiles();
                };
                control.Click += delegate {
                    // The model is read from the list at click time, and the popup passes itself
                    // along with the clicked control.
                    owner.LaunchSubgridTile(Subgrid.Tiles[index], control, this);
                    // Emptying the recycle bin rebuilds the owner, which has already closed this popup.
                    if (settings.CloseSubgridOnTileClick && !IsDisposed) Close();
                };
                grid.Controls.Add(control);
            }
            grid.ResumeLayout(false);
            // Indicators are refreshed at once, so rebuilt tiles do not wait up to a second for
            // the next tick.
            UpdateRunningIndicators();
        }

        private void UpdateRunningIndicators() {
            // One snapshot of running applications is taken per refresh and checked against each
            // tile's target.
            HashSet<string> running = ShellTools.RunningApplicationKeys();
            foreach (GadgetTile tile in grid.Controls.OfType<GadgetTile>())
                tile.SetApplicationRunning(ShellTools.IsApplicationRunning(tile.Target, running));
        }
    }
}
