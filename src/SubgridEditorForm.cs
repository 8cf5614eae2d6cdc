using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class SubgridEditorForm : Form {
        public SubgridEditorForm(SubgridModel draft, int ownerIndex, bool english) { throw new NotImplementedException(); }
        public SubgridModel Result { get; private set; }
        public bool RemoveRequested { get; private set; }
    }
}
