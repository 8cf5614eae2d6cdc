using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class GadgetTile : Control {
        public GadgetTile(TileModel model, int index, int size, bool recycleBinFull, bool backgroundOnly) { throw new NotImplementedException(); }
        public Color RunningIndicatorColor { get; set; }
        public string Target { get; private set; }
        public int TileIndex { get; private set; }
        public void SetApplicationRunning(bool running) { throw new NotImplementedException(); }
        public void SetDropHighlight(bool highlight) { throw new NotImplementedException(); }
        public void PerformTileClick() { throw new NotImplementedException(); }
    }
}
