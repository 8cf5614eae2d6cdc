/*
 * A dialog that edits a subgrid's title, its column and row counts (each 1 to 16) and one
 * TileEditor card per slot, reading the draft it is given only to seed these controls. Any change
 * to either count runs EnsureCards, which adds or removes cards at the end so the panel always
 * holds columns × rows cards, a new card taking the draft's tile at that index or a numbered
 * placeholder. Saving prepares every card, builds Result from the cards in panel order and closes
 * with OK. The remove button also closes with OK but sets RemoveRequested and leaves Result null,
 * so only that flag tells the two outcomes apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class SubgridEditorForm : Form {
        private readonly SubgridModel draft;
        /// <summary>
        /// Zero-based position of the tile that owns this subgrid; it only shapes the name prefix
        /// built in SaveAndClose.
        /// </summary>
        private readonly int ownerIndex;
        private readonly bool english;
        private readonly TextBox title;
        private readonly NumericUpDown columns, rows;
        private readonly FlowLayoutPanel cards;
        /// <summary>
        /// Set while EnsureCards runs, so that any nested call returns at once instead of adding or
        /// removing cards a second time.
        /// </summary>
        private bool changing;

        public SubgridEditorForm(SubgridModel draft, int ownerIndex, bool english) {
            this.draft = draft; this.ownerIndex = ownerIndex; this.english = english;
            Text = english ? "Edit subgrid" : "Untergrid bearbeiten";
            Panel header = EditorForm.StyleDialog(this, english ? "SUBGRID" : "UNTERGRID", new Size(980, 660), 112);
            header.Controls.Add(EditorForm.Caption(english ? "TITLE" : "TITEL", 23, 52, 7, Color.Gray));
            header.Controls.Add(EditorForm.Caption(english ? "COLUMNS" : "SPALTEN", 311, 52, 7, Color.Gray));
            header.Controls.Add(EditorForm.Caption(english ? "ROWS" : "ZEILEN", 420, 52, 7, Color.Gray));
            title = EditorForm.TextField(23, 71, 270, draft.Title);
            columns = EditorForm.Number(1, 16, draft.Columns, 311, 71);
            rows = EditorForm.Number(1, 16, draft.Rows, 420, 71);
            Button remove = EditorForm.Button(english ? "REMOVE SUBGRID" : "UNTERGRID ENTFERNEN", 530, 68, 170, 31);
            // RemoveRequested is set before DialogResult, because assigning DialogResult is what
            // closes the dialog.
            remove.Click += delegate { RemoveRequested = true; DialogResult = DialogResult.OK; };
            // The button that AddSaveAndCancel returns is wired to SaveAndClose, which sets
            // DialogResult only when building the result succeeds.
            EditorForm.AddSaveAndCancel(this, header, english, 712, 68).Click += SaveAndClose;
            header.Controls.AddRange(new Control[] { title, columns, rows, remove });
            cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(14), BackColor = Color.FromArgb(14, 16, 15) };
            // Header is added last so it docks first and the card panel fills the rest.
            Controls.Add(cards); Controls.Add(header);
            // The handlers are attached after both fields already hold the draft's values, and
            // EnsureCards is then called once by hand to build the first set of cards.
            columns.ValueChanged += delegate { EnsureCards(); }; rows.ValueChanged += delegate { EnsureCards(); };
            EnsureCards();
        }

        public SubgridModel Result { get; private set; }
        public bool RemoveRequested { get; private set; }

        // Kept at columns x rows as EditorForm.EnsureCards keeps its cards.
        private void EnsureCards() {
            if (changing) return; changing = true;
            // For example, 3 columns and 2 rows need 6 cards.
            int needed = (int)(columns.Value * rows.Value);
            while (cards.Controls.Count < needed) {
                int index = cards.Controls.Count;
                // The draft may hold fewer tiles than slots, as after the counts were raised; the
                // extra slots get blank placeholders labelled TILE n or KACHEL n, counting from 1.
                TileModel model = index < draft.Tiles.Count
                    ? draft.Tiles[index].ToTileModel()
                    : new TileModel { Label = (english ? "TILE " : "KACHEL ") + (index + 1), Target = "", IconSource = "" };
                TileEditor card = new TileEditor(model, index, english, false);
                // Drag reordering is passed the panel, so a card can only move among this dialog's
                // own cards.
                card.ReorderRequested += (source, destination) => EditorForm.ReorderCards(cards, source, destination);
                cards.Controls.Add(card); }
            // Cards are dropped from the end and disposed. A card that comes back later is rebuilt
            // from the draft, not from the removed card.
            while (cards.Controls.Count > needed) {
                Control removed = cards.Controls[cards.Controls.Count - 1];
                cards.Controls.Remove(removed); removed.Dispose(); }
            int number = 1;
            // After every add or remove, cards are renumbered 1, 2, 3 … in their current panel
            // order.
            foreach (TileEditor card in cards.Controls.OfType<TileEditor>()) card.SetNumber(number++);
            changing = false;
        }

        // Every card is prepared before any is stored, as in EditorForm.SaveAndClose.
        private void SaveAndClose(object sender, EventArgs e) {
            // The cards are taken into a list once, so the same editors that get PrepareForSave
            // also get CompleteSave in the finally block.
            List<TileEditor> editors = cards.Controls.OfType<TileEditor>().ToList();
            try {
                foreach (TileEditor editor in editors) editor.PrepareForSave();
                // For example, ownerIndex 2 gives the prefix "subgrid03".
                string prefix = "subgrid" + (ownerIndex + 1).ToString("00");
                List<SubgridTileModel> tiles = new List<SubgridTileModel>();
                // Each tile takes its index from its card's current position, so a card that was
                // dragged elsewhere is stored under its new slot.
                int index = 0; foreach (TileEditor editor in editors) tiles.Add(editor.GetSubgridModel(index++, prefix));
                Result = new SubgridModel { Title = title.Text.Trim(), Columns = (int)columns.Value, Rows = (int)rows.Value, Tiles = tiles };
                DialogResult = DialogResult.OK;
            } catch (Exception ex) {
                // On failure the dialog stays open with DialogResult and Result unchanged, and the
                // exception's message is shown under a localized heading.
                MessageBox.Show(this, (english ? "The subgrid could not be saved:" : "Das Untergrid konnte nicht gespeichert werden:") + "\r\n\r\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Runs on success and on failure alike, so every prepared card is completed.
                foreach (TileEditor editor in editors) editor.CompleteSave();
            }
        }
    }
}
