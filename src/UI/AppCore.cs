using System.Text;
using Microsoft.Win32;
using WindowPin.Interop;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>
/// The hidden core window: owns the store, the tracker, the rules, the news service and the open
/// note windows, and joins them. Hotkeys and commands from a second launch arrive here.
/// </summary>
public sealed class AppCore : Form
{
    public NoteStore Store { get; }
    public WindowTracker Tracker { get; }
    public RuleEngine Rules { get; }
    public NewsService News { get; }

    private readonly List<NoteForm> _notes = new();

    /// <summary>The open note windows.</summary>
    public IReadOnlyList<NoteForm> Notes => _notes;

    private const int HotkeyBase = 0x5750;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly Dictionary<HotkeyKind, string> _hotkeys = new();
    private readonly Queue<int> _queued = new();
    private readonly CancellationTokenSource _cmdCts = new();
    private readonly System.Windows.Forms.Timer _managerSoon = new() { Interval = 300 };
    private readonly System.Windows.Forms.Timer _minute = new() { Interval = 20_000 };
    private readonly HashSet<nint> _offered = new();
    private readonly RpcApi _rpc;
    private PipeServer? _pipe;
    private TeamSync? _team;
    private NotifyIcon? _tray;
    private ManagerForm? _manager;
    private FinderForm? _finder;
    private UpdateForm? _update;
    private Native.LowLevelMouseProc? _mouseProc;
    private nint _mouseHook;
    private bool _started, _newsOn, _updatesOn, _exiting;

    public AppCore(NoteStore store)
    {
        Store = store;
        Tracker = new WindowTracker(store);
        Rules = new RuleEngine(store);
        News = new NewsService(store);
        _rpc = new RpcApi(this, this);
        Text = "WindowPin";
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(-4000, -4000, 1, 1);
        Icon = Theme.AppIcon;
        _managerSoon.Tick += (_, _) => { _managerSoon.Stop(); if (_manager is { IsDisposed: false }) _manager.RefreshList(); };
        _minute.Tick += (_, _) => { FireDueReminders(DateTime.Now); Store.BackupToFolderIfDue(DateTime.UtcNow); };
    }

    // The core window stays hidden. Mono runs timers only once the main form has been shown, so the
    // first show maps it off-screen and hides it again before the program starts.
    protected override void SetVisibleCore(bool value)
    {
        if (!_started)
        {
            _started = true;
            base.SetVisibleCore(true);
            BeginInvoke(new Action(() => { base.SetVisibleCore(false); Startup(); }));
            return;
        }
        base.SetVisibleCore(false);
    }

    private void Startup()
    {
        var s = Store.Settings;
        Tracker.Attached += () => { _ = News.MarkFirstPinAsync(); TakeTabHosts(); RefreshManagerSoon(); };
        Tracker.WindowClosed += h => { Rules.Forget(h); _offered.Remove(h); };
        Tracker.WindowAppeared += h => { ApplyRules(h); OfferSessionLabel(h); };
        Tracker.WindowTitleChanged += OfferSessionLabel;
        foreach (var m in Store.Notes.Where(n => n.Live).ToList()) AddFormPublic(m);
        Tracker.Start();
        BuildTray();
        if (Store.Recovery is { } r)
            ShowNotice(Loc.T("app.recovered", r.CorruptCopy, r.RestoredFrom ?? Loc.T("app.recoveredNone")));
        if (s.ShowManagerOnStart) ShowManager();
        try { ShellMenu.RefreshIfInstalled(Application.ExecutablePath, MenuLabels()); } catch { }

        News.Updated += OnNewsUpdated;
        News.VersionChecked += () => { if (News.ShouldPromptUpdate()) ShowUpdatePanel(); };
        _newsOn = s.ReceiveNews;
        _updatesOn = s.CheckUpdates;
        ApplySettings();
        News.Start();
        _ = News.MarkStartupAsync();
        if (!string.IsNullOrEmpty(s.UpdatedFromVersion))
        {
            // Shown once after an update; the installer set these before the restart.
            var installed = new VersionInfo { Latest = LegalText.Version, Notes = s.UpdatedNotes };
            s.UpdatedFromVersion = "";
            s.UpdatedNotes = "";
            Store.SaveSettings();
            UpdateForm.PostInstall(this, installed).Show();
        }

        _minute.Start();
        Store.BackupToFolderIfDue(DateTime.UtcNow);
        _ = CommandBus.ListenAsync(cmd => BeginInvoke(new Action(() => RunCommand(cmd))), _cmdCts.Token);
        while (_queued.Count > 0) RunCommand(_queued.Dequeue());
    }

