using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class NoteEditorForm : Form {
        public NoteEditorForm(NoteModel note, bool english) { throw new NotImplementedException(); }
        public NoteModel Result { get; private set; }
        public bool RemoveRequested { get; private set; }
    }
}
