using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class SubgridPopupForm : Form {
        public SubgridPopupForm(LauncherForm owner, GadgetSettings settings, SubgridModel subgrid, Rectangle anchorBounds) { throw new NotImplementedException(); }
        public SubgridModel Subgrid { get; private set; }
        public void RepositionFromOwner() { throw new NotImplementedException(); }
    }
}