    /// <summary>A command from the command line, run once the core window is up.</summary>
    public void QueueCommand(int cmd) => _queued.Enqueue(cmd);

    private void RunCommand(int cmd)
    {
        switch (cmd)
        {
            case CommandBus.NewNote: CreateNote(true, "note"); break;
            case CommandBus.NewLabel: CreateNote(true, "label"); break;
            case CommandBus.Manager: ShowManager(); break;
            case CommandBus.Find: OpenFinder(); break;
        }
    }

    // ---- notes ----

    /// <summary>A new note or label; <paramref name="onForeground"/> pins it to the last foreground
    /// window, otherwise it stays free.</summary>
    public NoteForm CreateNote(bool onForeground, string kind = "note")
    {
        var m = NewModel(kind, "", Store.Settings.DefaultColorIndex);
        Store.Notes.Add(m);
        var f = AddFormPublic(m, toPlace: true);
        if (onForeground) Tracker.AttachToWindow(f, Tracker.LastForegroundWindow);
        Store.MarkDirty();
        RefreshManagerSoon();
        f.Activate();
        return f;
    }

    private NoteModel NewModel(string kind, string text, int color)
    {
        var s = Store.Settings;
        bool label = string.Equals(kind, "label", StringComparison.OrdinalIgnoreCase);
        return new NoteModel
        {
            Kind = label ? "label" : "note",
            Text = text ?? "",
            ColorIndex = Math.Clamp(color, 0, Theme.Palette.Length - 1),
            Opacity = s.DefaultOpacity,
            FontScale = s.FontScaleGlobal,
            Width = label ? 240 : 250,
            Height = label ? 38 : 190,
        };
    }

    /// <summary>Opens the window of a note that is already in the store. <paramref name="toPlace"/>
    /// puts a new note by the pointer.</summary>
    public NoteForm AddFormPublic(NoteModel model, bool toPlace = false)
    {
        if (toPlace)
        {
            var c = Cursor.Position;
            var p = SnapEngine.ClampToVirtualScreen(new Native.POINT(c.X - 24, c.Y - 12), model.Width, model.Height);
            model.FreeX = p.X;
            model.FreeY = p.Y;
        }
        var f = new NoteForm(this, model);
        _notes.Add(f);
        Tracker.Register(f);
        // A pinned note waits hidden until the tracker finds its window.
        if (!model.Attached) f.SetShown(!model.Hidden);
        return f;
    }

    public void DiscardForm(NoteForm f)
    {
        if (f == null) return;
        Tracker.Unregister(f);
        _notes.Remove(f);
        if (!f.IsDisposed) f.Close();
        RefreshManagerSoon();
    }

    public void RefreshManagerSoon()
    {
        _managerSoon.Stop();
        _managerSoon.Start();
    }

    // ---- rules ----

    private void ApplyRules(nint hwnd)
    {
        foreach (var rule in Rules.Evaluate(hwnd)) ApplyRule(rule, hwnd);
    }

    public void ApplyRuleToOpenWindows(AttachRule rule)
    {
        if (rule == null) return;
        foreach (var w in WindowScanner.TopLevelWindows())
            if (Rules.Evaluate(w.Hwnd).Contains(rule)) ApplyRule(rule, w.Hwnd);
    }

    /// <summary>The rule's label or note on the window, on the rule's side.</summary>
    private void ApplyRule(AttachRule rule, nint hwnd)
    {
        // A window that already holds this rule's note (found again after a restart) gets no second.
        if (_notes.Any(f => f.TargetHwnd == hwnd && f.Model.RuleId == rule.Id)) { Rules.MarkApplied(rule, hwnd); return; }
        var a = rule.Action ?? new RuleAction();
        var m = NewModel(a.Kind, a.Text, a.ColorIndex);
        m.RuleId = rule.Id;
        Store.Notes.Add(m);
        var f = AddFormPublic(m);
        int gap = Store.Settings.SnapGap;
        Tracker.Attach(f, new SnapResult
        {
            Hwnd = hwnd, Side = a.Side, HAlign = a.HAlign, VAlign = a.VAlign,
            OffsetX = a.Side is AnchorSide.Left or AnchorSide.Right ? gap : 12,
            OffsetY = a.Side switch { AnchorSide.Top => 2, AnchorSide.Bottom => gap, AnchorSide.Inside => 6, _ => 0 },
        });
        Rules.MarkApplied(rule, hwnd);
        RefreshManagerSoon();
    }

