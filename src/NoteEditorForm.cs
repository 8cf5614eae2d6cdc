using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class NoteEditorForm : Form {
        public NoteEditorForm(NoteModel note, bool english) {
            Text = english ? "Note" : "Notiz";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(460, 333);
            BackColor = Color.FromArgb(14, 16, 15); ForeColor = Color.WhiteSmoke; Font = new Font("Segoe UI", 9);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(20, 23, 21) };
            header.Controls.Add(EditorForm.Caption(english ? "NOTE" : "NOTIZ", 22, 14, 13, Color.FromArgb(215, 238, 88)));
            TextBox text = EditorForm.TextField(23, 70, 414, note == null ? "" : note.Text);
            text.Multiline = true; text.AcceptsReturn = true; text.ScrollBars = ScrollBars.Vertical; text.Height = 196;
            Controls.Add(header); Controls.Add(text);
            if (note != null) {
                Button remove = EditorForm.Button(english ? "REMOVE" : "ENTFERNEN", 23, 284, 120, 31);
                remove.Click += delegate { RemoveRequested = true; DialogResult = DialogResult.OK; };
                Controls.Add(remove); }
            Button cancel = EditorForm.Button(english ? "CANCEL" : "ABBRECHEN", 205, 284, 110, 31);
            cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
            Button save = EditorForm.Button(english ? "SAVE" : "SPEICHERN", 327, 284, 110, 31);
            save.BackColor = Color.FromArgb(215, 238, 88); save.ForeColor = Color.FromArgb(12, 14, 13);
            save.Click += delegate { Result = new NoteModel { Text = text.Text }; DialogResult = DialogResult.OK; };
            Controls.Add(cancel); Controls.Add(save);
        }

        public NoteModel Result { get; private set; }
        public bool RemoveRequested { get; private set; }
    }
}
