/*
 * Holds the in-memory settings tree: GadgetSettings owns the main grid's tiles, and each tile can
 * carry a subgrid, keyboard macro, recycle-bin icons or a note. Subgrid tiles carry the same
 * extras except a further subgrid, so nesting stops at one level. Each Clone copies lists and
 * nested models into new objects, so an edited copy shares no tile, list or event object with its
 * source. SubgridTileModel converts to and from TileModel when tiles move between levels.
 * IndicatorColorSettings reads the system accent colour and keeps colour strings in a #RRGGBB
 * form.
 */
using System;
using System.Collections.Generic;

namespace QuickStartGadget {
    internal sealed class TileModel {
        public string Label { get; set; }
        public string Target { get; set; }
        public string IconSource { get; set; }
        public SubgridModel Subgrid { get; set; }
        public KeyboardMacroModel Macro { get; set; }
        public RecycleBinModel RecycleBin { get; set; }
        public NoteModel Note { get; set; }

        /// <summary>
        /// Copies each nested model through its own Clone so the copy can be edited without
        /// touching this tile; the strings themselves are shared because strings cannot change.
        /// </summary>
        public TileModel Clone() {
            return new TileModel {
                Label = Label,
                Target = Target,
                IconSource = IconSource,
                Subgrid = Subgrid == null ? null : Subgrid.Clone(),
                Macro = Macro == null ? null : Macro.Clone(),
                RecycleBin = RecycleBin == null ? null : RecycleBin.Clone(),
                Note = Note == null ? null : Note.Clone()
            };
        }
    }

    internal sealed class SubgridTileModel {
        public string Label { get; set; }
        public string Target { get; set; }
        public string IconSource { get; set; }
        public KeyboardMacroModel Macro { get; set; }
        public RecycleBinModel RecycleBin { get; set; }
        public NoteModel Note { get; set; }

        public SubgridTileModel Clone() {
            return new SubgridTileModel {
                Label = Label,
                Target = Target,
                IconSource = IconSource,
                Macro = Macro == null ? null : Macro.Clone(),
                RecycleBin = RecycleBin == null ? null : RecycleBin.Clone(),
                Note = Note == null ? null : Note.Clone()
            };
        }

        /// <summary>
        /// Builds a main-grid tile from this subgrid tile; Subgrid is always null because a subgrid
        /// tile cannot own a subgrid.
        /// </summary>
        public TileModel ToTileModel() {
            return new TileModel {
                Label = Label,
                Target = Target,
                IconSource = IconSource,
                Subgrid = null,
                Macro = Macro == null ? null : Macro.Clone(),
                RecycleBin = RecycleBin == null ? null : RecycleBin.Clone(),
                Note = Note == null ? null : Note.Clone()
            };
        }

        /// <summary>
        /// Takes a main-grid tile into a subgrid; the tile's own Subgrid is not carried over and is
        /// absent from the result.
        /// </summary>
        public static SubgridTileModel FromTileModel(TileModel tile) {
            return new SubgridTileModel {
                Label = tile.Label,
                Target = tile.Target,
                IconSource = tile.IconSource,
                Macro = tile.Macro == null ? null : tile.Macro.Clone(),
                RecycleBin = tile.RecycleBin == null ? null : tile.RecycleBin.Clone(),
                Note = tile.Note == null ? null : tile.Note.Clone()
            };
        }
    }

    internal sealed class NoteModel {
        public string Text { get; set; }

        public NoteModel Clone() {
            // A member-wise copy is enough because the only field is an immutable string.
            return (NoteModel)MemberwiseClone();
        }
    }

    internal sealed class RecycleBinModel {
        public string EmptyIconSource { get; set; }
        public string FullIconSource { get; set; }

        public RecycleBinModel Clone() {
            return (RecycleBinModel)MemberwiseClone();
        }

