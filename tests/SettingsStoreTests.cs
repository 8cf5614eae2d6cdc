/*
 * Round-trip tests for the INI settings store. Each test writes or saves a file in the base
 * folder, loads it back, and checks clamping, defaults, legacy migration and Base64 text encoding.
 * The base class deletes the settings files before and after every test, so each one starts with
 * no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace QuickStartGadget {
    public class SettingsStoreTests : BaseFolderTest {
        /// <summary>
        /// Text values in the INI are stored as Base64 of their UTF-8 bytes, so this helper builds
        /// them the same way.
        /// </summary>
        private static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void LoadClampsNumbersAndFillsTilesToTheGrid() {
            // Every value is out of range. Columns 500 is capped to 64, Rows 0 is raised to 1, a
            // negative gap becomes 0, TileSize 9999 is capped to 128, and a delay of 99999 becomes
            // 10000.
            File.WriteAllLines(InBase("QuickStart-Gadget.ini"), new[] { "Columns=500", "Rows=0", "Gap=-3", "TileSize=9999", "Language=" + B64("EN"), "DockEdge=" + B64("Middle"),
                "Tile2.Label=" + B64("TWO"), "Tile2.Macro.Enabled=True", "Tile2.Macro.StartDelay=99999", "Tile2.Macro.Script=" + B64("{F5}") });
            GadgetSettings settings = SettingsStore.Load();
            Assert.Equal(new[] { 64, 1, 0, 128 }, new[] { settings.Columns, settings.Rows, settings.Gap, settings.TileSize });
            Assert.Equal("en", settings.Language);
            Assert.Equal("None", settings.DockEdge);
            // The tile list is padded to columns × rows (64 × 1). Tiles missing from the file get
            // a numbered default label.
            Assert.Equal(64, settings.Tiles.Count);
            Assert.Equal("TILE 1", settings.Tiles[0].Label);
            Assert.Equal("TWO", settings.Tiles[1].Label);
            Assert.Equal(10000, settings.Tiles[1].Macro.StartDelayMs);
        }

        [Fact]
        public void TextSurvivesSaveAndLoadAsBase64AndBadBase64FallsBack() {
            GadgetSettings settings = GadgetSettings.CreateDefault();
            settings.Title = "Ä=B\r\nC";
            settings.Tiles[0].Note = new NoteModel { Text = "line 1\nline=2" };
            SettingsStore.Save(settings);
            string[] lines = File.ReadAllLines(InBase("QuickStart-Gadget.ini"));
            Assert.Contains("Title=" + B64("Ä=B\r\nC"), lines);
            GadgetSettings loaded = SettingsStore.Load();
            Assert.Equal("Ä=B\r\nC", loaded.Title);
            Assert.Equal("line 1\nline=2", loaded.Tiles[0].Note.Text);
            // A tile saved without a note loads with a null note.
            Assert.Null(loaded.Tiles[1].Note);

            // A value that is not valid Base64 falls back to the default title instead of failing
            // the load.
            File.WriteAllLines(InBase("QuickStart-Gadget.ini"), new[] { "Title=not base64!" });
            Assert.Equal("QUICKSTART-GADGET", SettingsStore.Load().Title);
        }

        [Fact]
        public void LegacyFileIsReadAndCopiedToTheNewName() {
            File.WriteAllLines(InBase("StarderGadget.ini"), new[] { "Columns=2", "Rows=1", "Title=" + B64("OLD") });
            GadgetSettings settings = SettingsStore.Load();
            Assert.Equal("OLD", settings.Title);
            Assert.Contains("Title=" + B64("OLD"), File.ReadAllLines(InBase("QuickStart-Gadget.ini")));
        }

        [Fact]
        public void MissingFileWritesDefaults() {
            GadgetSettings settings = SettingsStore.Load();
            Assert.True(File.Exists(InBase("QuickStart-Gadget.ini")));
            Assert.Equal(8, settings.Tiles.Count);
            Assert.Equal("DOKUMENTE", settings.Tiles[0].Label);
        }

        [Fact]
        public void LegacyMacroEventsBecomeAScript() {
            File.WriteAllLines(InBase("QuickStart-Gadget.ini"), new[] { "Columns=3", "Rows=1",
                "Tile1.Macro.Enabled=True", "Tile1.Macro.Events=" + B64("0,17,1;10,67,1;0,67,0;0,17,0;0,13,1;0,13,0;bad;0,164,1;0,115,1;0,164,0;0,165,1;0,9,1;0,165,0;0,16,1;0,49,1;"),
                "Tile2.Macro.Enabled=True", "Tile2.Macro.Events=" + B64("0,17,1;0,17,0;"),
                "Tile3.Macro.Enabled=True", "Tile3.Macro.Script=" + B64("abc"), "Tile3.Macro.Events=" + B64("0,13,1;") });
            GadgetSettings settings = SettingsStore.Load();
            List<TileModel> tiles = settings.Tiles;
            Assert.Equal("{CTRL+C}{ENTER}{ALT+F4}{ALT+TAB}{SHIFT+D1}", tiles[0].Macro.Script);
            Assert.Empty(tiles[0].Macro.Events);
            // Only modifiers give no script, so the macro is dropped.
            Assert.Null(tiles[1].Macro);
            // When a macro already has a script, the script is kept and its events are not
            // converted.
            Assert.Equal("abc", tiles[2].Macro.Script);
            SettingsStore.Save(settings);
            // After the conversion, saving no longer writes any event keys.
            Assert.DoesNotContain(File.ReadAllLines(InBase("QuickStart-Gadget.ini")), line => line.Contains(".Events="));
        }

        [Fact]
        public void SubPanelKeepsOnlyItsGridAndPadsMissingTiles() {
            GadgetSettings settings = GadgetSettings.CreateDefault();
            settings.Language = "en";
            settings.Tiles[0].Subgrid = new SubgridModel { Title = "SUB", Columns = 2, Rows = 2, Tiles = new List<SubgridTileModel> {
                new SubgridTileModel { Label = "A", Target = "/a", IconSource = "", RecycleBin = RecycleBinModel.CreateDefault() },
                new SubgridTileModel { Label = "B", Target = "/b", IconSource = "" } } };
            settings.Tiles[1].Subgrid = new SubgridModel { Title = "BIG", Columns = 40, Rows = 1, Tiles = new List<SubgridTileModel>() };
            SettingsStore.Save(settings);
            List<TileModel> tiles = SettingsStore.Load().Tiles;
            SubgridModel sub = tiles[0].Subgrid;
            Assert.Equal("SUB", sub.Title);
            Assert.Equal(new[] { "A", "B", "TILE 3", "TILE 4" }, sub.Tiles.Select(tile => tile.Label));
            Assert.NotNull(sub.Tiles[0].RecycleBin);
            Assert.Null(sub.Tiles[1].RecycleBin);
            // Sub-panel columns are capped at 16. A tile that never had a sub-panel loads with
            // none.
            Assert.Equal(16, tiles[1].Subgrid.Columns);
            Assert.Null(tiles[2].Subgrid);
        }
    }
}
