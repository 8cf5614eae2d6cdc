using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    /// <summary>
    /// Shows a note tile's text for reading and editing, next to the tile.
    /// </summary>
    internal sealed class NoteViewerForm : Form {
        public NoteViewerForm(TileModel tile, GadgetSettings settings, Rectangle anchorBounds) {
            Text = tile.Label;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(20, 23, 21);
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Segoe UI", 9);
            ClientSize = new Size(340, 260);
            TextBox text = new TextBox {
                Location = new Point(10, 10), Size = new Size(320, 199), Multiline = true, AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical, Text = tile.Note.Text, BackColor = Color.FromArgb(14, 16, 15),
                ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.FixedSingle
            };
            // An explicit caret keeps the focused box from selecting all, so one key can't replace the note.
            text.Select(text.TextLength, 0);
            Button save = EditorForm.Button(Localization.Pick(settings, "SPEICHERN", "SAVE"), 230, 219, 100, 31);
            save.BackColor = Color.FromArgb(215, 238, 88);
            save.ForeColor = Color.FromArgb(12, 14, 13);
            save.Click += delegate {
                Result = new NoteModel { Text = text.Text };
                DialogResult = DialogResult.OK;
            };
            Button close = EditorForm.Button(Localization.Pick(settings, "SCHLIESSEN", "CLOSE"), 122, 219, 100, 31);
            close.BackColor = Color.FromArgb(30, 33, 31);
            close.ForeColor = Color.Gainsboro;
            close.DialogResult = DialogResult.Cancel;
            // No AcceptButton: Enter starts a new line in the note.
            CancelButton = close;
            Controls.Add(text);
            Controls.Add(save);
            Controls.Add(close);
            Location = SubgridPopupForm.PlaceBeside(anchorBounds, Size);
        }

        public NoteModel Result { get; private set; }
    }
}
