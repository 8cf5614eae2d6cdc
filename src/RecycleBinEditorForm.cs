using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class RecycleBinEditorForm : Form {
        private readonly RecycleBinModel working;
        private readonly bool english;

        public RecycleBinEditorForm(RecycleBinModel recycleBin, bool english) {
            this.english = english;
            working = recycleBin == null ? RecycleBinModel.CreateDefault() : recycleBin.Clone();
            Text = english ? "Recycle bin" : "Papierkorb";
            Controls.Add(EditorForm.StyleDialog(this, english ? "RECYCLE BIN" : "PAPIERKORB", new Size(420, 301), 52));
            AddIconColumn(english ? "EMPTY" : "LEER", 23, false);
            AddIconColumn(english ? "FULL" : "VOLL", 222, true);
            if (recycleBin != null) {
                Button remove = EditorForm.Button(english ? "REMOVE" : "ENTFERNEN", 23, 252, 120, 31);
                remove.Click += delegate { Result = null; DialogResult = DialogResult.OK; };
                Controls.Add(remove); }
            Button save = EditorForm.AddSaveAndCancel(this, this, english, 152, 252);
            save.Click += delegate { Result = working; DialogResult = DialogResult.OK; };
        }

        public RecycleBinModel Result { get; private set; }

        // A preview of one state with its choose and reset buttons; "" is the built-in glyph.
        private void AddIconColumn(string caption, int x, bool full) {
            PictureBox preview = new PictureBox { Location = new Point(x, 87), Size = new Size(74, 74), BackColor = Color.FromArgb(18, 20, 19), SizeMode = PictureBoxSizeMode.CenterImage, BorderStyle = BorderStyle.FixedSingle };
            // The image is tracked here, not read back from the PictureBox: Mono clears
            // PictureBox.Image when the box is disposed, before the form's Disposed runs.
            Image shown = null;
            Action<string> apply = source => {
                if (full) working.FullIconSource = source; else working.EmptyIconSource = source;
                Image old = shown;
                preview.Image = shown = ShellTools.RenderRecycleBinIcon(source, full, 72);
                if (old != null) old.Dispose(); };
            apply(full ? working.FullIconSource : working.EmptyIconSource);
            Disposed += delegate { shown.Dispose(); };
            Button choose = EditorForm.Button(english ? "CHOOSE ..." : "AUSWÄHLEN ...", x, 171, 176, 27);
            choose.Click += delegate {
                using (OpenFileDialog dialog = new OpenFileDialog()) {
                    dialog.Filter = "Bilder und Icons / Images and icons|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico;*.exe;*.lnk|Alle Dateien / All files|*.*";
                    if (dialog.ShowDialog(this) == DialogResult.OK) apply(dialog.FileName);
                } };
            Button reset = EditorForm.Button(english ? "RESET" : "ZURÜCKSETZEN", x, 204, 176, 27);
            reset.Click += delegate { apply(""); };
            Controls.AddRange(new Control[] { EditorForm.Caption(caption, x, 68, 7, Color.Gray), preview, choose, reset });
        }
    }
}
