using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class RecycleBinEditorForm : Form {
        public RecycleBinEditorForm(RecycleBinModel recycleBin, bool english) { throw new NotImplementedException(); }
        public RecycleBinModel Result { get; private set; }
    }
}
