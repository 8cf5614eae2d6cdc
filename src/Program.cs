/*
 * Starts the launcher only when this user holds the single-instance mutex; otherwise it brings the
 * already running window titled "QuickStart-Gadget" to the front and exits. The guard stays in its
 * using block for the whole Application.Run, so the mutex is held until the form closes and is
 * released on the same thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal static class Program {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        [STAThread]
        static void Main() {
            using (var singleInstance = SingleInstanceGuard.CreateForCurrentUser()) {
                if (!singleInstance.TryAcquire()) {
                    var existing = FindWindow(null, "QuickStart-Gadget");
                    if (existing != IntPtr.Zero) {
                        ShowWindow(existing, 9);
                        SetForegroundWindow(existing);
                    }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm());
            }
        }
    }
}
