using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class DockBackdropForm : Form {
        public DockBackdropForm(LauncherForm owner) { throw new NotImplementedException(); }
        public void UpdateLayout(Size size, int railWidth, int tileSize, int gap, int columns, int rows, bool collapsed, Point scrollPosition) { throw new NotImplementedException(); }
    }
}
