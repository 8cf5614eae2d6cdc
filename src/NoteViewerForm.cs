using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class NoteViewerForm : Form {
        public NoteViewerForm(TileModel tile, GadgetSettings settings, Rectangle anchorBounds) { throw new NotImplementedException(); }
        public NoteModel Result { get; private set; }
    }
}
