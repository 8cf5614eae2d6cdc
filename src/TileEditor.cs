/*
 * Provides a WinForms panel that edits one launcher tile (label, launch target, icon and an
 * optional subgrid, keyboard macro, recycle bin or note), along with a painted gear/close button,
 * a thin accent line placed opposite a docked edge, and a COM helper that pulls a window onto the
 * current virtual desktop. The tile editor clones the model parts it is given, changes them
 * through dialogs and drag-and-drop, and hands reorder or copy drops between editors to its owner
 * through two events. A save runs PrepareForSave, then GetModel or GetSubgridModel for each
 * editor, then CompleteSave, so pre-rendered bitmaps are written out and then freed. SnapshotModel
 * returns an in-memory copy without storing any icon files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickStartGadget
{
    internal sealed class TileEditor : Panel
    {
        /// <summary>
        /// Clipboard format key under which a tile drag carries the dragging editor itself; drop
        /// handlers test for it before looking for files.
        /// </summary>
        private const string InternalTileFormat = "QuickStartGadget.TileEditor";
        private readonly Label number;
        private readonly PictureBox preview;
        private readonly TextBox label;
        private readonly TextBox target;
        private readonly ContextMenuStrip targetMenu;
        /// <summary>
        /// Chooses English or German for every visible text.
        /// </summary>
        private readonly bool english;
        /// <summary>
        /// When true, a subgrid button row is added and the panel is 32 px taller.
        /// </summary>
        private readonly bool allowSubgrid;

        private readonly Button subgridButton;
        /// <summary>
        /// Icon file path or "". The constructor turns null into "", and the Edit* handlers call
        /// StartsWith on it without a null check, so it has to stay non-null.
        /// </summary>
        private string iconSource;
        /// <summary>
        /// The four special kinds are private clones, so edits made in dialogs do not reach the
        /// caller's model until GetModel or SnapshotModel copies them out.
        /// </summary>
        private SubgridModel subgrid;
        private KeyboardMacroModel macro;
        private RecycleBinModel recycleBin;
        private NoteModel note;
        /// <summary>
        /// Bitmaps rendered by PrepareForSave, consumed by GetModel, GetSubgridModel and
        /// StoreRecycleBin, and freed by CompleteSave or Dispose.
        /// </summary>
        private Bitmap preparedIcon;
        private Bitmap preparedRecycleEmpty;
        private Bitmap preparedRecycleFull;

        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Zero-based position of the tile, kept in step with the header by SetNumber; it is passed
        /// as the index when previews are rendered and when the subgrid editor opens.
        /// </summary>
        private int ownerIndex;

        /// <summary>
        /// Raised with (dragged editor, this editor) when a tile header is dropped on this tile;
        /// the owner carries out the reorder.
        /// </summary>
        public event Action<TileEditor, TileEditor> ReorderRequested;
        /// <summary>
        /// Raised with (dragged editor, this editor) when another tile is dropped on this tile's
        /// subgrid button.
        /// </summary>
        public event Action<TileEditor, TileEditor> CopyToSubgridRequested;

        /// <summary>
        /// The order at the end matters: the preview is rendered while the target box still holds
        /// model.Target, UpdateSubgridState then may swap in a placeholder, and SetNumber sets both
        /// the header text and ownerIndex.
        /// </summary>
        public TileEditor(TileModel model, int index, bool useEnglish, bool canCreateSubgrid)
        {
            english = useEnglish;
            allowSubgrid = canCreateSubgrid;
            ownerIndex = index;
            subgrid = model.Subgrid == null ? null : model.Subgrid.Clone();
            macro = model.Macro == null ? null : model.Macro.Clone();
            recycleBin = model.RecycleBin == null ? null : model.RecycleBin.Clone();
            note = model.Note == null ? null : model.Note.Clone();
            Width = 220;
            // 210 px with the subgrid row, 178 px without it; the hint label moves by the same 32
            // px.
            Height = allowSubgrid ? 210 : 178;
            Margin = new Padding(6);
            BackColor = Color.FromArgb(30, 33, 31);
            BorderStyle = BorderStyle.FixedSingle;
            AllowDrop = true;

            iconSource = model.IconSource ?? "";

            number = new Label
            {
                Location = new Point(8, 6),
                Size = new Size(190, 18),
                ForeColor = Color.FromArgb(215, 238, 88),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.SizeAll
            };

            preview = new PictureBox
            {
                Location = new Point(8, 29),
                Size = new Size(72, 72),
                BackColor = Color.FromArgb(18, 20, 19),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                AllowDrop = true
            };

            label = Field(88, 29, 122, 23, false);
            label.Text = model.Label ?? "";
            // The target box is multiline so long paths wrap inside its 42 px height.
            target = Field(88, 59, 122, 42, true);
            target.Text = model.Target ?? "";

            var choose = SmallButton(english ? "TARGET" : "ZIEL", 8, 111);
            var icon = SmallButton("ICON", 116, 111);
            // Width 202 spans both small-button columns: 8 + 202 = 210, the right edge of the text
            // fields (88 + 122).
            subgridButton = allowSubgrid ? SmallButton("", 8, 143) : null;
            if (subgridButton != null) subgridButton.Width = 202;

            var hint = new Label
            {
                Text = english
                    ? "Drag tile header | drop target / icon"
                    : "Kachelkopf ziehen | Ziel / Icon ablegen",
                Location = new Point(8, allowSubgrid ? 179 : 147),
                Size = new Size(202, 18),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(145, 150, 145),
                Font = new Font("Segoe UI", 7.5f)
            };

            Controls.Add(number);
            Controls.Add(preview);
            Controls.Add(label);
            Controls.Add(target);
            Controls.Add(choose);
            Controls.Add(icon);
            if (subgridButton != null) Controls.Add(subgridButton);
            Controls.Add(hint);

            targetMenu = new ContextMenuStrip();
            targetMenu.Items.Add("Ordner / Folder ...", null, ChooseFolder);
            targetMenu.Items.Add("Programm / Application ...", null, ChooseFile);
            targetMenu.Items.Add(english ? "Keyboard macro ..." : "Tastaturmakro ...", null, EditMacro);
            targetMenu.Items.Add(english ? "Recycle bin ..." : "Papierkorb ...", null, EditRecycleBin);
            targetMenu.Items.Add(english ? "Note ..." : "Notiz ...", null, EditNote);
            // Opens the target menu directly below the button instead of at the mouse position.
            choose.Click += (_, __) => targetMenu.Show(choose, new Point(0, choose.Height));
            icon.Click += ChooseIcon;
            if (subgridButton != null) subgridButton.Click += EditSubgrid;

            // The header starts tile drags and also accepts drops, so dropping one header on
            // another reorders tiles. The panel body accepts targets, and the preview accepts
            // icons through DropIcon.
            number.MouseDown += StartInternalDrag;
            number.AllowDrop = true;
            number.DragEnter += EnterDrag;
            number.DragDrop += DropTarget;
            DragEnter += EnterDrag;
            DragDrop += DropTarget;
            preview.DragEnter += EnterDrag;
            preview.DragDrop += DropIcon;
            if (subgridButton != null)
            {
                subgridButton.AllowDrop = true;
                subgridButton.DragEnter += EnterSubgridDrag;
                subgridButton.DragDrop += DropIntoSubgrid;
                tips.SetToolTip(subgridButton, english
                    ? "Drop another tile here to copy it into this subgrid."
                    : "Eine andere Kachel hier ablegen, um sie in dieses Untergrid zu kopieren.");
            }

            RefreshPreview(index);
            UpdateSubgridState();
            SetNumber(index + 1);
        }
        /// <summary>
        /// Takes the one-based number. For example, 3 gives "TILE 03  ↕" and ownerIndex 2.
        /// </summary>
        public void SetNumber(int value)
        {
            ownerIndex = value - 1;
            number.Text = (english ? "TILE " : "KACHEL ") + value.ToString("00") + "  ↕";
        }

        /// <summary>
        /// Target is kept only for a plain tile; otherwise it is "", so placeholder text such as
        /// "[NOTE]" never leaves the editor. IconSource stays the raw chosen path because nothing
        /// is stored.
        /// </summary>
        internal TileModel SnapshotModel()
        {
            return new TileModel
            {
                Label = label.Text.Trim(),
                Target = subgrid == null && macro == null && recycleBin == null && note == null ? target.Text.Trim() : "",
                IconSource = iconSource ?? "",
                Subgrid = subgrid == null ? null : subgrid.Clone(),
                Macro = macro == null ? null : macro.Clone(),
                RecycleBin = recycleBin == null ? null : recycleBin.Clone(),
                Note = note == null ? null : note.Clone()
            };
        }

        /// <summary>
        /// Returns false when this tile has no subgrid, when the source is null or has a subgrid of
        /// its own (no nesting), or when the source has nothing to launch. Otherwise the tile list
        /// is padded to Columns×Rows and the first empty slot is filled. If no slot is empty, one
        /// row is added, up to 16 rows. For example, a full 3×2 grid with 6 tiles gets insertAt 6
        /// and Rows 3, is padded with "TILE 7" to "TILE 9", and the source lands at index 6.
        /// </summary>
        internal bool CopyShortcutIntoSubgrid(TileModel source)
        {
            if (subgrid == null || source == null || source.Subgrid != null)
                return false;
            if (string.IsNullOrWhiteSpace(source.Target) && source.Macro == null
                && source.RecycleBin == null && source.Note == null)
                return false;
            if (subgrid.Tiles == null) subgrid.Tiles = new List<SubgridTileModel>();
            // Math.Max keeps at least one slot when Columns or Rows is zero.
            int capacity = Math.Max(1, subgrid.Columns * subgrid.Rows);
            while (subgrid.Tiles.Count < capacity)
                subgrid.Tiles.Add(new SubgridTileModel { Label = (english ? "TILE " : "KACHEL ") + (subgrid.Tiles.Count + 1), Target = "", IconSource = "" });

            int free = subgrid.Tiles.FindIndex(IsEmptySubgridTile);
            if (free < 0)
            {
                if (subgrid.Rows >= 16) return false;
                int insertAt = capacity;
                subgrid.Rows++;
                capacity = subgrid.Columns * subgrid.Rows;
                while (subgrid.Tiles.Count < capacity)
                    subgrid.Tiles.Add(new SubgridTileModel { Label = (english ? "TILE " : "KACHEL ") + (subgrid.Tiles.Count + 1), Target = "", IconSource = "" });
                free = insertAt;
            }
            subgrid.Tiles[free] = SubgridTileModel.FromTileModel(source);
            UpdateSubgridState();
            return true;
        }
        /// <summary>
        /// The label is ignored, so padded placeholder tiles count as empty; a tile with only an
        /// icon counts as occupied.
        /// </summary>
        private static bool IsEmptySubgridTile(SubgridTileModel tile)
        {
            return tile == null || (string.IsNullOrWhiteSpace(tile.Target)
                && string.IsNullOrWhiteSpace(tile.IconSource)
                && tile.Macro == null && tile.RecycleBin == null && tile.Note == null);
        }

        /// <summary>
        /// Must run before GetModel or GetSubgridModel, or those fall back to StoreIcon from the
        /// source paths. CompleteSave runs first so bitmaps from an earlier unfinished save are
        /// freed rather than overwritten. The standard icon is rendered at 128 px for plain tiles
        /// and for special kinds that have their own icon. Special kinds without an icon get none,
        /// because their preview is drawn from the kind itself.
        /// </summary>
        internal void PrepareForSave()
        {
            CompleteSave();
            bool needsStandardIcon =
                (macro == null && recycleBin == null && note == null)
                || !String.IsNullOrWhiteSpace(iconSource);
            if (needsStandardIcon)
                preparedIcon = ShellTools.RenderIcon(iconSource, subgrid == null && macro == null && recycleBin == null && note == null ? target.Text.Trim() : "", ownerIndex, 128);
            // The two bin states are rendered with indices 0 and 1. A state without an icon path
            // stays null, and StoreRecycleBin then writes "" for it.
            if (recycleBin != null)
            {
                preparedRecycleEmpty = String.IsNullOrWhiteSpace(recycleBin.EmptyIconSource)
                    ? null : ShellTools.RenderIcon(recycleBin.EmptyIconSource, "", 0, 128);
                preparedRecycleFull = String.IsNullOrWhiteSpace(recycleBin.FullIconSource)
                    ? null : ShellTools.RenderIcon(recycleBin.FullIconSource, "", 1, 128);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; each bitmap is disposed once and its field cleared.
        /// </summary>
        internal void CompleteSave()
        {
            if (preparedIcon != null)
            {
                preparedIcon.Dispose();
                preparedIcon = null;
            }
            if (preparedRecycleEmpty != null) { preparedRecycleEmpty.Dispose(); preparedRecycleEmpty = null; }
            if (preparedRecycleFull != null) { preparedRecycleFull.Dispose(); preparedRecycleFull = null; }
        }

        /// <summary>
        /// index is the save position, which can differ from ownerIndex. For example, index 4
        /// stores the icon as "tile05" and the bin icons under "recycle-tile05". A special kind
        /// without a custom icon stores "" instead of a file.
        /// </summary>
        public TileModel GetModel(int index)
        {
            string icon =
                ((macro != null || recycleBin != null || note != null) && String.IsNullOrWhiteSpace(iconSource))
                    ? ""
                    : (preparedIcon != null
                        ? ShellTools.StoreRenderedIcon(preparedIcon, "tile" + (index + 1).ToString("00"))
                        : ShellTools.StoreIcon(iconSource, subgrid == null && macro == null && recycleBin == null && note == null ? target.Text.Trim() : "", index));
            RecycleBinModel binModel = StoreRecycleBin("recycle-tile" + (index + 1).ToString("00"));
            return new TileModel
            {
                Label = label.Text.Trim(),
                Target = subgrid == null && macro == null && recycleBin == null && note == null ? target.Text.Trim() : "",
                IconSource = icon,
                Subgrid = subgrid == null ? null : subgrid.Clone(),
                Macro = macro == null ? null : macro.Clone(),
                RecycleBin = binModel,
                Note = note == null ? null : note.Clone()
            };
        }

        /// <summary>
        /// Files are named from the prefix. For example, prefix "sub03" with index 0 gives
        /// "sub03-tile01" and "sub03-recycle-tile01". The subgrid tile model has no Subgrid member,
        /// so any subgrid is dropped and is not part of the target test.
        /// </summary>
        public SubgridTileModel GetSubgridModel(int index, string storagePrefix)
        {
            string stem = storagePrefix + "-tile" + (index + 1).ToString("00");
            string icon = (macro != null || recycleBin != null || note != null) && String.IsNullOrWhiteSpace(iconSource)
                ? ""
                : (preparedIcon != null
                    ? ShellTools.StoreRenderedIcon(preparedIcon, stem)
                    : ShellTools.StoreIcon(iconSource, macro == null && recycleBin == null && note == null ? target.Text.Trim() : "", stem));
            RecycleBinModel binModel = StoreRecycleBin(storagePrefix + "-recycle-tile" + (index + 1).ToString("00"));
            return new SubgridTileModel
            {
                Label = label.Text.Trim(),
                Target = macro == null && recycleBin == null && note == null ? target.Text.Trim() : "",
                IconSource = icon,
                Macro = macro == null ? null : macro.Clone(),
                RecycleBin = binModel,
                Note = note == null ? null : note.Clone()
            };
        }

        /// <summary>
        /// Builds a dark single-border text box at the given fixed position.
        /// </summary>
        private TextBox Field(int x, int y, int width, int height, bool multiline)
        {
            return new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                Multiline = multiline,
                BackColor = Color.FromArgb(18, 20, 19),
                ForeColor = Color.Gainsboro,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Builds a flat 94×27 button with its own bold font, which Dispose frees.
        /// </summary>
        private Button SmallButton(string text, int x, int y)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(94, 27),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(42, 45, 42),
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Only the left button starts a drag. The data object carries this editor under
        /// InternalTileFormat so the drop side gets the instance back; DoDragDrop returns when the
        /// drop ends.
        /// </summary>
        private void StartInternalDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var data = new DataObject();
            data.SetData(InternalTileFormat, this);
            DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        /// <summary>
        /// Tile drags show Move and file drops show Copy; anything else gets None, which refuses
        /// the drop.
        /// </summary>
        private void EnterDrag(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(InternalTileFormat)) e.Effect = DragDropEffects.Move;
            else e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// Accepts only tile drags, and only when this tile already holds a subgrid.
        /// </summary>
        private void EnterSubgridDrag(object sender, DragEventArgs e)
        {
            e.Effect = subgrid != null && e.Data.GetDataPresent(InternalTileFormat)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        /// <summary>
        /// A tile drop is passed on even when the source is this editor; the file branch is reached
        /// only for non-tile data. Only the first dropped file becomes the target.
        /// </summary>
        private void DropTarget(object sender, DragEventArgs e)
        {
            var source = e.Data.GetData(InternalTileFormat) as TileEditor;
            if (source != null)
            {
                if (ReorderRequested != null) ReorderRequested(source, this);
                return;
            }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0) SetTarget(files[0]);
        }

        /// <summary>
        /// Dropping a tile on its own subgrid button, or dropping with no subscriber, does nothing.
        /// </summary>
        private void DropIntoSubgrid(object sender, DragEventArgs e)
        {
            var source = e.Data.GetData(InternalTileFormat) as TileEditor;
            if (source == null || ReferenceEquals(source, this) || CopyToSubgridRequested == null)
                return;
            CopyToSubgridRequested(source, this);
        }

        /// <summary>
        /// Tile drags are ignored here so a header dropped on the preview does not become an icon.
        /// </summary>
        private void DropIcon(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(InternalTileFormat)) return;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                // With a recycle bin, the dropped file replaces the icon of the state the bin is
                // in right now: the full icon if it has items, otherwise the empty one.
                if (recycleBin != null)
                {
                    if (ShellTools.RecycleBinHasItems()) recycleBin.FullIconSource = files[0];
                    else recycleBin.EmptyIconSource = files[0];
                }
                else iconSource = files[0];
                RefreshPreview(ownerIndex);
            }
        }

        private void ChooseFolder(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
                if (dialog.ShowDialog(this) == DialogResult.OK) SetTarget(dialog.SelectedPath);
        }

        private void ChooseFile(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                // The first filter shows executables, scripts and shortcuts; the second lets the
                // user pick any file.
                dialog.Filter = "Programme / Applications|*.exe;*.com;*.bat;*.cmd;*.lnk|Alle Dateien / All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) SetTarget(dialog.FileName);
            }
        }

        private void ChooseIcon(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Bilder und Icons / Images and icons|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico;*.exe;*.lnk|Alle Dateien / All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    iconSource = dialog.FileName;
                    RefreshPreview(ownerIndex);
                }
            }
        }

        /// <summary>
        /// A plain path replaces any subgrid, macro, bin or note. The label comes from the folder
        /// name when the resolved path is a folder, otherwise from the file name of the original
        /// path, so a shortcut keeps its own name.
        /// </summary>
        private void SetTarget(string path)
        {
            subgrid = null;
            macro = null;
            recycleBin = null;
            note = null;
            target.Text = path;
            string resolved = ShellTools.ResolveShortcut(path);
            string source = Directory.Exists(resolved)
                ? new DirectoryInfo(resolved).Name
                : Path.GetFileNameWithoutExtension(path);
            // Applies when the path has no file name. For example, "D:\" when it is not an
            // existing folder: GetFileNameWithoutExtension gives "", so TrimEnd gives "D:" and the
            // label becomes "D".
            if (String.IsNullOrWhiteSpace(source))
                source = resolved.TrimEnd('\\').Replace(":", "");
            if (!String.IsNullOrWhiteSpace(source)) label.Text = source.ToUpperInvariant();
            // A custom icon is kept; only an empty one or one beginning with "Data"
            // (case-insensitive) follows the new target.
            if (String.IsNullOrWhiteSpace(iconSource) || iconSource.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                iconSource = path;
            RefreshPreview(ownerIndex);
            UpdateSubgridState();
        }

        /// <summary>
        /// Edits a clone, so cancelling leaves the subgrid untouched. A confirmed subgrid clears
        /// the other kinds, and RemoveRequested turns the tile back into a plain tile.
        /// </summary>
        private void EditSubgrid(object sender, EventArgs e)
        {
            var draft = subgrid == null ? SubgridModel.CreateDefault(english) : subgrid.Clone();
            using (var editor = new SubgridEditorForm(draft, ownerIndex, english))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                subgrid = editor.RemoveRequested ? null : editor.Result;
                if (subgrid != null)
                {
                    target.Text = "";
                    macro = null;
                    recycleBin = null;
                    note = null;
                }
                UpdateSubgridState();
                RefreshPreview(ownerIndex);
            }
        }

        /// <summary>
        /// Must run after every change of kind. The target box is disabled and shows a placeholder,
        /// checked in the order subgrid, macro, bin, note. When no kind is set, a leftover
        /// placeholder in either language is cleared so it can never be saved as a real target.
        /// </summary>
        private void UpdateSubgridState()
        {
            if (allowSubgrid && subgridButton != null)
            {
                subgridButton.Text = subgrid == null
                    ? (english ? "CREATE SUBGRID ..." : "UNTERGRID ANLEGEN ...")
                    : (english ? "EDIT SUBGRID ✓" : "UNTERGRID BEARBEITEN ✓");
                subgridButton.ForeColor = subgrid == null
                    ? Color.Gainsboro
                    : Color.FromArgb(215, 238, 88);
            }
            target.Enabled = subgrid == null && macro == null && recycleBin == null && note == null;
            if (subgrid != null)
                target.Text = english ? "[SUBGRID]" : "[UNTERGRID]";
            else if (macro != null)
                target.Text = english ? "[KEYBOARD MACRO]" : "[TASTATURMAKRO]";
            else if (recycleBin != null)
                target.Text = english ? "[RECYCLE BIN]" : "[PAPIERKORB]";
            else if (note != null)
                target.Text = english ? "[NOTE]" : "[NOTIZ]";
            else if (target.Text == "[SUBGRID]" || target.Text == "[UNTERGRID]"
                || target.Text == "[KEYBOARD MACRO]" || target.Text == "[TASTATURMAKRO]"
                || target.Text == "[RECYCLE BIN]" || target.Text == "[PAPIERKORB]"
                || target.Text == "[NOTE]" || target.Text == "[NOTIZ]")
                target.Text = "";
        }

        /// <summary>
        /// The old image is disposed only after the new one is assigned, so the PictureBox never
        /// shows a disposed image. The bin preview follows the bin's live state, and the built-in
        /// note and macro icons appear only when no custom icon is set.
        /// </summary>
        private void RefreshPreview(int index)
        {
            Image old = preview.Image;
            if (recycleBin != null)
            {
                bool full = ShellTools.RecycleBinHasItems();
                preview.Image = ShellTools.RenderRecycleBinIcon(
                    full ? recycleBin.FullIconSource : recycleBin.EmptyIconSource, full, 72);
            }
            else preview.Image = note != null && String.IsNullOrWhiteSpace(iconSource)
                ? ShellTools.RenderNoteIcon(72)
                : (macro != null && String.IsNullOrWhiteSpace(iconSource)
                    ? ShellTools.RenderMacroIcon(72)
                    : ShellTools.Render72(iconSource, target.Text, index));
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// On OK the other kinds are cleared even when the dialog returns no macro. The label is
        /// replaced only when it is empty or still a default "TILE …" or "KACHEL …" name.
        /// </summary>
        private void EditMacro(object sender, EventArgs e)
        {
            using (var editor = new MacroEditorForm(macro, english))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                macro = editor.Result;
                subgrid = null;
                recycleBin = null;
                note = null;
                target.Text = "";
                if (macro != null && iconSource.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                    iconSource = "";
                if (String.IsNullOrWhiteSpace(label.Text) || label.Text.StartsWith("KACHEL ") || label.Text.StartsWith("TILE "))
                    label.Text = english ? "MACRO" : "MAKRO";
                UpdateSubgridState();
                RefreshPreview(ownerIndex);
            }
        }


        /// <summary>
        /// Other kinds are cleared only when the dialog returns a bin. The tile icon is emptied
        /// because the bin uses its own empty and full icons.
        /// </summary>
        private void EditRecycleBin(object sender, EventArgs e)
        {
            using (var editor = new RecycleBinEditorForm(recycleBin, english))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                recycleBin = editor.Result;
                if (recycleBin != null)
                {
                    macro = null;
                    subgrid = null;
                    note = null;
                    iconSource = "";
                    target.Text = "";
                    if (String.IsNullOrWhiteSpace(label.Text) || label.Text.StartsWith("KACHEL ") || label.Text.StartsWith("TILE "))
                        label.Text = english ? "RECYCLE BIN" : "PAPIERKORB";
                }
                UpdateSubgridState();
                RefreshPreview(ownerIndex);
            }
        }

        /// <summary>
        /// RemoveRequested drops the note. A kept note clears the other kinds and sets a default
        /// label the same way EditMacro does.
        /// </summary>
        private void EditNote(object sender, EventArgs e)
        {
            using (var editor = new NoteEditorForm(note, english))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                note = editor.RemoveRequested ? null : editor.Result;
                if (note != null)
                {
                    macro = null;
                    recycleBin = null;
                    subgrid = null;
                    target.Text = "";
                    if (iconSource.StartsWith("Data", StringComparison.OrdinalIgnoreCase))
                        iconSource = "";
                    if (String.IsNullOrWhiteSpace(label.Text) || label.Text.StartsWith("KACHEL ") || label.Text.StartsWith("TILE "))
                        label.Text = english ? "NOTE" : "NOTIZ";
                }
                UpdateSubgridState();
                RefreshPreview(ownerIndex);
            }
        }

        /// <summary>
        /// Returns a clone whose icon paths point to stored files named stem + "-empty" and stem +
        /// "-full". Prepared bitmaps are used when they exist; a missing path stays "". With no bin
        /// it returns null.
        /// </summary>
        private RecycleBinModel StoreRecycleBin(string stem)
        {
            if (recycleBin == null) return null;
            var copy = recycleBin.Clone();
            copy.EmptyIconSource = String.IsNullOrWhiteSpace(recycleBin.EmptyIconSource)
                ? "" : (preparedRecycleEmpty != null
                    ? ShellTools.StoreRenderedIcon(preparedRecycleEmpty, stem + "-empty")
                    : ShellTools.StoreIcon(recycleBin.EmptyIconSource, "", stem + "-empty"));
            copy.FullIconSource = String.IsNullOrWhiteSpace(recycleBin.FullIconSource)
                ? "" : (preparedRecycleFull != null
                    ? ShellTools.StoreRenderedIcon(preparedRecycleFull, stem + "-full")
                    : ShellTools.StoreIcon(recycleBin.FullIconSource, "", stem + "-full"));
            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The preview image, the prepared bitmaps and the fonts of the header, hint and
                // buttons belong to this panel and are freed here.
                if (preview.Image != null) preview.Image.Dispose();
                // Children with no font of their own report the panel's Font through ambient
                // inheritance, so the comparison skips those.
                foreach (Control child in Controls) if (child.Font != Font) child.Font.Dispose();
                targetMenu.Dispose();
                tips.Dispose();
                CompleteSave();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Selects the shape that DockGlyphButton paints.
    /// </summary>
    internal enum DockGlyph
    {
        Gear = 0,
        Close = 1
    }

    /// <summary>
    /// A rail button that paints a gear or a close cross; Click comes from Control itself.
    /// </summary>
    internal sealed class DockGlyphButton : Control
    {
        private readonly DockGlyph glyph;
        /// <summary>
        /// True while the mouse is over the button; painting then uses the accent colour.
        /// </summary>
        private bool hover;

        public DockGlyphButton(DockGlyph kind, bool backgroundOnly)
        {
            glyph = kind;
            // The control paints itself double-buffered and repaints on resize so the glyph stays
            // centred.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // With background-only transparency the button itself is see-through and only the
            // glyph stays opaque.
            BackColor = backgroundOnly ? LauncherForm.TransparencyMask : Color.FromArgb(20, 22, 21);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = false;
            Invalidate();
        }

        /// <summary>
        /// r is 20% of the smaller side. For example, on a 30×30 button cx = cy = 15 and r = 6, so
        /// the cross spans 12 px. The gear is a ring of radius r with spokes from r out to 1.5r at
        /// 45° steps.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float cx = Width / 2f, cy = Height / 2f, r = Math.Min(Width, Height) * 0.2f;
            using (var pen = new Pen(hover ? Color.FromArgb(215, 238, 88) : Color.Gainsboro, 2f))
            {
                if (glyph == DockGlyph.Close)
                {
                    e.Graphics.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    e.Graphics.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                    return;
                }
                // A ring with eight teeth.
                e.Graphics.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
                for (int i = 0; i < 8; i++)
                {
                    float dx = (float)Math.Cos(i * Math.PI / 4), dy = (float)Math.Sin(i * Math.PI / 4);
                    e.Graphics.DrawLine(pen, cx + dx * r, cy + dy * r, cx + dx * r * 1.5f, cy + dy * r * 1.5f);
                }
            }
        }
    }

    /// <summary>
    /// A thin line in the accent colour on the panel side that stays on screen when the panel is
    /// docked and auto-hidden.
    /// </summary>
    internal sealed class DockAccentLineControl : Control
    {
        /// <summary>
        /// Width in pixels of the line across its edge.
        /// </summary>
        private const int Thickness = 3;

        public DockAccentLineControl(Color color, string dockEdge)
        {
            BackColor = color;
            SetDockEdge(dockEdge);
        }

        /// <summary>
        /// Any value other than "Left", "Right" or "Top", including null, gets the same anchoring
        /// as "Bottom".
        /// </summary>
        public void SetDockEdge(string edge)
        {
            // The anchor keeps the line on its side while the panel is resized.
            Anchor = edge == "Left" ? AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right
                : edge == "Right" ? AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
                : edge == "Top" ? AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
                : AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        }

        /// <summary>
        /// For example, a 200×600 client docked "Left" gives (197, 0, 3, 600). An unknown edge
        /// gives an empty rectangle.
        /// </summary>
        internal static Rectangle BoundsForDock(Size clientSize, string edge)
        {
            // The line faces away from the docked edge. Docked left, it runs down the right side.
            if (edge == "Left") return new Rectangle(clientSize.Width - Thickness, 0, Thickness, clientSize.Height);
            if (edge == "Right") return new Rectangle(0, 0, Thickness, clientSize.Height);
            if (edge == "Top") return new Rectangle(0, clientSize.Height - Thickness, clientSize.Width, Thickness);
            if (edge == "Bottom") return new Rectangle(0, 0, clientSize.Width, Thickness);
            return Rectangle.Empty;
        }
    }


    /// <summary>
    /// A COM interface declared by its IID on IUnknown. The method order must match the COM vtable,
    /// and PreserveSig returns each HRESULT as an int where 0 means success.
    /// </summary>
    [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IVirtualDesktopManager
    {
        [PreserveSig] int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out int onCurrentDesktop);
        [PreserveSig] int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
        [PreserveSig] int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }

    /// <summary>
    /// Pulls a window onto the current virtual desktop. The manager is created once; where it or
    /// COM is missing, every call leaves the window where it is.
    /// </summary>
    internal static class VirtualDesktopFollower
    {
        /// <summary>
        /// Stays null when creation failed.
        /// </summary>
        private static IVirtualDesktopManager manager;
        /// <summary>
        /// Set before the creation attempt, so a failing creation is not retried on later calls.
        /// </summary>
        private static bool created;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Returns without moving the window when the manager is missing, the query fails, or the
        /// window is already on the current desktop; any exception is swallowed.
        /// </summary>
        public static void MoveToCurrentDesktop(IntPtr window)
        {
            try
            {
                if (!created)
                {
                    created = true;
                    manager = (IVirtualDesktopManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A")));
                }
                int onCurrentDesktop;
                Guid desktop;
                if (manager == null || manager.IsWindowOnCurrentVirtualDesktop(window, out onCurrentDesktop) != 0 || onCurrentDesktop != 0) return;
                // The foreground window is on the desktop the user is looking at.
                if (manager.GetWindowDesktopId(GetForegroundWindow(), out desktop) == 0)
                    manager.MoveWindowToDesktop(window, ref desktop);
            }
            catch { }
        }
    }
}
