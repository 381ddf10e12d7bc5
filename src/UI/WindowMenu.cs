/*
 * Builds the right-click menu for the window under a point: TopLevelAt turns a screen point into
 * its top-level window, and Show fills a context menu with that window's title, commands to attach
 * a new note or label, a show or hide toggle for notes already attached, and the manager and
 * finder entries. When there is no live target window, only the manager and finder entries appear.
 * Menu items call back into AppCore, and AttachNew creates the note and ties it to the window
 * through the core's tracker.
 */
using WindowPin.Interop;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

public static class WindowMenu
{
    public static nint TopLevelAt(int screenX, int screenY)
    {
        try
        {
            // WindowFromPoint can return a child control; GA_ROOT climbs to its top-level window,
            // and the child itself is returned if that lookup yields nothing.
            nint h = Native.WindowFromPoint(new Native.POINT(screenX, screenY));
            if (h == IntPtr.Zero) return IntPtr.Zero;
            nint root = Native.GetAncestor(h, Native.GA_ROOT);
            return root != IntPtr.Zero ? root : h;
        }
        catch { return IntPtr.Zero; }
    }

    static string Shorten(string s, int max = 42)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks become spaces so that a multi-line title fits on a single menu line.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        if (s.Length <= max) return s;
        // The ellipsis takes one slot: for max 42, 41 characters are kept, 20 from the start and
        // 21 from the end, so the result is exactly 42 long.
        int keep = max - 1; // '…'
        int head = keep / 2, tail = keep - head;
        return s.Substring(0, head) + "…" + s.Substring(s.Length - tail);
    }

    public static void Show(AppCore core, nint target, Point screenPt)
    {
        if (core == null) return;
        var menu = new ContextMenuStrip { Font = Theme.UiFont(9f), ShowImageMargin = false };
        // Kapanınca menüyü, tutamacı varsa kendi kuyruğunda dispose et.
        menu.Closed += (s, e) =>
        {
            if (s is not ContextMenuStrip cm) return;
            // Posting the disposal lets the Closed event finish on a menu that is still alive;
            // without a handle there is no queue, so the menu is disposed at once.
            try { if (cm.IsHandleCreated) cm.BeginInvoke(new Action(() => { try { cm.Dispose(); } catch { } })); else cm.Dispose(); } catch { }
        };

        // Başlıkta tam adı değil, orta noktası atılmış kısaltılmışı göster.
        bool hasTarget = target != IntPtr.Zero && Native.IsWindow(target);
        // IsWindow rules out a handle whose window has already closed; without a live target, only
        // the manager and finder entries are added.
        string title = hasTarget ? Native.GetWindowTitle(target) : "";
        if (hasTarget && !string.IsNullOrWhiteSpace(title))
        {
            var info = new ToolStripMenuItem(Theme.MenuText(Shorten(title))) { Enabled = false };
            menu.Items.Add(info);
            menu.Items.Add(new ToolStripSeparator());
        }

        if (hasTarget)
        {
            var newNote = new ToolStripMenuItem(Loc.T("win.newNote")) { ShortcutKeyDisplayString = core.HotkeyText(HotkeyKind.NewNote) };
            newNote.Click += (s, e) => AttachNew(core, target, "note");
            menu.Items.Add(newNote);
            var newLabel = new ToolStripMenuItem(Loc.T("win.newLabel")) { ShortcutKeyDisplayString = core.HotkeyText(HotkeyKind.Label) };
            newLabel.Click += (s, e) => AttachNew(core, target, "label");
            menu.Items.Add(newLabel);

            // Bu pencereye takılı tüm notlar (gizliyken de) - hepsini tek seferde aç/kapat.
            var mine = core.Notes.Where(n => !n.IsDisposed && n.TargetHwnd == target).ToList();
            // The list is taken when the menu opens, so the toggle acts on those notes even if
            // others are attached later.
            if (mine.Count > 0)
            {
                menu.Items.Add(new ToolStripSeparator());
                // If any attached note is hidden, the item shows them all, otherwise it hides them
                // all; the count goes into the localized text.
                if (mine.Any(n => !n.Visible))
                {
                    var showAll = new ToolStripMenuItem(string.Format(Loc.T("win.showNotes"), mine.Count));
                    showAll.Click += (s, e) => { foreach (var n in mine) { try { n.ShowNote(); } catch { } } };
                    menu.Items.Add(showAll);
                }
                else
                {
                    var hideAll = new ToolStripMenuItem(string.Format(Loc.T("win.hideNotes"), mine.Count));
                    hideAll.Click += (s, e) => { foreach (var n in mine) { try { n.HideNote(); } catch { } } };
                    menu.Items.Add(hideAll);
                }
            }
            menu.Items.Add(new ToolStripSeparator());
        }

        var manager = new ToolStripMenuItem(Loc.T("tray.manager"));
        manager.Click += (s, e) => core.ShowManager();
        menu.Items.Add(manager);
        var find = new ToolStripMenuItem(Loc.T("tray.find")) { ShortcutKeyDisplayString = core.FindHotkeyText };
        find.Click += (s, e) => core.OpenFinder();
        menu.Items.Add(find);

        menu.Show(screenPt);
    }

    static void AttachNew(AppCore core, nint target, string kind)
    {
        try
        {
            var n = core.CreateNote(false, kind);
            if (n == null) return;
            // The window is checked again because it may have closed while the menu was open; in
            // that case the new note is left unattached.
            if (Native.IsWindow(target)) core.Tracker.AttachToWindow(n, target);
        }
        catch { }
    }
}
