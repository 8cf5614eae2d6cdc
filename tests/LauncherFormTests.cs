/*
 * xUnit tests that open the launcher panel on saved settings and work its tiles, popup and
 * backdrop. They call protected click and drop handlers by reflection, with real files under a
 * per-test temporary folder. Launches use real processes and shell scripts, and the tests wait for
 * their effects. The macro test reroutes the process's standard error to a file through libc, then
 * reads the key events logged there. The recycle-bin test points XDG_DATA_HOME at the temporary
 * folder, so the trash being emptied is the test's own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace QuickStartGadget {
    public class LauncherFormTests : BaseFolderTest {
        /// <summary>
        /// The GUID gives each test instance its own folder, which Dispose deletes with its
        /// contents after the base class has cleaned up.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "qsg-panel-" + Guid.NewGuid().ToString("N"));
        public LauncherFormTests() { Directory.CreateDirectory(temp); }

        public override void Dispose() {
            base.Dispose();
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Saves a 3 x 1 grid with the given tiles (blank ones padded) and opens the panel on it.
        /// </summary>
        private List<GadgetTile> Open(params TileModel[] tiles) {
            GadgetSettings settings = GadgetSettings.CreateDefault();
            settings.Columns = 3;
            settings.Rows = 1;
            settings.Language = "en";
            settings.Tiles = tiles.ToList();
            OpenPanel(settings);
            return Tiles();
        }

        /// <summary>
        /// The grid panel is searched recursively, and its tiles are read in control order, so the
        /// list index matches the slot.
        /// </summary>
        private List<GadgetTile> Tiles() { return form.Controls.Find("GridPanel", true)[0].Controls.OfType<GadgetTile>().ToList(); }

        [Fact]
        public void PanelBuildsItsTilesFromTheSavedIni() {
            // Two tiles are given for three slots, so the third is padded with an empty target.
            List<GadgetTile> tiles = Open(Tile("HOME", temp), Tile("LS", "/bin/ls"));
            Assert.Equal("QuickStart-Gadget", form.Text);
            Assert.Equal(new[] { temp, "/bin/ls", "" }, tiles.Select(tile => tile.Target));
            Assert.Equal(new[] { 0, 1, 2 }, tiles.Select(tile => tile.TileIndex));
            // The control rail is expected to hold two glyph buttons.
            Assert.Equal(2, form.Controls.Find("ControlRail", false)[0].Controls.OfType<DockGlyphButton>().Count());
        }

        [Fact]
        public void LaunchStartsARealTargetAndRefusesAMissingOne() {
            string marker = Path.Combine(temp, "started");
            string script = Path.Combine(temp, "start.sh");
            // The script only creates a marker file, so the test can see that the launch really
            // ran.
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            List<GadgetTile> tiles = Open(Tile("RUN", script), Tile("GONE", Path.Combine(temp, "missing")), Tile("BLANK", ""));
            // A valid target launches without any dialog, while a missing target and a blank
            // target each produce exactly one dialog.
            Assert.Empty(AnswerDialogs(DialogResult.OK, tiles[0].PerformTileClick));
            Assert.True(WaitFor(() => File.Exists(marker)));
            Assert.Single(AnswerDialogs(DialogResult.OK, tiles[1].PerformTileClick));
            Assert.Single(AnswerDialogs(DialogResult.OK, tiles[2].PerformTileClick));
        }
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int target);
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>
        /// Runs action with standard error (where the SendInput stand-in writes) sent to a file,
        /// until count lines have come; returns them.
        /// </summary>
        private string[] StandardErrorLines(Action action, int count) {
            string file = Path.Combine(temp, "stderr.txt");
            // The original standard error is duplicated first, so it can be restored afterwards.
            // The file's descriptor is closed once it has been copied onto 2.
            int saved = dup(2), redirected = open(file, 0x41 | 0x200, 420);
            dup2(redirected, 2);
            close(redirected);
            try {
                action();
                // The wait's result is not checked, so the lines that have arrived by then are
                // returned even if fewer than count came in.
                WaitFor(() => File.ReadAllLines(file).Length >= count);
            } finally { dup2(saved, 2); close(saved); }
            return File.ReadAllLines(file);
        }

        [Fact]
        public void MacroTileSendsItsScriptAsKeyEvents() {
            TileModel macro = Tile("MACRO", "");
            macro.Macro = new KeyboardMacroModel { StartDelayMs = 300, Script = "a{CTRL+shift+T}{F5}{NOPE}" };
            List<GadgetTile> tiles = Open(macro);
            DateTime clicked = DateTime.UtcNow;
            // The script has 1 typed character, 3 held keys, 1 named key and the 6 characters of
            // {NOPE}. Each event is one down line and one up line, so 10 + 4 × 2 = 18 lines.
            string[] lines = StandardErrorLines(tiles[0].PerformTileClick, 18);
            // The click must not finish before the macro's 300 ms start delay has passed.
            Assert.True(DateTime.UtcNow - clicked >= TimeSpan.FromMilliseconds(300));
            string typed = "vk=0 scan={0} {1} unicode=yes", key = "vk={0} scan=0 {1} unicode=no";
            // Held keys go down in the order written and come up in reverse.
            Assert.Equal(new[] {
                string.Format(typed, 97, "down"), string.Format(typed, 97, "up"),
                string.Format(key, 17, "down"), string.Format(key, 16, "down"), string.Format(key, 84, "down"),
                string.Format(key, 84, "up"), string.Format(key, 16, "up"), string.Format(key, 17, "up"),
                string.Format(key, 116, "down"), string.Format(key, 116, "up") }, lines.Take(10).Select(line => line.Replace("SendInput ", "")));
            // An unknown name is typed as it stands.
            Assert.Equal("{NOPE}", new string(lines.Skip(10).Where((line, i) => i % 2 == 0).Select(line => (char)int.Parse(line.Split(' ')[2].Substring(5))).ToArray()));
        }

        [Fact]
        public void RecycleBinTileAsksThenEmptiesTheTrash() {
            string trash = Path.Combine(temp, "Trash");
            // A folder in files with a matching entry in info gives the trash one item.
            Directory.CreateDirectory(Path.Combine(trash, "files", "folder"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            File.WriteAllText(Path.Combine(trash, "files", "folder", "a.txt"), "a");
            File.WriteAllText(Path.Combine(trash, "info", "folder.trashinfo"), "[Trash Info]");
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            try {
                TileModel bin = Tile("BIN", "");
                bin.RecycleBin = RecycleBinModel.CreateDefault();
                List<GadgetTile> tiles = Open(bin);
                Assert.True(ShellTools.RecycleBinHasItems());
                // Answering No leaves the folder in the trash.
                Assert.Single(AnswerDialogs(DialogResult.No, Tiles()[0].PerformTileClick));
                Assert.True(Directory.Exists(Path.Combine(trash, "files", "folder")));
                // Each click fetches the tiles fresh through Tiles(), so it goes to the grid's
                // current controls.
                Assert.Single(AnswerDialogs(DialogResult.Yes, Tiles()[0].PerformTileClick));
                // After a Yes, both the files folder and the info folder are empty.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
                Assert.False(ShellTools.RecycleBinHasItems());
                // Already empty: one message, nothing asked.
                Assert.Single(AnswerDialogs(DialogResult.Yes, Tiles()[0].PerformTileClick));
            } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
        }

        /// <summary>
        /// Builds two slots: the first holds a 2 × 2 subgrid with one filled tile, and the second
        /// is empty, to receive drops in the backdrop test.
        /// </summary>
        private static GadgetSettings WithSubPanel(bool backgroundOnly) {
            GadgetSettings settings = GadgetSettings.CreateDefault();
            settings.Columns = 2;
            settings.Rows = 1;
            // This is on, so a launch from the popup closes it.
            settings.CloseSubgridOnTileClick = true;
            settings.BackgroundOnlyTransparency = backgroundOnly;
            settings.Tiles = new List<TileModel> { Tile("SUB", ""), Tile("B", "") };
            settings.Tiles[0].Subgrid = new SubgridModel { Title = "TOOLS", Columns = 2, Rows = 2, Tiles = new List<SubgridTileModel> { new SubgridTileModel { Label = "TRUE", Target = "/bin/true", IconSource = "" } } };
            return settings;
        }

        private static List<GadgetTile> PopupTiles(SubgridPopupForm popup) { return All<GadgetTile>(popup); }

        [Fact]
        public void SubPanelPopupOpensTakesDropsLaunchesAndCloses() {
            OpenPanel(WithSubPanel(false));
            Tiles()[0].PerformTileClick();
            SubgridPopupForm popup = Application.OpenForms.OfType<SubgridPopupForm>().Single();
            Assert.Equal("TOOLS", popup.Subgrid.Title);
            // The subgrid's one tile is padded out to its four slots.
            Assert.Equal(new[] { "/bin/true", "", "", "" }, PopupTiles(popup).Select(tile => tile.Target));
            Drop(PopupTiles(popup)[1], temp);
            // The drop reaches the settings store, and the popup rebuilds to show the new target.
            Assert.Equal(temp, SettingsStore.Load().Tiles[0].Subgrid.Tiles[1].Target);
            Assert.Equal(temp, PopupTiles(popup)[1].Target);
            // The parent tile closes its open popup; a launch from the popup closes it by setting.
            Tiles()[0].PerformTileClick();
            Assert.True(popup.IsDisposed);
            // A third click on the parent opens a fresh popup. Its first tile launches /bin/true
            // with no dialog and then closes the popup.
            Tiles()[0].PerformTileClick();
            popup = Application.OpenForms.OfType<SubgridPopupForm>().Single();
            Assert.Empty(AnswerDialogs(DialogResult.OK, PopupTiles(popup)[0].PerformTileClick));
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void BackdropHandsClicksAndDropsToThePanel() {
            OpenPanel(WithSubPanel(true));
            DockBackdropForm backdrop = Application.OpenForms.OfType<DockBackdropForm>().Single();
            // With background-only transparency the panel gets a separate backdrop window, which
            // covers exactly the panel's bounds.
            Assert.Equal(form.Bounds, backdrop.Bounds);
            Assert.Equal(LauncherForm.TransparencyMask, form.TransparencyKey);
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(backdrop, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 28 + 36, 36, 0) });
            Assert.Single(Application.OpenForms.OfType<SubgridPopupForm>());
            // The point sits just inside the grid's right edge, over the second tile, and is
            // converted to screen coordinates as a real drop would carry.
            System.Drawing.Point overSecond = backdrop.PointToScreen(new System.Drawing.Point(28 + form.Controls.Find("GridPanel", false)[0].Width - 10, 36));
            DragEventArgs drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { temp }), 0, overSecond.X, overSecond.Y, DragDropEffects.All, DragDropEffects.None);
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(backdrop, new object[] { drop });
            // A folder is not an icon file, so the drop is accepted as a link.
            Assert.Equal(DragDropEffects.Link, drop.Effect);
            Assert.Equal(temp, SettingsStore.Load().Tiles[1].Target);
        }

        [Fact]
        public void DroppedFolderBecomesTargetAndDroppedImageTheStoredIcon() {
            string image = Path.Combine(temp, "logo.png");
            // A 16 × 8 image is used to check that the stored icon is redrawn at 128 × 128.
            using (Bitmap bitmap = new Bitmap(16, 8)) bitmap.Save(image);
            Open(Tile("A", ""), Tile("B", ""));
            Drop(Tiles()[1], temp);
            Drop(Tiles()[0], image);
            List<TileModel> saved = SettingsStore.Load().Tiles;
            Assert.Equal(temp, saved[1].Target);
            // A dropped folder becomes the target, and its folder name becomes the label.
            Assert.Equal(Path.GetFileName(temp), saved[1].Label);
            // Tiles take numbered icon names: slot 2 gets tile02.png.
            Assert.Equal(Path.Combine("Data", "Icons", "tile02.png"), saved[1].IconSource);
            // An image dropped on a tile only sets its icon and leaves the empty target as it was.
            Assert.Equal("", saved[0].Target);
            Assert.Equal(Path.Combine("Data", "Icons", "tile01.png"), saved[0].IconSource);
            using (Image stored = Image.FromFile(InBase(saved[0].IconSource))) Assert.Equal(new Size(128, 128), stored.Size);
            Assert.Equal(temp, Tiles()[1].Target);

            // A shortcut asks: No stores its target, Yes the shortcut itself, Cancel nothing.
            string shortcut = ShortcutTests.WriteShortcut(Path.Combine(temp, "link.lnk"), 3, image, "");
            Assert.Single(AnswerDialogs(DialogResult.No, () => Drop(Tiles()[1], shortcut)));
            Assert.Equal(image, SettingsStore.Load().Tiles[1].Target);
            // The Cancel pass asserts no dialog count; it only checks that the stored target stays
            // unchanged.
            AnswerDialogs(DialogResult.Cancel, () => Drop(Tiles()[1], shortcut));
            Assert.Equal(image, SettingsStore.Load().Tiles[1].Target);
            AnswerDialogs(DialogResult.Yes, () => Drop(Tiles()[1], shortcut));
            Assert.Equal(shortcut, SettingsStore.Load().Tiles[1].Target);
        }

        /// <summary>
        /// Calls the tile's protected OnDragDrop by reflection, with a file list holding one path,
        /// as if it had been dropped at (0, 0).
        /// </summary>
        private static void Drop(Control tile, string path) {
            DataObject data = new DataObject(DataFormats.FileDrop, new[] { path });
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tile, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Link) });
        }

        [Fact]
        public void RunningIndicatorFollowsTheProcess() {
            // The copied program gets a name of its own, so no other process shares its path.
            string program = Path.Combine(temp, "qsg" + new Random().Next(100000, 999999));
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x " + program).WaitForExit();
            List<GadgetTile> tiles = Open(Tile("SLEEP", program));
            Color indicator = IndicatorColorSettings.Parse(SettingsStore.Load().RunningIndicatorColor);
            // True when the tile's bottom-centre pixel has the indicator colour, that is, when the
            // running bar is drawn.
            Func<bool> showsBar = () => {
                using (Bitmap shot = new Bitmap(tiles[0].Width, tiles[0].Height)) {
                    tiles[0].DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                    return shot.GetPixel(shot.Width / 2, shot.Height - 1).ToArgb() == indicator.ToArgb();
                }
            };
            Assert.False(showsBar());
            // The argument keeps the process alive long enough for the one-second refresh to
            // notice it. After the kill, the bar must disappear.
            using (Process process = Process.Start(program, "30")) {
                Assert.True(WaitFor(showsBar));
                process.Kill();
                process.WaitForExit();
            }
            Assert.True(WaitFor(() => !showsBar()));
        }
    }
}
