/*
 * Persists GadgetSettings as a flat key=value INI file beside the executable. Strings are stored
 * as Base64 of their UTF-8 bytes, numbers as integers and booleans as True/False, and tile data
 * uses dotted keys such as Tile3.Subgrid.Tile2.Macro.Script. Load parses the file into a
 * case-insensitive dictionary and rebuilds the model, clamping numbers and falling back to a
 * default for each missing or unparsable value. Save writes the whole tree to a temporary file and
 * then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace QuickStartGadget {
    internal static class SettingsStore {
        /// <summary>
        /// Both paths sit in the executable's folder, so the configuration travels with the
        /// program.
        /// </summary>
        public static readonly string BaseFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ConfigPath = Path.Combine(BaseFolder, "QuickStart-Gadget.ini");
        private static readonly string LegacyConfigPath = Path.Combine(BaseFolder, "StarderGadget.ini");

        public static GadgetSettings Load() {
            // Prefers the current file name and reads the older one only when the current file is
            // absent.
            string readPath = File.Exists(ConfigPath) ? ConfigPath : LegacyConfigPath;
            // With neither file present, the defaults are written straight away so a file exists
            // after the first start.
            if (!File.Exists(readPath)) { GadgetSettings fresh = GadgetSettings.CreateDefault(); Save(fresh); return fresh; }
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(readPath, Encoding.UTF8)) {
                // Lines without '=' or starting with it, including the header comment, are
                // skipped; a repeated key keeps its last value, and keys match regardless of case.
                int separator = rawLine.IndexOf('='); if (separator <= 0) continue;
                values[rawLine.Substring(0, separator)] = rawLine.Substring(separator + 1);
            }
            // Every value except Left and Top is clamped or normalised here, e.g. TileSize=200
            // becomes 128 and TileSize=40 becomes 72.
            GadgetSettings settings = new GadgetSettings { Columns = Limit(Int(values, "Columns", 4), 1, 64), Rows = Limit(Int(values, "Rows", 2), 1, 64), Gap = Limit(Int(values, "Gap", 6), 0, 24), TileSize = Limit(Int(values, "TileSize", 72), 72, 128), Title = Text(values, "Title", "QUICKSTART-GADGET"), Language = NormalizeLanguage(Text(values, "Language", "de")), Left = Int(values, "Left", -1), Top = Int(values, "Top", -1), Collapsed = Bool(values, "Collapsed", false), DockEdge = NormalizeDockEdge(Text(values, "DockEdge", "None")), DockAutoHide = Bool(values, "DockAutoHide", true), ShowOnAllDesktops = Bool(values, "ShowOnAllDesktops", false), CloseSubgridOnTileClick = Bool(values, "CloseSubgridOnTileClick", false), BackgroundOnlyTransparency = Bool(values, "BackgroundOnlyTransparency", false), RunningIndicatorColor = IndicatorColorSettings.Normalize(Text(values, "RunningIndicatorColor", IndicatorColorSettings.WindowsAccentHex()), IndicatorColorSettings.DefaultHex), ShowDockAccentLine = Bool(values, "ShowDockAccentLine", false), Tiles = new List<TileModel>() };
            // The tile count follows the grid size, not the keys present: a 4x2 grid reads
            // Tile1..Tile8, and tiles without keys get a numbered default label and an empty
            // target.
            int count = settings.Columns * settings.Rows;
            for (int i = 1; i <= count; i++) { string key = "Tile" + i; settings.Tiles.Add(new TileModel { Label = Text(values, key + ".Label", settings.Language == "en" ? "TILE " + i : "KACHEL " + i), Target = Text(values, key + ".Target", ""), IconSource = Text(values, key + ".Icon", ""), Subgrid = LoadSubgrid(values, key, settings.Language == "en"), Macro = LoadMacro(values, key), RecycleBin = LoadRecycleBin(values, key), Note = LoadNote(values, key) }); }
            // After reading the older file name, writes the result under ConfigPath so later loads
            // use it.
            if (!File.Exists(ConfigPath)) Save(settings);
            return settings;
        }

        public static void Save(GadgetSettings settings) {
            // The header line has no '=' and so is ignored by Load; booleans are written through
            // bool.ToString as True/False, which bool.TryParse reads back.
            List<string> lines = new List<string> { "; QuickStart-Gadget - portable configuration", "Version=13", "Columns=" + settings.Columns, "Rows=" + settings.Rows, "Gap=" + settings.Gap, "TileSize=" + settings.TileSize, "Title=" + Encode(settings.Title), "Language=" + Encode(settings.Language), "Left=" + settings.Left, "Top=" + settings.Top, "Collapsed=" + settings.Collapsed, "DockEdge=" + Encode(NormalizeDockEdge(settings.DockEdge)), "DockAutoHide=" + settings.DockAutoHide, "ShowOnAllDesktops=" + settings.ShowOnAllDesktops, "CloseSubgridOnTileClick=" + settings.CloseSubgridOnTileClick, "BackgroundOnlyTransparency=" + settings.BackgroundOnlyTransparency, "RunningIndicatorColor=" + Encode(IndicatorColorSettings.Normalize(settings.RunningIndicatorColor, IndicatorColorSettings.DefaultHex)), "ShowDockAccentLine=" + settings.ShowDockAccentLine };
            // Writes every tile in the list, while Load reads back only the first Columns*Rows of
            // them.
            for (int i = 0; i < settings.Tiles.Count; i++) {
                string key = "Tile" + (i + 1);
                lines.Add(key + ".Label=" + Encode(settings.Tiles[i].Label)); lines.Add(key + ".Target=" + Encode(settings.Tiles[i].Target)); lines.Add(key + ".Icon=" + Encode(settings.Tiles[i].IconSource)); SaveMacro(lines, key, settings.Tiles[i].Macro); SaveRecycleBin(lines, key, settings.Tiles[i].RecycleBin); SaveNote(lines, key, settings.Tiles[i].Note); SaveSubgrid(lines, key, settings.Tiles[i].Subgrid);
            }
            // Writing to a .tmp file first means a failed write leaves the existing configuration
            // in place; File.Replace then swaps the new file in, and File.Move is used when no
            // file exists yet.
            string tempPath = ConfigPath + ".tmp";
            File.WriteAllLines(tempPath, lines.ToArray(), new UTF8Encoding(false));
            if (File.Exists(ConfigPath)) File.Replace(tempPath, ConfigPath, null);
            else File.Move(tempPath, ConfigPath);
        }

        /// <summary>
        /// Base64 keeps '=', line breaks and other characters in user text from breaking the line
        /// format; null is stored like an empty string.
        /// </summary>
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        /// <summary>
        /// A missing key or undecodable Base64 yields fallback.
        /// </summary>
        private static string Text(Dictionary<string, string> values, string key, string fallback) { string encoded; if (!values.TryGetValue(key, out encoded)) return fallback; try { return Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); } catch { return fallback; } }
        /// <summary>
        /// Missing or non-integer values yield fallback; parsing uses the invariant culture.
        /// </summary>
        private static int Int(Dictionary<string, string> values, string key, int fallback) { string raw; int value; if (!values.TryGetValue(key, out raw) || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return fallback; return value; }
        /// <summary>
        /// Clamps into [min, max], e.g. Limit(0, 1, 64) is 1 and Limit(100, 1, 64) is 64.
        /// </summary>
        private static int Limit(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        private static bool Bool(Dictionary<string, string> values, string key, bool fallback) { string raw; bool value; if (!values.TryGetValue(key, out raw) || !bool.TryParse(raw, out value)) return fallback; return value; }
        /// <summary>
        /// Any value other than "en", in any letter case, becomes "de".
        /// </summary>
        private static string NormalizeLanguage(string value) { return string.Equals(value, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de"; }
        /// <summary>
        /// Matching is case-sensitive after trimming, so "left" becomes "None".
        /// </summary>
        private static string NormalizeDockEdge(string value) { string normalized = (value ?? "").Trim(); return normalized == "Left" || normalized == "Right" || normalized == "Top" || normalized == "Bottom" ? normalized : "None"; }

        /// <summary>
        /// Returns null unless Enabled is True; columns and rows are clamped to 1..16, and exactly
        /// Columns*Rows subgrid tiles are built, with defaults for missing keys.
        /// </summary>
        private static SubgridModel LoadSubgrid(Dictionary<string, string> values, string tileKey, bool english) {
            if (!Bool(values, tileKey + ".Subgrid.Enabled", false)) return null;
            SubgridModel subgrid = new SubgridModel { Title = Text(values, tileKey + ".Subgrid.Title", english ? "SUBGRID" : "UNTERGRID"), Columns = Limit(Int(values, tileKey + ".Subgrid.Columns", 3), 1, 16), Rows = Limit(Int(values, tileKey + ".Subgrid.Rows", 2), 1, 16), Tiles = new List<SubgridTileModel>() };
            int count = subgrid.Columns * subgrid.Rows;
            for (int i = 1; i <= count; i++) {
                string key = tileKey + ".Subgrid.Tile" + i;
                subgrid.Tiles.Add(new SubgridTileModel { Label = Text(values, key + ".Label", english ? "TILE " + i : "KACHEL " + i), Target = Text(values, key + ".Target", ""), IconSource = Text(values, key + ".Icon", ""), Macro = LoadMacro(values, key), RecycleBin = LoadRecycleBin(values, key), Note = LoadNote(values, key) });
            }
            return subgrid;
        }

        /// <summary>
        /// Writes only Enabled=False for a tile without a subgrid; otherwise at most Columns*Rows
        /// tiles, so a 3x2 subgrid holding eight tiles saves six.
        /// </summary>
        private static void SaveSubgrid(List<string> lines, string tileKey, SubgridModel subgrid) {
            bool enabled = subgrid != null;
            lines.Add(tileKey + ".Subgrid.Enabled=" + enabled);
            if (!enabled) return;
            lines.Add(tileKey + ".Subgrid.Title=" + Encode(subgrid.Title));
            lines.Add(tileKey + ".Subgrid.Columns=" + subgrid.Columns);
            lines.Add(tileKey + ".Subgrid.Rows=" + subgrid.Rows);
            int count = Math.Min(subgrid.Tiles.Count, subgrid.Columns * subgrid.Rows);
            for (int i = 0; i < count; i++) {
                string key = tileKey + ".Subgrid.Tile" + (i + 1);
                lines.Add(key + ".Label=" + Encode(subgrid.Tiles[i].Label)); lines.Add(key + ".Target=" + Encode(subgrid.Tiles[i].Target)); lines.Add(key + ".Icon=" + Encode(subgrid.Tiles[i].IconSource)); SaveMacro(lines, key, subgrid.Tiles[i].Macro); SaveRecycleBin(lines, key, subgrid.Tiles[i].RecycleBin); SaveNote(lines, key, subgrid.Tiles[i].Note);
            }
        }

        /// <summary>
        /// A note exists only when Enabled is True; its text defaults to empty.
        /// </summary>
        private static NoteModel LoadNote(Dictionary<string, string> values, string key) {
            if (!Bool(values, key + ".Note.Enabled", false)) return null;
            return new NoteModel { Text = Text(values, key + ".Note.Text", "") };
        }

        private static void SaveNote(List<string> lines, string key, NoteModel note) {
            bool enabled = note != null;
            lines.Add(key + ".Note.Enabled=" + enabled);
            if (enabled) lines.Add(key + ".Note.Text=" + Encode(note.Text));
        }

        private static RecycleBinModel LoadRecycleBin(Dictionary<string, string> values, string key) {
            if (!Bool(values, key + ".RecycleBin.Enabled", false)) return null;
            return new RecycleBinModel {
                EmptyIconSource = Text(values, key + ".RecycleBin.EmptyIcon", ""),
                FullIconSource = Text(values, key + ".RecycleBin.FullIcon", "")
            };
        }

        private static void SaveRecycleBin(List<string> lines, string key, RecycleBinModel recycleBin) {
            bool enabled = recycleBin != null;
            lines.Add(key + ".RecycleBin.Enabled=" + enabled);
            if (!enabled) return;
            lines.Add(key + ".RecycleBin.EmptyIcon=" + Encode(recycleBin.EmptyIconSource));
            lines.Add(key + ".RecycleBin.FullIcon=" + Encode(recycleBin.FullIconSource));
        }

        /// <summary>
        /// A stored Script takes precedence and Events is not read. Otherwise the older Events
        /// value, a ';'-separated list of delay,virtualKey,down triples, is parsed with malformed
        /// entries skipped and then turned into a script; Events is cleared, so a loaded macro only
        /// ever carries Script.
        /// </summary>
        private static KeyboardMacroModel LoadMacro(Dictionary<string, string> values, string key) {
            if (!Bool(values, key + ".Macro.Enabled", false)) return null;
            KeyboardMacroModel macro = new KeyboardMacroModel {
                StartDelayMs = Limit(Int(values, key + ".Macro.StartDelay", 3000), 0, 10000),
                Script = Text(values, key + ".Macro.Script", ""),
                Events = new List<KeyboardMacroEvent>()
            };
            if (!string.IsNullOrEmpty(macro.Script)) return macro;
            string[] rawEvents = Text(values, key + ".Macro.Events", "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawEvent in rawEvents) {
                string[] parts = rawEvent.Split(',');
                int delay, virtualKey, keyDown;
                if (parts.Length == 3 && int.TryParse(parts[0], out delay) && int.TryParse(parts[1], out virtualKey) && int.TryParse(parts[2], out keyDown))
                    macro.Events.Add(new KeyboardMacroEvent { DelayMs = Limit(delay, 0, 60000), VirtualKey = Limit(virtualKey, 1, 255), KeyDown = keyDown != 0 });
            }
            // No usable events, or events that produce no script (for example only modifier keys),
            // mean no macro.
            if (macro.Events.Count == 0) return null;
            macro.Script = LegacyMacroScript(macro.Events);
            macro.Events.Clear();
            return string.IsNullOrEmpty(macro.Script) ? null : macro;
        }

        private static void SaveMacro(List<string> lines, string key, KeyboardMacroModel macro) {
            // Only a macro with a non-empty script is written; Events is never saved, so the
            // triple format is only read.
            bool enabled = macro != null && !string.IsNullOrEmpty(macro.Script);
            lines.Add(key + ".Macro.Enabled=" + enabled);
            if (!enabled) return;
            lines.Add(key + ".Macro.StartDelay=" + Limit(macro.StartDelayMs, 0, 10000));
            lines.Add(key + ".Macro.Script=" + Encode(macro.Script));
        }

        /// <summary>
        /// Tracks held modifiers and emits one {...} group per non-modifier key press, joining the
        /// held modifiers and the key with '+'; releases of non-modifier keys are ignored. Example:
        /// 17 down, 67 down, 67 up, 17 up maps to Keys ControlKey and C and gives {CTRL+C}.
        /// </summary>
        private static string LegacyMacroScript(List<KeyboardMacroEvent> events) {
            StringBuilder builder = new StringBuilder();
            List<string> active = new List<string>();
            foreach (KeyboardMacroEvent ev in events) {
                string key = ((Keys)ev.VirtualKey).ToString().ToUpperInvariant();
                // Modifiers are detected by Keys name: names containing CONTROL, SHIFT or WIN, or
                // ending in MENU, count, so left and right variants map to the same CTRL, SHIFT,
                // WIN or ALT.
                bool modifier = key.Contains("CONTROL") || key.Contains("SHIFT") || key.EndsWith("MENU") || key.Contains("WIN");
                if (ev.KeyDown && modifier) { string name = key.Contains("CONTROL") ? "CTRL" : key.Contains("SHIFT") ? "SHIFT" : key.EndsWith("MENU") ? "ALT" : "WIN"; if (!active.Contains(name)) active.Add(name); }
                else if (!ev.KeyDown && modifier) active.Remove(key.Contains("CONTROL") ? "CTRL" : key.Contains("SHIFT") ? "SHIFT" : key.EndsWith("MENU") ? "ALT" : "WIN");
                else if (ev.KeyDown) { List<string> combo = new List<string>(active); combo.Add(key == "RETURN" ? "ENTER" : key); builder.Append('{').Append(string.Join("+", combo.ToArray())).Append('}'); }
            }
            return builder.ToString();
        }
    }
}
