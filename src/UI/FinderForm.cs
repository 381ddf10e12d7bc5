/*
 * Provides a top-most search window over the store's live notes. Each change to the query box
 * reruns Search, which filters the notes through RpcApi.SearchMatches, orders them by UpdatedAt
 * descending and fills a two-column list whose items carry their NoteModel in Tag. Enter in the
 * box, and Enter or a double-click in the list, go through BringSelected to Bring. Bring finds the
 * note's open form or creates one, closes the finder, then shows and activates the note. The Down
 * arrow moves focus from the box into the list, and Escape closes the form.
 */
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>
/// Searches the live notes as you type with the rule of notes.search (RpcApi.SearchMatches:
/// text, items, tags, window) and brings the chosen note forward. Empty: every live note, newest first.
/// </summary>
public sealed class FinderForm : Form
{
    private readonly AppCore _core;
    private readonly int _dpi;
    /// <summary>
    /// Scales a design value to the DPI read once in the constructor, so every size in this form
    /// uses that one scale.
    /// </summary>
    private int S(int v) => Dpi.Scale(v, _dpi);

    internal readonly TextBox Query = new();
    internal readonly ListView Hits = new();
    private readonly Label _status = new();

    public FinderForm(AppCore core)
    {
        _core = core;
        _dpi = Dpi.ForOwner(null);
        Text = Loc.T("tray.find");
        // Sizes are already scaled through S, so WinForms auto-scaling is turned off to keep them
        // from being scaled a second time.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(480), S(340));
        MinimumSize = new Size(S(320), S(220));
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        // KeyPreview lets the form's KeyDown see Escape while the query box or the list has focus.
        KeyPreview = true;
        Font = Theme.UiFont(9f);
        BackColor = Theme.UiBg;
        ForeColor = Theme.UiText;
        Icon = Theme.AppIcon;
        Padding = new Padding(S(12), S(12), S(12), S(6));

        Query.Dock = DockStyle.Top;
        Query.Font = Theme.UiFont(11f);
        Query.BackColor = Theme.UiCard;
        // Every text change reruns the whole search and rebuilds the list.
        Query.TextChanged += (_, _) => Search();
        Query.KeyDown += OnQueryKey;

        Hits.View = View.Details;
        Hits.FullRowSelect = true;
        Hits.HideSelection = false;
        Hits.MultiSelect = false;
        Hits.HeaderStyle = ColumnHeaderStyle.None;
        Hits.Dock = DockStyle.Fill;
        Hits.BackColor = Theme.UiCard;
        Hits.ForeColor = Theme.UiText;
        Hits.Columns.Add("", S(280));
        Hits.Columns.Add("", S(160));
        // Column 0 takes what column 1 leaves, less S(4), with S(120) as the floor. For example,
        // 500 px of client width less a 160 px column 1 gives 336; at 250 px the result would be
        // 86, so the floor applies.
        Hits.Resize += (_, _) => Hits.Columns[0].Width = Math.Max(S(120), Hits.ClientSize.Width - Hits.Columns[1].Width - S(4));
        Hits.DoubleClick += (_, _) => BringSelected();
        // Marking the key handled keeps the list from also acting on Enter.
        Hits.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; BringSelected(); } };

        _status.Dock = DockStyle.Bottom;
        _status.Height = S(24);
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.ForeColor = Theme.UiSub;

        // Fill first, then the edges: docking lays out the last added first.
        Controls.Add(Hits);
        // An 8-unit spacer sits between the query box and the list.
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = S(8) });
        Controls.Add(Query);
        Controls.Add(_status);

        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Shown += (_, _) => { Activate(); Query.Focus(); };
        // Runs once before the form is shown, so the list and the hint text are already filled.
        Search();
        Dpi.Place(this, null);
    }

    /// <summary>Lists the live notes that match the box (all of them when it is empty).</summary>
    internal void Search()
    {
        string q = Query.Text.Trim();
        // Null entries and notes that are not Live never appear.
        var live = _core.Store.Notes.Where(n => n != null && n.Live);
        var hits = (q.Length == 0 ? live : live.Where(n => RpcApi.SearchMatches(n, q)))
            .OrderByDescending(n => n.UpdatedAt).ToList();
        Hits.BeginUpdate();
        Hits.Items.Clear();
        foreach (var n in hits)
        {
            // A note with an empty preview shows the localized "empty" text instead.
            string text = n.Preview.Length > 0 ? n.Preview : Loc.T("mgr.empty");
            // A null Tags gives null > 0, which is false, so untagged notes get no suffix.
            if (n.Tags?.Count > 0) text += "   " + TagText.Format(n.Tags);
            // The window column is left blank only when the title is blank and the target is null
            // or empty. A null Target meets both tests, so Describe is never called on null.
            string win = string.IsNullOrWhiteSpace(n.Target?.Title) && n.Target?.IsEmpty != false ? "" : n.Target.Describe();
            Hits.Items.Add(new ListViewItem(new[] { text, win }) { Tag = n });
        }
        // Enter takes the top hit.
        if (Hits.Items.Count > 0) Hits.Items[0].Selected = true;
        Hits.EndUpdate();
        _status.Text = q.Length == 0 ? Loc.T("find.hint")
                     : hits.Count == 0 ? Loc.T("find.none") : Loc.T("find.count", hits.Count);
    }

    private void OnQueryKey(object sender, KeyEventArgs e)
    {
        // SuppressKeyPress keeps the single-line box from also processing the Enter.
        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; BringSelected(); }
        else if (e.KeyCode == Keys.Down && Hits.Items.Count > 0)
        {
            e.Handled = true;
            Hits.Focus();
            // Steps one below the current selection, clamped to the last item, or starts at 0 with
            // nothing selected. Search preselects item 0, so the first Down lands on item 1. With
            // 3 items and item 2 selected, Min(3, 2) keeps it at 2.
            int i = Hits.SelectedIndices.Count > 0 ? Math.Min(Hits.SelectedIndices[0] + 1, Hits.Items.Count - 1) : 0;
            Hits.Items[i].Selected = Hits.Items[i].Focused = true;
            Hits.EnsureVisible(i);
        }
    }

    private void BringSelected()
    {
        // Does nothing when no row is selected or the Tag is not a NoteModel.
        if (Hits.SelectedItems.Count > 0 && Hits.SelectedItems[0].Tag is NoteModel m) Bring(m);
    }

    /// <summary>Closes the finder and brings the note's window forward (opening it when none is open).</summary>
    internal void Bring(NoteModel m)
    {
        // Reuses an undisposed open form whose model has the same Id, and creates a form only when
        // none exists.
        var f = _core.Notes.FirstOrDefault(x => x != null && !x.IsDisposed && x.Model.Id == m.Id)
                ?? _core.AddFormPublic(m, false);
        Close();
        // When no form could be had, the finder still closes and nothing is shown.
        if (f == null) return;
        f.ShowNote();
        f.Activate();
    }
}
