using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>
/// A note body: circular completion box on the left, editable text filling the row,
/// and the remove control ONLY on the row under the pointer.
/// </summary>
public sealed class ChecklistPanel : Panel
{
    private readonly LinkLabel _add;
    private bool _hideDone;          // completed tasks are filtered out of the row layout

    public bool HideDone => _hideDone;

    public event Action Changed;

    private NoteColor _color = Theme.Get(0);
    private List<ChecklistItem> _items = new();
    private int _rowH = 26;

    public ChecklistPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
        Padding = new Padding(0);

        // "+ add item" is a child control that lives WITH the items (scrolls together), not a
        // footer glued to the note.
        _add = new LinkLabel
        {
            AutoSize = true,
            LinkBehavior = LinkBehavior.NeverUnderline,
            Text = Loc.T("note.addItem"),
            Margin = new Padding(0),
        };
        _add.LinkClicked += (_, __) => AddItem("");
        Controls.Add(_add);

        // Runs every queued action in order on one tick; an exception in one is swallowed so the
        // rest still run.
        _defer.Tick += (_, __) =>
        {
            _defer.Stop();
            while (_pending.Count > 0)
            {
                var a = _pending.Dequeue();
                // Unexpected failures here are dropped so later queued actions and the message
                // loop keep going.
                try { a?.Invoke(); } catch { }
            }
        };
    }

    public void Bind(List<ChecklistItem> items, NoteColor color, Font font, int rowHeight, bool hideDone = false)
    {
        // A null list becomes a fresh empty list, which the caller does not hold, so edits to it
        // are not seen outside.
        _items = items ?? new List<ChecklistItem>();
        _hideDone = hideDone;
        _color = color;
        _rowH = rowHeight;
        Font = font;
        BackColor = color.Body;
        ForeColor = color.Text;
        Rebuild();
    }

    public void AddItem(string text)
    {
        _items.Add(new ChecklistItem { Text = text, Done = false });
        Rebuild();
        Changed?.Invoke();
        // Focus goes to the new last item; when finished items are hidden, its row is always shown
        // because new items start not done.
        foreach (Control c in Controls)
            if (c is ItemRow r && r.Index == _items.Count - 1) { r.FocusText(); break; }
    }

    /// <summary>
    /// Runs the action OUTSIDE the key/layout stack, so the focused text box, its key handler
    /// and its event subscribers are all off the call stack when a row gets disposed.
    /// Called from deep inside a KeyDown/TextChanged/Resize dispatch, Rebuild() would otherwise
    /// Dispose the control that's still on the stack.
    /// </summary>
    private readonly Queue<Action> _pending = new();
    private readonly System.Windows.Forms.Timer _defer = new() { Interval = 1 };

    internal void Defer(Action a)
    {
        if (a == null) return;
        _pending.Enqueue(a);
        // Restarting the timer coalesces several Defer calls from one dispatch into a single tick.
        _defer.Stop();
        _defer.Start();
    }

    internal void NotifyChanged() => Changed?.Invoke();

    /// <summary>checkbox clicked: always save; when hiding, re-lay-out after the click has unwound</summary>
    internal void ItemToggled()
    {
        Changed?.Invoke();
        // Rebuild is deferred because the toggle arrives from inside the CheckDot's click handler,
        // and Rebuild disposes that row.
        if (_hideDone) Defer(Rebuild);
    }

    // the single place that decides what a row shows, so add / remove / hide stay in step
    internal static bool Shows(ChecklistItem item, bool hideDone) => item != null && (!hideDone || !item.Done);

    /// <summary>
    /// Removes one item and focuses the row that takes its place. Rows call this through
    /// Defer so they are off their own event stack when they get disposed.
    /// </summary>
    internal void RemoveAt(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        _items.RemoveAt(index);
        Rebuild();
        Changed?.Invoke();
        // Focuses the item that slid into the removed index, or the new last item when the last
        // one was removed; with an empty list nothing is focused.
        int idx = Math.Min(index, _items.Count - 1);
        if (idx < 0) return;
        // When the target item is hidden as done no row has that Index, so focus stays where it
        // was.
        foreach (Control c in Controls)
            if (c is ItemRow r && r.Index == idx) { r.FocusText(); break; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { _defer?.Stop(); _defer?.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }

    private void Rebuild()
    {
        // keep the scroll position across the rebuild; child locations are in scrolled (visible)
        // coordinates, so the rows are placed shifted up by it
        int scrolled = -AutoScrollPosition.Y;
        SuspendLayout();
        // Walks backwards so removal does not shift the indexes still to visit; only ItemRow
        // children go, the add link stays.
        for (int i = Controls.Count - 1; i >= 0; i--)
            if (Controls[i] is ItemRow r) { Controls.RemoveAt(i); r.Dispose(); }

        int y = 2;
        for (int i = 0; i < _items.Count; i++)
        {
            // Hidden items are skipped but keep their list index, so a row's Index always points
            // into _items, not at its screen position.
            if (!Shows(_items[i], _hideDone)) continue;
            var r = new ItemRow(this, i, _items[i], _color, _rowH)
            {
                Location = new Point(0, y - scrolled),
                Width = Math.Max(60, ClientSize.Width - 4),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            };
            Controls.Add(r);
            // One pixel gap between rows.
            y += _rowH + 1;
        }
        // restyle the add link in place rather than recreating it
        _add.ForeColor = _color.Sub;
        _add.LinkColor = _color.Sub;
        _add.ActiveLinkColor = _color.Accent;
        _add.BackColor = _color.Body;
        _add.Font = Theme.UiFont(9f);
        _add.Text = Loc.T("note.addItem");
        _add.Location = new Point(8, y + 4 - scrolled);
        // Kept on top so rows never cover the add link.
        _add.BringToFront();

        ResumeLayout();
        // Setting the scroll position can fail mid-teardown; the old offset is then dropped rather
        // than failing the rebuild.
        try { AutoScrollPosition = new Point(0, scrolled); } catch { }
        Invalidate();
    }

    private sealed class ItemRow : Panel
    {
        private readonly ChecklistPanel _owner;
        public readonly int Index;
        private readonly ChecklistItem _item;
        private readonly CheckDot _check;
        private readonly TextBox _text;
        private readonly GlyphButton _del;
        private readonly NoteColor _c;
        private Font _strikeFont;       // strikeout copy of the owner's font, owned by this row

        public ItemRow(ChecklistPanel owner, int index, ChecklistItem item, NoteColor color, int rowH)
        {
            _owner = owner;
            Index = index;
            _item = item;
            _c = color;
            Height = rowH;
            BackColor = color.Body;
            DoubleBuffered = true;

            _check = new CheckDot
            {
                Palette = color,
                Checked = item.Done,
                Left = 2,
                Top = 0,
                Width = rowH,
                Height = rowH,
            };
            // Saves the state before ApplyStrike so the strikeout reflects the new value, then
            // lets the owner save and re-filter.
            _check.CheckedChanged += (_, __) => { _item.Done = _check.Checked; ApplyStrike(); _owner.ItemToggled(); };

            _text = new TextBox
            {
                Text = item.Text, BorderStyle = BorderStyle.None,
                BackColor = color.Body, ForeColor = color.Text,
                Font = owner.Font, Left = rowH + 4, Height = rowH,
            };
            // Centres the borderless text box vertically; when it is taller than the row it is
            // pinned to the top.
            _text.Top = Math.Max(0, (rowH - _text.PreferredHeight) / 2);
            _text.TextChanged += (_, __) => { _item.Text = _text.Text; _owner.NotifyChanged(); };

            _text.KeyDown += (_, e) =>
            {
                // never tear a row down synchronously from its own key handler: defer it
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _owner.Defer(() => _owner.AddItem("")); }
                else if (e.KeyCode == Keys.Back && _text.Text.Length == 0) { e.SuppressKeyPress = true; _owner.Defer(() => _owner.RemoveAt(Index)); }
            };

            _del = new GlyphButton
            {
                Glyph = "\uE711", BaseColor = color.Sub, ActiveColor = color.Accent,
                HoverBack = color.Hover,
                Width = rowH - 4, Height = rowH - 4, Top = 2, GlyphSize = 7f,
                Visible = false,
            };
            // deferred like the key path, so the button isn't on the call stack while it is disposed
            _del.Click += (_, __) => _owner.Defer(() => _owner.RemoveAt(Index));

            Controls.Add(_check);
            Controls.Add(_text);
            Controls.Add(_del);

            EventHandler show = (_, __) => ShowDelete(true);
            EventHandler leave = (_, __) =>
            {
                if (IsDisposed) return;
                // A leave event also fires when moving between the row's own children, so the
                // button hides only once the cursor is really outside the row.
                try { ShowDelete(RectangleToScreen(ClientRectangle).Contains(Cursor.Position)); } catch { }
            };
            MouseEnter += show; MouseLeave += leave;
            _text.MouseEnter += show; _text.MouseLeave += leave;
            _check.MouseEnter += show; _check.MouseLeave += leave;
            _del.MouseEnter += show; _del.MouseLeave += leave;

            ApplyStrike();
            Resize += (_, __) => Relayout();
            Relayout();
        }

        private void ShowDelete(bool on) { if (_del.Visible != on) _del.Visible = on; }
        private void Relayout()
        {
            // Minimums keep the button and text box on screen when the row is very narrow.
            _del.Left = Math.Max(30, Width - _del.Width - 2);
            _text.Width = Math.Max(20, _del.Left - _text.Left - 4);
        }

        private void ApplyStrike()
        {
            var baseFont = _owner.Font;
            var old = _strikeFont;
            // A new strikeout font is made before the old one is disposed, so the text box never
            // holds a disposed font.
            _strikeFont = _item.Done ? new Font(baseFont, FontStyle.Strikeout) : null;
            _text.Font = _strikeFont ?? baseFont;
            try { old?.Dispose(); } catch { }
            _text.ForeColor = _item.Done ? _c.Sub : _c.Text;
        }

        public void FocusText() { try { _text.Focus(); } catch { } }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { try { _strikeFont?.Dispose(); } catch { } _strikeFont = null; }
            base.Dispose(disposing);
        }
    }
}
