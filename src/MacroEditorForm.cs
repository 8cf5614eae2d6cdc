using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class MacroEditorForm : Form {
        public MacroEditorForm(KeyboardMacroModel macro, bool english) { throw new NotImplementedException(); }
        public KeyboardMacroModel Result { get; private set; }
    }
}
