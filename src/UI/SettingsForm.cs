/*
 * Builds and runs the settings dialog, laid out as one scrolling column of controls. The
 * constructor takes a working copy of the stored settings, which only supplies the controls'
 * starting values. Build stacks the sections by passing a running y offset through the AddSection,
 * AddRow, AddCheck and AddHint helpers, each of which places its controls and advances y. Save
 * writes every control straight into the live settings object on AppCore's store, persists it,
 * then asks AppCore to apply it. Reset overwrites the live settings with fresh defaults except for
 * a kept set of properties. Hotkey warnings resize in place, and the team key is re-verified on
 * every edit.
 */
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

public sealed class SettingsForm : Form
{
    private readonly AppCore _core;
    /// <summary>
    /// Working copy made by Clone; it only seeds control values and is never written back, since
    /// OnSave writes into the store's settings directly.
    /// </summary>
    private AppSettings _s;

    private ComboBox _cboLang = null!;
    private TrackBar _trkOpacity = null!;
    private Label _lblOpacityVal = null!;
    private ComboBox _cboColor = null!;
    private TrackBar _trkSnap = null!;
    private Label _lblSnapVal = null!;
    private TrackBar _trkFont = null!;
    private Label _lblFontVal = null!;
    private CheckBox _chkMarkdown = null!;
    private CheckBox _chkLinks = null!;
    private CheckBox _chkAutoStart = null!;
    private CheckBox _chkShowMgr = null!;
    private CheckBox _chkNews = null!;
    private CheckBox _chkUpdate = null!;
    private CheckBox _chkHotkey = null!;
    private CheckBox _chkAltMenu = null!;
    private CheckBox _chkShellMenu = null!;
    private CheckBox _chkSessionLabels = null!;
    private CheckBox _chkLocalApi = null!;
    private CheckBox _chkBrowserTabs = null!;
    private TextBox _txtTeamKey = null!, _txtTeamFolder = null!;
    private Label _lblTeamState = null!;
    private Button _btnTeamPick = null!;
    private Button _btnCheckNow = null!;
    private Label _lblCheckNow = null!;
    // one key combo and one warning label per hotkey kind
    private readonly ComboBox?[] _cboKeys = new ComboBox?[HotkeyKeys.Kinds.Length];
    private readonly Label?[] _lblKeyWarn = new Label?[HotkeyKeys.Kinds.Length];
    /// <summary>
    /// Vertical space, in pixels, that each warning label currently pushes the rows below it down
    /// by. It is 0 while the warning is hidden, and SetKeyWarning uses it to undo the last shift
    /// before it applies the next one.
    /// </summary>
    private readonly int[] _keyWarnSpace = new int[HotkeyKeys.Kinds.Length];
    private NumericUpDown _numBackup = null!;
    private TextBox _txtBackupFolder = null!;
    private Button _btnBackupPick = null!;

    /// <summary>
    /// Fixed when the form is built; every pixel constant in this class goes through S, and every
    /// font used for measuring goes through SF, with this value.
    /// </summary>
    private readonly int _dpi;
    private int S(int v) => Dpi.Scale(v, _dpi);
    private Font SF(Font f) => Dpi.FontFor(f, _dpi);

    public SettingsForm(AppCore core, IWin32Window? owner = null)
    {
        _core = core;
        _s = Clone(core.Store.Settings);
        // The DPI is taken from the owner window before any size is computed, because every S()
        // call below depends on it.
        _dpi = Dpi.ForOwner(owner);

        Text = Loc.T("set.title");
        // Automatic scaling is switched off so WinForms does not scale the already S()-scaled
        // sizes a second time.
        AutoScaleMode = AutoScaleMode.None;
        Size = new Size(S(480), S(620));
        MinimumSize = new Size(S(420), S(560));
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = Theme.UiFont(9);
        BackColor = Theme.UiBg;
        ForeColor = Theme.UiText;

        Build();
        Dpi.Place(this, owner);
    }

