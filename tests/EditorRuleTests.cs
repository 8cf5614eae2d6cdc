/*
 * xUnit tests for two rules of the tile editors: copying a shortcut into a subgrid, and moving
 * cards within their panel. The copy test covers each outcome: filling the free slot, growing by
 * one row, and refusing when nothing can be copied, when there is no subgrid to copy into, or when
 * the subgrid is already at 16 rows. The reorder test checks one move and then shows that invalid
 * moves leave the order as it was.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuickStartGadget {
    public class EditorRuleTests : BaseFolderTest {
        [Fact]
        public void CopyIntoSubgridFillsAFreeSlotThenGrowsOneRowUpToSixteen() {
            TileModel owner = Tile("S", "");
            // A 2 × 1 subgrid with one tile leaves exactly one free slot.
            owner.Subgrid = new SubgridModel { Title = "S", Columns = 2, Rows = 1, Tiles = new List<SubgridTileModel> { new SubgridTileModel { Label = "X", Target = "/x", IconSource = "" } } };
            using (TileEditor editor = new TileEditor(owner, 0, true, true)) {
                Assert.True(editor.CopyShortcutIntoSubgrid(Tile("APP", "/bin/ls")));
                TileModel note = Tile("NOTE", "");
                note.Note = new NoteModel { Text = "n" };
                // The second copy finds no free slot, so the subgrid grows to 2 × 2. NOTE takes
                // slot 3 and slot 4 gets the placeholder TILE 4. A note tile is accepted even with
                // an empty target.
                Assert.True(editor.CopyShortcutIntoSubgrid(note));
                SubgridModel sub = editor.SnapshotModel().Subgrid;
                Assert.Equal(2, sub.Rows);
                Assert.Equal(new[] { "X", "APP", "NOTE", "TILE 4" }, sub.Tiles.Select(tile => tile.Label));
                Assert.Equal("n", sub.Tiles[2].Note.Text);

                // A tile that holds a subgrid itself is refused, so subgrids never nest.
                TileModel nested = Tile("N", "/bin/ls");
                nested.Subgrid = SubgridModel.CreateDefault(true);
                Assert.False(editor.CopyShortcutIntoSubgrid(nested));
                // A target of only whitespace, or no tile at all, is refused.
                Assert.False(editor.CopyShortcutIntoSubgrid(Tile("EMPTY", " ")));
                Assert.False(editor.CopyShortcutIntoSubgrid(null));
            }
            // A card without a subgrid has nowhere to copy into.
            using (TileEditor plain = new TileEditor(Tile("P", "/bin/ls"), 1, true, true))
                Assert.False(plain.CopyShortcutIntoSubgrid(Tile("APP", "/bin/ls")));

            TileModel full = Tile("F", "");
            // A 1 × 16 subgrid with all slots filled cannot grow by another row, because 16 is the
            // limit.
            full.Subgrid = new SubgridModel { Title = "F", Columns = 1, Rows = 16, Tiles = Enumerable.Range(1, 16).Select(i => new SubgridTileModel { Label = "T" + i, Target = "/t", IconSource = "" }).ToList() };
            using (TileEditor editor = new TileEditor(full, 2, false, true))
                Assert.False(editor.CopyShortcutIntoSubgrid(Tile("APP", "/bin/ls")));
        }

        [Fact]
        public void ReorderMovesACardIntoTheTargetSlotOnlyWithinItsPanel() {
            using (FlowLayoutPanel panel = new FlowLayoutPanel()) {
                TileEditor[] cards = Enumerable.Range(0, 4).Select(i => new TileEditor(Tile("T" + i, ""), i, true, false)).ToArray();
                panel.Controls.AddRange(cards);
                // Moving card 1 onto card 3's slot shifts cards 2 and 3 forward: 0, 2, 3, 1.
                EditorForm.ReorderCards(panel, cards[1], cards[3]);
                Assert.Equal(new[] { cards[0], cards[2], cards[3], cards[1] }, panel.Controls.Cast<Control>());
                using (TileEditor stranger = new TileEditor(Tile("X", ""), 9, true, false)) {
                    // A card from outside the panel, and a move of a card onto itself, both leave
                    // the order unchanged.
                    EditorForm.ReorderCards(panel, stranger, cards[0]);
                    EditorForm.ReorderCards(panel, cards[0], cards[0]);
                }
                Assert.Equal(new[] { cards[0], cards[2], cards[3], cards[1] }, panel.Controls.Cast<Control>());
            }
        }
    }
}
