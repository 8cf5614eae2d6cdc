/*
 * A modal settings dialog that edits a GadgetSettings object in place and hands the same object
 * back through Result once SAVE succeeds. The header holds the grid size, gap, tile size, title,
 * language, indicator colour and behaviour switches, and the body is a scrolling panel with one
 * TileEditor card per grid cell. Changing columns or rows adds or removes cards so that there are
 * always columns × rows of them. UpdateGridLimits caps those two counts by the grid capacity for
 * the current screen. SaveAndClose copies every control back into the settings and rebuilds the
 * tile list from the cards in their on-screen order. The static helpers at the end are shared with
 * the tile dialogs so they match this form's look.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuickStartGadget {
internal sealed class EditorForm : Form {
    /// <summary>
    /// The settings passed to the constructor are edited directly rather than copied; the colour
    /// picker writes to them even before SAVE is pressed.
    /// </summary>
    private readonly GadgetSettings working; private readonly NumericUpDown columns, rows, gap, tileSize;
    private readonly TextBox title;
    private readonly ComboBox language;
    private readonly CheckBox dockAutoHide, startWithWindows, showOnAllDesktops, closeSubgridOnTileClick, backgroundOnlyTransparency;
    private readonly Button runningIndicatorColor;
    private readonly CheckBox showDockAccentLine;
    private readonly FlowLayoutPanel cards;
    /// <summary>
    /// Set while EnsureCards is running, so that a nested call returns without doing anything.
    /// </summary>
    private bool changing;
    public GadgetSettings Result { get; private set; }

    public EditorForm(GadgetSettings settings) {
        working = settings; Text = T("QuickStart-Gadget konfigurieren","Configure QuickStart-Gadget");
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(980, 680); Size = new Size(1160, 820);
        BackColor = Color.FromArgb(14, 16, 15); ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 9);
        Panel header = new Panel { Dock = DockStyle.Top, Height = 295, BackColor = Color.FromArgb(20, 23, 21) };
        header.Controls.Add(Caption(T("GADGET-KONFIGURATION","GADGET CONFIGURATION"), 22, 14, 13, Color.FromArgb(215, 238, 88)));
        Version version = typeof(EditorForm).Assembly.GetName().Version;
        Label versionLabel = Caption("VERSION " + version.ToString(2), 1040, 18, 8, Color.FromArgb(160, 165, 160));
        versionLabel.Name = "VersionLabel";
        versionLabel.AutoSize = false; versionLabel.Size = new Size(120, 20); versionLabel.TextAlign = ContentAlignment.MiddleRight;
        versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        header.Controls.Add(versionLabel);
        header.Controls.Add(Caption(T("Ordner, Programme, Notizen oder Tastaturmakros ablegen oder ein einstufiges Untergrid anlegen.","Assign folders, applications, notes or keyboard macros, or create a one-level subgrid."), 23, 45, 8.5f, Color.FromArgb(160, 165, 160)));
        columns = Number(1, 64, working.Columns, 23, 89);
        rows = Number(1, 64, working.Rows, 140, 89);
        gap = Number(0, 24, working.Gap, 257, 89);
        // With a range of 72 to 128 and steps of 8, the arrows move through 72, 80, … 128, which
        // is eight sizes.
        tileSize = Number(72, 128, working.TileSize, 374, 89); tileSize.Increment = 8;
        title = TextField(491, 89, 270, working.Title);
        language = new ComboBox { Location = new Point(491, 132), Size = new Size(150, 25), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(14, 16, 15), ForeColor = Color.Gainsboro };
        // Any stored language other than "en" selects Deutsch.
        language.Items.Add("Deutsch"); language.Items.Add("English"); language.SelectedIndex = working.Language == "en" ? 1 : 0;
        runningIndicatorColor = Button(IndicatorColorSettings.Normalize(working.RunningIndicatorColor, IndicatorColorSettings.DefaultHex), 760, 132, 86, 25);
        runningIndicatorColor.Name = "RunningIndicatorColorButton";
        UpdateIndicatorColorButton();
        runningIndicatorColor.Click += ChooseRunningIndicatorColor;
        showDockAccentLine = new CheckBox { Name = "ShowDockAccentLineCheckBox", Text = T("AKZENTLINIE","ACCENT LINE"), Checked = working.ShowDockAccentLine, Location = new Point(862, 133), Size = new Size(125, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        dockAutoHide = new CheckBox { Name = "DockAutoHideCheckBox", Text = T("Dock automatisch ausblenden","Automatically hide dock"), Checked = working.DockAutoHide, Location = new Point(23, 163), Size = new Size(300, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        // This box is filled from StartupManager's current state rather than from the settings,
        // and SaveAndClose writes it back through StartupManager.SetEnabled.
        startWithWindows = new CheckBox { Name = "StartWithWindowsCheckBox", Text = T("Mit Windows starten","Start with Windows"), Checked = StartupManager.IsEnabled(), Location = new Point(340, 163), Size = new Size(280, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        showOnAllDesktops = new CheckBox { Name = "ShowOnAllDesktopsCheckBox", Text = T("Auf allen virtuellen Desktops anzeigen","Show on all virtual desktops"), Checked = working.ShowOnAllDesktops, Location = new Point(23, 193), Size = new Size(420, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        closeSubgridOnTileClick = new CheckBox { Name = "CloseSubgridOnTileClickCheckBox", Text = T("Untergrid nach Kachelklick schließen","Close subgrid after tile click"), Checked = working.CloseSubgridOnTileClick, Location = new Point(460, 193), Size = new Size(420, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        backgroundOnlyTransparency = new CheckBox { Name = "BackgroundOnlyTransparencyCheckBox", Text = T("Nur Dock-Hintergrund transparent (Icons deckend)","Transparent dock background only (opaque icons)"), Checked = working.BackgroundOnlyTransparency, Location = new Point(23, 223), Size = new Size(520, 24), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        header.Controls.Add(Caption(T("SPALTEN","COLUMNS"), 23, 70, 7, Color.Gray)); header.Controls.Add(Caption(T("ZEILEN","ROWS"), 140, 70, 7, Color.Gray));
        header.Controls.Add(Caption(T("ABSTAND","GAP"), 257, 70, 7, Color.Gray)); header.Controls.Add(Caption(T("ZOOM / KACHELGRÖSSE","ZOOM / TILE SIZE"), 374, 70, 7, Color.Gray));
        header.Controls.Add(Caption(T("TITEL","TITLE"), 491, 70, 7, Color.Gray)); header.Controls.Add(Caption("SPRACHE / LANGUAGE", 491, 113, 7, Color.Gray));
        header.Controls.Add(Caption(T("INDIKATOR","INDICATOR"), 760, 113, 7, Color.Gray));
        header.Controls.Add(columns); header.Controls.Add(rows); header.Controls.Add(gap); header.Controls.Add(tileSize); header.Controls.Add(title); header.Controls.Add(language); header.Controls.Add(runningIndicatorColor); header.Controls.Add(showDockAccentLine);
        header.Controls.Add(dockAutoHide); header.Controls.Add(startWithWindows); header.Controls.Add(showOnAllDesktops);
        header.Controls.Add(closeSubgridOnTileClick); header.Controls.Add(backgroundOnlyTransparency);
        Button save = Button(T("SPEICHERN","SAVE"), 950, 248, 175, 31);
        save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        save.BackColor = Color.FromArgb(215, 238, 88); save.ForeColor = Color.FromArgb(12, 14, 13);
        save.Click += SaveAndClose; header.Controls.Add(save);
        // Keeps SAVE and the version label pinned near the right edge, and shrinks the title box
        // if they come close to it. At a header width of 1144, SAVE.Left = max(780, 1144−175−22) =
        // 947 and the title width = max(180, min(255, 947−491−14)) = 255. The version label goes
        // to max(700, 1144−120−22) = 1002.
        EventHandler place = delegate {
            save.Left = Math.Max(780, header.ClientSize.Width - save.Width - 22);
            title.Width = Math.Max(180, Math.Min(255, save.Left - title.Left - 14));
            versionLabel.Left = Math.Max(700, header.ClientSize.Width - versionLabel.Width - 22); };
        header.Resize += place; place(header, EventArgs.Empty);
        cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(14), BackColor = Color.FromArgb(14, 16, 15) };
        // The fill panel is added before the top-docked header so that the header takes its strip
        // first and the cards fill the space below it.
        Controls.Add(cards); Controls.Add(header);
        columns.ValueChanged += delegate { EnsureCards(); }; rows.ValueChanged += delegate { EnsureCards(); };
        tileSize.ValueChanged += delegate { UpdateGridLimits(); };
        gap.ValueChanged += delegate { UpdateGridLimits(); };
        // The limits are worked out again on Shown because by then the form sits on its final
        // screen, which may have a different working area from the one seen in the constructor.
        Shown += delegate { UpdateGridLimits(); };
        UpdateGridLimits();
        EnsureCards();
    }

    /// <summary>
    /// The current values are saved first because lowering a NumericUpDown's Maximum pulls its
    /// Value down with it. The saved values are then clamped to the new maximum. For example, if
    /// the capacity is 10 columns and 14 are set, Maximum becomes 10 and Value becomes 10, which
    /// fires ValueChanged and so EnsureCards. Math.Max keeps Maximum no lower than Minimum when the
    /// capacity is 0, and the maximum can also rise above the 64 set at creation.
    /// </summary>
    private void UpdateGridLimits() {
        Size capacity = LauncherForm.GridCapacity(Screen.FromControl(this).WorkingArea,
            (int)tileSize.Value, (int)gap.Value);
        decimal columnValue = columns.Value, rowValue = rows.Value;
        columns.Maximum = Math.Max(columns.Minimum, capacity.Width);
        rows.Maximum = Math.Max(rows.Minimum, capacity.Height);
        columns.Value = Math.Min(columnValue, columns.Maximum);
        rows.Value = Math.Min(rowValue, rows.Maximum);
    }

    private void EnsureCards() {
        if (changing) return; changing = true;
        // For example, 4 columns × 3 rows needs 12 cards.
        int needed = (int)(columns.Value * rows.Value);
        while (cards.Controls.Count < needed) {
            int index = cards.Controls.Count;
            // Cells beyond the stored tiles get an empty placeholder model numbered from 1. If the
            // grid shrinks and grows again, a card at that index is rebuilt from working.Tiles
            // again.
            TileModel model = index < working.Tiles.Count
                ? working.Tiles[index]
                : new TileModel { Label = "KACHEL " + (index + 1), Target = "", IconSource = "" };
            cards.Controls.Add(CreateCard(model, index)); }
        // Cards are removed from the end and disposed, so the first cards in the current order
        // stay.
        while (cards.Controls.Count > needed) {
            Control removed = cards.Controls[cards.Controls.Count - 1];
            cards.Controls.Remove(removed); removed.Dispose(); }
        int number = 1;
        // The cards are renumbered from 1 in panel order after any growth or shrinking.
        foreach (TileEditor tile in cards.Controls.OfType<TileEditor>()) tile.SetNumber(number++);
        changing = false;
    }

    private TileEditor CreateCard(TileModel model, int index) {
        // The English flag is taken from the stored settings, not from the language box, so a card
        // shows the language that was saved.
        TileEditor editor = new TileEditor(model, index, working.Language == "en", true);
        editor.ReorderRequested += ReorderCard;
        editor.CopyToSubgridRequested += CopyCardToSubgrid;
        return editor;
    }

    private void ReorderCard(TileEditor source, TileEditor destination) {
        ReorderCards(cards, source, destination);
    }

    private void CopyCardToSubgrid(TileEditor source, TileEditor destination) {
        TileModel snapshot = source.SnapshotModel();
        // CopyShortcutIntoSubgrid reports failure by returning false, and the user is told about
        // it here.
        if (!destination.CopyShortcutIntoSubgrid(snapshot))
            MessageBox.Show(this, T("Diese Kachel kann nicht in das Untergrid kopiert werden oder das Untergrid ist voll.", "This tile cannot be copied into the subgrid, or the subgrid is full."), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal static void ReorderCards(FlowLayoutPanel panel, TileEditor source, TileEditor destination) {
        // Nothing happens if an argument is null, if the source is dropped on itself, or if either
        // card is not a direct child of this panel.
        if (panel == null || source == null || destination == null || ReferenceEquals(source, destination)) return;
        if (!ReferenceEquals(source.Parent, panel) || !ReferenceEquals(destination.Parent, panel)) return;
        int targetIndex = panel.Controls.GetChildIndex(destination);
        // SetChildIndex moves the source to the destination's position and shifts the cards in
        // between. With A, B, C, D and A dropped on C, targetIndex is 2 and the order becomes B,
        // C, A, D.
        panel.Controls.SetChildIndex(source, targetIndex);
        int number = 1;
        foreach (TileEditor tile in panel.Controls.OfType<TileEditor>()) tile.SetNumber(number++);
        panel.Invalidate();
    }

    private void SaveAndClose(object sender, EventArgs e) {
        // The cards are captured before the try so that the finally block can call CompleteSave on
        // each of them, whether or not saving succeeds.
        List<TileEditor> editors = cards.Controls.OfType<TileEditor>().ToList();
        try {
            // The fields are assigned one by one. If a later step throws, the settings that were
            // already assigned keep their new values while the dialog stays open with an error
            // message.
            working.Columns = (int)columns.Value; working.Rows = (int)rows.Value;
            working.Gap = (int)gap.Value; working.TileSize = (int)tileSize.Value;
            working.Title = title.Text.Trim(); working.Language = language.SelectedIndex == 1 ? "en" : "de";
            working.DockAutoHide = dockAutoHide.Checked;
            working.ShowOnAllDesktops = showOnAllDesktops.Checked;
            working.CloseSubgridOnTileClick = closeSubgridOnTileClick.Checked;
            working.BackgroundOnlyTransparency = backgroundOnlyTransparency.Checked;
            // The colour itself is chosen in ChooseRunningIndicatorColor; here the stored text is
            // only normalised, with DefaultHex as the fallback.
            working.RunningIndicatorColor = IndicatorColorSettings.Normalize(working.RunningIndicatorColor,
                IndicatorColorSettings.DefaultHex);
            working.ShowDockAccentLine = showDockAccentLine.Checked;
            StartupManager.SetEnabled(startWithWindows.Checked);
            // The tile list is replaced only after SetEnabled returns, so a startup failure leaves
            // the old tiles in place.
            working.Tiles = new List<TileModel>();
            // Every card is prepared before any model is read. Models are then collected in
            // display order with their position as the index.
            foreach (TileEditor editor in editors) editor.PrepareForSave();
            int index = 0; foreach (TileEditor editor in editors) working.Tiles.Add(editor.GetModel(index++));
            Result = working; DialogResult = DialogResult.OK; Close();
        } catch (Exception ex) {
            MessageBox.Show(this, T("Die Konfiguration konnte nicht gespeichert werden:", "The configuration could not be saved:") + "\r\n\r\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            foreach (TileEditor editor in editors) editor.CompleteSave();
        }
    }
    internal static Label Caption(string text, int x, int y, float size, Color color) { return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = color, Font = new Font("Segoe UI", size, FontStyle.Bold) }; }

    private void ChooseRunningIndicatorColor(object sender, EventArgs e) {
        using (ColorDialog dialog = new ColorDialog {
            Color = IndicatorColorSettings.Parse(working.RunningIndicatorColor), FullOpen = true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The colour is written as uppercase #RRGGBB with the alpha dropped. For example,
            // R=255, G=128, B=0 becomes "#FF8000".
            working.RunningIndicatorColor = string.Format("#{0:X2}{1:X2}{2:X2}",
                dialog.Color.R, dialog.Color.G, dialog.Color.B);
            UpdateIndicatorColorButton();
        }
    }

    private void UpdateIndicatorColorButton() {
        string value = IndicatorColorSettings.Normalize(working.RunningIndicatorColor, IndicatorColorSettings.DefaultHex);
        Color color = IndicatorColorSettings.Parse(value);
        runningIndicatorColor.Text = value; runningIndicatorColor.BackColor = color;
        // GetBrightness is HSL lightness, (max+min)/2. For #FF8000 that is (1+0)/2 = 0.5, which is
        // below 0.52, so the text is white.
        runningIndicatorColor.ForeColor = color.GetBrightness() < 0.52f ? Color.White : Color.Black;
    }
    /// <summary>
    /// The starting value is clamped into [min, max]; a stored tile size of 140 opens as 128.
    /// </summary>
    internal static NumericUpDown Number(int min, int max, int value, int x, int y) { return new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Location = new Point(x, y), Size = new Size(92, 25), BackColor = Color.FromArgb(14, 16, 15), ForeColor = Color.WhiteSmoke, TextAlign = HorizontalAlignment.Center }; }
    /// <summary>
    /// A null value shows as an empty box.
    /// </summary>
    internal static TextBox TextField(int x, int y, int width, string value) { return new TextBox { Location = new Point(x, y), Size = new Size(width, 25), Text = value ?? "", BackColor = Color.FromArgb(14, 16, 15), ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.FixedSingle }; }
    internal static Button Button(string text, int x, int y, int width, int height) { return new Button { Text = text, Location = new Point(x, y), Size = new Size(width, height), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8, FontStyle.Bold) }; }
    private string T(string german, string english) { return Localization.Pick(working, german, english); }

    /// <summary>
    /// Gives a tile dialog this editor's look: a fixed modal frame, the dark colours, and a header
    /// with the caption that the caller adds once its other controls are in.
    /// </summary>
    internal static Panel StyleDialog(Form dialog, string caption, Size clientSize, int headerHeight) {
        dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false; dialog.ClientSize = clientSize;
        dialog.BackColor = Color.FromArgb(14, 16, 15); dialog.ForeColor = Color.WhiteSmoke; dialog.Font = new Font("Segoe UI", 9);
        // The header uses the same colours and caption style as this editor's header. It is
        // returned without being added, so the caller chooses when to add it.
        Panel header = new Panel { Dock = DockStyle.Top, Height = headerHeight, BackColor = Color.FromArgb(20, 23, 21) };
        header.Controls.Add(Caption(caption, 22, 14, 13, Color.FromArgb(215, 238, 88)));
        return header;
    }

    /// <summary>
    /// Adds CANCEL (the dialog's cancel button) at x, y and SAVE in the accent colour beside it,
    /// and returns SAVE.
    /// </summary>
    internal static Button AddSaveAndCancel(Form dialog, Control parent, bool english, int x, int y) {
        Button cancel = Button(english ? "CANCEL" : "ABBRECHEN", x, y, 110, 31);
        // CANCEL closes the modal dialog by itself through its DialogResult. SAVE gets no
        // DialogResult, so the caller has to handle its click.
        cancel.DialogResult = DialogResult.Cancel; dialog.CancelButton = cancel;
        // SAVE starts 122 px after CANCEL's left edge, which leaves a 12 px gap after the 110 px
        // CANCEL button.
        Button save = Button(english ? "SAVE" : "SPEICHERN", x + 122, y, 124, 31);
        save.BackColor = Color.FromArgb(215, 238, 88); save.ForeColor = Color.FromArgb(12, 14, 13);
        parent.Controls.Add(cancel); parent.Controls.Add(save);
        return save;
    }
}
}
