using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class NoteEditorForm : Form {
        public NoteEditorForm(NoteModel note, bool english) {
            Text = english ? "Note" : "Notiz";
            Panel header = EditorForm.StyleDialog(this, english ? "NOTE" : "NOTIZ", new Size(460, 333), 52);
            TextBox text = EditorForm.TextField(23, 70, 414, note == null ? "" : note.Text);
            text.Multiline = true; text.AcceptsReturn = true; text.ScrollBars = ScrollBars.Vertical; text.Height = 196;
            Controls.Add(header); Controls.Add(text);
            if (note != null) {
                Button remove = EditorForm.Button(english ? "REMOVE" : "ENTFERNEN", 23, 284, 120, 31);
                remove.Click += delegate { RemoveRequested = true; DialogResult = DialogResult.OK; };
                Controls.Add(remove); }
            Button save = EditorForm.AddSaveAndCancel(this, this, english, 191, 284);
            save.Click += delegate { Result = new NoteModel { Text = text.Text }; DialogResult = DialogResult.OK; };
        }

        public NoteModel Result { get; private set; }
        public bool RemoveRequested { get; private set; }
    }
}