        public static RecycleBinModel CreateDefault() {
            return new RecycleBinModel {
                EmptyIconSource = "",
                FullIconSource = ""
            };
        }
    }

    /// <summary>
    /// A key press or release with its virtual-key code and a delay in milliseconds; SettingsStore
    /// clamps DelayMs to 0..60000 and VirtualKey to 1..255 when loading.
    /// </summary>
    internal sealed class KeyboardMacroEvent {
        public int DelayMs { get; set; }
        public int VirtualKey { get; set; }
        public bool KeyDown { get; set; }

        public KeyboardMacroEvent Clone() {
            return (KeyboardMacroEvent)MemberwiseClone();
        }
    }

    /// <summary>
    /// A macro as a text Script plus a start delay; Events holds the older per-key form, which
    /// SettingsStore turns into Script on load and then clears.
    /// </summary>
    internal sealed class KeyboardMacroModel {
        public int StartDelayMs { get; set; }
        public string Script { get; set; }
        public List<KeyboardMacroEvent> Events { get; set; }

        public KeyboardMacroModel Clone() {
            KeyboardMacroModel result = (KeyboardMacroModel)MemberwiseClone();
            // Replaces the shared list with a new one holding cloned events, so the copy never
            // shares event objects; a null Events list becomes an empty one.
            result.Events = new List<KeyboardMacroEvent>();
            if (Events != null) {
                foreach (KeyboardMacroEvent ev in Events)
                    result.Events.Add(ev.Clone());
            }
            return result;
        }

        /// <summary>
        /// StartDelayMs 3000 is the same default SettingsStore uses when the key is missing.
        /// </summary>
        public static KeyboardMacroModel CreateDefault() {
            return new KeyboardMacroModel {
                StartDelayMs = 3000,
                Script = "",
                Events = new List<KeyboardMacroEvent>()
            };
        }
    }

    internal sealed class SubgridModel {
        public string Title { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public List<SubgridTileModel> Tiles { get; set; }

        public SubgridModel Clone() {
            // Copies Title, Columns and Rows, then rebuilds Tiles with cloned entries; Tiles must
            // not be null here.
            SubgridModel result = (SubgridModel)MemberwiseClone();
            result.Tiles = new List<SubgridTileModel>();
            foreach (SubgridTileModel tile in Tiles)
                result.Tiles.Add(tile.Clone());
            return result;
        }

        /// <summary>
        /// Starts with an empty Tiles list; SettingsStore builds Columns*Rows tiles when loading (6
        /// for this 3x2 default), and Save writes at most that many.
        /// </summary>
        public static SubgridModel CreateDefault(bool english) {
            return new SubgridModel {
                Title = english ? "SUBGRID" : "UNTERGRID",
                Columns = 3,
                Rows = 2,
                Tiles = new List<SubgridTileModel>()
            };
        }
    }