    private void Build()
    {
        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(S(24), S(16), S(8), 0) };
        // The fill panel is added before the bottom panel. WinForms docks from the back of the
        // collection, so the bottom strip takes its 52 px first and the body fills what is left.
        Controls.Add(body);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = S(52), BackColor = Theme.UiBg };
        Controls.Add(bottom);

        int y = 0;

        // ---- Appearance --------------------------------------------------
        AddSection(body, Loc.T("set.appearance"), ref y);
        _cboLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _cboLang.Items.AddRange(Loc.Languages.Select(l => $"{l.Native}  ({l.English})").ToArray());
        // Reads the language from the live settings rather than _s; both hold the same value at
        // this point. An unknown code gives -1, which falls back to the first language.
        int li = Array.FindIndex(Loc.Languages, l => l.Code == _core.Store.Settings.Language);
        _cboLang.SelectedIndex = li < 0 ? 0 : li;
        AddRow(body, Loc.T("mgr.language"), _cboLang, ref y, S(220));

        _trkOpacity = new TrackBar { Minimum = 40, Maximum = 100, TickFrequency = 10, SmallChange = 5 };
        // Opacity is stored as a fraction and shown as a percentage, e.g. 0.85 → tick 85 → "85%";
        // OnSave divides by 100.0 to reverse it.
        _trkOpacity.Value = (int)Math.Round(_s.DefaultOpacity * 100);
        _lblOpacityVal = new Label { AutoSize = true, Text = _trkOpacity.Value + "%" };
        // Only Scroll updates the value label; the stored value is read from the TrackBar itself
        // on Save.
        _trkOpacity.Scroll += (_, _) => _lblOpacityVal.Text = _trkOpacity.Value + "%";
        AddRowPair(body, Loc.T("set.defaultOpacity"), _trkOpacity, _lblOpacityVal, ref y);

        _cboColor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        for (int i = 0; i < Theme.Palette.Length; i++) _cboColor.Items.Add(Theme.PaletteName(i));
        _cboColor.SelectedIndex = Math.Clamp(_s.DefaultColorIndex, 0, Theme.Palette.Length - 1);
        AddRow(body, Loc.T("set.defaultColor"), _cboColor, ref y, S(130));

        _trkFont = new TrackBar { Minimum = 8, Maximum = 18, TickFrequency = 2, SmallChange = 1 };
        // A stored scale of 1.0 gives tick round(8 + 0.2 × 10) = 10, shown as "10pt".
        _trkFont.Value = FontScaleToTick(_s.FontScaleGlobal);
        _lblFontVal = new Label { AutoSize = true, Text = _trkFont.Value + "pt" };
        _trkFont.Scroll += (_, _) => _lblFontVal.Text = _trkFont.Value + "pt";
        AddRowPair(body, Loc.T("set.fontSize"), _trkFont, _lblFontVal, ref y);

        // ---- General -----------------------------------------------------
        y += S(12);
        AddSection(body, Loc.T("set.general"), ref y);
        _chkMarkdown = AddCheck(body, Loc.T("set.markdown"), _s.MarkdownLite, ref y);
        _chkLinks = AddCheck(body, Loc.T("set.autoLink"), _s.DetectLinks, ref y);
        // Autostart and the shell menu are read from their current system state, not from the
        // settings object. OnSave pushes them back through AppCore separately.
        _chkAutoStart = AddCheck(body, Loc.T("tray.autoStart"), _core.IsAutoStartRegistered(), ref y);
        _chkShowMgr = AddCheck(body, Loc.T("set.showMgrOnStart"), _s.ShowManagerOnStart, ref y);
        _chkHotkey = AddCheck(body, Loc.T("set.hotkey"), _s.HotkeyEnabled, ref y);

        // one row per hotkey kind, labelled by the kind's index
        string[] keyLabels = { Loc.T("set.newNoteKey"), Loc.T("set.labelKey"), Loc.T("set.findKey") };
        foreach (var kind in HotkeyKeys.Kinds)
        {
            int ki = (int)kind;
            var ids = HotkeyKeys.Ids(kind);
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var k in ids)
                combo.Items.Add(k == HotkeyKeys.Off ? Loc.T("set.findKeyOff") : HotkeyKeys.Display(kind, k));
            // The stored key is normalized, then looked up among the kind's ids. When it is not
            // found, IndexOf returns -1 and Math.Max selects the first entry.
            combo.SelectedIndex = Math.Max(0, Array.IndexOf(
                ids, HotkeyKeys.Normalize(kind, HotkeyKeys.Read(_s, kind))));
            AddRow(body, keyLabels[ki], combo, ref y, S(170));
            _cboKeys[ki] = combo;
            // The warning label sits at the current y but y is not advanced, so it starts with
            // zero height budget. SetKeyWarning later makes room by shifting the rows below it.
            _lblKeyWarn[ki] = new Label
            {
                AutoSize = false, Visible = false, UseMnemonic = false,
                Left = S(50), Top = y, Width = S(370), Height = S(20),
                ForeColor = Color.FromArgb(180, 60, 60),
                Font = new Font(body.Font.FontFamily, body.Font.Size - 1),
            };
            body.Controls.Add(_lblKeyWarn[ki]!);
            // The handler is attached after SelectedIndex is set, so building a combo does not
            // fire UpdateHotkeyRows while later combos in _cboKeys are still null.
            combo.SelectedIndexChanged += (_, _) => UpdateHotkeyRows();
        }
        // Toggling the master hotkey box enables or disables every key combo and re-evaluates the
        // warnings.
        _chkHotkey.CheckedChanged += (_, _) => UpdateHotkeyRows();

        _chkAltMenu = AddCheck(body, Loc.T("set.altMenu"), _s.AltRightClickMenu, ref y);
        _chkShellMenu = AddCheck(body, Loc.T("set.shellMenu"), ShellMenu.IsInstalled(), ref y);

        _trkSnap = new TrackBar { Minimum = 10, Maximum = 200, TickFrequency = 20, SmallChange = 5 };
        // Clamped into the TrackBar's 10..200 range before assignment, e.g. a stored 5 shows as 10
        // and is saved as 10.
        _trkSnap.Value = Math.Clamp(_s.SnapThreshold, 10, 200);
        _lblSnapVal = new Label { AutoSize = true, Text = _trkSnap.Value + "px" };
        _trkSnap.Scroll += (_, _) => _lblSnapVal.Text = _trkSnap.Value + "px";
        AddRowPair(body, Loc.T("set.snapThreshold"), _trkSnap, _lblSnapVal, ref y);

        // ---- Backup ------------------------------------------------------
        // An automatic safety copy.
        y += S(12);
        AddSection(body, Loc.T("set.backup"), ref y);
        _numBackup = new NumericUpDown { Minimum = 1, Maximum = 168, Width = S(80) };
        // Clamped to the control's 1..168 hour range; a stored 0 shows and saves as 1.
        _numBackup.Value = Math.Clamp(_s.BackupEveryHours, 1, 168);
        AddRow(body, Loc.T("set.backupEvery"), _numBackup, ref y, S(80));

        // Read-only, so the folder only changes through the picker button; OnSave trims it and
        // compares it with the stored folder.
        _txtBackupFolder = new TextBox { Text = _s.BackupFolder, Width = S(240), ReadOnly = true, BackColor = Theme.UiBg, ForeColor = Theme.UiText };
        _btnBackupPick = new Button { Text = "…", Width = S(32), Height = S(24), FlatStyle = FlatStyle.Flat };
        _btnBackupPick.FlatAppearance.BorderColor = Theme.UiLine;
        _btnBackupPick.AccessibleName = Loc.T("set.backupFolder");
        _btnBackupPick.Click += (_, _) =>
        {
            using var fd = new FolderBrowserDialog { Description = Loc.T("set.backupFolder") };
            // Starts the picker at the current folder when one is set; cancelling the dialog
            // leaves the text unchanged.
            if (!string.IsNullOrEmpty(_txtBackupFolder.Text)) fd.SelectedPath = _txtBackupFolder.Text;
            if (fd.ShowDialog(this) == DialogResult.OK) _txtBackupFolder.Text = fd.SelectedPath;
        };
        AddRowTriple(body, Loc.T("set.backupFolder"), _txtBackupFolder, _btnBackupPick, ref y);

        // ---- Automation & integrations -----------------------------------
        y += S(12);
        AddSection(body, Loc.T("set.automation"), ref y);
        _chkSessionLabels = AddCheck(body, Loc.T("set.sessionLabels"), _s.SessionLabels, ref y);
        AddHint(body, Loc.T("set.sessionLabelsHint"), ref y);
        _chkBrowserTabs = AddCheck(body, Loc.T("set.browserTabs"), _s.BrowserTabs, ref y);
        AddHint(body, Loc.T("set.browserTabsHint"), ref y);
        _chkLocalApi = AddCheck(body, Loc.T("set.localApi"), _s.LocalApi, ref y);
        AddHint(body, Loc.T("set.localApiHint"), ref y);

        // ---- Team (B2B) --------------------------------------------------
        // A license key and a shared folder.
        y += S(12);
        AddSection(body, Loc.T("set.team"), ref y);
        _txtTeamKey = new TextBox { Text = _s.TeamLicense, Width = S(250), BackColor = Theme.UiCard, ForeColor = Theme.UiText };
        // Re-verifies the key on every keystroke, so the status line tracks partial input as it is
        // typed.
        _txtTeamKey.TextChanged += (_, _) => UpdateTeamState();
        AddRow(body, Loc.T("set.teamLicense"), _txtTeamKey, ref y, S(250));

        _lblTeamState = new Label
        {
            AutoSize = false, Left = S(50), Top = y, Width = S(370), Height = S(32),
            ForeColor = Theme.UiSub, Font = new Font(Font.FontFamily, Font.Size - 1),
        };
        body.Controls.Add(_lblTeamState);
        // Advances past the fixed 32 px status label plus a 4 px gap.
        y += S(36);

        _txtTeamFolder = new TextBox { Text = _s.TeamFolder, Width = S(240), ReadOnly = true, BackColor = Theme.UiBg, ForeColor = Theme.UiText };
        _btnTeamPick = new Button { Text = "…", Width = S(32), Height = S(24), FlatStyle = FlatStyle.Flat };
        _btnTeamPick.FlatAppearance.BorderColor = Theme.UiLine;
        _btnTeamPick.AccessibleName = Loc.T("set.teamFolder");
        _btnTeamPick.Click += (_, _) =>
        {
            using var fd = new FolderBrowserDialog { Description = Loc.T("set.teamFolder") };
            if (!string.IsNullOrEmpty(_txtTeamFolder.Text)) fd.SelectedPath = _txtTeamFolder.Text;
            if (fd.ShowDialog(this) == DialogResult.OK) _txtTeamFolder.Text = fd.SelectedPath;
        };
        AddRowTriple(body, Loc.T("set.teamFolder"), _txtTeamFolder, _btnTeamPick, ref y);
        AddHint(body, Loc.T("set.teamHint"), ref y);
        // Called once here to show the state of the key loaded from settings; TextChanged does not
        // fire for the initial Text.
        UpdateTeamState();

        // ---- Privacy -----------------------------------------------------
        y += S(12);
        AddSection(body, Loc.T("set.privacy"), ref y);
        _chkNews = AddCheck(body, Loc.T("set.receiveNews"), _s.ReceiveNews, ref y);
        AddHint(body, Loc.T("set.receiveNewsHint"), ref y);
        _chkUpdate = AddCheck(body, Loc.T("set.checkUpdate"), _s.CheckUpdates, ref y);
        AddHint(body, Loc.T("set.checkUpdateHint"), ref y);

        _btnCheckNow = new Button
        {
            Text = Loc.T("set.checkNow"),
            Left = S(48), Top = y,
            Width = Theme.FitWidth(Loc.T("set.checkNow"), SF(Font), S(120), S(24)),
            Height = S(26), FlatStyle = FlatStyle.Flat,
        };
        _btnCheckNow.FlatAppearance.BorderColor = Theme.UiLine;
        _btnCheckNow.Click += OnCheckNow;
        body.Controls.Add(_btnCheckNow);
        _lblCheckNow = new Label
        {
            AutoSize = false,
            Left = _btnCheckNow.Right + S(8), Top = y + S(5),
            Width = Math.Max(S(120), S(426) - _btnCheckNow.Right), Height = S(20),
            ForeColor = Theme.UiSub,
            Font = new Font(Font.FontFamily, Font.Size - 1),
        };
        body.Controls.Add(_lblCheckNow);
        y += S(36);

        // Sets the scroll height from the final y plus a 20 px margin. This must come before
        // UpdateHotkeyRows, which adds its row shifts onto this value.
        body.AutoScrollMinSize = new Size(0, y + S(20));

        // Shows any warnings for the loaded keys, now that every combo exists and the scroll size
        // is set.
        UpdateHotkeyRows();

        // ---- Buttons -----------------------------------------------------
        // The footer buttons sit bottom-right; the Resize handler below places them.
        var btnSave = new Button
        {
            Text = Loc.T("set.save"),
            Width = Theme.FitWidth(Loc.T("set.save"), SF(Font), S(100), S(24)),
            Height = S(32), FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.OK,
        };
        btnSave.FlatAppearance.BorderColor = Theme.UiAccent;
        btnSave.BackColor = Theme.UiAccent;
        btnSave.ForeColor = Color.White;
        var btnReset = new Button
        {
            Text = Loc.T("set.reset"),
            Width = Theme.FitWidth(Loc.T("set.reset"), SF(Font), S(100), S(24)),
            Height = S(32), FlatStyle = FlatStyle.Flat,
        };
        btnReset.FlatAppearance.BorderColor = Theme.UiLine;
        // Reset has no DialogResult, so the confirmation in OnReset can cancel without closing the
        // form.
        btnReset.Click += OnReset;
        var btnCancel = new Button
        {
            Text = Loc.T("set.cancel"),
            Width = Theme.FitWidth(Loc.T("set.cancel"), SF(Font), S(80), S(24)),
            Height = S(32), FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel,
        };
        btnCancel.FlatAppearance.BorderColor = Theme.UiLine;
        bottom.Controls.AddRange(new Control[] { btnSave, btnReset, btnCancel });
        // Lays out the buttons from the right edge leftwards: Cancel sits 16 px in, and Reset and
        // Save each sit 8 px to the left of the previous one. This also runs when docking first
        // sizes the panel.
        bottom.Resize += (_, _) =>
        {
            int right = bottom.ClientSize.Width - S(16);
            btnCancel.Left = right - btnCancel.Width; btnCancel.Top = S(10);
            btnReset.Left = btnCancel.Left - btnReset.Width - S(8); btnReset.Top = S(10);
            btnSave.Left = btnReset.Left - btnSave.Width - S(8); btnSave.Top = S(10);
        };
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        // Save carries DialogResult.OK and also runs OnSave, which writes, persists and applies
        // the settings before closing.
        btnSave.Click += OnSave;
    }

    // ---- layout helpers ---------------------------------------------------
    private void AddSection(Panel p, string title, ref int y)
    {
        var lbl = new Label
        {
            Text = title, AutoSize = true, UseMnemonic = false, Left = S(24), Top = y,
            Font = new Font(p.Font.FontFamily, p.Font.Size + 1, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 130, 200),
        };
        p.Controls.Add(lbl);
        // Each section title takes a fixed 28 px, whatever its font height.
        y += S(28);
    }

    // height of one line of body text at the current size — what decides whether
    // a long translation still fits beside its control or has to sit above it
    private int LabelH(Panel p, string label) =>
        TextRenderer.MeasureText(label ?? "", SF(p.Font)).Height;

    // a label that will not fit beside its control (English fits, de/es do not)
    // sits on a line of its own above the row — that is what the row is for
    private void AddRow(Panel p, string label, Control ctrl, ref int y, int ctrlW)
    {
        // The label's Top is taken before any overflow adjustment, so when y moves down the label
        // stays above the control.
        var lbl = new Label { Text = label, AutoSize = true, Left = S(32), Top = y + S(5) };
        // When the label cannot fit between x = 32 and the control at x = 220 with a 6 px gap, y
        // moves down by one text line plus 8 px, and the control goes on the next line.
        if (Theme.LabelOverflows(label, SF(p.Font), S(32), S(220), S(6))) y += LabelH(p, label) + S(8);
        ctrl.Left = S(220);
        ctrl.Top = y;
        ctrl.Width = ctrlW;
        p.Controls.AddRange(new[] { lbl, ctrl });
        // Rows are at least 28 px, or taller when the control is higher, e.g. a 30 px control
        // gives 34.
        y += Math.Max(S(28), ctrl.Height + S(4));
    }

    private void AddRowPair(Panel p, string label, Control main, Control side, ref int y)
    {
        var lbl = new Label { Text = label, AutoSize = true, Left = S(32), Top = y + S(5) };
        // Same overflow rule as AddRow, but the control starts at x = 200. The side label is fixed
        // at x = 358, 8 px past the 150 px main control.
        if (Theme.LabelOverflows(label, SF(p.Font), S(32), S(200), S(6))) y += LabelH(p, label) + S(8);
        main.Left = S(200);
        main.Top = y;
        main.Width = S(150);
        side.Left = S(358);
        side.Top = y + S(5);
        p.Controls.AddRange(new[] { lbl, main, side });
        y += Math.Max(S(32), main.Height + S(4));
    }

    // a row for a box with a "…" button flush against it
    private void AddRowTriple(Panel p, string label, Control main, Control side, ref int y)
    {
        var lbl = new Label { Text = label, AutoSize = true, Left = S(32), Top = y + S(5) };
        if (Theme.LabelOverflows(label, SF(p.Font), S(32), S(120), S(6))) y += LabelH(p, label) + S(8);
        main.Left = S(120);
        main.Top = y;
        // The button follows the box by 4 px, so it moves with whatever width the box was given.
        side.Left = main.Right + S(4);
        side.Top = y;
        p.Controls.AddRange(new[] { lbl, main, side });
        y += Math.Max(S(28), main.Height + S(6));
    }

    // a paragraph under the previous control — wraps and grows, read-only
    private Label AddHint(Panel p, string text, ref int y)
    {
        var small = new Font(p.Font.FontFamily, p.Font.Size - 1);
        // Measures the text wrapped at the label's 370 px width. NoPrefix keeps an '&' from being
        // treated as a mnemonic marker, which would change the measured width.
        int h = TextRenderer.MeasureText(text ?? "", SF(small), new Size(S(370), 0),
            TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        var lbl = new Label
        {
            Text = text, AutoSize = false, Left = S(50), Top = y, Width = S(370),
            Height = Math.Max(S(32), h + S(4)),
            ForeColor = Theme.UiSub,
            Font = small,
        };
        p.Controls.Add(lbl);
        y += lbl.Height + S(4);
        return lbl;
    }

    private string SelectedKey(HotkeyKind k)
    {
        var ids = HotkeyKeys.Ids(k);
        int i = _cboKeys[(int)k]!.SelectedIndex;
        // An index outside the kind's id list, including -1 for no selection, falls back to the
        // kind's default key.
        return i >= 0 && i < ids.Length ? ids[i] : HotkeyKeys.Default(k);
    }

    private void UpdateHotkeyRows()
    {
        bool en = _chkHotkey.Checked;
        foreach (var kind in HotkeyKeys.Kinds)
        {
            int ki = (int)kind;
            _cboKeys[ki]!.Enabled = en;
            var key = SelectedKey(kind);

            var msgs = new List<string>();
            // Warnings are only evaluated while hotkeys are enabled and the key is not Off. In any
            // other case the message list stays empty and the warning is hidden.
            if (en && key != HotkeyKeys.Off)
            {
                if (AppCore.HotkeyTypesCharacter(kind, key)) msgs.Add(Loc.T("set.hotkeyTypes"));
                if (_core.HotkeyTaken(kind, key)) msgs.Add(Loc.T("set.findKeyBusy"));
            }
            // Both messages can apply at once; they are joined with a space into one label.
            SetKeyWarning(ki, msgs.Count == 0 ? null : string.Join(" ", msgs));
        }
    }

    // grows the row to the message's height and pushes the rows under it — a
    // fixed-height Label cut the wider translations off mid-word
    private void SetKeyWarning(int i, string? text)
    {
        var lbl = _lblKeyWarn[i]!;
        var panel = lbl.Parent!;
        // A hidden warning wants 0 px; a shown one wants its measured wrapped height plus 4 px,
        // and 4 px more of spacing.
        int wanted = 0;
        if (text is not null)
        {
            int h = TextRenderer.MeasureText(text, SF(lbl.Font), new Size(lbl.Width, 0),
                TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            lbl.Text = text;
            lbl.Height = h + S(4);
            wanted = lbl.Height + S(4);
        }
        // Example: the first warning measures 30 px, so the label is 34 px and wanted is 38,
        // giving delta 38 − 0 = 38. Clearing it later gives delta 0 − 38 = −38.
        int delta = wanted - _keyWarnSpace[i];
        // Layout is suspended so the whole batch of Top changes is applied at once.
        panel.SuspendLayout();
        if (delta != 0)
        {
            foreach (Control c in panel.Controls)
                if (!ReferenceEquals(c, lbl) && c.Top >= lbl.Top + _keyWarnSpace[i]) c.Top += delta;
            if (panel is ScrollableControl sc)
                sc.AutoScrollMinSize = new Size(0, sc.AutoScrollMinSize.Height + delta);
        }
        lbl.Visible = text is not null;
        // Records the new reservation so that the next call computes its delta from this state.
        _keyWarnSpace[i] = wanted;
        panel.ResumeLayout();
    }

    private CheckBox AddCheck(Panel p, string label, bool on, ref int y)
    {
        var chk = new CheckBox { Text = label, AutoSize = true, Left = S(32), Top = y, Checked = on };
        p.Controls.Add(chk);
        // Each checkbox row takes a fixed 26 px.
        y += S(26);
        return chk;
    }

    // 80% .. 180% maps to ticks 8..18 (1 tick = +0.1)
    private static int FontScaleToTick(double scale) => (int)Math.Round(8 + (scale - 0.8) * 10);
    /// <summary>
    /// Inverse of FontScaleToTick, e.g. tick 13 → 0.8 + 5 × 0.1 = 1.3.
    /// </summary>
    private static double TickToFontScale(int tick) => 0.8 + (tick - 8) * 0.1;

    // ---- events -----------------------------------------------------------
    private void OnSave(object? sender, EventArgs e)
    {
        // Writes into the live settings object, so the changes are visible elsewhere even before
        // SaveSettings runs.
        var s = _core.Store.Settings;

        // language needs a restart
        int li = _cboLang.SelectedIndex;
        // The new language is stored and a notice is shown only when the selection differs from
        // the stored language.
        if (li >= 0 && li < Loc.Languages.Length)
        {
            string newLang = Loc.Languages[li].Code;
            if (newLang != s.Language)
            {
                s.Language = newLang;
                MessageBox.Show(this, Loc.T("set.restartNeeded"), Loc.T("set.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        s.DefaultOpacity = _trkOpacity.Value / 100.0;
        // No clamp is needed here, because the combo only offers palette indices.
        s.DefaultColorIndex = _cboColor.SelectedIndex;
        s.FontScaleGlobal = TickToFontScale(_trkFont.Value);
        s.MarkdownLite = _chkMarkdown.Checked;
        s.DetectLinks = _chkLinks.Checked;
        s.ShowManagerOnStart = _chkShowMgr.Checked;
        s.HotkeyEnabled = _chkHotkey.Checked;

        foreach (var kind in HotkeyKeys.Kinds)
            HotkeyKeys.Write(s, kind, SelectedKey(kind));
        s.AltRightClickMenu = _chkAltMenu.Checked;
        s.SnapThreshold = _trkSnap.Value;

        // changing the folder restarts the backup age, or the new folder
        // would inherit a copy made in the old one
        s.BackupEveryHours = (int)_numBackup.Value;
        var folder = _txtBackupFolder.Text.Trim();
        // The comparison ignores case, treats a null stored folder as empty, and uses the trimmed
        // text. Changing only the letter case therefore does not reset LastBackupUtc.
        if (!string.Equals(folder, s.BackupFolder ?? "", StringComparison.OrdinalIgnoreCase))
            s.LastBackupUtc = DateTime.MinValue;
        s.BackupFolder = folder;
        s.ReceiveNews = _chkNews.Checked;
        s.CheckUpdates = _chkUpdate.Checked;
        s.SessionLabels = _chkSessionLabels.Checked;
        s.BrowserTabs = _chkBrowserTabs.Checked;
        s.LocalApi = _chkLocalApi.Checked;
        s.TeamLicense = _txtTeamKey.Text.Trim();
        s.TeamFolder = _txtTeamFolder.Text.Trim();

        // Settings are saved first; autostart and the shell menu are then applied from their
        // checkboxes, and ApplySettings runs last.
        _core.Store.SaveSettings();
        _core.SetAutoStart(_chkAutoStart.Checked);
        _core.SetShellMenu(_chkShellMenu.Checked);
        _core.ApplySettings();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// async void, because this is an event handler; every exception is caught below so that none
    /// escapes to the UI thread.
    /// </summary>
    private async void OnCheckNow(object? sender, EventArgs e)
    {
        // The button is disabled to stop overlapping checks and is re-enabled in finally.
        _btnCheckNow.Enabled = false;
        _lblCheckNow.Text = Loc.T("upd.checking");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the label updates below run on the
            // thread that owns the controls.
            bool ok = await _core.News.CheckVersionAsync(true).ConfigureAwait(true);
            // The form may have been closed while the check ran; in that case the labels are no
            // longer touched.
            if (IsDisposed || _lblCheckNow.IsDisposed) return;
            if (!ok) { _lblCheckNow.Text = Loc.T("upd.errDownload"); return; }
            if (_core.News.UpdateAvailable(out var latest, out _))
            {
                _lblCheckNow.Text = string.Format(Loc.T("upd.available"), latest);
                // Clears any stored skipped version and deferral, then saves at once, before the
                // update panel is shown. This is persisted even if the dialog is later cancelled.
                _core.Store.Settings.SkipUpdateVersion = "";
                _core.Store.Settings.UpdateDeferUntilUtc = DateTime.MinValue;
                _core.Store.SaveSettings();
                _core.ShowUpdatePanel();
            }
            else
            {
                _lblCheckNow.Text = Loc.T("upd.latest");
            }
        }
        catch
        {
            // Any exception from the check is shown with the same download error text as a failed
            // check.
            if (!IsDisposed && !_lblCheckNow.IsDisposed)
                _lblCheckNow.Text = Loc.T("upd.errDownload");
        }
        finally
        {
            if (!IsDisposed && _btnCheckNow != null && !_btnCheckNow.IsDisposed)
                _btnCheckNow.Enabled = true;
        }
    }

    private void UpdateTeamState()
    {
        var key = _txtTeamKey.Text.Trim();
        // An empty or all-space key skips verification and shows the neutral prompt.
        if (key.Length == 0)
        {
            _lblTeamState.Text = Loc.T("team.needLicense");
            _lblTeamState.ForeColor = Theme.UiSub;
            return;
        }
        var info = Services.License.Verify(key, out var reason);
        if (info is { Valid: true })
        {
            // The organisation and seat count from the verified key are passed to the localized
            // text as arguments.
            _lblTeamState.Text = Loc.T("team.ok", info.Org, info.Seats);
            _lblTeamState.ForeColor = Color.FromArgb(40, 130, 70);
        }
        else
        {
            // Maps the verifier's reason to a message: "expired" → expired, "no_public_key" → not
            // ready. "signature", "format", "payload" and any other reason all map to bad key.
            _lblTeamState.Text = reason switch
            {
                "expired" => Loc.T("team.expired"),
                "signature" or "format" or "payload" => Loc.T("team.badKey"),
                "no_public_key" => Loc.T("team.notReady"),
                _ => Loc.T("team.badKey"),
            };
            _lblTeamState.ForeColor = Color.FromArgb(180, 60, 60);
        }
    }

    private void OnReset(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this, Loc.T("set.resetConfirm"), Loc.T("set.title"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        // Reset runs only after OK on the warning box; any other answer leaves everything
        // unchanged.
        ResetToDefaults();
    }

    // Back to where the program starts, as the person sees it: panel position,
    // colours, fonts. "A default is where it starts"; everything underneath
    // it is kept.
    private void ResetToDefaults()
    {
        // A new AppSettings supplies the default value for every property.
        var fresh = new AppSettings();
        var s = _core.Store.Settings;

        // What the product knows about itself rather than what was picked —
        // wiping these would hatch a second client and ask the first run again.
        var keepLang = s.Language;
        var keepClientId = s.ClientId;
        var keepInstalled = s.InstalledUtc;
        var keepFirstPin = s.FirstPinReported;
        var keepAlive = s.LastAliveDay;
        var keepUpdateMark = s.LastUpdateNotified;
        var keepSkip = s.SkipUpdateVersion;
        var keepDefer = s.UpdateDeferUntilUtc;
        var keepUpdatedFrom = s.UpdatedFromVersion;
        var keepUpdatedNotes = s.UpdatedNotes;
        var keepTeamKey = s.TeamLicense;
        var keepTeamFolder = s.TeamFolder;
        var keepRules = s.Rules;
        // These values are captured before the copy loop overwrites them, and restored straight
        // after it.
        var keepMuted = s.SessionLabelMutedExes;

        // Copied from the fresh defaults rather than listed: a field added to
        // AppSettings tomorrow is carried here without anyone remembering
        // this method exists.
        foreach (var p in typeof(AppSettings).GetProperties())
        {
            if (!p.CanRead || !p.CanWrite) continue;
            // Copies only public properties that have both a getter and a setter; fields and
            // read-only properties keep their current values.
            p.SetValue(s, p.GetValue(fresh));
        }

        s.Language = keepLang;
        s.ClientId = keepClientId;
        s.InstalledUtc = keepInstalled;
        s.FirstPinReported = keepFirstPin;
        s.LastAliveDay = keepAlive;
        s.LastUpdateNotified = keepUpdateMark;
        s.SkipUpdateVersion = keepSkip;
        s.UpdateDeferUntilUtc = keepDefer;
        s.UpdatedFromVersion = keepUpdatedFrom;
        s.UpdatedNotes = keepUpdatedNotes;
        s.TeamLicense = keepTeamKey;
        s.TeamFolder = keepTeamFolder;
        s.Rules = keepRules;
        // The kept language means a reset never changes the language, so no restart notice is
        // shown. Autostart and the shell menu are not changed here either.
        s.SessionLabelMutedExes = keepMuted;

        // The reset is persisted and applied immediately, and the dialog closes with OK. The
        // form's controls are not refreshed to the defaults.
        _core.Store.SaveSettings();
        _core.ApplySettings();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds a new AppSettings from the listed properties only; any property not listed here keeps
    /// its AppSettings default in the copy.
    /// </summary>
    private static AppSettings Clone(AppSettings src) => new()
    {
        Language = src.Language, AutoStart = src.AutoStart, SnapThreshold = src.SnapThreshold,
        SnapGap = src.SnapGap, ShowManagerOnStart = src.ShowManagerOnStart,
        DefaultColorIndex = src.DefaultColorIndex, DefaultOpacity = src.DefaultOpacity,
        HotkeyEnabled = src.HotkeyEnabled, NewNoteHotkey = src.NewNoteHotkey, LabelHotkey = src.LabelHotkey,
        FindHotkey = src.FindHotkey,
        MarkdownLite = src.MarkdownLite, DetectLinks = src.DetectLinks,
        SortBy = src.SortBy, GroupByWindow = src.GroupByWindow,
        BackupFolder = src.BackupFolder, BackupEveryHours = src.BackupEveryHours,
        ReceiveNews = src.ReceiveNews, CheckUpdates = src.CheckUpdates,
        FontScaleGlobal = src.FontScaleGlobal, AltRightClickMenu = src.AltRightClickMenu,
        ShellContextMenu = src.ShellContextMenu,
        SkipUpdateVersion = src.SkipUpdateVersion, UpdateDeferUntilUtc = src.UpdateDeferUntilUtc,
        UpdatedFromVersion = src.UpdatedFromVersion, UpdatedNotes = src.UpdatedNotes,
        SessionLabels = src.SessionLabels, BrowserTabs = src.BrowserTabs, LocalApi = src.LocalApi,
        TeamLicense = src.TeamLicense, TeamFolder = src.TeamFolder,
    };
}
