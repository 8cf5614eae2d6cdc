using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal sealed class MacroEditorForm : Form {
        public MacroEditorForm(KeyboardMacroModel macro, bool english) {
            KeyboardMacroModel working = macro == null ? KeyboardMacroModel.CreateDefault() : macro.Clone();
            Text = english ? "Keyboard macro" : "Tastaturmakro";
            Panel header = EditorForm.StyleDialog(this, english ? "KEYBOARD MACRO" : "TASTATURMAKRO", new Size(560, 410), 52);
            NumericUpDown delay = EditorForm.Number(0, 10000, working.StartDelayMs, 23, 87);
            delay.Increment = 100;
            TextBox script = EditorForm.TextField(23, 145, 514, working.Script);
            script.Multiline = true; script.AcceptsReturn = true; script.ScrollBars = ScrollBars.Vertical; script.Height = 130;
            Label syntax = EditorForm.Caption(english
                ? "Text outside braces is typed as it stands; {NAME} presses one key, {MOD+...+NAME} a chord. Names are Keys names or CTRL, ALT, SHIFT, WIN, ENTER, e.g. {CTRL+C}, {WIN+R}, {ENTER}."
                : "Text außerhalb geschweifter Klammern wird so getippt, wie er dasteht; {NAME} drückt eine Taste, {MOD+...+NAME} eine Tastenkombination. Namen sind Keys-Namen oder CTRL, ALT, SHIFT, WIN, ENTER, z. B. {CTRL+C}, {WIN+R}, {ENTER}.",
                23, 283, 8.5f, Color.FromArgb(160, 165, 160));
            syntax.AutoSize = false; syntax.Size = new Size(514, 66);
            Button save = EditorForm.AddSaveAndCancel(this, this, english, 292, 361);
            // A blank script gives no macro, which the caller takes as removing it.
            save.Click += delegate {
                working.StartDelayMs = (int)delay.Value; working.Script = script.Text;
                Result = string.IsNullOrWhiteSpace(script.Text) ? null : working;
                DialogResult = DialogResult.OK; };
            Controls.AddRange(new Control[] { header,
                EditorForm.Caption(english ? "START DELAY (MS)" : "STARTVERZÖGERUNG (MS)", 23, 68, 7, Color.Gray), delay,
                EditorForm.Caption(english ? "SCRIPT" : "SKRIPT", 23, 126, 7, Color.Gray), script, syntax });
        }

        public KeyboardMacroModel Result { get; private set; }
    }
}