    // ---- session labels and browser tabs ----

    private void OfferSessionLabel(nint hwnd)
    {
        var s = Store.Settings;
        if (!s.SessionLabels || _offered.Contains(hwnd)) return;
        var sug = SessionLabeler.Suggest(hwnd);
        if (sug == null || s.SessionLabelMutedExes.Any(x => ExeName.Same(x, sug.Exe))) return;
        if (_notes.Any(f => f.TargetHwnd == hwnd && f.Model.IsLabel && f.Model.Text == sug.Text)) return;
        _offered.Add(hwnd);
        ShowNotice(Loc.T("sess.offer", sug.Text),
            Loc.T("sess.add"), () => AddSessionLabel(hwnd, sug),
            Loc.T("sess.mute"), () => { s.SessionLabelMutedExes.Add(sug.Exe); Store.SaveSettings(); });
    }

    private void AddSessionLabel(nint hwnd, LabelSuggestion sug)
    {
        if (!Native.IsWindow(hwnd)) return;
        var m = NewModel("label", sug.Text, sug.ColorIndex);
        Store.Notes.Add(m);
        Tracker.AttachToWindow(AddFormPublic(m), hwnd);
        Store.MarkDirty();
        RefreshManagerSoon();
    }

    private static string? TabHost(nint hwnd)
        => BrowserTab.IsBrowser(WindowScanner.ProcessNameOf(hwnd)) ? BrowserTab.HostOf(hwnd) : null;

    // A note pinned to a browser keeps the site of the tab it was pinned on; without UI Automation
    // no host is found and the whole window counts.
    private void TakeTabHosts()
    {
        if (!Store.Settings.BrowserTabs) return;
        foreach (var f in _notes.Where(f => f.TargetHwnd != nint.Zero && string.IsNullOrEmpty(f.Model.UrlHost)))
            if (TabHost(f.TargetHwnd) is { Length: > 0 } host) { f.Model.UrlHost = BrowserTab.Normalize(host); Store.MarkDirty(); }
    }

    // ---- reminders ----

    internal void FireDueReminders(DateTime now)
    {
        foreach (var m in Store.Notes.Where(n => n.Live && n.ReminderAt <= now).ToList())
        {
            var f = _notes.FirstOrDefault(x => x.Model == m) ?? AddFormPublic(m);
            f.ShowNote();
            f.Activate();
            ShowNotice(Loc.T("rem.due", m.Preview));
            m.ReminderAt = NextReminder(m.ReminderAt!.Value, m.ReminderRepeat, now);
            if (m.ReminderAt == null) m.ReminderRepeat = "none";
            m.UpdatedAt = DateTime.Now;
            if (m.Shared) PushToTeam(m);
            Store.MarkDirty();
        }
    }

    /// <summary>The next time of a repeating reminder after <paramref name="now"/>; null for none.</summary>
    internal static DateTime? NextReminder(DateTime at, string repeat, DateTime now)
    {
        if (repeat is not ("daily" or "weekdays" or "weekly")) return null;
        do
        {
            at = at.AddDays(repeat == "weekly" ? 7 : 1);
            while (repeat == "weekdays" && at.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) at = at.AddDays(1);
        } while (at <= now);
        return at;
    }

    // ---- team ----

    /// <summary>True while team sync runs (a valid licence and a team folder).</summary>
    public bool TeamRunning => _team?.Running == true;

    public void PushToTeam(NoteModel model)
    {
        if (TeamRunning) _team!.Push(model);
    }

    /// <summary>Shares or unshares a note through the team folder.</summary>
    public void SetShared(NoteModel model, bool shared)
    {
        if (!TeamRunning) return;
        model.Shared = shared;
        model.UpdatedAt = DateTime.Now;
        if (shared) _team!.Push(model);
        else _team!.PushUnshare(model.Id);
        Store.MarkDirty();
    }

