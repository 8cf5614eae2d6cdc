using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// WinForms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickStartGadget {
    /// <summary>
    /// Test base: removes what the program writes beside the test assembly before and after each
    /// test.
    /// </summary>
    public abstract class BaseFolderTest : IDisposable {
        protected BaseFolderTest() { Clean(); }

        public virtual void Dispose() { Clean(); }

        protected static string InBase(string relative) { return Path.Combine(SettingsStore.BaseFolder, relative); }

        private static void Clean() {
            foreach (string name in new[] { "QuickStart-Gadget.ini", "QuickStart-Gadget.ini.tmp", "StarderGadget.ini" }) File.Delete(InBase(name));
            if (Directory.Exists(InBase("Data"))) Directory.Delete(InBase("Data"), true);
        }

        /// <summary>
        /// Runs action and answers every modal dialog it opens with answer; returns their captions.
        /// </summary>
        internal static List<string> AnswerDialogs(DialogResult answer, Action action) {
            List<string> captions = new List<string>();
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            using (Timer timer = new Timer { Interval = 50 }) {
                timer.Tick += delegate {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Except(before).Where(form => form.Modal).ToArray()) {
                        captions.Add(form.Text);
                        form.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        /// <summary>
        /// Pumps messages until done holds or the time runs out.
        /// </summary>
        internal static bool WaitFor(Func<bool> done, int milliseconds = 5000) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!done()) {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
    }
}
