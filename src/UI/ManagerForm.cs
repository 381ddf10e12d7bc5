/*
 * Builds the manager window: a tab control with notes, rules and news pages, above a bottom bar of
 * program actions. RefreshList refills all three lists from AppCore's store, rules and news, and
 * restores each selection by Id. Note actions go through EachNote, which finds or opens the
 * NoteForm of each selected note, runs the action, marks the store dirty and refreshes. The
 * _filling flag is set while FillNotes writes the sort controls and while FillRules sets the check
 * boxes, so their change events do not write back. Export and Import wrap Transfer in a file
 * dialog and a ChoiceDialog, then reconcile the open note forms with the result.
 */
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>
/// The manager: the live notes (sorted by SortBy, grouped by window), the rules, the news notices,
/// and the doors to settings, about, diagnostics, export, import and exit.
/// AppCore keeps one and calls RefreshList when notes, rules or news change.
/// </summary>
public sealed class ManagerForm : Form
{
    private readonly AppCore _core;
    private readonly int _dpi;
    private int S(int v) => Dpi.Scale(v, _dpi);

    // SortBy values, in the order of the sort combo's items.
    private static readonly string[] SortKeys = { "updated", "created", "color", "text" };

    internal readonly ListView NoteList = MakeList(false);
    /// <summary>
    /// Only the rule list has check boxes; MakeList turns multi-select off for it and on for the
    /// other two lists.
    /// </summary>
    internal readonly ListView RuleList = MakeList(true);
    internal readonly ListView NewsList = MakeList(false);
    private readonly ComboBox _sort = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _group = new() { AutoSize = true };
    /// <summary>
    /// Assigned in Build, which the constructor runs before RefreshList, so they are set before any
    /// fill reads them.
    /// </summary>
    private TabPage _newsTab = null!;
    private readonly TextBox _newsBody = new();
    private FlatButton _newsOpen = null!;
    private readonly ToolTip _tip = new();
    // Set while lists are filled, so ItemChecked and the sort controls do not save.
    private bool _filling;
    /// <summary>
    /// Click count of the mouse press in progress on the rule list, reset on release. OnRuleChecked
    /// ignores check changes while it is above 1, that is, during a double-click.
    /// </summary>
    private int _ruleClicks;

    public ManagerForm(AppCore core)
    {
        _core = core;
        _dpi = Dpi.ForOwner(null);
        Text = Loc.T("tray.manager") + " - WindowPin";
        // Sizes go through S(); auto-scaling would apply the DPI twice.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(780), S(520));
        MinimumSize = new Size(S(600), S(400));
        Font = Theme.UiFont(9f);
        BackColor = Theme.UiBg;
        ForeColor = Theme.UiText;
        Icon = Theme.AppIcon;
        // Build must come first: FillNews writes to _newsTab and ShowNewsItem writes to _newsOpen.
        Build();
        RefreshList();
        Dpi.Place(this, null);
    }

