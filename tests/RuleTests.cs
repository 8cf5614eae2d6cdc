/*
 * Unit tests for pure helpers: colour normalisation, startup-command matching, panel placement and
 * docking geometry, cursor reveal zones, grid capacity, accent-line bounds and the single-instance
 * guard. Each case fixes a concrete input and the exact value expected, so the asserted numbers
 * document the rules. The last test is the only one that touches shared state: it takes a named
 * guard from a second thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace QuickStartGadget {
    public class RuleTests {
        [Fact]
        public void IndicatorColorIsNormalizedOrFallsBack() {
            // Input is trimmed, given a leading '#' and upper-cased. An invalid colour falls back
            // to the second argument, normalised the same way ("112233" becomes "#112233"). If
            // both are unusable or the first is null, the result is "#2A94FF".
            Assert.Equal("#2A94FF", IndicatorColorSettings.Normalize(" 2a94ff "));
            Assert.Equal("#ABCDEF", IndicatorColorSettings.Normalize("#abcdef", "#000000"));
            Assert.Equal("#112233", IndicatorColorSettings.Normalize("#12345G", "112233"));
            Assert.Equal("#2A94FF", IndicatorColorSettings.Normalize("nope", "nope"));
            Assert.Equal("#2A94FF", IndicatorColorSettings.Normalize(null, "bad"));
        }

        [Fact]
        public void StartupCommandMatchesOnlyItsExecutable() {
            // The path contains a space, so the generated command has to quote it for the round
            // trip to match.
            string exe = Path.Combine(Path.GetTempPath(), "Quick Start", "Gadget.exe");
            Assert.True(StartupManager.IsCommandForExecutable(StartupManager.CommandForExecutable(exe), exe));
            // Extra arguments after the quoted path are ignored, and the path comparison ignores
            // case.
            Assert.True(StartupManager.IsCommandForExecutable("\"" + exe.ToUpperInvariant() + "\" --tray", exe));
            Assert.True(StartupManager.IsCommandForExecutable("/tmp/gadget.exe -x", "/tmp/gadget.exe"));
            // The variable must be set before the next assertion, because the command's
            // environment references are expanded before comparing.
            Environment.SetEnvironmentVariable("QSG_TEST_HOME", "/tmp");
            Assert.True(StartupManager.IsCommandForExecutable("%QSG_TEST_HOME%/gadget.exe", "/tmp/gadget.exe"));
            // An opening quote with no closing quote does not count as a match.
            Assert.False(StartupManager.IsCommandForExecutable("\"" + exe, exe));
            Assert.False(StartupManager.IsCommandForExecutable("\"/tmp/other.exe\"", exe));
            Assert.False(StartupManager.IsCommandForExecutable(" ", exe));
        }

        [Fact]
        public void DockGeometryKeepsThePanelInTheWorkArea() {
            Rectangle area = new Rectangle(0, 0, 1000, 800);
            Size size = new Size(300, 200);
            // Area 1000x800 and panel 300x200 give a largest top-left of (700, 600), so (900, 900)
            // is pulled back to it.
            Assert.Equal(new Point(700, 600), LauncherForm.ClampLocationToWorkingArea(new Point(900, 900), size, area));
            Assert.Equal(new Point(0, 0), LauncherForm.ClampLocationToWorkingArea(new Point(-50, -50), size, area));
            // When the panel is larger than the area, the result is pinned to the area's top-left
            // corner.
            Assert.Equal(new Point(0, 0), LauncherForm.ClampLocationToWorkingArea(new Point(50, 50), new Size(1200, 900), area));

            Rectangle second = new Rectangle(1000, 0, 800, 600);
            Rectangle[] areas = { area, second };
            Assert.Equal(new Point(676, 48), LauncherForm.ResolveInitialLocation(new Point(-1, -1), size, area, areas));
            // (1600, 500) lies on the second area, so it is clamped there: right limit
            // 1800-300=1500, bottom limit 600-200=400.
            Assert.Equal(new Point(1500, 400), LauncherForm.ResolveInitialLocation(new Point(1600, 500), size, area, areas));
            Assert.Equal(new Point(676, 48), LauncherForm.ResolveInitialLocation(new Point(5000, 5000), size, area, areas));

            Point desired = new Point(100, 900);
            // Docking snaps one coordinate to the chosen edge and clamps the other: Left forces
            // x=0 and clamps y from 900 to 600.
            Assert.Equal(new Point(0, 600), LauncherForm.DockedLocation("Left", desired, size, area));
            Assert.Equal(new Point(700, 600), LauncherForm.DockedLocation("Right", desired, size, area));
            Assert.Equal(new Point(100, 0), LauncherForm.DockedLocation("Top", desired, size, area));
            Assert.Equal(new Point(100, 600), LauncherForm.DockedLocation("Bottom", new Point(100, 5), size, area));
            // An unknown edge such as "None" only clamps the position.
            Assert.Equal(new Point(100, 600), LauncherForm.DockedLocation("None", desired, size, area));
        }

        [Fact]
        public void CursorRevealsOnlyAtTheDockedEdgeAlongThePanel() {
            Rectangle area = new Rectangle(0, 0, 1000, 800);
            Rectangle panel = new Rectangle(0, 100, 300, 200);
            // The reveal zone is the 3 pixels nearest the edge. On the left, x=2 counts and x=3
            // does not; on the right, 997 counts and 996 does not.
            Assert.True(LauncherForm.CursorAtDockEdge(new Point(2, 150), area, "Left", panel));
            Assert.False(LauncherForm.CursorAtDockEdge(new Point(3, 150), area, "Left", panel));
            // The cursor must also lie along the panel's span, and that span excludes its far end:
            // y=300 is the panel's bottom (100+200).
            Assert.False(LauncherForm.CursorAtDockEdge(new Point(0, 300), area, "Left", panel));
            Assert.True(LauncherForm.CursorAtDockEdge(new Point(997, 100), area, "Right", panel));
            Assert.False(LauncherForm.CursorAtDockEdge(new Point(996, 100), area, "Right", panel));
            Assert.True(LauncherForm.CursorAtDockEdge(new Point(299, 2), area, "Top", panel));
            Assert.False(LauncherForm.CursorAtDockEdge(new Point(300, 0), area, "Top", panel));
            Assert.True(LauncherForm.CursorAtDockEdge(new Point(0, 797), area, "Bottom", panel));
            // With no dock edge, even the very border never reveals the panel.
            Assert.False(LauncherForm.CursorAtDockEdge(new Point(0, 799), area, "None", panel));
        }

        [Fact]
        public void GridCapacityCountsTilesThatFit() {
            // Tile plus gap is a 104-pixel pitch, which fits 18 tiles across 1920 and 10 down
            // 1040.
            Assert.Equal(new Size(18, 10), LauncherForm.GridCapacity(new Rectangle(0, 0, 1920, 1040), 96, 8));
            // Even when no tile fits, at least one column and one row are reported.
            Assert.Equal(new Size(1, 1), LauncherForm.GridCapacity(new Rectangle(0, 0, 50, 50), 128, 24));
            // A huge area is capped at 64 in each direction.
            Assert.Equal(new Size(64, 64), LauncherForm.GridCapacity(new Rectangle(0, 0, 20000, 20000), 72, 0));
        }

        [Fact]
        public void AccentLineFacesAwayFromTheDockedEdge() {
            Size client = new Size(300, 200);
            // The 3-pixel line sits on the side opposite the docked edge. Left docking puts it at
            // x = 300 - 3 = 297.
            Assert.Equal(new Rectangle(297, 0, 3, 200), DockAccentLineControl.BoundsForDock(client, "Left"));
            Assert.Equal(new Rectangle(0, 0, 3, 200), DockAccentLineControl.BoundsForDock(client, "Right"));
            Assert.Equal(new Rectangle(0, 197, 300, 3), DockAccentLineControl.BoundsForDock(client, "Top"));
            Assert.Equal(new Rectangle(0, 0, 300, 3), DockAccentLineControl.BoundsForDock(client, "Bottom"));
            // No dock edge yields an empty rectangle, meaning no line.
            Assert.Equal(Rectangle.Empty, DockAccentLineControl.BoundsForDock(client, "None"));
        }

        [Fact]
        public void GuardTakenTwiceIsReleasedOnceForTheNextCopy() {
            // A fresh GUID suffix keeps this guard name from clashing with other runs.
            string name = "QuickStartGadget.Test." + Guid.NewGuid().ToString("N");
            SingleInstanceGuard first = new SingleInstanceGuard(name, new System.Security.Principal.SecurityIdentifier("S-1-22-1-0"));
            Assert.True(first.TryAcquire());
            // A second TryAcquire on the same instance still succeeds, and a single Dispose then
            // frees the name.
            Assert.True(first.TryAcquire());
            Assert.False(AcquireOnOtherThread(name));
            first.Dispose();
            Assert.True(AcquireOnOtherThread(name));
        }

        /// <summary>
        /// Runs the attempt on a new thread so that it cannot share the first guard's thread. The
        /// attempt's own guard is disposed before the thread ends.
        /// </summary>
        private static bool AcquireOnOtherThread(string name) {
            bool acquired = false;
            Thread thread = new Thread(() => {
                using (SingleInstanceGuard guard = new SingleInstanceGuard(name, new System.Security.Principal.SecurityIdentifier("S-1-22-1-0"))) acquired = guard.TryAcquire();
            });
            thread.Start();
            thread.Join();
            return acquired;
        }
    }
}
