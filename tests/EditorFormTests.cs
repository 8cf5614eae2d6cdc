/*
 * xUnit tests that drive the editor dialogs through their own controls and check what reaches the
 * settings store, the Run registry key and the tile models. Each dialog-opening step is wrapped in
 * OnDialogs, whose handler fills in the dialog and presses a button by its caption. German
 * captions appear where the default German settings apply, and English ones where an editor is
 * built with english set to true. The TileEditor tests reach the private target menu by reflection
 * and pick entries by position. They then read the card's state back through GetModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QuickStartGadget {
    public class EditorFormTests : BaseFolderTest {
        [Fact]
        public void ConfigureSavesWhatTheEditorHoldsAndRebuildsThePanel() {
            // A click on the backdrop at (5, 5) opens the configuration dialog. The settings are
            // still the German defaults, so its title and save button are German.
            OpenPanel(GadgetSettings.CreateDefault());
            List<string> dialogs = OnDialogs(dialog => {
                    List<NumericUpDown> numbers = All<NumericUpDown>(dialog);
                    // The first four number fields map, in order, to Columns, Rows, Gap and
                    // TileSize, as the assertion on saved values below confirms.
                    numbers[0].Value = 2; numbers[1].Value = 3; numbers[2].Value = 10; numbers[3].Value = 80;
                    // The title box is found by the default title it shows, and the surrounding
                    // spaces test that the saved title is trimmed.
                    All<TextBox>(dialog).Single(box => box.Text == "QUICKSTART-GADGET").Text = " MY PANEL ";
                    // Index 1 of the first combo box is saved as Language "en".
                    All<ComboBox>(dialog)[0].SelectedIndex = 1;
                    // Every box is checked except auto-hide and start-with-Windows. This gives the
                    // false, true, true, true, true pattern asserted below and keeps the test from
                    // writing a Run value.
                    foreach (CheckBox box in All<CheckBox>(dialog)) box.Checked = box.Name != "DockAutoHideCheckBox" && box.Name != "StartWithWindowsCheckBox";
                    Press(dialog, "SPEICHERN");
                }, () => form.HandleBackdropClick(new System.Drawing.Point(5, 5)));
                Assert.Equal(new[] { "QuickStart-Gadget konfigurieren" }, dialogs);
                GadgetSettings saved = SettingsStore.Load();
                Assert.Equal(new[] { 2, 3, 10, 80 }, new[] { saved.Columns, saved.Rows, saved.Gap, saved.TileSize });
                Assert.Equal("MY PANEL", saved.Title);
                Assert.Equal("en", saved.Language);
                Assert.Equal(new[] { false, true, true, true, true }, new[] { saved.DockAutoHide, saved.ShowOnAllDesktops, saved.CloseSubgridOnTileClick, saved.BackgroundOnlyTransparency, saved.ShowDockAccentLine });
                // A 2 × 3 grid has six slots, so the saved list holds six tiles with the default
                // German labels.
                Assert.Equal(new[] { "DOKUMENTE", "DOWNLOADS", "BILDER", "DESKTOP", "PROJEKTE", "ARCHIV" }, saved.Tiles.Select(tile => tile.Label));
                Assert.Equal(6, All<GadgetTile>(form).Count);
                // The panel is rebuilt after saving: it shows six tiles and the accent line, since
                // ShowDockAccentLine was checked.
                Assert.Single(form.Controls.Find("DockAccentLine", false));
        }

        [Fact]
        public void StartWithWindowsSetsAndClearsTheRunValue() {
            // Reads the start-up value straight from the current user's Run key, giving null when
            // the key or the value is absent.
            Func<object> runValue = () => {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return key == null ? null : key.GetValue("QuickStart-Gadget");
            };
            // Runs twice, enabling and then disabling. On the first pass the box starts unchecked,
            // and on the second it starts checked, so the box mirrors the registry state that the
            // first pass left.
            foreach (bool enabled in new[] { true, false }) {
                using (EditorForm editor = new EditorForm(GadgetSettings.CreateDefault())) {
                    CheckBox box = All<CheckBox>(editor).Single(item => item.Name == "StartWithWindowsCheckBox");
                    Assert.Equal(!enabled, box.Checked);
                    box.Checked = enabled;
                    editor.Show();
                    Press(editor, "SPEICHERN");
                    Assert.NotNull(editor.Result);
                }
                Assert.Equal(enabled, StartupManager.IsEnabled());
                // When enabled, the stored value must equal the command built for the running
                // executable; when disabled, the value must be gone.
                Assert.Equal(enabled ? StartupManager.CommandForExecutable(Application.ExecutablePath) : null, runValue());
            }
        }

        [Fact]
        public void NoteViewerSavesTheEditedTextToTheIni() {
            GadgetSettings settings = GadgetSettings.CreateDefault();
            // Tile 0 becomes a note with no target, so a click on it opens the note viewer instead
            // of launching anything.
            settings.Tiles[0] = Tile("NOTE", "");
            settings.Tiles[0].Note = new NoteModel { Text = "old" };
            OpenPanel(settings);
                OnDialogs(viewer => {
                    TextBox text = All<TextBox>(viewer).Single();
                    Assert.Equal("old", text.Text);
                    // The text includes a CRLF line break to check that a multi-line note survives
                    // the round trip through the saved settings.
                    text.Text = "new\r\ntext";
                    Press(viewer, "SPEICHERN");
                }, All<GadgetTile>(form)[0].PerformTileClick);
                Assert.Equal("new\r\ntext", SettingsStore.Load().Tiles[0].Note.Text);
        }

        /// <summary>
        /// Picks an entry of the card's TARGET menu (2 macro, 3 recycle bin, 4 note) and hands the
        /// dialog it opens to handle.
        /// </summary>
        private static void FromTargetMenu(TileEditor card, int item, Action<Form> handle) {
            // The menu is a private field, so it is read by reflection and an item is clicked by
            // its position.
            ContextMenuStrip menu = (ContextMenuStrip)typeof(TileEditor).GetField("targetMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(card);
            OnDialogs(handle, () => menu.Items[item].PerformClick());
        }

        [Fact]
        public void MacroEditorTurnsTheTileIntoAMacroAndABlankScriptRemovesIt() {
            // The card is English, so the dialogs it opens use SAVE and REMOVE.
            using (TileEditor card = new TileEditor(Tile("TILE 1", "/bin/ls"), 0, true, true)) {
                FromTargetMenu(card, 2, dialog => {
                    All<NumericUpDown>(dialog)[0].Value = 500;
                    All<TextBox>(dialog).Single(box => box.Multiline).Text = "{CTRL+C}";
                    Press(dialog, "SAVE");
                });
                TileModel model = card.GetModel(0);
                Assert.Equal("{CTRL+C}", model.Macro.Script);
                Assert.Equal(500, model.Macro.StartDelayMs);
                // A macro takes over the tile: the label becomes MACRO and the old target is
                // cleared.
                Assert.Equal(new[] { "MACRO", "" }, new[] { model.Label, model.Target });
                // Saving a script of only whitespace removes the macro.
                FromTargetMenu(card, 2, dialog => { All<TextBox>(dialog).Single(box => box.Multiline).Text = " "; Press(dialog, "SAVE"); });
                Assert.Null(card.GetModel(0).Macro);
            }
        }

        [Fact]
        public void RecycleBinEditorTurnsTheTileIntoABinAndRemoveTakesItAway() {
            // English is false, so the dialog is German and the default label comes out as
            // PAPIERKORB.
            using (TileEditor card = new TileEditor(Tile("KACHEL 1", "/bin/ls"), 0, false, true)) {
                FromTargetMenu(card, 3, dialog => Press(dialog, "SPEICHERN"));
                TileModel model = card.GetModel(0);
                // A new recycle bin clears the target and starts with an empty icon source for the
                // empty state.
                Assert.Equal(new[] { "PAPIERKORB", "", "" }, new[] { model.Label, model.Target, model.RecycleBin.EmptyIconSource });
                FromTargetMenu(card, 3, dialog => Press(dialog, "ENTFERNEN"));
                Assert.Null(card.GetModel(0).RecycleBin);
            }
        }

        [Fact]
        public void NoteEditorTurnsTheTileIntoANoteAndRemoveTakesItAway() {
            using (TileEditor card = new TileEditor(Tile("TILE 1", ""), 0, true, true)) {
                FromTargetMenu(card, 4, dialog => { All<TextBox>(dialog)[0].Text = "remember"; Press(dialog, "SAVE"); });
                Assert.Equal("remember", card.GetModel(0).Note.Text);
                Assert.Equal("NOTE", card.GetModel(0).Label);
                FromTargetMenu(card, 4, dialog => Press(dialog, "REMOVE"));
                Assert.Null(card.GetModel(0).Note);
            }
        }

        [Fact]
        public void SubgridEditorCreatesReopensAndRemovesASubPanel() {
            // The card sits at index 2, so the subgrid's icon names start with the prefix
            // subgrid03.
            using (TileEditor card = new TileEditor(Tile("TOOLS", "/bin/ls"), 2, true, true)) {
                OnDialogs(dialog => {
                    All<TextBox>(dialog).Single(box => box.Text == "SUBGRID").Text = "APPS";
                    // The second number field is the row count. Three cards remain after it is set
                    // to 1, so the default subgrid has three columns.
                    All<NumericUpDown>(dialog)[1].Value = 1;
                    Assert.Equal(3, All<TileEditor>(dialog).Count);
                    Press(dialog, "SAVE");
                }, () => Press(card, "CREATE SUBGRID ..."));
                SubgridModel sub = card.GetModel(2).Subgrid;
                Assert.Equal(new object[] { "APPS", 3, 1, "" }, new object[] { sub.Title, sub.Columns, sub.Rows, card.GetModel(2).Target });
                Assert.Equal(new[] { "TILE 1", "TILE 2", "TILE 3" }, sub.Tiles.Select(tile => tile.Label));
                // Icon sources combine the prefix with a two-digit tile number, under Data/Icons.
                Assert.StartsWith(System.IO.Path.Combine("Data", "Icons", "subgrid03-tile01"), sub.Tiles[0].IconSource);
                OnDialogs(dialog => {
                    // The reopened editor shows the saved title APPS, and the button caption now
                    // carries a check mark.
                    Assert.Single(All<TextBox>(dialog), box => box.Text == "APPS");
                    Press(dialog, "REMOVE SUBGRID");
                }, () => Press(card, "EDIT SUBGRID ✓"));
                // Pressing REMOVE SUBGRID detaches the subgrid from the card.
                Assert.Null(card.GetModel(2).Subgrid);
            }
        }
    }
}