    private static ListView MakeList(bool checks) => new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false, CheckBoxes = checks,
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, MultiSelect = !checks,
        HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Theme.UiCard, ForeColor = Theme.UiText,
    };

    // ---------------------------------------------------------------- layout

    private void Build()
    {
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(S(14), S(5)) };

        // Notes: new note/label, sort, group | list | open, show, hide, delete.
        var notes = Page(tabs, Loc.T("mgr.notes"));
        // The note column has width 0, so it takes whatever the kind, window and updated columns
        // leave.
        Columns(NoteList, ("mgr.col.note", 0), ("mgr.col.kind", 110), ("mgr.col.window", 220), ("mgr.col.updated", 120));
        NoteList.DoubleClick += (_, _) => OnOpen();
        NoteList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) OnOpen();
            else if (e.KeyCode == Keys.Delete) OnDelete();
        };
        notes.Controls.Add(NoteList);
        var newNote = Btn(Loc.T("mgr.newNote"), (_, _) => NewNote("note"), true);
        var newLabel = Btn(Loc.T("mgr.newLabel"), (_, _) => NewNote("label"));
        // Each "new" button's tooltip shows the hotkey text AppCore reports for the matching
        // action.
        _tip.SetToolTip(newNote, _core.HotkeyText(HotkeyKind.NewNote));
        _tip.SetToolTip(newLabel, _core.HotkeyText(HotkeyKind.Label));
        // These items must stay in the same order as SortKeys, because OnSortChanged indexes that
        // array with the combo's SelectedIndex.
        _sort.Items.AddRange(new object[] { Loc.T("mgr.sort.updated"), Loc.T("mgr.sort.created"),
                                            Loc.T("mgr.sort.color"), Loc.T("mgr.sort.text") });
        _sort.Width = S(120);
        _sort.Margin = new Padding(0, S(4), S(12), 0);
        // Both sort controls save through OnSortChanged, which returns early while FillNotes is
        // setting them.
        _sort.SelectedIndexChanged += (_, _) => OnSortChanged();
        _group.Text = Loc.T("mgr.group");
        _group.Margin = new Padding(0, S(6), 0, 0);
        _group.CheckedChanged += (_, _) => OnSortChanged();
        notes.Controls.Add(Strip(DockStyle.Top, newNote, newLabel, Caption(Loc.T("mgr.sortBy")), _sort, _group));
        notes.Controls.Add(Strip(DockStyle.Bottom,
            Btn(Loc.T("mgr.open"), (_, _) => OnOpen()),
            Btn(Loc.T("mgr.show"), (_, _) => EachNote(f => f.ShowNote())),
            Btn(Loc.T("mgr.hide"), (_, _) => EachNote(f => f.HideNote())),
            Btn(Loc.T("mgr.delete"), (_, _) => OnDelete())));

        // Rules: the check box turns a rule on or off.
        var rules = Page(tabs, Loc.T("mgr.rules"));
        Columns(RuleList, ("mgr.col.rule", 0), ("mgr.col.adds", 260));
        // OnRuleChecked saves a rule's Enabled flag when its box is toggled by hand.
        RuleList.ItemChecked += OnRuleChecked;
        // A double-click only opens the editor: the list view also flips the check box, which the
        // rule does not take and the list puts back.
        RuleList.DoubleClick += (_, _) => { FillRules(); OnEditRule(); };
        // Records the click count so the checked handler can tell a double-click from a single
        // toggle.
        RuleList.MouseDown += (_, e) => _ruleClicks = e.Clicks;
        RuleList.MouseUp += (_, _) => _ruleClicks = 0;
        rules.Controls.Add(RuleList);
        rules.Controls.Add(Strip(DockStyle.Bottom,
            Btn(Loc.T("mgr.addRule"), (_, _) => OnAddRule(), true),
            Btn(Loc.T("mgr.edit"), (_, _) => OnEditRule()),
            Btn(Loc.T("mgr.delete"), (_, _) => OnDeleteRule())));

        // News: the visible notices; the selected one's text below the list.
        _newsTab = Page(tabs, Loc.T("mgr.news"));
        Columns(NewsList, ("mgr.col.title", 0), ("mgr.col.date", 120));
        // MakeList(false) turned multi-select on; the news list shows one notice at a time.
        NewsList.MultiSelect = false;
        // No header: Mono loses it when the first notices arrive while the tab is hidden.
        NewsList.HeaderStyle = ColumnHeaderStyle.None;
        NewsList.SelectedIndexChanged += (_, _) => ShowNewsItem();
        NewsList.DoubleClick += (_, _) => OnNewsOpen();
        _newsBody.Multiline = true; _newsBody.ReadOnly = true; _newsBody.WordWrap = true;
        _newsBody.ScrollBars = ScrollBars.Vertical; _newsBody.Dock = DockStyle.Bottom;
        _newsBody.Height = S(110); _newsBody.BackColor = Theme.UiCard; _newsBody.ForeColor = Theme.UiText;
        // The Fill list goes in before the bottom-docked body and button strip, so those two take
        // their edge space first.
        _newsTab.Controls.Add(NewsList);
        _newsTab.Controls.Add(_newsBody);
        _newsOpen = Btn(Loc.T("news.open"), (_, _) => OnNewsOpen(), true);
        // Added last, the strip lays out first and sits at the very bottom, with the notice text
        // above it.
        _newsTab.Controls.Add(Strip(DockStyle.Bottom, _newsOpen, Btn(Loc.T("news.dismiss"), (_, _) => OnNewsDismiss())));

        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(10), S(10), S(10), 0) };
        pad.Controls.Add(tabs);
        // The bar is added after the padded tabs, so it claims the bottom edge and the tabs fill
        // the rest.
        Controls.Add(pad);

        // Bottom bar: the program's doors on the left, Exit on the right.
        var bar = new Panel { Dock = DockStyle.Bottom, Height = S(50), BackColor = Theme.UiBg };
        var doors = Strip(DockStyle.Fill,
            Btn(Loc.T("mgr.settings"), (_, _) => _core.ShowSettings()),
            Btn(Loc.T("mgr.about"), (_, _) => _core.ShowAbout()),
            Btn(Loc.T("mgr.diag"), (_, _) => OnDiagnose()),
            Btn(Loc.T("mgr.export"), (_, _) => OnExport()),
            Btn(Loc.T("mgr.import"), (_, _) => OnImport()));
        var exit = Btn(Loc.T("mgr.exit"), (_, _) => _core.ExitApp());
        var right = Strip(DockStyle.Right, exit);
        // The right strip is made just wide enough for the exit button plus S(16).
        right.Width = exit.Width + S(16);
        doors.Padding = new Padding(S(10), S(10), 0, 0);
        right.Padding = new Padding(S(4), S(10), 0, 0);
        bar.Controls.Add(doors);
        bar.Controls.Add(right);
        Controls.Add(bar);
    }

    private TabPage Page(TabControl tabs, string title)
    {
        var p = new TabPage(title) { BackColor = Theme.UiBg, Padding = new Padding(S(8)) };
        tabs.TabPages.Add(p);
        return p;
    }

    // Columns by Loc key and design width; width 0 takes what the others leave.
    private void Columns(ListView lv, params (string key, int width)[] cols)
    {
        // Every column starts at least 100 design units wide; the fill column then gets its real
        // width on the first Resize.
        foreach (var (key, w) in cols) lv.Columns.Add(Loc.T(key), S(Math.Max(w, 100)));
        lv.Resize += (_, _) =>
        {
            // With S as identity, a 700 px client and fixed columns of 110, 220 and 120 leave 700
            // - 4 - 450 = 246 for the fill column, with S(120) as the floor.
            int rest = lv.ClientSize.Width - S(4);
            for (int i = 0; i < cols.Length; i++) if (cols[i].width > 0) rest -= lv.Columns[i].Width;
            for (int i = 0; i < cols.Length; i++) if (cols[i].width == 0) lv.Columns[i].Width = Math.Max(S(120), rest);
        };
    }

    private FlowLayoutPanel Strip(DockStyle dock, params Control[] items)
    {
        // WrapContents false keeps the buttons on one row even when the strip is narrower than
        // they are.
        var p = new FlowLayoutPanel
        {
            Dock = dock, Height = S(42), WrapContents = false, BackColor = Theme.UiBg,
            Padding = new Padding(0, S(6), 0, 0),
        };
        p.Controls.AddRange(items);
        return p;
    }

    private FlatButton Btn(string text, EventHandler click, bool primary = false)
    {
        var b = new FlatButton
        {
            Text = text, Primary = primary, Height = S(30), Radius = S(6), Margin = new Padding(0, 0, S(6), 0),
            Width = Theme.FitWidth(text, Dpi.FontFor(Font, _dpi), S(72), S(24)),
        };
        b.Click += click;
        return b;
    }

    private Label Caption(string text) =>
        new() { Text = text, AutoSize = true, ForeColor = Theme.UiSub, Margin = new Padding(S(12), S(8), S(4), 0) };

    // ---------------------------------------------------------------- lists

    /// <summary>Re-reads notes, rules and news; selections are kept by id.</summary>
    public void RefreshList()
    {
        // AppCore may call this after the window was closed and disposed; it then does nothing.
        if (IsDisposed) return;
        FillNotes();
        FillRules();
        FillNews();
    }

    /// <summary>
    /// "created" sorts newest first. "color" sorts by ascending ColorIndex, then newest update.
    /// "text" sorts the preview A to Z, ignoring case, in the current culture. Any other key,
    /// "updated" included, sorts by newest update.
    /// </summary>
    internal static IEnumerable<NoteModel> Sorted(IEnumerable<NoteModel> notes, string by) => by switch
    {
        "created" => notes.OrderByDescending(n => n.CreatedAt),
        "color" => notes.OrderBy(n => n.ColorIndex).ThenByDescending(n => n.UpdatedAt),
        "text" => notes.OrderBy(n => n.Preview, StringComparer.CurrentCultureIgnoreCase),
        _ => notes.OrderByDescending(n => n.UpdatedAt),
    };

    // The window a note is pinned to, or "".
    private static string WindowOf(NoteModel n) => n.Attached && n.Target != null ? n.Target.Describe() : "";

    private void FillNotes()
    {
        var s = _core.Store.Settings;
        // Setting the combo and check box fires their change events; _filling makes OnSortChanged
        // ignore them.
        _filling = true;
        // A SortBy value missing from SortKeys gives -1, which falls back to index 0.
        _sort.SelectedIndex = Math.Max(0, Array.IndexOf(SortKeys, s.SortBy));
        _group.Checked = s.GroupByWindow;
        _filling = false;

        // Selected Ids are captured before the items are cleared, so the same notes can be
        // reselected afterward.
        var keep = new HashSet<string>(SelectedNotes().Select(n => n.Id));
        var list = Sorted(_core.Store.Notes.Where(n => n != null && n.Live), s.SortBy).ToList();
        string free = Loc.T("mgr.noWindow");
        // Grouped: windows in the order of their first note, unpinned notes last.
        if (s.GroupByWindow)
            list = list.GroupBy(WindowOf).OrderBy(g => g.Key.Length == 0 ? 1 : 0).SelectMany(g => g).ToList();

        NoteList.BeginUpdate();
        NoteList.Items.Clear();
        NoteList.Groups.Clear();
        NoteList.ShowGroups = s.GroupByWindow;
        foreach (var n in list)
        {
            string win = WindowOf(n);
            string kind = Loc.T(n.IsLabel ? "rule.label" : "rule.note") + (n.Hidden ? " · " + Loc.T("mgr.hidden") : "");
            var it = new ListViewItem(new[] { n.Preview.Length > 0 ? n.Preview : Loc.T("mgr.empty"), kind, win,
                                              n.UpdatedAt.ToString("g") }) { Tag = n };
            if (n.Hidden) it.ForeColor = Theme.UiSub;
            if (s.GroupByWindow)
            {
                // Unpinned notes share one group whose name and header are the localized "no
                // window" text.
                string key = win.Length > 0 ? win : free;
                // An existing group is looked up by name, and a new one is created on the first
                // note for that window.
                it.Group = NoteList.Groups[key] ?? NoteList.Groups.Add(key, key);
            }
            NoteList.Items.Add(it);
            // Selection is set after the item is added to the list.
            it.Selected = keep.Contains(n.Id);
        }
        NoteList.EndUpdate();
    }

    private void FillRules()
    {
        string keep = SelectedRule()?.Id;
        // _filling covers the Checked assignments below, so OnRuleChecked does not save while the
        // list is rebuilt; it is cleared only after EndUpdate.
        _filling = true;
        RuleList.BeginUpdate();
        RuleList.Items.Clear();
        foreach (var r in _core.Rules.Rules.Where(r => r != null))
        {
            // An action kind of "note", in any case, shows as a note; any other kind, or a null
            // action, shows as a label.
            string adds = Loc.T(string.Equals(r.Action?.Kind, "note", StringComparison.OrdinalIgnoreCase) ? "rule.note" : "rule.label")
                          + (string.IsNullOrWhiteSpace(r.Action?.Text) ? "" : " · " + r.Action.Text.Replace("\n", " "));
            var it = RuleList.Items.Add(new ListViewItem(new[] { r.Describe(), adds }) { Tag = r });
            it.Checked = r.Enabled;
            it.Selected = r.Id == keep;
        }
        RuleList.EndUpdate();
        _filling = false;
    }

    private void FillNews()
    {
        string keep = SelectedNews()?.Id;
        var items = _core.News.Visible();
        NewsList.BeginUpdate();
        NewsList.Items.Clear();
        foreach (var n in items)
        {
            // A notice with a blank title is listed by its body instead.
            string title = string.IsNullOrWhiteSpace(n.Title) ? n.Body : n.Title;
            if (n.IsSponsored) title = Loc.T("mgr.sponsored") + " · " + title;
            var it = NewsList.Items.Add(new ListViewItem(new[] { (title ?? "").Replace("\n", " "),
                n.PublishedAt?.ToLocalTime().ToString("d") ?? "" }) { Tag = n });
            it.Selected = n.Id == keep;
        }
        // When the previously selected notice is gone, the first one is selected so the text pane
        // is not empty.
        if (NewsList.SelectedItems.Count == 0 && NewsList.Items.Count > 0) NewsList.Items[0].Selected = true;
        NewsList.EndUpdate();
        // The tab title carries the number of visible notices when there are any.
        _newsTab.Text = items.Count > 0 ? Loc.T("mgr.newsCount", items.Count) : Loc.T("mgr.news");
        // Updates the text pane and open button for the notice now selected, or clears them when
        // there is none.
        ShowNewsItem();
    }

    private void ShowNewsItem()
    {
        var n = SelectedNews();
        // Line breaks are first reduced to \n and then expanded to \r\n, which the multiline
        // TextBox needs. Existing \r\n pairs are therefore not doubled: "A\r\nB" and "A\nB" both
        // become "A\r\nB".
        _newsBody.Text = n == null ? "" : ((n.Title ?? "") + "\n\n" + (n.Body ?? "")).Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
        // Open is enabled only when the notice has a link.
        _newsOpen.Enabled = n != null && !string.IsNullOrWhiteSpace(n.LinkUrl);
        // The notice's own call-to-action text replaces the default button label when it has one.
        _newsOpen.Text = n != null && !string.IsNullOrWhiteSpace(n.Cta) ? n.Cta : Loc.T("news.open");
    }

    /// <summary>
    /// Every item in NoteList gets a NoteModel Tag in FillNotes, so the cast holds.
    /// </summary>
    private List<NoteModel> SelectedNotes() => NoteList.SelectedItems.Cast<ListViewItem>().Select(i => (NoteModel)i.Tag).ToList();
    private AttachRule SelectedRule() => RuleList.SelectedItems.Count > 0 ? RuleList.SelectedItems[0].Tag as AttachRule : null;
    private NewsItem SelectedNews() => NewsList.SelectedItems.Count > 0 ? NewsList.SelectedItems[0].Tag as NewsItem : null;

    // ---------------------------------------------------------------- notes

    private NoteForm FormOf(NoteModel m) =>
        _core.Notes.FirstOrDefault(f => f != null && !f.IsDisposed && f.Model.Id == m.Id) ?? _core.AddFormPublic(m, false);

    /// <summary>
    /// With firstOnly, only the first selected note is acted on; otherwise all are. MarkDirty and
    /// RefreshList run even when nothing is selected.
    /// </summary>
    private void EachNote(Action<NoteForm> act, bool firstOnly = false)
    {
        foreach (var m in SelectedNotes().Take(firstOnly ? 1 : int.MaxValue))
            if (FormOf(m) is { } f) act(f);
        _core.Store.MarkDirty();
        RefreshList();
    }

    /// <summary>
    /// Opening acts on just the first selected note and also activates its window.
    /// </summary>
    private void OnOpen() => EachNote(f => { f.ShowNote(); f.Activate(); }, true);

    private void OnDelete()
    {
        int n = NoteList.SelectedItems.Count;
        // The confirmation text includes how many notes are selected; nothing happens without a
        // Yes.
        if (n > 0 && Ask(Loc.T("mgr.deleteNotes", n))) EachNote(f => f.DeleteNote());
    }

    private void NewNote(string kind)
    {
        _core.CreateNote(false, kind);
        RefreshList();
    }

    private void OnSortChanged()
    {
        if (_filling) return;
        // The -1 of an empty combo is clamped to "updated".
        _core.Store.Settings.SortBy = SortKeys[Math.Max(0, _sort.SelectedIndex)];
        _core.Store.Settings.GroupByWindow = _group.Checked;
        // The settings are written before FillNotes reads them back from the store.
        _core.Store.SaveSettings();
        FillNotes();
    }

    // ---------------------------------------------------------------- rules

    internal void AddRule(AttachRule r)
    {
        _core.Rules.Add(r);
        // A new rule is also applied to windows that are already open, not only to windows that
        // appear later.
        _core.ApplyRuleToOpenWindows(r);
        FillRules();
    }

    internal void DeleteRule(AttachRule r)
    {
        _core.Rules.Remove(r.Id);
        FillRules();
    }

    private void OnAddRule()
    {
        var r = new AttachRule();
        // A new rule starts with the default note color from the settings.
        r.Action.ColorIndex = _core.Store.Settings.DefaultColorIndex;
        using var f = new RuleEditForm(r, this);
        // The rule is added only when the editor returns OK; a cancelled rule is dropped.
        if (f.ShowDialog(this) == DialogResult.OK) AddRule(r);
    }

    private void OnEditRule()
    {
        if (SelectedRule() is not { } r) return;
        using var f = new RuleEditForm(r, this);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // After OK the whole rule set is saved and the list redrawn; a cancel saves nothing.
        _core.Rules.Save();
        FillRules();
    }

    private void OnDeleteRule()
    {
        if (SelectedRule() is { } r && Ask(Loc.T("mgr.deleteRule", r.Describe()))) DeleteRule(r);
    }

    private void OnRuleChecked(object sender, ItemCheckedEventArgs e)
    {
        // Skips refills, double-clicks, rows without a rule, and events where the rule already has
        // the new state.
        if (_filling || _ruleClicks > 1 || e.Item.Tag is not AttachRule r || r.Enabled == e.Item.Checked) return;
        r.Enabled = e.Item.Checked;
        _core.Rules.Save();
    }

    // ---------------------------------------------------------------- news

    private void OnNewsOpen()
    {
        if (SelectedNews() is not { } n || string.IsNullOrWhiteSpace(n.LinkUrl)) return;
        NewsStyle.Open(n.LinkUrl);
        // The click report is started without being awaited.
        _ = _core.News.ReportAsync(n.Id, "click");
    }

    // Dismiss reports the event itself; its Updated refreshes the manager through AppCore.
    private void OnNewsDismiss()
    {
        if (SelectedNews() is not { } n) return;
        _core.News.Dismiss(n.Id);
        // The list is refilled at once, without waiting for the update that reaches the manager
        // through AppCore.
        FillNews();
    }

    // ---------------------------------------------------------------- tools

    private void OnDiagnose()
    {
        string text;
        // If diagnosis throws, the exception text is shown in its place.
        try { text = _core.Tracker.Diagnose(); } catch (Exception ex) { text = ex.ToString(); }
        using var f = new Form
        {
            Text = Loc.T("mgr.diag"), AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(S(620), S(420)),
            Font = Font, BackColor = Theme.UiBg, Icon = Theme.AppIcon, MinimizeBox = false, ShowInTaskbar = false,
        };
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
            BackColor = Theme.UiCard, ForeColor = Theme.UiText, Font = new Font(FontFamily.GenericMonospace, 9f),
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        // Focusing the box places the caret at the start with nothing selected.
        box.GotFocus += (_, _) => box.Select(0, 0);
        // A failed clipboard write is ignored.
        var copy = Btn(Loc.T("mgr.copy"), (_, _) => { try { Clipboard.SetText(box.Text); } catch { } }, true);
        var close = Btn(Loc.T("about.close"), (_, _) => f.Close());
        f.Controls.Add(box);
        f.Controls.Add(Strip(DockStyle.Bottom, copy, close));
        // Escape closes the diagnostics window through the Close button.
        f.CancelButton = close;
        Dpi.Place(f, this, overOwner: true);
        f.ShowDialog(this);
    }

    private void OnExport()
    {
        // The suggested file name carries today's date as yyyyMMdd.
        using var d = new SaveFileDialog
        {
            Filter = Loc.T("mgr.bundleFilter") + "|*.json", DefaultExt = "json",
            FileName = "WindowPin-" + DateTime.Now.ToString("yyyyMMdd") + ".json",
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The export question has no modes; "settings too" is offered and checked by default, and
        // S is passed in for scaling.
        using var c = new ChoiceDialog(Loc.T("mgr.exportHead"), null, Loc.T("mgr.withSettings"), true, S);
        if (c.ShowDialog(this) != DialogResult.OK) return;
        // Export returns the note count shown in the message; any exception becomes a warning
        // instead.
        try { Info(Loc.T("mgr.exported", Export(d.FileName, c.WithSettings), d.FileName)); }
        catch (Exception ex) { Error(Loc.T("mgr.exportFailed", ex.Message)); }
    }

    /// <summary>Writes the live notes (and the settings) to one bundle; returns how many notes.</summary>
    internal int Export(string path, bool withSettings)
    {
        var live = _core.Store.Notes.Where(n => n != null && n.Live).ToList();
        Transfer.Export(path, live, _core.Store.Settings, withSettings, LegalText.Version);
        return live.Count;
    }

    private void OnImport()
    {
        using var d = new OpenFileDialog { Filter = Loc.T("mgr.bundleFilter") + "|*.json|" + Loc.T("mgr.allFiles") + "|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Read returns null on failure and hands back its error text, which is shown before
        // leaving.
        var bundle = Transfer.Read(d.FileName, out var error);
        if (bundle == null) { Error(Loc.T("mgr.importFailed", error)); return; }
        var modes = new[] { Loc.T("mgr.mode.add"), Loc.T("mgr.mode.merge"), Loc.T("mgr.mode.dup") };
        // "Settings too" is offered only when the bundle holds settings, and it starts unchecked.
        using var c = new ChoiceDialog(Loc.T("mgr.importHead", bundle.Notes.Count), modes,
                                       bundle.Settings != null ? Loc.T("mgr.withSettings") : null, false, S);
        if (c.ShowDialog(this) != DialogResult.OK) return;
        // The radio index is cast straight to Transfer.Mode, so the modes array must stay in the
        // enum's order.
        var res = Import(bundle, (Transfer.Mode)c.Choice, c.WithSettings);
        if (!res.Ok) { Error(Loc.T("mgr.importFailed", res.Error)); return; }
        Info(Loc.T("mgr.imported", res.Added, res.Updated, res.Skipped)
             + (res.SettingsApplied ? "\n" + Loc.T("mgr.settingsApplied") : ""));
    }

    /// <summary>
    /// Applies a read bundle to the store: added notes open, updated ones refresh their windows,
    /// settings (when taken) apply, and both files are written.
    /// </summary>
    internal Transfer.ImportResult Import(Transfer.Bundle bundle, Transfer.Mode mode, bool withSettings)
    {
        var store = _core.Store;
        var res = Transfer.Apply(bundle, store.Notes, mode, store.Settings, withSettings);
        if (!res.Ok) return res;
        if (res.Updated > 0)
        {
            // Null bundle entries are skipped when collecting the Ids.
            var ids = new HashSet<string>(bundle.Notes.Where(n => n != null).Select(n => n.Id));
            // Loops over a snapshot of the open forms, because DiscardForm is called inside the
            // loop.
            foreach (var f in _core.Notes.ToList())
                if (f != null && !f.IsDisposed && ids.Contains(f.Model.Id) && !res.AddedNotes.Contains(f.Model))
                {
                    // Forms of newly added notes are skipped. For the rest, a note that is still
                    // Live has its window refreshed, and one that is no longer Live has its form
                    // discarded.
                    if (f.Model.Live) f.ApplyModel(); else _core.DiscardForm(f);
                }
        }
        foreach (var m in res.AddedNotes)
            if (m.Live) _core.AddFormPublic(m, false);
        // Settings are saved and applied only when Apply reports that it took them.
        if (res.SettingsApplied) { store.SaveSettings(); _core.ApplySettings(); }
        // Notes are saved on every successful import, whatever the counts.
        store.SaveNotes();
        RefreshList();
        return res;
    }

    private bool Ask(string text) =>
        MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    private void Info(string text) => MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    private void Error(string text) => MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>Export's and import's small question: a mode (radio buttons) and/or "settings too".</summary>
    private sealed class ChoiceDialog : Form
    {
        private readonly List<RadioButton> _radios = new();
        private readonly CheckBox _settings = new() { AutoSize = true };

        /// <summary>
        /// Returns the index of the checked radio button, or 0 when there is none. Export's dialog
        /// has no radios, so it always gets 0.
        /// </summary>
        public int Choice => Math.Max(0, _radios.FindIndex(r => r.Checked));
        // Visible reads false once the dialog has closed, so the offer is kept apart.
        private readonly bool _offered;
        public bool WithSettings => _offered && _settings.Checked;

        public ChoiceDialog(string head, string[] choices, string settingsText, bool settingsOn, Func<int, int> s)
        {
            Text = "WindowPin";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            Font = Theme.UiFont(9f); BackColor = Theme.UiBg; ForeColor = Theme.UiText; Icon = Theme.AppIcon;
            int y = s(16);
            Controls.Add(new Label { Text = head, AutoSize = true, Left = s(20), Top = y, Font = Theme.TitleFont(9.5f) });
            y += s(30);
            // A null list of choices means no radio buttons at all.
            foreach (var c in choices ?? Array.Empty<string>())
            {
                // The first radio button starts checked, so a mode is always chosen.
                var r = new RadioButton { Text = c, AutoSize = true, Left = s(28), Top = y, Checked = _radios.Count == 0 };
                _radios.Add(r); Controls.Add(r);
                y += s(26);
            }
            _offered = settingsText != null;
            _settings.Text = settingsText ?? ""; _settings.Checked = settingsOn; _settings.Visible = _offered;
            _settings.Left = s(28); _settings.Top = y + s(6);
            Controls.Add(_settings);
            // The layout only makes room for the settings box when it is offered, so a hidden box
            // takes no space.
            if (_offered) y += s(34);
            // Both buttons carry a DialogResult, so clicking either one closes the modal dialog
            // with that result.
            var ok = new FlatButton { Text = Loc.T("mgr.ok"), Primary = true, Width = s(90), Height = s(30), Radius = s(6),
                                      DialogResult = DialogResult.OK, Top = y + s(8) };
            var cancel = new FlatButton { Text = Loc.T("set.cancel"), Width = s(90), Height = s(30), Radius = s(6),
                                          DialogResult = DialogResult.Cancel, Top = y + s(8) };
            ClientSize = new Size(s(400), y + s(54));
            // Buttons are right-aligned. With S as identity, Cancel's Left is 400 - 16 - 90 = 294
            // and OK's is 294 - 8 - 90 = 196.
            cancel.Left = ClientSize.Width - s(16) - cancel.Width;
            ok.Left = cancel.Left - s(8) - ok.Width;
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok; CancelButton = cancel;
            // Centering on the parent relies on ShowDialog being given an owner, as both callers
            // do.
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