    // Team sync starts only behind a licence that License.Verify finds valid.
    private void ApplyTeam()
    {
        var s = Store.Settings;
        bool valid = License.Verify(s.TeamLicense ?? "", out _) is { Valid: true };
        if (!valid || string.IsNullOrWhiteSpace(s.TeamFolder))
        {
            _team?.Dispose();
            _team = null;
            return;
        }
        if (_team == null)
        {
            _team = new TeamSync(Store);
            _team.Changed += OnTeamChanged;
        }
        _team.Start();
    }

    private void OnTeamChanged()
    {
        foreach (var f in _notes.ToList())
            if (!f.Model.Live || !Store.Notes.Contains(f.Model)) DiscardForm(f);
            else f.ApplyModel();
        foreach (var m in Store.Notes.Where(n => n.Live && _notes.All(f => f.Model != n)).ToList()) AddFormPublic(m);
        RefreshManagerSoon();
    }

    // ---- hotkeys ----

    private void RegisterHotkeys()
    {
        var s = Store.Settings;
        UnregisterHotkeys();
        if (!s.HotkeyEnabled) return;
        foreach (var kind in HotkeyKeys.Kinds)
        {
            var set = HotkeyKeys.Read(s, kind);
            // A kind never set takes the first automatic choice that registers.
            foreach (var id in set == null ? HotkeyKeys.AutoOrder(kind) : new[] { set })
                if (TryRegister(kind, id, HotkeyBase + (int)kind)) { _hotkeys[kind] = id; break; }
        }
    }

    private void UnregisterHotkeys()
    {
        foreach (var kind in HotkeyKeys.Kinds) Native.UnregisterHotKey(Handle, HotkeyBase + (int)kind);
        _hotkeys.Clear();
    }

    private bool TryRegister(HotkeyKind kind, string id, int slot)
    {
        var c = HotkeyKeys.Get(kind, id);
        return c.Vk != 0 && Native.RegisterHotKey(Handle, slot, c.Mods | Native.MOD_NOREPEAT, c.Vk);
    }

    public string HotkeyText(HotkeyKind kind) => _hotkeys.TryGetValue(kind, out var id) ? HotkeyKeys.Display(kind, id) : "";

    public string FindHotkeyText => HotkeyText(HotkeyKind.Find);

    /// <summary>True when another program holds the combination.</summary>
    public bool HotkeyTaken(HotkeyKind kind, string key)
    {
        if (_hotkeys.TryGetValue(kind, out var mine) && mine == HotkeyKeys.Normalize(kind, key)) return false;
        if (HotkeyKeys.Get(kind, key).Vk == 0) return false;
        if (!TryRegister(kind, key, HotkeyBase + 9)) return true;
        Native.UnregisterHotKey(Handle, HotkeyBase + 9);
        return false;
    }

