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
        private protected LauncherForm form;

        protected BaseFolderTest() { Clean(); }

        /// <summary>
        /// Closes the panel as the user would, which stops its timers and saves.
        /// </summary>
        public virtual void Dispose() {
            if (form != null) { form.Close(); form.Dispose(); }
            // A test that failed midway may leave a popup or dialog open.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.Close();
            Clean();
        }

        /// <summary>
        /// Saves settings and opens the panel on them.
        /// </summary>
        private protected void OpenPanel(GadgetSettings settings) {
            SettingsStore.Save(settings);
            form = new LauncherForm();
            form.Show();
            Application.DoEvents();
        }

        internal static TileModel Tile(string label, string target) { return new TileModel { Label = label, Target = target, IconSource = "" }; }

        protected static string InBase(string relative) { return Path.Combine(SettingsStore.BaseFolder, relative); }

        private static void Clean() {
            foreach (string name in new[] { "QuickStart-Gadget.ini", "QuickStart-Gadget.ini.tmp", "StarderGadget.ini" }) File.Delete(InBase(name));
            if (Directory.Exists(InBase("Data"))) Directory.Delete(InBase("Data"), true);
        }

        /// <summary>
        /// Runs action and answers every modal dialog it opens with answer; returns their captions.
        /// </summary>
        internal static List<string> AnswerDialogs(DialogResult answer, Action action) {
            return OnDialogs(form => form.DialogResult = answer, action);
        }

        /// <summary>
        /// Runs action and hands each modal dialog it opens to handle once; returns their captions.
        /// </summary>
        internal static List<string> OnDialogs(Action<Form> handle, Action action) {
            List<Form> seen = new List<Form>();
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            using (Timer timer = new Timer { Interval = 50 }) {
                timer.Tick += delegate {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Except(before).Except(seen).Where(form => form.Modal).ToArray()) {
                        seen.Add(form);
                        handle(form);
                    }
                };
                timer.Start();
                action();
            }
            return seen.Select(form => form.Text).ToList();
        }

        /// <summary>
        /// The controls of type T below root, in order.
        /// </summary>
        internal static List<T> All<T>(Control root) where T : Control {
            List<T> found = new List<T>();
            foreach (Control child in root.Controls) {
                if (child is T) found.Add((T)child);
                found.AddRange(All<T>(child));
            }
            return found;
        }

        internal static void Press(Control root, string text) { All<Button>(root).Single(button => button.Text == text).PerformClick(); }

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