    /// <summary>
    /// Root of the persisted configuration; SettingsStore reads and writes every property here, and
    /// Load creates exactly Columns*Rows tiles.
    /// </summary>
    internal sealed class GadgetSettings {
        public int Columns { get; set; }
        public int Rows { get; set; }
        public int Gap { get; set; }
        public int TileSize { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public bool Collapsed { get; set; }
        public string DockEdge { get; set; }
        public bool DockAutoHide { get; set; }
        public bool ShowOnAllDesktops { get; set; }
        public bool CloseSubgridOnTileClick { get; set; }
        public bool BackgroundOnlyTransparency { get; set; }
        public string RunningIndicatorColor { get; set; }
        public bool ShowDockAccentLine { get; set; }
        public List<TileModel> Tiles { get; set; }

        public GadgetSettings Clone() {
            // Scalar settings come over via MemberwiseClone; Tiles is rebuilt so editing the
            // copy's tiles leaves the original untouched.
            GadgetSettings result = (GadgetSettings)MemberwiseClone();
            result.Tiles = new List<TileModel>();
            foreach (TileModel tile in Tiles)
                result.Tiles.Add(tile.Clone());
            return result;
        }

        public static GadgetSettings CreateDefault() {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // labels and targets are paired by index and both hold eight entries, matching the 4x2
            // default grid below.
            string[] labels = { "DOKUMENTE", "DOWNLOADS", "BILDER", "DESKTOP", "PROJEKTE", "ARCHIV", "NETZWERK", "SYSTEM" };
            string[] targets = {
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                System.IO.Path.Combine(profile, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                @"C:\Projekte", @"D:\Archiv", @"\\SERVER\Freigabe", @"C:\"
            };
            // Language "de" matches the German labels above; the running-indicator colour comes
            // from the current system accent, falling back to DefaultHex.
            GadgetSettings result = new GadgetSettings {
                Columns = 4, Rows = 2, Gap = 6, TileSize = 72, Title = "QUICKSTART-GADGET",
                Language = "de", Left = -1, Top = -1, Collapsed = false, DockEdge = "None", DockAutoHide = true, ShowOnAllDesktops = false, CloseSubgridOnTileClick = false, BackgroundOnlyTransparency = false, RunningIndicatorColor = IndicatorColorSettings.WindowsAccentHex(), ShowDockAccentLine = false, Tiles = new List<TileModel>()
            };
            for (int i = 0; i < labels.Length; i++)
                result.Tiles.Add(new TileModel { Label = labels[i], Target = targets[i], IconSource = "" });
            return result;
        }
    }

    /// <summary>
    /// Converts between the DWM accent colour, the #RRGGBB strings kept in settings and
    /// System.Drawing.Color.
    /// </summary>
    internal static class IndicatorColorSettings {
        internal const string DefaultHex = "#2A94FF";

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmGetColorizationColor(out uint colorizationColor, out bool opaqueBlend);

        /// <summary>
        /// Returns the accent as #RRGGBB when DwmGetColorizationColor reports success (0); any
        /// other result, or an exception from the call such as a missing dwmapi.dll, yields
        /// DefaultHex.
        /// </summary>
        internal static string WindowsAccentHex() {
            try {
                uint color;
                bool opaque;
                if (DwmGetColorizationColor(out color, out opaque) == 0) {
                    // The DWM value is laid out as 0xAARRGGBB and alpha is dropped; for example
                    // 0xC40078D7 gives #0078D7.
                    int r = (int)((color >> 16) & 0xFF), g = (int)((color >> 8) & 0xFF), b = (int)(color & 0xFF);
                    return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
                }
            } catch { }
            return DefaultHex;
        }

        /// <summary>
        /// Accepts six hex digits with or without a leading #, after trimming, and returns them
        /// upper-case with #, so " ff8800 " becomes "#FF8800". Invalid input falls back to
        /// fallback; when fallback is the same bad value or is itself invalid, the recursion ends
        /// at DefaultHex, which is valid.
        /// </summary>
        internal static string Normalize(string value, string fallback = DefaultHex) {
            string normalized = (value ?? "").Trim();
            if (normalized.Length == 6)
                normalized = "#" + normalized;
            int parsed;
            if (normalized.Length == 7 && normalized[0] == '#' && int.TryParse(normalized.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return "#" + normalized.Substring(1).ToUpperInvariant();
            return Normalize(fallback == value ? DefaultHex : fallback, DefaultHex);
        }

        /// <summary>
        /// Normalize always hands back a valid #RRGGBB, so the three two-digit substrings parse as
        /// red, green and blue with full opacity.
        /// </summary>
        internal static System.Drawing.Color Parse(string value) {
            string normalized = Normalize(value, DefaultHex);
            return System.Drawing.Color.FromArgb(
                Convert.ToInt32(normalized.Substring(1, 2), 16),
                Convert.ToInt32(normalized.Substring(3, 2), 16),
                Convert.ToInt32(normalized.Substring(5, 2), 16));
        }
    }
}