    /// <summary>True when the combination types a character on the current keyboard layout
    /// (Ctrl+Alt is AltGr on many layouts).</summary>
    public static bool HotkeyTypesCharacter(HotkeyKind kind, string key)
    {
        var c = HotkeyKeys.Get(kind, key);
        if (c.Vk == 0 || (c.Mods & HotkeyKeys.ModWin) != 0) return false;
        var state = new byte[256];
        if ((c.Mods & HotkeyKeys.ModCtrl) != 0) state[Native.VK_CONTROL] = 0x80;
        if ((c.Mods & HotkeyKeys.ModAlt) != 0) state[Native.VK_MENU] = 0x80;
        if ((c.Mods & HotkeyKeys.ModShift) != 0) state[Native.VK_SHIFT] = 0x80;
        var buf = new StringBuilder(8);
        try
        {
            int n = Native.ToUnicode(c.Vk, Native.MapVirtualKey(c.Vk, 0), state, buf, buf.Capacity, 4);
            return n > 0 && !char.IsControl(buf[0]);
        }
        catch { return false; }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_HOTKEY)
        {
            switch ((int)m.WParam - HotkeyBase)
            {
                case (int)HotkeyKind.NewNote: CreateNote(true, "note"); break;
                case (int)HotkeyKind.Label: CreateNote(true, "label"); break;
                case (int)HotkeyKind.Find: OpenFinder(); break;
            }
            return;
        }
        base.WndProc(ref m);
    }

    // ---- Alt+right-click ----

    private void SetMouseHook(bool on)
    {
        if (on == (_mouseHook != nint.Zero)) return;
        if (!on) { Native.UnhookWindowsHookEx(_mouseHook); _mouseHook = nint.Zero; return; }
        _mouseProc ??= OnMouse;
        _mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _mouseProc, nint.Zero, 0);
    }

    private bool _swallowUp;

    private nint OnMouse(int code, nint msg, nint data)
    {
        if (code >= 0 && msg == Native.WM_RBUTTONUP && _swallowUp) { _swallowUp = false; return 1; }
        if (code >= 0 && msg == Native.WM_RBUTTONDOWN && (Native.GetAsyncKeyState(Native.VK_MENU) & 0x8000) != 0)
        {
            var pt = System.Runtime.InteropServices.Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(data).pt;
            var target = WindowMenu.TopLevelAt(pt.X, pt.Y);
            if (target != nint.Zero && WindowScanner.ProcessIdOf(target) != Environment.ProcessId)
            {
                _swallowUp = true;
                BeginInvoke(new Action(() => WindowMenu.Show(this, target, new Point(pt.X, pt.Y))));
                return 1;
            }
        }
        return Native.CallNextHookEx(_mouseHook, code, msg, data);
    }

    // ---- settings ----

    /// <summary>Makes the saved settings take effect now.</summary>
    public void ApplySettings()
    {
        var s = Store.Settings;
        RegisterHotkeys();
        SetMouseHook(s.AltRightClickMenu);
        BuildTray();
        if (s.ReceiveNews != _newsOn) News.SetEnabled(_newsOn = s.ReceiveNews);
        if (s.CheckUpdates != _updatesOn) News.SetUpdateEnabled(_updatesOn = s.CheckUpdates);
        Tracker.HostProvider = s.BrowserTabs ? TabHost : null;
        if (s.LocalApi) { _pipe ??= new PipeServer(_rpc.Handle); _pipe.Start(); }
        else _pipe?.Stop();
        ApplyTeam();
        foreach (var f in _notes.ToList()) f.ApplyModel();
        Tracker.RepositionAll();
        RefreshManagerSoon();
    }

    public bool IsAutoStartRegistered()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("WindowPin") != null;
        }
        catch { return false; }
    }

    public void SetAutoStart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) k.SetValue("WindowPin", "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue("WindowPin", false);
            Store.Settings.AutoStart = on;
            Store.SaveSettings();
        }
        catch { }
        BuildTray();
    }

    public void SetShellMenu(bool on)
    {
        bool ok = on ? ShellMenu.Install(Application.ExecutablePath, MenuLabels()) : ShellMenu.Uninstall();
        Store.Settings.ShellContextMenu = on && ok;
        Store.SaveSettings();
    }

    private static ShellMenuLabels MenuLabels() => new()
    {
        NewNote = Loc.T("tray.newNote"), NewLabel = Loc.T("tray.newLabel"),
        Manager = Loc.T("tray.manager"), Find = Loc.T("tray.find"),
    };

    // ---- windows ----

    public void ShowManager()
    {
        if (_manager == null || _manager.IsDisposed) _manager = new ManagerForm(this);
        _manager.RefreshList();
        _manager.Show();
        _manager.WindowState = FormWindowState.Normal;
        _manager.Activate();
    }

    public void OpenFinder()
    {
        if (_finder == null || _finder.IsDisposed) _finder = new FinderForm(this);
        _finder.Show();
        _finder.Activate();
    }

    public void ShowSettings()
    {
        using var f = new SettingsForm(this, _manager is { Visible: true } ? _manager : null);
        f.ShowDialog();
    }

    public void ShowAbout()
    {
        using var f = new AboutForm(Store.RootDir, _manager is { Visible: true } ? _manager : null);
        f.ShowDialog();
    }

    public void ShowUpdatePanel()
    {
        if (News.Latest == null) return;
        if (_update == null || _update.IsDisposed) _update = new UpdateForm(this, News.Latest);
        _update.Show();
        _update.Activate();
    }

    private void OnNewsUpdated()
    {
        RefreshManagerSoon();
        // A toast notice pops up once: only one published after the last toast.
        var s = Store.Settings;
        var toast = News.Visible().FirstOrDefault(i => i.Toast && (i.PublishedAt ?? DateTime.MinValue).ToUniversalTime() > s.LastToastUtc);
        if (toast == null) return;
        s.LastToastUtc = DateTime.UtcNow;
        Store.SaveSettings();
        ShowNotice(toast.Title + (string.IsNullOrEmpty(toast.Body) ? "" : "\n" + toast.Body),
            string.IsNullOrEmpty(toast.LinkUrl) ? null : (string.IsNullOrEmpty(toast.Cta) ? Loc.T("news.open") : toast.Cta),
            () => { NewsStyle.Open(toast.LinkUrl); _ = News.ReportAsync(toast.Id, "click"); },
            Loc.T("news.dismiss"), () => News.Dismiss(toast.Id));
    }

    /// <summary>A small notice in the corner of the screen with up to two actions.</summary>
    private void ShowNotice(string text, string? okText = null, Action? ok = null, string? altText = null, Action? alt = null)
    {
        var wa = Screen.PrimaryScreen.WorkingArea;
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, TopMost = true,
            StartPosition = FormStartPosition.Manual, Text = "WindowPin", BackColor = Theme.UiBg,
            Font = Theme.UiFont(9.5f), ClientSize = new Size(Dpi.Scale(340, Dpi.SystemDpi), Dpi.Scale(110, Dpi.SystemDpi)),
        };
        var lbl = new Label { Text = text, ForeColor = Theme.UiText, Dock = DockStyle.Fill, Padding = new Padding(10) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        void Add(string? t, Action? a)
        {
            if (t == null) return;
            var b = new Button { Text = t, AutoSize = true };
            b.Click += (_, _) => { f.Close(); try { a?.Invoke(); } catch { } };
            bar.Controls.Add(b);
        }
        Add(altText, alt);
        Add(okText ?? (ok == null ? "OK" : null), ok);
        f.Controls.Add(lbl);
        f.Controls.Add(bar);
        // The width stays; the height follows the text, so a long notice is read to its end.
        f.ClientSize = new Size(f.ClientSize.Width, Math.Max(f.ClientSize.Height, lbl.GetPreferredSize(new Size(f.ClientSize.Width, 0)).Height + bar.Height));
        f.Location = new Point(wa.Right - f.Width - 16, wa.Bottom - f.Height - 16);
        f.Show();
    }

    // ---- tray ----

    private void BuildTray()
    {
        var menu = new ContextMenuStrip { Font = Theme.UiFont(9f) };
        void Item(string text, Action a, string keys = "") =>
            menu.Items.Add(new ToolStripMenuItem(text, null, (_, _) => a()) { ShortcutKeyDisplayString = keys });
        Item(Loc.T("tray.newNote"), () => CreateNote(false, "note"), HotkeyText(HotkeyKind.NewNote));
        Item(Loc.T("tray.newLabel"), () => CreateNote(false, "label"), HotkeyText(HotkeyKind.Label));
        Item(Loc.T("tray.manager"), ShowManager);
        Item(Loc.T("tray.find"), OpenFinder, FindHotkeyText);
        menu.Items.Add(new ToolStripSeparator());
        Item(Loc.T("tray.settings"), ShowSettings);
        Item(Loc.T("tray.about"), ShowAbout);
        menu.Items.Add(new ToolStripMenuItem(Loc.T("tray.autoStart"), null, (_, _) => SetAutoStart(!IsAutoStartRegistered())) { Checked = IsAutoStartRegistered() });
        menu.Items.Add(new ToolStripSeparator());
        Item(Loc.T("tray.exit"), ExitApp);
        if (_tray == null)
        {
            _tray = new NotifyIcon { Icon = Theme.AppIcon, Text = "WindowPin" };
            _tray.DoubleClick += (_, _) => ShowManager();
            _tray.Visible = true;
        }
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    // ---- exit ----

    /// <summary>Flushes the store and ends the program.</summary>
    public void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        Store.FlushNow();
        _cmdCts.Cancel();
        _minute.Stop();
        SetMouseHook(false);
        UnregisterHotkeys();
        _pipe?.Dispose();
        _team?.Dispose();
        News.Dispose();
        Tracker.Dispose();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        Application.Exit();
    }

    /// <summary>The installer has put the new version in place; it starts after this one exits.</summary>
    public void ExitForUpdate() => ExitApp();
}
