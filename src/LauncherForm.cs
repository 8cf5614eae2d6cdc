/*
 * A borderless launcher window that shows a grid of tiles beside a narrow control rail and can be
 * dragged, snapped and docked to screen edges. Settings are loaded once in the constructor,
 * changed in place by drops, clicks and docking, and written back through SettingsStore.Save.
 * Build throws away and recreates every child control from the settings, so it has to run again
 * after anything that changes layout or tile content. Four timers poll the recycle bin, the dock
 * hover state, the virtual desktop and the running applications. When background-only transparency
 * is on, a separate backdrop window sits just behind this one and sends its mouse and drag input
 * back through the internal Handle methods; subgrid popups call the internal Assign and Launch
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickStartGadget {
  internal sealed class LauncherForm : Form {
    /// <summary>
    /// Width of the left control rail. The tile grid starts at this X offset, and the backdrop hit
    /// tests also use it as the height of the gear zone at the top and the close zone at the
    /// bottom.
    /// </summary>
    private const int ControlRailWidth = 28;
    /// <summary>
    /// How far from the work area border, in pixels, the cursor may be and still count as touching
    /// the dock edge in CursorAtDockEdge.
    /// </summary>
    private const int DockTrigger = 2;
    /// <summary>
    /// Pixels of an auto-hidden dock that stay inside the work area. For example, a 300 px wide
    /// Left dock with area.Left 0 hides at X = -297.
    /// </summary>
    private const int DockRevealStrip = 3;

    /// <summary>
    /// Replaced as a whole by Configure and changed in place everywhere else. Most changes are
    /// followed by SettingsStore.Save.
    /// </summary>
    private GadgetSettings settings;
    /// <summary>
    /// Cursor position relative to the window's top-left corner, taken at mouse down, so that
    /// dragging keeps the same grip point.
    /// </summary>
    private Point dragOffset;
    /// <summary>
    /// Height and width worked out by the last Build for the expanded state. ApplyCollapsedState
    /// goes back to expandedWidth when the window expands.
    /// </summary>
    private int expandedHeight;
    private int expandedWidth;
    /// <summary>
    /// When this is non-null, Build, SyncBackdrop and the drop handlers work on this subgrid's
    /// tiles instead of the main tiles.
    /// </summary>
    private SubgridModel activeSubgrid;
    private readonly System.Windows.Forms.Timer recycleBinTimer;
    /// <summary>
    /// Recycle bin state as last seen. It is passed to each tile and decides which icon variant a
    /// dropped icon replaces.
    /// </summary>
    private bool recycleBinFull;
    /// <summary>
    /// Set while code moves the window itself, so that OnLocationChanged and OnSizeChanged do not
    /// run KeepWindowVisible again inside that move.
    /// </summary>
    private bool correctingWindowBounds;
    private SubgridPopupForm subgridPopup;
    /// <summary>
    /// Extra window shown behind this one in background-only mode. It is created, moved and hidden
    /// only through SyncBackdrop and closed through CloseBackdrop.
    /// </summary>
    private DockBackdropForm backdrop;
    private readonly System.Windows.Forms.Timer dockTimer;
    private readonly System.Windows.Forms.Timer virtualDesktopTimer;
    private readonly System.Windows.Forms.Timer runningApplicationTimer;
    /// <summary>
    /// UpdateDockState will not auto-hide before this UTC time. It is pushed forward after startup,
    /// after showing, after a drag ends and after a reveal.
    /// </summary>
    private DateTime dockHoldUntil;
    /// <summary>
    /// True while the docked window is moved mostly off-screen. Location is then not the visible
    /// position, so closing saves the docked position instead.
    /// </summary>
    private bool dockAutoHidden;
    /// <summary>
    /// Set only when a backdrop mouse down starts in the rail's drag zone, so that move and up
    /// events are forwarded only for that one gesture.
    /// </summary>
    private bool backdropMoving;
    /// <summary>
    /// Work area the window was last snapped or docked against. When it is empty, the code uses the
    /// working area of the screen under the window.
    /// </summary>
    private Rectangle dockWorkArea;
    /// <summary>
    /// Used both as TransparencyKey and as the background in background-only mode, so that those
    /// pixels become see-through.
    /// </summary>
    internal static readonly Color TransparencyMask = Color.FromArgb(1, 2, 3);

    /// <summary>
    /// Used by SyncBackdrop to put the backdrop directly behind this window in Z-order with the
    /// same bounds, without activating it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    private const uint SetWindowPosNoActivate = 0x0010;
    private const uint SetWindowPosShowWindow = 0x0040;

    /// <summary>
    /// Order matters here: settings must be loaded before Build, which reads them, and Build must
    /// run before placement, because ResolveInitialLocation needs the Size that Build sets.
    /// </summary>
    public LauncherForm() {
      Text = "QuickStart-Gadget";
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      BackColor = Color.FromArgb(14, 16, 15);
      ForeColor = Color.WhiteSmoke;
      Font = new Font("Segoe UI", 8F);
      StartPosition = FormStartPosition.Manual;

      settings = SettingsStore.Load();
      recycleBinFull = ShellTools.RecycleBinHasItems();
      Build();
      // Uses the saved position if it overlaps any screen, and otherwise a fallback near the
      // top-right of the primary screen.
      Location = ResolveInitialLocation(new Point(settings.Left, settings.Top), Size, Screen.PrimaryScreen.WorkingArea,
        Screen.AllScreens.Select(screen => screen.WorkingArea).ToArray());

      // Runs every 2 s, but only rebuilds when the shown grid has a recycle bin tile and the full
      // or empty state has flipped. A rebuild is costly because Build recreates every tile.
      recycleBinTimer = new System.Windows.Forms.Timer { Interval = 2000 };
      recycleBinTimer.Tick += delegate {
        if (!VisibleHasRecycleBin()) return;
        bool fullNow = ShellTools.RecycleBinHasItems();
        if (fullNow == recycleBinFull) return;
        recycleBinFull = fullNow;
        Build();
      };
      recycleBinTimer.Start();

      dockTimer = new System.Windows.Forms.Timer { Interval = 100 };
      dockTimer.Tick += delegate { UpdateDockState(); };
      dockTimer.Start();
      // A two-second grace period so that an auto-hide dock is not hidden right after startup.
      dockHoldUntil = DateTime.UtcNow.AddSeconds(2);

      // Every 400 ms, when ShowOnAllDesktops is set, moves both this window and the backdrop to
      // the current virtual desktop, so that the two stay together.
      virtualDesktopTimer = new System.Windows.Forms.Timer { Interval = 400 };
      virtualDesktopTimer.Tick += delegate {
        if (!settings.ShowOnAllDesktops) return;
        VirtualDesktopFollower.MoveToCurrentDesktop(Handle);
        if (backdrop != null && !backdrop.IsDisposed) VirtualDesktopFollower.MoveToCurrentDesktop(backdrop.Handle);
      };
      virtualDesktopTimer.Start();

      runningApplicationTimer = new System.Windows.Forms.Timer { Interval = 1000 };
      runningApplicationTimer.Tick += delegate { UpdateRunningIndicators(); };
      runningApplicationTimer.Start();
      // Called once right away so that the indicators are correct before the first tick.
      UpdateRunningIndicators();

      BuildContextMenu();
      FormClosing += delegate {
        recycleBinTimer.Stop();
        dockTimer.Stop();
        virtualDesktopTimer.Stop();
        runningApplicationTimer.Stop();
        runningApplicationTimer.Dispose();
        // A hidden dock's Location is off-screen, so the saved position is the docked one. For
        // example, a Left dock hidden at X = -297 is saved at area.Left.
        Point currentLocation = dockAutoHidden
          ? DockedLocation(
            settings.DockEdge,
            Location,
            Size,
            dockWorkArea.IsEmpty ? Screen.FromRectangle(Bounds).WorkingArea : dockWorkArea
          )
          : Location;
        settings.Left = currentLocation.X;
        settings.Top = currentLocation.Y;
        SettingsStore.Save(settings);
        CloseBackdrop();
      };
    }

    /// <summary>
    /// Sets the position again now that the window is on screen, and turns on TopMost for a moment
    /// to bring it forward. The queued delegate runs after the shown message has been handled: it
    /// restores the position again, turns TopMost off, restarts the dock hold and syncs the
    /// backdrop.
    /// </summary>
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      RestoreVisiblePosition();
      WindowState = FormWindowState.Normal;
      TopMost = true;
      BringToFront();
      Activate();
      BeginInvoke(new Action(delegate {
        RestoreVisiblePosition();
        TopMost = false;
        BringToFront();
        dockHoldUntil = DateTime.UtcNow.AddSeconds(2);
        SyncBackdrop();
      }));
      SyncBackdrop();
    }

    protected override void OnActivated(EventArgs e) {
      base.OnActivated(e);
      // Deferred, so that the backdrop is placed again after activation has finished and stays
      // directly behind this window.
      if (settings.BackgroundOnlyTransparency) BeginInvoke(new Action(SyncBackdrop));
    }

    /// <summary>
    /// Moves from outside are clamped onto a screen, but not a hidden dock, which is meant to be
    /// off-screen. The popup and the backdrop follow every move.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e) {
      base.OnLocationChanged(e);
      if (Visible && !correctingWindowBounds && !dockAutoHidden) KeepWindowVisible();
      if (subgridPopup != null && !subgridPopup.IsDisposed) subgridPopup.RepositionFromOwner();
      SyncBackdrop();
    }
    protected override void OnSizeChanged(EventArgs e) {
      base.OnSizeChanged(e);
      // The accent line's bounds depend on ClientSize, so they must follow every resize.
      PositionAccentLine();
      if (Visible && !correctingWindowBounds && !dockAutoHidden) KeepWindowVisible();
      SyncBackdrop();
    }
    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      SyncBackdrop();
    }

    /// <summary>
    /// Closes the subgrid popup first, because its anchor tile is about to be disposed. The client
    /// width is the grid width, capped at the work area minus the rail and a 16 px margin, but
    /// never less than one tile. For example, 4 columns and 3 rows with tile 96 and gap 8 give 408
    /// by 304, so expandedWidth is 436. A grid larger than the cap scrolls through
    /// AutoScrollMinSize.
    /// </summary>
    private void Build() {
      CloseSubgridPopup();
      bool backgroundOnly = settings.BackgroundOnlyTransparency;
      // In normal mode the whole window is 80% opaque. In background-only mode the window is fully
      // opaque and only the mask-colored background disappears.
      Opacity = backgroundOnly ? 1.0 : 0.8;
      TransparencyKey = backgroundOnly ? TransparencyMask : Color.Empty;
      BackColor = backgroundOnly ? TransparencyMask : Color.FromArgb(14, 16, 15);
      SuspendLayout();
      // Old children are disposed, not just removed, so that their handles and event handlers go
      // with them.
      foreach (Control child in Controls.Cast<Control>().ToArray()) child.Dispose();
      Controls.Clear();

      int columns = activeSubgrid == null ? settings.Columns : activeSubgrid.Columns;
      int rows = activeSubgrid == null ? settings.Rows : activeSubgrid.Rows;
      List<TileModel> visibleTiles = activeSubgrid == null ? settings.Tiles : activeSubgrid.Tiles.Select(tile => tile.ToTileModel()).ToList();
      // Tile size is clamped to 72..128 px. SyncBackdrop uses the same clamp so that the backdrop
      // lines up with the tiles.
      int tile = Math.Max(72, Math.Min(128, settings.TileSize));
      int gridWidth = columns * tile + (columns - 1) * settings.Gap;
      int gridHeight = rows * tile + (rows - 1) * settings.Gap;
      Rectangle area = dockWorkArea.IsEmpty ? Screen.FromRectangle(Bounds).WorkingArea : dockWorkArea;
      int clientWidth = Math.Min(gridWidth, Math.Max(tile, area.Width - ControlRailWidth - 16));
      int clientHeight = Math.Min(gridHeight, Math.Max(tile, area.Height - 16));
      expandedWidth = ControlRailWidth + clientWidth;
      expandedHeight = clientHeight;
      ClientSize = new Size(expandedWidth, expandedHeight);

      Panel controlRail = new Panel {
        Name = "ControlRail", Location = Point.Empty, Size = new Size(ControlRailWidth, expandedHeight),
        BackColor = backgroundOnly ? TransparencyMask : Color.FromArgb(20, 22, 21), Cursor = Cursors.SizeAll
      };
      DockGlyphButton configure = new DockGlyphButton(DockGlyph.Gear, backgroundOnly) {
        Name = "ConfigureButton", Location = Point.Empty, Size = new Size(ControlRailWidth, ControlRailWidth), Cursor = Cursors.Hand
      };
      configure.Click += delegate { Configure(); };
      // Pinned to the bottom of the rail but never above ControlRailWidth, so it cannot cover the
      // gear when the window is only one tile high.
      DockGlyphButton close = new DockGlyphButton(DockGlyph.Close, backgroundOnly) {
        Name = "CloseButton", Location = new Point(0, Math.Max(ControlRailWidth, expandedHeight - ControlRailWidth)),
        Size = new Size(ControlRailWidth, ControlRailWidth), Cursor = Cursors.Hand
      };
      close.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      close.Click += delegate { Close(); };
      controlRail.MouseDown += BeginMove;
      controlRail.MouseMove += MoveWindow;
      controlRail.MouseUp += EndMove;
      controlRail.MouseDoubleClick += ToggleCollapsed;
      controlRail.Controls.Add(configure);
      controlRail.Controls.Add(close);
      Controls.Add(controlRail);

      Panel grid = new Panel {
        Name = "GridPanel", Location = new Point(ControlRailWidth, 0),
        Size = new Size(clientWidth, clientHeight), BackColor = backgroundOnly ? TransparencyMask : Color.FromArgb(14, 16, 15),
        AutoScroll = true
      };
      grid.AutoScrollMinSize = new Size(gridWidth, gridHeight);
      grid.Scroll += delegate { SyncBackdrop(); };
      Controls.Add(grid);

      // Pads the list with placeholder tiles, numbered from 1, or trims it so there are exactly
      // columns*rows entries. For the main grid this list is settings.Tiles itself, so the change
      // goes into the settings. For a subgrid it is a fresh copy.
      int slots = columns * rows;
      while (visibleTiles.Count < slots) visibleTiles.Add(new TileModel { Label = "KACHEL " + (visibleTiles.Count + 1), Target = "", IconSource = "" });
      while (visibleTiles.Count > slots) visibleTiles.RemoveAt(visibleTiles.Count - 1);

      for (int i = 0; i < slots; i++) {
        // A copy of the loop variable, so that each closure keeps its own slot number.
        int index = i;
        // Row-major layout. With 4 columns, slot 5 goes to column 1 and row 1, so both x and y
        // equal tile + gap.
        int x = (i % columns) * (tile + settings.Gap);
        int y = (i / columns) * (tile + settings.Gap);
        GadgetTile control = new GadgetTile(visibleTiles[i], i, tile, recycleBinFull, backgroundOnly);
        control.RunningIndicatorColor = IndicatorColorSettings.Parse(settings.RunningIndicatorColor);
        control.Location = new Point(x, y);
        control.AllowDrop = true;
        control.DragEnter += delegate(object sender, DragEventArgs e) {
          string path = FirstDroppedPath(e.Data);
          // An existing .png or .ico file becomes the tile's icon (Copy). Any other file or folder
          // becomes its target (Link).
          e.Effect = path == null ? DragDropEffects.None : (IsIconFile(path) ? DragDropEffects.Copy : DragDropEffects.Link);
          control.SetDropHighlight(path != null);
        };
        control.DragLeave += delegate { control.SetDropHighlight(false); };
        control.DragDrop += delegate(object sender, DragEventArgs e) {
          control.SetDropHighlight(false);
          string path = FirstDroppedPath(e.Data);
          if (path == null) return;
          if (IsIconFile(path)) AssignDroppedIcon(index, path);
          else AssignDroppedTarget(index, path);
        };
        // Checks in this order: a subgrid (main grid only), the recycle bin, a note, and otherwise
        // a launch. A note is saved only when the viewer returned an edited note.
        control.Click += delegate {
          TileModel item = visibleTiles[index];
          if (activeSubgrid == null && item.Subgrid != null) OpenSubgrid(item.Subgrid, control);
          else if (item.RecycleBin != null) EmptyRecycleBin();
          else if (item.Note != null) { if (ShowNote(item, control, this)) SettingsStore.Save(settings); }
          else ShellTools.Launch(item, settings, this);
        };
        grid.Controls.Add(control);
      }
      // The accent line is created only while ShowDockAccentLine is on; otherwise
      // PositionAccentLine finds nothing to place.
      if (settings.ShowDockAccentLine) {
        DockAccentLineControl accentLine = new DockAccentLineControl(IndicatorColorSettings.Parse(settings.RunningIndicatorColor), settings.DockEdge) { Name = "DockAccentLine" };
        Controls.Add(accentLine);
        PositionAccentLine();
        accentLine.BringToFront();
      }
      // No layout pass here; ApplyCollapsedState then sets visibility and ClientSize for the
      // collapsed setting.
      ResumeLayout(false);
      ApplyCollapsedState();

      PositionAccentLine();
      UpdateRunningIndicators();
      // The size may have changed, so the window is clamped onto its screen again unless it is a
      // hidden dock.
      if (Visible && !dockAutoHidden) KeepWindowVisible();
      Invalidate();
      SyncBackdrop();
    }

    private void PositionAccentLine() {
      DockAccentLineControl line = Controls.Find("DockAccentLine", false).FirstOrDefault() as DockAccentLineControl;
      if (line == null) return;
      line.SetDockEdge(settings.DockEdge);
      line.Bounds = DockAccentLineControl.BoundsForDock(ClientSize, settings.DockEdge);
      line.BringToFront();
    }

    /// <summary>
    /// Asks for the set of running application keys once per call and checks every grid tile
    /// against that one set. The guard stops a late timer tick from touching a disposed form.
    /// </summary>
    private void UpdateRunningIndicators() {
      if (IsDisposed || Disposing) return;
      HashSet<string> running = ShellTools.RunningApplicationKeys();
      foreach (GadgetTile tile in Controls.Find("GridPanel", true)
        .SelectMany(control => control.Controls.OfType<GadgetTile>())) {
        tile.SetApplicationRunning(ShellTools.IsApplicationRunning(tile.Target, running));
      }
    }

    /// <summary>
    /// Uses only the first dropped path, and only if it still exists as a file or directory. It
    /// returns null otherwise, which callers map to DragDropEffects.None.
    /// </summary>
    internal static string FirstDroppedPath(IDataObject data) {
      if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
      string[] paths = data.GetData(DataFormats.FileDrop) as string[];
      if (paths == null || paths.Length == 0) return null;
      string path = paths[0];
      return File.Exists(path) || Directory.Exists(path) ? path : null;
    }

    /// <summary>
    /// True only for existing files with a .png or .ico extension, compared without regard to case.
    /// A directory with such a name fails File.Exists.
    /// </summary>
    internal static bool IsIconFile(string path) {
      if (!File.Exists(path)) return false;
      string extension = Path.GetExtension(path);
      return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".ico", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stores a copy of the icon through StoreIcon and writes the returned value into the tile. For
    /// a recycle bin tile only the variant for the current state is replaced; for example, index 2
    /// while the bin is full gives "recycle-tile03-full". An index out of range returns false
    /// without saving. Success saves the settings, rebuilds the window and rebuilds the menu.
    /// </summary>
    private bool AssignDroppedIcon(int index, string path) {
      if (!IsIconFile(path)) return false;
      if (activeSubgrid == null) {
        if (index < 0 || index >= settings.Tiles.Count) return false;
        TileModel tile = settings.Tiles[index];
        if (tile.RecycleBin != null) {
          string variant = ShellTools.StoreIcon(path, "", "recycle-tile" + (index + 1).ToString("00") + (recycleBinFull ? "-full" : "-empty"));
          if (recycleBinFull) tile.RecycleBin.FullIconSource = variant; else tile.RecycleBin.EmptyIconSource = variant;
        } else {
          tile.IconSource = ShellTools.StoreIcon(path, tile.Target, index);
        }
      } else {
        if (index < 0 || index >= activeSubgrid.Tiles.Count) return false;
        SubgridTileModel tile = activeSubgrid.Tiles[index];
        // When no main tile owns this subgrid, the index is -1 and Math.Max turns it into 1. For
        // example, a subgrid on main index 2 with tile index 0 gives "subgrid03-tile01".
        int subgridIndex = settings.Tiles.FindIndex(item => object.ReferenceEquals(item.Subgrid, activeSubgrid));
        string stem = "subgrid" + Math.Max(1, subgridIndex + 1).ToString("00") + "-tile" + (index + 1).ToString("00");
        if (tile.RecycleBin != null) {
          string variant = ShellTools.StoreIcon(path, "", stem + (recycleBinFull ? "-recycle-full" : "-recycle-empty"));
          if (recycleBinFull) tile.RecycleBin.FullIconSource = variant; else tile.RecycleBin.EmptyIconSource = variant;
        } else {
          tile.IconSource = ShellTools.StoreIcon(path, tile.Target, stem);
        }
      }
      SettingsStore.Save(settings);
      Build();
      BuildContextMenu();
      return true;
    }

    /// <summary>
    /// A dropped target turns the tile into a plain launch tile: it gets a new label and icon, and
    /// any macro, recycle bin or note is cleared. The label is the folder name or the file name
    /// without its extension, or the full path if that name is blank.
    /// </summary>
    private bool AssignDroppedTarget(int index, string path) {
      if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path))) return false;
      // Null means the user cancelled the shortcut prompt, so nothing changes.
      path = ChooseShortcutStorage(path);
      if (path == null) return false;
      string name = Directory.Exists(path) ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path);
      if (string.IsNullOrWhiteSpace(name)) name = path;
      if (activeSubgrid == null) {
        if (index < 0 || index >= settings.Tiles.Count) return false;
        TileModel tile = settings.Tiles[index];
        // Replacing a subgrid needs a Yes from the user; any other answer leaves the tile as it
        // was.
        if (tile.Subgrid != null) {
          DialogResult result = MessageBox.Show(this, Localization.Pick(settings,
            "Diese Kachel enthält ein Untergrid. Soll es durch das abgelegte Ziel ersetzt werden?",
            "This tile contains a subgrid. Replace it with the dropped target?"), "QuickStart-Gadget", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (result != DialogResult.Yes) return false;
          tile.Subgrid = null;
        }
        tile.Target = path;
        tile.Label = name;
        tile.IconSource = ShellTools.StoreIcon("", path, index);
        tile.Macro = null;
        tile.RecycleBin = null;
        tile.Note = null;
      } else {
        if (index < 0 || index >= activeSubgrid.Tiles.Count) return false;
        SubgridTileModel tile = activeSubgrid.Tiles[index];
        tile.Target = path;
        tile.Label = name;
        int subgridIndex = settings.Tiles.FindIndex(item => object.ReferenceEquals(item.Subgrid, activeSubgrid));
        string stem = "subgrid" + Math.Max(1, subgridIndex + 1).ToString("00") + "-tile" + (index + 1).ToString("00");
        tile.IconSource = ShellTools.StoreIcon("", path, stem);
        tile.Macro = null;
        tile.RecycleBin = null;
        tile.Note = null;
      }
      SettingsStore.Save(settings);
      Build();
      BuildContextMenu();
      return true;
    }

    /// <summary>
    /// Only a .lnk whose resolved target is non-blank and different from the shortcut path brings
    /// up the prompt. Every other path is returned unchanged.
    /// </summary>
    private string ChooseShortcutStorage(string path) {
      if (!string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase)) return path;
      string resolved = ShellTools.ResolveShortcut(path);
      if (string.IsNullOrWhiteSpace(resolved) || string.Equals(resolved, path, StringComparison.OrdinalIgnoreCase)) return path;
      DialogResult choice = MessageBox.Show(this, Localization.Pick(settings,
        "Was soll in der Kachel gespeichert werden?\r\n\r\nJA = die Verknüpfung selbst\r\nNEIN = das aufgelöste Ziel\r\nABBRECHEN = nichts ändern\r\n\r\nHinweis: Beim aufgelösten Ziel werden Verknüpfungsparameter nicht übernommen.\r\n\r\nZiel: " + resolved,
        "What should be stored in the tile?\r\n\r\nYES = the shortcut itself\r\nNO = the resolved target\r\nCANCEL = do not change anything\r\n\r\nNote: Shortcut arguments are not retained for the resolved target.\r\n\r\nTarget: " + resolved),
        Localization.Pick(settings, "Verknüpfung ablegen", "Drop shortcut"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      return ShortcutChoiceResult(path, resolved, choice);
    }

    /// <summary>
    /// Cancel gives null, Yes keeps the shortcut path, and any other answer gives the resolved
    /// target.
    /// </summary>
    private static string ShortcutChoiceResult(string shortcut, string resolved, DialogResult choice) {
      if (choice == DialogResult.Cancel) return null;
      return choice == DialogResult.Yes ? shortcut : resolved;
    }

    /// <summary>
    /// Looks only at the grid currently shown, so the recycle bin timer does no shell query when no
    /// recycle bin tile is visible.
    /// </summary>
    private bool VisibleHasRecycleBin() {
      if (activeSubgrid != null) return activeSubgrid.Tiles.Any(tile => tile.RecycleBin != null);
      return settings.Tiles.Any(tile => tile.RecycleBin != null);
    }

    /// <summary>
    /// Stops with a message if the bin is already empty, if the user declines, or if emptying
    /// fails. Only on success is the flag cleared and the grid rebuilt, so that recycle bin tiles
    /// switch to their empty icon.
    /// </summary>
    private void EmptyRecycleBin() {
      if (!ShellTools.RecycleBinHasItems()) {
        MessageBox.Show(this, Localization.Pick(settings, "Der Papierkorb ist bereits leer.", "The recycle bin is already empty."), "QuickStart-Gadget", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      DialogResult confirm = MessageBox.Show(this, Localization.Pick(settings, "Papierkorb endgültig leeren?", "Permanently empty the recycle bin?"), "QuickStart-Gadget", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
      if (confirm != DialogResult.Yes) return;
      if (!ShellTools.EmptyRecycleBin(this)) {
        MessageBox.Show(this, Localization.Pick(settings, "Der Papierkorb konnte nicht geleert werden.", "The recycle bin could not be emptied."), "QuickStart-Gadget", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      recycleBinFull = false;
      Build();
    }

    /// <summary>
    /// The editor works on a clone, so Cancel leaves the current settings alone. On OK the result
    /// replaces them, the view goes back to the main grid and the current window position is kept.
    /// </summary>
    private void Configure() {
      CloseSubgridPopup();
      using (EditorForm editor = new EditorForm(settings.Clone())) {
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        settings = editor.Result;
        activeSubgrid = null;
        settings.Left = Left;
        settings.Top = Top;
        SettingsStore.Save(settings);
        Build();
        BuildContextMenu();
      }
    }

    /// <summary>
    /// A new menu is built each time, because its items depend on Collapsed and on activeSubgrid.
    /// The old menu is disposed only after the new one is attached to both windows.
    /// </summary>
    private void BuildContextMenu() {
      ContextMenuStrip oldMenu = ContextMenuStrip;
      ContextMenuStrip menu = new ContextMenuStrip();
      if (activeSubgrid != null) menu.Items.Add(Localization.Pick(settings, "Zurück zum Hauptgrid", "Back to main grid"), null, delegate { BackToMain(); });
      menu.Items.Add(settings.Collapsed ? Localization.Pick(settings, "Ausklappen", "Expand") : Localization.Pick(settings, "Einklappen", "Collapse"), null, delegate { ToggleCollapsed(this, null); });
      menu.Items.Add(Localization.Pick(settings, "Konfigurieren ...", "Configure ..."), null, delegate { Configure(); });
      menu.Items.Add(Localization.Pick(settings, "Beenden", "Exit"), null, delegate { Close(); });
      ContextMenuStrip = menu;
      if (backdrop != null && !backdrop.IsDisposed) backdrop.ContextMenuStrip = menu;
      if (oldMenu != null) oldMenu.Dispose();
    }

    private void OpenSubgrid(SubgridModel subgrid) {
      GadgetTile tile = Controls.Find("GridPanel", true)
        .SelectMany(control => control.Controls.OfType<GadgetTile>())
        .FirstOrDefault(item => settings.Tiles.Any(parent => object.ReferenceEquals(parent.Subgrid, subgrid)));
      OpenSubgrid(subgrid, tile);
    }

    /// <summary>
    /// Clicking the tile whose popup is already open closes that popup. With no anchor, a
    /// tile-sized rectangle at the window's location is used.
    /// </summary>
    private void OpenSubgrid(SubgridModel subgrid, Control anchor) {
      if (subgrid == null) return;
      if (subgridPopup != null && !subgridPopup.IsDisposed && object.ReferenceEquals(subgridPopup.Subgrid, subgrid)) {
        CloseSubgridPopup();
        return;
      }
      CloseSubgridPopup();
      Rectangle anchorBounds = anchor == null
        ? new Rectangle(Location, new Size(settings.TileSize, settings.TileSize))
        : anchor.RectangleToScreen(anchor.ClientRectangle);
      SubgridPopupForm openedPopup = new SubgridPopupForm(this, settings, subgrid, anchorBounds);
      subgridPopup = openedPopup;
      // Clears the field only if it still points to this popup, so that closing an older popup
      // does not lose track of a newer one.
      openedPopup.FormClosed += delegate {
        if (object.ReferenceEquals(subgridPopup, openedPopup)) subgridPopup = null;
      };
      openedPopup.Show(this);
    }

    private void BackToMain() {
      CloseSubgridPopup();
    }

    /// <summary>
    /// The field is cleared before Close, so any code that runs during closing already sees no open
    /// popup.
    /// </summary>
    private void CloseSubgridPopup() {
      SubgridPopupForm previous = subgridPopup;
      subgridPopup = null;
      if (previous != null && !previous.IsDisposed) previous.Close();
    }

    /// <summary>
    /// Called from a subgrid popup. It reads the recycle bin state fresh and saves without
    /// rebuilding, because the popup, not this grid, shows these tiles.
    /// </summary>
    internal bool AssignSubgridIcon(SubgridModel subgrid, int index, string path) {
      if (!IsIconFile(path) || subgrid == null || index < 0 || index >= subgrid.Tiles.Count) return false;
      SubgridTileModel tile = subgrid.Tiles[index];
      int subgridIndex = settings.Tiles.FindIndex(item => object.ReferenceEquals(item.Subgrid, subgrid));
      string stem = "subgrid" + Math.Max(1, subgridIndex + 1).ToString("00") + "-tile" + (index + 1).ToString("00");
      if (tile.RecycleBin != null) {
        bool full = ShellTools.RecycleBinHasItems();
        string variant = ShellTools.StoreIcon(path, "", stem + (full ? "-recycle-full" : "-recycle-empty"));
        if (full) tile.RecycleBin.FullIconSource = variant; else tile.RecycleBin.EmptyIconSource = variant;
      }
      else tile.IconSource = ShellTools.StoreIcon(path, tile.Target, stem);
      SettingsStore.Save(settings);
      return true;
    }

    /// <summary>
    /// Same steps as the subgrid branch of AssignDroppedTarget for a given subgrid, without the
    /// subgrid confirmation and without a rebuild.
    /// </summary>
    internal bool AssignSubgridTarget(SubgridModel subgrid, int index, string path) {
      if (subgrid == null || index < 0 || index >= subgrid.Tiles.Count || string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path))) return false;
      path = ChooseShortcutStorage(path);
      if (path == null) return false;
      SubgridTileModel tile = subgrid.Tiles[index];
      tile.Target = path;
      tile.Label = Directory.Exists(path) ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path);
      if (string.IsNullOrWhiteSpace(tile.Label)) tile.Label = path;
      int subgridIndex = settings.Tiles.FindIndex(item => object.ReferenceEquals(item.Subgrid, subgrid));
      string stem = "subgrid" + Math.Max(1, subgridIndex + 1).ToString("00") + "-tile" + (index + 1).ToString("00");
      tile.IconSource = ShellTools.StoreIcon("", path, stem);
      tile.Macro = null;
      tile.RecycleBin = null;
      tile.Note = null;
      SettingsStore.Save(settings);
      return true;
    }

    /// <summary>
    /// Works on a TileModel copy. When the note viewer returns an edit, the edited note is cloned
    /// back into the subgrid tile before saving.
    /// </summary>
    internal void LaunchSubgridTile(SubgridTileModel tile, Control anchor, IWin32Window owner) {
      if (tile == null) return;
      TileModel model = tile.ToTileModel();
      if (model.RecycleBin != null) EmptyRecycleBin();
      else if (model.Note != null) { if (ShowNote(model, anchor, owner)) { tile.Note = model.Note == null ? null : model.Note.Clone(); SettingsStore.Save(settings); } }
      else ShellTools.Launch(model, settings, owner);
    }

    /// <summary>
    /// Opens the note viewer as a modal dialog anchored at the tile's screen rectangle. It returns
    /// true only for OK with a non-null Result, and stores a clone of that result in tile.Note.
    /// </summary>
    private bool ShowNote(TileModel tile, Control anchor, IWin32Window owner) {
      Rectangle anchorBounds = anchor == null
        ? new Rectangle(Location, new Size(settings.TileSize, settings.TileSize))
        : anchor.RectangleToScreen(anchor.ClientRectangle);
      using (NoteViewerForm viewer = new NoteViewerForm(tile, settings, anchorBounds)) {
        if (viewer.ShowDialog(owner) != DialogResult.OK || viewer.Result == null) return false;
        tile.Note = viewer.Result.Clone();
        return true;
      }
    }

    internal void ConfigureFromSubgrid() {
      Configure();
    }

    /// <summary>
    /// Has the MouseEventHandler signature for the rail double-click; the menu and the backdrop
    /// pass null.
    /// </summary>
    private void ToggleCollapsed(object sender, MouseEventArgs e) {
      settings.Collapsed = !settings.Collapsed;
      ApplyCollapsedState();
      SettingsStore.Save(settings);
      BuildContextMenu();
    }

    /// <summary>
    /// Collapsed leaves only the rail visible and shrinks the width to ControlRailWidth; the height
    /// stays the same, so the rail buttons do not move.
    /// </summary>
    private void ApplyCollapsedState() {
      foreach (Control child in Controls) child.Visible = child.Name == "ControlRail" || !settings.Collapsed;
      ClientSize = new Size(settings.Collapsed ? ControlRailWidth : expandedWidth, expandedHeight);
      if (Visible && !dockAutoHidden) KeepWindowVisible();
      SyncBackdrop();
    }

    private void BeginMove(object sender, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) return;
      // Both values are in screen coordinates, matching Left and Top.
      dragOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
    }

    /// <summary>
    /// Any drag ends docking. The target screen is the one under the cursor if the window fits
    /// there, then the primary screen, then any screen it fits on, and otherwise the pointed
    /// screen.
    /// </summary>
    private void MoveWindow(object sender, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) return;
      dockAutoHidden = false;
      settings.DockEdge = "None";
      Point cursor = Cursor.Position;
      Point desired = new Point(cursor.X - dragOffset.X, Cursor.Position.Y - dragOffset.Y);
      Screen screen = PickScreenForWindow(Cursor.Position, Size);
      Location = ClampLocationToWorkingArea(desired, Size, screen.WorkingArea);
    }

    private void EndMove(object sender, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) return;
      // Snaps if any window edge is within 42 px of the matching work area edge.
      SnapToNearestEdge(Screen.FromPoint(Cursor.Position).WorkingArea, 42);
      settings.Left = Left;
      settings.Top = Top;
      PositionAccentLine();
      SettingsStore.Save(settings);
      dockHoldUntil = DateTime.UtcNow.AddSeconds(2);
    }

    private void SnapToNearestEdge(Rectangle area, int threshold) {
      // The distances are in the order Left, Right, Top, Bottom. IndexOf takes the first minimum,
      // so ties go in that order; Left 10 and Top 10 dock Left.
      int[] distances = new int[] { Math.Abs(Left - area.Left), Math.Abs(Right - area.Right), Math.Abs(Top - area.Top), Math.Abs(Bottom - area.Bottom) };
      int nearest = distances.Min();
      if (nearest > threshold) {
        settings.DockEdge = "None";
        return;
      }
      int index = Array.IndexOf(distances, nearest);
      settings.DockEdge = index == 2 ? "Top" : (index == 1 ? "Right" : (index == 0 ? "Left" : "Bottom"));
      dockWorkArea = area;
      Location = DockedLocation(settings.DockEdge, Location, Size, area);
    }

    /// <summary>
    /// Runs every 100 ms for docked windows only. With auto-hide off, a hidden dock is revealed.
    /// With it on, the window is hidden only when it is not already hidden, the hold time has
    /// passed, the cursor is over neither the window nor the popup, and the form does not have
    /// focus.
    /// </summary>
    private void UpdateDockState() {
      if (string.IsNullOrEmpty(settings.DockEdge) || settings.DockEdge == "None") return;
      if (!Visible || WindowState != FormWindowState.Normal) return;
      Rectangle area = dockWorkArea.IsEmpty ? Screen.FromRectangle(Bounds).WorkingArea : dockWorkArea;
      if (!settings.DockAutoHide) {
        if (dockAutoHidden) RevealDock(area);
        return;
      }
      // While hidden, the whole work area span along the edge counts as the trigger zone; while
      // shown, only the window's own span counts.
      bool touchingConfiguredEdge = CursorAtDockEdge(
        Cursor.Position,
        area,
        settings.DockEdge,
        dockAutoHidden ? area : Bounds
      );
      if (touchingConfiguredEdge) {
        RevealDock(area);
        return;
      }
      bool inside = Bounds.Contains(Cursor.Position) || ContainsFocus || (subgridPopup != null && !subgridPopup.IsDisposed && subgridPopup.Bounds.Contains(Cursor.Position));
      if (dockAutoHidden || DateTime.UtcNow < dockHoldUntil || inside) return;
      HideDock(area);
    }

    private Rectangle HiddenSpan(Rectangle area) {
      return new Rectangle(DockedLocation(settings.DockEdge, Location, Size, area), Size);
    }

    /// <summary>
    /// Moves back to the docked position and stays on top. The 900 ms hold stops it from hiding
    /// again right away.
    /// </summary>
    private void RevealDock(Rectangle area) {
      Point shown = DockedLocation(settings.DockEdge, Location, Size, area);
      correctingWindowBounds = true;
      try { Location = shown; }
      finally { correctingWindowBounds = false; }
      dockAutoHidden = false;
      TopMost = true;
      BringToFront();
      dockHoldUntil = DateTime.UtcNow.AddMilliseconds(900);
      SyncBackdrop();
    }

    /// <summary>
    /// Closes the popup first, because it is positioned from this window. For example, a Bottom
    /// dock with area.Bottom 1040 hides at Y = 1037.
    /// </summary>
    private void HideDock(Rectangle area) {
      CloseSubgridPopup();
      Point hidden = DockedLocation(settings.DockEdge, Location, Size, area);
      if (settings.DockEdge == "Left") hidden.X = area.Left - Width + DockRevealStrip;
      else if (settings.DockEdge == "Right") hidden.X = area.Right - DockRevealStrip;
      else if (settings.DockEdge == "Top") hidden.Y = area.Top - Height + DockRevealStrip;
      else if (settings.DockEdge == "Bottom") hidden.Y = area.Bottom - DockRevealStrip;
      correctingWindowBounds = true;
      // Set before the move so that OnLocationChanged does not clamp the off-screen position back
      // onto the screen.
      dockAutoHidden = true;
      TopMost = false;
      try { Location = hidden; }
      finally { correctingWindowBounds = false; }
      SyncBackdrop();
    }

    /// <summary>
    /// The cursor must be within the trigger depth of the chosen edge and inside dockBounds along
    /// that edge. Any other edge value returns false.
    /// </summary>
    internal static bool CursorAtDockEdge(Point cursor, Rectangle area, string edge, Rectangle dockBounds) {
      if (edge == "Left") return cursor.X <= area.Left + DockTrigger && cursor.Y >= dockBounds.Top && cursor.Y < dockBounds.Bottom;
      // Right and Bottom are exclusive, hence the -1. With a DockTrigger of 2 the trigger is 3 px
      // deep on every edge.
      if (edge == "Right") return cursor.X >= area.Right - 1 - DockTrigger && cursor.Y >= dockBounds.Top && cursor.Y < dockBounds.Bottom;
      if (edge == "Top") return cursor.Y <= area.Top + DockTrigger && cursor.X >= dockBounds.Left && cursor.X < dockBounds.Right;
      return edge == "Bottom" && cursor.Y >= area.Bottom - 1 - DockTrigger && cursor.X >= dockBounds.Left && cursor.X < dockBounds.Right;
    }

    /// <summary>
    /// Clamps first and then fixes only the coordinate for the chosen edge. For example, Right with
    /// area.Right 1920 and width 436 gives X = 1484, and "None" just returns the clamped point.
    /// </summary>
    internal static Point DockedLocation(string edge, Point desired, Size size, Rectangle area) {
      Point clamped = ClampLocationToWorkingArea(desired, size, area);
      if (edge == "Left") clamped.X = area.Left;
      else if (edge == "Right") clamped.X = area.Right - size.Width;
      else if (edge == "Top") clamped.Y = area.Top;
      else if (edge == "Bottom") clamped.Y = area.Bottom - size.Height;
      return clamped;
    }

    internal static Size GridCapacity(Rectangle area, int tileSize, int gap) {
      int step = Math.Max(1, tileSize + gap);
      // The gap is added once because n tiles need only n-1 gaps. For example, width 1000 with
      // tile 96 and gap 8 gives (1000-28+8)/104 = 9 columns. Both counts are kept within 1..64.
      int columns = Math.Max(1, (area.Width - ControlRailWidth + gap) / step);
      int rows = Math.Max(1, (area.Height + gap) / step);
      return new Size(Math.Min(64, columns), Math.Min(64, rows));
    }

    private void KeepWindowVisible() {
      Rectangle currentBounds = new Rectangle(Location, Size);
      // Picks the screen with the largest overlap, or the primary screen if the window overlaps
      // none.
      Screen target = Screen.AllScreens
        .OrderByDescending(item => IntersectionArea(currentBounds, item.WorkingArea))
        .FirstOrDefault(item => IntersectionArea(currentBounds, item.WorkingArea) > 0)
        ?? Screen.PrimaryScreen;
      Point clamped = ClampLocationToWorkingArea(Location, Size, target.WorkingArea);
      if (clamped == Location) return;
      correctingWindowBounds = true;
      try { Location = clamped; }
      finally { correctingWindowBounds = false; }
    }

    /// <summary>
    /// Works out the saved position again, docks it if a dock edge is set, then saves the result so
    /// the settings match what is on screen.
    /// </summary>
    private void RestoreVisiblePosition() {
      Point resolved = ResolveInitialLocation(new Point(settings.Left, settings.Top), Size, Screen.PrimaryScreen.WorkingArea,
        Screen.AllScreens.Select(screen => screen.WorkingArea).ToArray());
      correctingWindowBounds = true;
      try { Location = resolved; }
      finally { correctingWindowBounds = false; }
      // Also sets dockWorkArea, so that later dock checks use the screen the window was restored
      // on.
      if (!string.IsNullOrEmpty(settings.DockEdge) && settings.DockEdge != "None") {
        dockWorkArea = Screen.FromRectangle(new Rectangle(Location, Size)).WorkingArea;
        Location = DockedLocation(settings.DockEdge, Location, Size, dockWorkArea);
      }
      settings.Left = Left;
      settings.Top = Top;
      SettingsStore.Save(settings);
    }

    /// <summary>
    /// Chooses a screen the window fits on fully, which keeps the clamp from falling back to the
    /// area's left or top edge.
    /// </summary>
    private static Screen PickScreenForWindow(Point anchor, Size size) {
      Screen pointed = Screen.FromPoint(anchor);
      if (FitsInside(size, pointed.WorkingArea)) return pointed;
      Screen primary = Screen.PrimaryScreen;
      if (FitsInside(size, primary.WorkingArea)) return primary;
      Screen fitting = Screen.AllScreens.FirstOrDefault(screen => FitsInside(size, screen.WorkingArea));
      return fitting ?? pointed;
    }

    private static bool FitsInside(Size size, Rectangle area) {
      return size.Width <= area.Width && size.Height <= area.Height;
    }

    /// <summary>
    /// Keeps the backdrop matched to this window: it exists only in background-only mode, is hidden
    /// while this window is invisible or not in Normal state, and is otherwise given the grid
    /// geometry, the collapsed state and the scroll offset. It then gets the same bounds and sits
    /// right behind this window.
    /// </summary>
    private void SyncBackdrop() {
      if (!settings.BackgroundOnlyTransparency) {
        CloseBackdrop();
        return;
      }
      if (!Visible || WindowState != FormWindowState.Normal) {
        if (backdrop != null && !backdrop.IsDisposed) backdrop.Hide();
        return;
      }
      if (backdrop == null || backdrop.IsDisposed) {
        backdrop = new DockBackdropForm(this);
        backdrop.ContextMenuStrip = ContextMenuStrip;
      }
      // These values must match Build's own calculations, including the 72..128 clamp, or the
      // backdrop drawing will not line up with the tiles.
      int columns = activeSubgrid == null ? settings.Columns : activeSubgrid.Columns;
      int rows = activeSubgrid == null ? settings.Rows : activeSubgrid.Rows;
      int tile = Math.Max(72, Math.Min(128, settings.TileSize));
      Panel grid = Controls.Find("GridPanel", true).FirstOrDefault() as Panel;
      Point scrollPosition = grid == null ? Point.Empty : grid.AutoScrollPosition;
      backdrop.UpdateLayout(
        Size,
        ControlRailWidth,
        tile,
        settings.Gap,
        columns,
        rows,
        settings.Collapsed,
        scrollPosition
      );
      backdrop.Bounds = Bounds;
      backdrop.TopMost = TopMost;
      if (!backdrop.Visible) backdrop.Show();
      // Passing this window as insertAfter puts the backdrop directly below it in Z-order.
      SetWindowPos(backdrop.Handle, Handle, Left, Top, Width, Height, SetWindowPosNoActivate | SetWindowPosShowWindow);
    }

    /// <summary>
    /// Clears the field before Close, as CloseSubgridPopup does.
    /// </summary>
    private void CloseBackdrop() {
      DockBackdropForm previous = backdrop;
      backdrop = null;
      if (previous != null && !previous.IsDisposed) previous.Close();
    }

    private GadgetTile TileAtBackdropPoint(Point point) {
      Panel grid = Controls.Find("GridPanel", true).FirstOrDefault() as Panel;
      if (grid == null || !grid.Visible) return null;
      // The backdrop has the same bounds as this form, so a backdrop point is a form client point;
      // subtracting the grid's offset gives grid coordinates.
      Point local = new Point(point.X - grid.Left, point.Y - grid.Top);
      return grid.GetChildAtPoint(local, GetChildAtPointSkip.Invisible) as GadgetTile;
    }

    internal int BackdropTileIndex(Point point) {
      GadgetTile tile = TileAtBackdropPoint(point);
      return tile == null ? -1 : tile.TileIndex;
    }

    /// <summary>
    /// Only the middle of the rail, between the gear zone and the close zone, starts a drag.
    /// </summary>
    internal void HandleBackdropMouseDown(MouseEventArgs e) {
      if (e.Button != MouseButtons.Left || e.X >= ControlRailWidth ||
          e.Y < ControlRailWidth || e.Y >= Height - ControlRailWidth) return;
      backdropMoving = true;
      BeginMove(this, e);
    }
    /// <summary>
    /// Forwards moves only during a drag that began on the backdrop and only while the left button
    /// is held.
    /// </summary>
    internal void HandleBackdropMouseMove(MouseEventArgs e) {
      if (backdropMoving && e.Button == MouseButtons.Left) MoveWindow(this, e);
    }
    internal void HandleBackdropMouseUp(MouseEventArgs e) {
      if (!backdropMoving) return;
      backdropMoving = false;
      EndMove(this, e);
    }

    /// <summary>
    /// The rail zones match the real buttons: the top square opens Configure and the bottom square
    /// closes the window. Outside the rail the click goes to the tile under the point.
    /// </summary>
    internal void HandleBackdropClick(Point point) {
      if (point.X < ControlRailWidth) {
        if (point.Y < ControlRailWidth) Configure();
        else if (point.Y >= Height - ControlRailWidth) Close();
        return;
      }
      GadgetTile tile = TileAtBackdropPoint(point);
      if (tile != null) tile.PerformTileClick();
    }

    /// <summary>
    /// Only the rail's drag zone toggles the collapsed state, as a double-click on the real rail
    /// does.
    /// </summary>
    internal void HandleBackdropDoubleClick(Point point) {
      if (point.X < ControlRailWidth && point.Y >= ControlRailWidth && point.Y < Height - ControlRailWidth)
        ToggleCollapsed(this, null);
    }

    /// <summary>
    /// Handles both hover and drop. It sets the effect each time and changes a tile only when drop
    /// is true.
    /// </summary>
    internal void HandleBackdropDrag(Point point, DragEventArgs e, bool drop) {
      GadgetTile tile = TileAtBackdropPoint(point);
      // No path is read when no tile is under the point, so the effect becomes None.
      string path = tile == null ? null : FirstDroppedPath(e.Data);
      if (path == null) { e.Effect = DragDropEffects.None; return; }
      e.Effect = IsIconFile(path) ? DragDropEffects.Copy : DragDropEffects.Link;
      if (!drop) return;
      if (IsIconFile(path)) AssignDroppedIcon(tile.TileIndex, path);
      else AssignDroppedTarget(tile.TileIndex, path);
    }

    /// <summary>
    /// Keeps the window inside the area. A window larger than the area is aligned to the left or
    /// top edge. For example, area 0..1920, width 436 and desired X 1800 give maxX 1484, so X =
    /// 1484.
    /// </summary>
    internal static Point ClampLocationToWorkingArea(Point desired, Size size, Rectangle area) {
      int maxX = area.Right - size.Width;
      int maxY = area.Bottom - size.Height;
      int x = size.Width <= area.Width ? Math.Max(area.Left, Math.Min(desired.X, maxX)) : area.Left;
      int y = size.Height <= area.Height ? Math.Max(area.Top, Math.Min(desired.Y, maxY)) : area.Top;
      return new Point(x, y);
    }

    /// <summary>
    /// A saved (-1, -1) means no saved position. Otherwise the position is clamped into the area it
    /// overlaps most.
    /// </summary>
    internal static Point ResolveInitialLocation(Point saved, Size size, Rectangle primaryArea, Rectangle[] allAreas) {
      Rectangle restored = new Rectangle(saved, size);
      Rectangle target = Rectangle.Empty;
      int bestOverlap = 0;
      if (!(saved.X == -1 && saved.Y == -1) && allAreas != null) {
        foreach (Rectangle area in allAreas) {
          int overlap = IntersectionArea(restored, area);
          if (overlap > bestOverlap) { bestOverlap = overlap; target = area; }
        }
      }
      if (bestOverlap > 0) return ClampLocationToWorkingArea(saved, size, target);
      // The fallback is 24 px from the right and 48 px below the top of the primary area. For
      // example, 0,0,1920,1040 with width 436 gives (1460, 48).
      Point fallback = new Point(primaryArea.Right - size.Width - 24, primaryArea.Top + 48);
      return ClampLocationToWorkingArea(fallback, size, primaryArea);
    }

    /// <summary>
    /// Returns 0 when the rectangles only touch or do not meet, so they never count as overlapping.
    /// </summary>
    private static int IntersectionArea(Rectangle first, Rectangle second) {
      Rectangle intersection = Rectangle.Intersect(first, second);
      return intersection.Width > 0 && intersection.Height > 0 ? intersection.Width * intersection.Height : 0;
    }

  }
}
