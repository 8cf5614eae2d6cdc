/*
 * Turns start-with-Windows on and off through a value under the current user's Run registry key
 * that holds the quoted full path of this executable. IsEnabled reports true only when that value
 * points at the running executable, so an entry naming a copy elsewhere counts as off. IsEnabled
 * swallows errors and returns false, while SetEnabled lets registry errors reach the caller.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuickStartGadget {
    internal static class StartupManager {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "QuickStart-Gadget";

        public static bool IsEnabled() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false)) {
                    string command = key == null ? null : key.GetValue(ValueName) as string;
                    return IsCommandForExecutable(command, CurrentExecutablePath());
                }
            } catch { return false; }
        }

        public static void SetEnabled(bool enabled) {
            // CreateSubKey opens the key or creates it; deleting with throwOnMissingValue false
            // makes turning off an absent entry a no-op.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)) {
                if (key == null) throw new InvalidOperationException("The Windows startup registry key could not be opened.");
                if (enabled) key.SetValue(ValueName, CommandForExecutable(CurrentExecutablePath()), RegistryValueKind.String);
                else key.DeleteValue(ValueName, false);
            }
        }

        internal static string CommandForExecutable(string executablePath) {
            // Quoting keeps a path with spaces together as one executable name in the Run command.
            return "\"" + Path.GetFullPath(executablePath) + "\"";
        }

        /// <summary>
        /// Extracts the executable from a Run command and compares full paths case-insensitively
        /// after expanding environment variables. Quoted commands use the text up to the closing
        /// quote, and an unclosed quote gives false; unquoted ones end at the first space. Example:
        /// "\"C:\Tools\Q.exe\" /min" yields C:\Tools\Q.exe.
        /// </summary>
        internal static bool IsCommandForExecutable(string command, string executablePath) {
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(executablePath))
                return false;
            string executableText = command.Trim();
            if (executableText.Length >= 2 && executableText[0] == '"') {
                int quoteEnd = executableText.IndexOf('"', 1);
                if (quoteEnd < 0) return false;
                executableText = executableText.Substring(1, quoteEnd - 1);
            } else {
                int argumentStart = executableText.IndexOf(' ');
                if (argumentStart >= 0) executableText = executableText.Substring(0, argumentStart);
            }
            try {
                return string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(executableText)),
                    Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        private static string CurrentExecutablePath() { return Path.GetFullPath(Application.ExecutablePath); }
    }
}
