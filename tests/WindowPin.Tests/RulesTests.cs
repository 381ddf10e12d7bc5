/*
 * Unit checks for the matching and layout logic behind attaching notes. They cover rule matching
 * on executable, title, regex and class; tag parsing; checklist mode; per-language release notes;
 * the hotkey tables; snapping a note to a window edge; and picking the window that a saved
 * signature belongs to. The small factories at the top build rules, rectangles and window records
 * with only the fields each test needs, so every other field keeps its default.
 */
using WindowPin.Interop;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.Tests;

public class RulesTests
{
    /// <summary>
    /// An empty string leaves that criterion unset; the tests below assert that a rule with every
    /// criterion blank never matches.
    /// </summary>
    static AttachRule Rule(string exe = "", string title = "", string rx = "", string cls = "")
        => new() { Match = new RuleMatch { Exe = exe, TitleContains = title, TitleRegex = rx, ClassName = cls } };

    /// <summary>
    /// Takes a position and a size and stores edges, so R(100, 100, 400, 300) spans 100..500 across
    /// and 100..400 down.
    /// </summary>
    static Native.RECT R(int x, int y, int w, int h) => new() { Left = x, Top = y, Right = x + w, Bottom = y + h };

    static WindowInfo Win(int hwnd, Native.RECT r) => new() { Hwnd = hwnd, Rect = r };

    /// <summary>
    /// Fills the identity fields that FindBestMatch reads. z is the stacking index, and the
    /// ambiguity test treats the lower value as the front-most window.
    /// </summary>
    static WindowInfo Win(int hwnd, string proc, string cls, string title, int pid = 0, long start = 0, int z = 0)
        => new() { Hwnd = hwnd, ProcessName = proc, ClassName = cls, Title = title, ProcessId = pid, ProcessStartTicks = start, ZIndex = z };

    [Fact]
    public void Matches_RequiresEveryNonEmptyCriterion()
    {
        // The criteria carry surrounding spaces and mixed case to show they are trimmed. Exe
        // matching also ignores case and a .exe suffix on either side, and the title check is a
        // case-insensitive substring search.
        var r = Rule(exe: " Notepad.EXE ", cls: " Notepad ", title: " report ");
        Assert.True(r.Matches("notepad", "Q3 REPORT - Notepad", "Notepad"));
        Assert.True(r.Matches("NOTEPAD.exe", "my report", "Notepad"));
        Assert.False(r.Matches("notepad2", "report", "Notepad"));
        Assert.False(r.Matches("notepad", "report", "notepad")); // class compares ordinally
        Assert.False(r.Matches("notepad", "rep ort", "Notepad"));
        // A null title or a null process name fails the rule instead of throwing.
        Assert.False(r.Matches("notepad", null, "Notepad"));
        Assert.False(r.Matches(null, "report", "Notepad"));
    }

    [Fact]
    public void Matches_RegexIgnoresCaseAndBadPatternNeverMatches()
    {
        var r = Rule(exe: "app", rx: @"^Invoice \d+$");
        // The anchored pattern must match the whole title, ignoring case, so the trailing " draft"
        // on the next line fails it.
        Assert.True(r.Matches("app", "INVOICE 42", ""));
        Assert.False(r.Matches("app", "invoice 42 draft", ""));
        // An unparsable pattern makes the rule match nothing, not even its own text, and does not
        // throw.
        r.Match.TitleRegex = "([";
        Assert.False(r.Matches("app", "([", ""));
        Assert.False(r.Matches("app", "anything", ""));
        r.Match.TitleRegex = "draft$"; // a changed pattern is compiled again
        Assert.True(r.Matches("app", "invoice 42 draft", ""));
    }

    [Fact]
    public void Matches_DisabledOrEmptyRuleNeverMatches()
    {
        var off = Rule(exe: "code");
        Assert.True(off.Matches("code", "x", "y"));
        off.Enabled = false;
        Assert.False(off.Matches("code", "x", "y"));
        // Criteria made only of whitespace count as unset, and a rule with nothing set matches
        // nothing, even empty input.
        Assert.False(Rule(exe: "  ", title: "\t", rx: "", cls: " ").Matches("", "", ""));
        // A null Match also yields false rather than an exception.
        Assert.False(new AttachRule { Match = null }.Matches("code", "x", "y"));
    }

    [Fact]
    public void Tags_ParseDedupesCutsAndCaps_FormatRoundTrips()
    {
        // The separators shown are comma, semicolon, tab, space and the ideographic comma. One or
        // more leading "#" or full-width "＃" characters are stripped, and a lone "#" drops out.
        // Duplicates compare without case and keep their first spelling, so "work" and "WORK" fold
        // into "Work".
        Assert.Equal(new[] { "Work", "home", "urgent", "a" },
            TagText.Parse("#Work, work;＃home\turgent、##  a , #, WORK"));
        Assert.Empty(TagText.Parse("  "));
        Assert.Empty(TagText.Parse(null));
        // Tags are cut to 40 characters. The 45 x's become 40 x's, and 40 x's plus y also becomes
        // the same 40 x's, which is then dropped as a duplicate, leaving one tag.
        var longTags = TagText.Parse(new string('x', 45) + " " + new string('x', 40) + "y");
        Assert.Equal(new string('x', 40), Assert.Single(longTags));
        // The 25 tags t0..t24 are capped at MaxTags in input order; t19 sitting at index 19 shows
        // that the earliest tags are the ones kept.
        var many = TagText.Parse(string.Join(" ", Enumerable.Range(0, 25).Select(i => "t" + i)));
        Assert.Equal(TagText.MaxTags, many.Count);
        Assert.Equal("t19", many[19]);
        // Format trims each tag, skips blank and null entries, and joins the rest as "#tag"
        // separated by single spaces.
        Assert.Equal("#a #b", TagText.Format(new[] { "a", " b ", "", null }));
        Assert.Equal("", TagText.Format(null));
        // Formatting the capped list and parsing it again gives back the same list.
        Assert.Equal(many, TagText.Parse(TagText.Format(many)));
    }

    [Fact]
    public void Checklist_SplitsTextOnce_JoinsBackOnlyIntoEmptyText_Progress()
    {
        // Lines are split on both CRLF and LF, trimmed, and blank lines are dropped, giving three
        // items while Text itself is left untouched.
        var n = new NoteModel { Text = "milk\r\n\r\n  eggs \nbread" };
        n.SetChecklistMode(true);
        Assert.True(n.ChecklistMode);
        Assert.Equal(new[] { "milk", "eggs", "bread" }, n.Items.Select(i => i.Text));
        Assert.Equal("milk\r\n\r\n  eggs \nbread", n.Text);
        n.SetChecklistMode(false);
        Assert.False(n.ChecklistMode);
        Assert.Equal("milk\r\n\r\n  eggs \nbread", n.Text); // text kept when not empty
        n.SetChecklistMode(true);
        Assert.Equal(3, n.Items.Count); // existing items are not split again

        // Progress counts done and total over items with non-blank text only. "eggs" is done,
        // while the blank done item and the null entry are skipped, giving (1, 3).
        n.Items[1].Done = true;
        n.Items.Add(new ChecklistItem { Text = "  ", Done = true });
        n.Items.Add(null);
        Assert.Equal((1, 3), n.Progress);

        // Turning checklist mode off writes the items back into Text only when Text is empty,
        // joining them with CRLF.
        n.Text = "";
        n.SetChecklistMode(false);
        Assert.Equal("milk\r\neggs\r\nbread", n.Text);
        // A null Items list gives (0, 0) instead of throwing.
        Assert.Equal((0, 0), new NoteModel { Items = null }.Progress);
    }

    [Fact]
    public void NotesFor_PicksExactThenPrimaryThenEnglishThenFirst()
    {
        // Notes hold a JSON object keyed by language, and the key lookup ignores case, so "EN"
        // serves English.
        var v = new VersionInfo { Notes = "{\"ja\":\"日本語\",\"EN\":\"English\",\"ko\":\"  \"}" };
        Assert.Equal("日本語", v.NotesFor("JA"));
        // A region tag falls back to its primary subtag before English is tried.
        Assert.Equal("日本語", v.NotesFor("ja-JP"));
        Assert.Equal("English", v.NotesFor("ko")); // blank value falls through
        // An empty primary subtag, as in "-ja", or a null language goes straight to the English
        // entry.
        Assert.Equal("English", v.NotesFor("-ja"));
        Assert.Equal("English", v.NotesFor(null));
        // With no usable exact, primary or English entry, the first non-blank string value is
        // used; here the empty "de" and the number under "n" are skipped.
        Assert.Equal("Français", new VersionInfo { Notes = "{\"de\":\"\",\"n\":1,\"fr\":\"Français\"}" }.NotesFor("ja"));
        // Text that is not a JSON object, broken JSON, or JSON that yields nothing usable comes
        // back exactly as stored, leading spaces included; null gives an empty string.
        Assert.Equal("  plain", new VersionInfo { Notes = "  plain" }.NotesFor("en"));
        Assert.Equal("{broken", new VersionInfo { Notes = "{broken" }.NotesFor("en"));
        Assert.Equal("{\"de\":\"\"}", new VersionInfo { Notes = "{\"de\":\"\"}" }.NotesFor("en"));
        Assert.Equal("", new VersionInfo { Notes = null }.NotesFor("en"));
    }

    [Fact]
    public void Hotkeys_NormalizeAutoOrderReadWrite()
    {
        // Kinds fixes the order NewNote, Label, Find. Their numeric values 0, 1 and 2 double as
        // indexes, which the settings form's per-kind key array in ProgramTests relies on.
        Assert.Equal(new[] { HotkeyKind.NewNote, HotkeyKind.Label, HotkeyKind.Find }, HotkeyKeys.Kinds);
        Assert.Equal(new[] { 0, 1, 2 }, HotkeyKeys.Kinds.Select(k => (int)k));
        // Normalize trims and lowercases. A key from another kind's list, or null, falls back to
        // this kind's default, which in both cases shown is the first entry of AutoOrder.
        Assert.Equal("ctrl+alt+shift+n", HotkeyKeys.Normalize(HotkeyKind.NewNote, " CTRL+ALT+SHIFT+N "));
        Assert.Equal("ctrl+alt+n", HotkeyKeys.Normalize(HotkeyKind.NewNote, "ctrl+alt+l")); // another kind's key
        Assert.Equal("off", HotkeyKeys.Normalize(HotkeyKind.Label, "OFF"));
        Assert.Equal("ctrl+alt+shift+f", HotkeyKeys.Normalize(HotkeyKind.Find, null));
        Assert.Equal(new[] { "ctrl+alt+n", "ctrl+alt+shift+n", "win+alt+n" }, HotkeyKeys.AutoOrder(HotkeyKind.NewNote));
        Assert.Equal(new[] { "ctrl+alt+shift+f", "win+alt+f" }, HotkeyKeys.AutoOrder(HotkeyKind.Find));
        var c = HotkeyKeys.Get(HotkeyKind.Label, "WIN+ALT+L");
        // 0x4C is the Windows virtual-key code for L, and the modifiers combine as bit flags.
        Assert.Equal((HotkeyKeys.ModWin | HotkeyKeys.ModAlt, 0x4Cu), (c.Mods, c.Vk));
        // A key set to "off" displays as an empty string.
        Assert.Equal("", HotkeyKeys.Display(HotkeyKind.Find, "off"));

        var s = new AppSettings();
        // Write and Read route each kind to its own settings property, checked here with three
        // distinct values.
        HotkeyKeys.Write(s, HotkeyKind.NewNote, "a");
        HotkeyKeys.Write(s, HotkeyKind.Label, "b");
        HotkeyKeys.Write(s, HotkeyKind.Find, "c");
        Assert.Equal(("a", "b", "c"), (s.NewNoteHotkey, s.LabelHotkey, s.FindHotkey));
        Assert.Equal(new[] { "a", "b", "c" }, HotkeyKeys.Kinds.Select(k => HotkeyKeys.Read(s, k)));

        // FindKeys is a separate table. Unknown text gives Default, and "CTRL+SHIFT+F" maps to
        // Legacy after trimming and case folding.
        Assert.Equal(FindKeys.Default, FindKeys.Normalize("bogus"));
        Assert.Equal(FindKeys.Off, FindKeys.Normalize(" Off "));
        Assert.Equal(FindKeys.Legacy, FindKeys.Normalize("CTRL+SHIFT+F"));
        Assert.False(FindKeys.IsValid("Off")); // exact; callers normalize first
    }

    [Fact]
    public void Resolve_SnapsToNearEdgeThenContainsThenOverlaps()
    {
        var t = R(100, 100, 400, 300); // 100..500 x 100..400
        var w = new List<WindowInfo> { Win(1, t) };

        // The note's left edge at 510 is 10 px from the target's right edge at 500, within the 64
        // px reach. Its top at 105 is 5 px off the target's top, so it is flushed to Start with
        // OffsetY 0. OffsetX is the 6 px gap argument.
        var right = SnapEngine.Resolve(R(510, 105, 200, 150), w, 64, 6);
        Assert.Equal((AnchorSide.Right, Align.Start, 6, 0), (right.Side, right.VAlign, right.OffsetX, right.OffsetY));
        var rightLow = SnapEngine.Resolve(R(510, 130, 200, 150), w, 64, 6);
        Assert.Equal(30, rightLow.OffsetY); // beyond the 16px flush tolerance
        // The note's bottom at 90 is 10 px above the top edge at 100. Its right edge at 480 is 20
        // px short of the target's right at 500, so it aligns End with OffsetX 20, and the 6 px
        // gap goes to OffsetY.
        var top = SnapEngine.Resolve(R(380, 20, 100, 70), w, 64, 6);
        Assert.Equal((AnchorSide.Top, Align.End, 20, 6), (top.Side, top.HAlign, top.OffsetX, top.OffsetY));

        // The note lies wholly inside 100..500 x 100..400. OffsetX 100 is 500 minus the note's
        // right edge at 400, and OffsetY 50 is its top at 150 minus the target's top at 100.
        var inside = SnapEngine.Resolve(R(300, 150, 100, 60), w, 10, 6);
        Assert.Equal((AnchorSide.Inside, Align.End, Align.Start, 100, 50),
            (inside.Side, inside.HAlign, inside.VAlign, inside.OffsetX, inside.OffsetY));

        // With zero reach, no edge snap applies. The note overhangs the bottom-right corner, so
        // the End offsets go negative: 500 - 550 = -50 and 400 - 440 = -40.
        var overlap = SnapEngine.Resolve(R(450, 380, 100, 60), w, 0, 6);
        Assert.Equal((AnchorSide.Inside, Align.End, Align.End, -50, -40),
            (overlap.Side, overlap.HAlign, overlap.VAlign, overlap.OffsetX, overlap.OffsetY));

        Assert.Equal(AnchorSide.Right, SnapEngine.Resolve(R(505, 405, 100, 60), w, 64, 6).Side); // tie: Right before Bottom
        // A note that neither overlaps the target nor comes within reach gives null.
        Assert.Null(SnapEngine.Resolve(R(800, 800, 100, 60), w, 64, 6));

        // list order wins over distance
        var two = new List<WindowInfo> { Win(1, t), Win(2, R(-200, 100, 225, 300)) }; // 2's edge is 5px away, 1's is 30px
        // Window 2 spans -200..25, so the note's left edge at 30 is 5 px from it, while window 1's
        // left edge at 100 is 30 px from the note's right edge at 70. Window 1 still wins because
        // it comes first in the list.
        Assert.Equal((nint)1, SnapEngine.Resolve(R(30, 150, 40, 60), two, 64, 6).Hwnd);
    }

    [Theory]
    [InlineData(520, 300, 120, 80, AnchorSide.Right)]
    [InlineData(-50, 120, 120, 80, AnchorSide.Left)]
    [InlineData(380, 420, 100, 60, AnchorSide.Bottom)]
    [InlineData(120, 10, 100, 60, AnchorSide.Top)]
    [InlineData(300, 250, 150, 100, AnchorSide.Inside)]
    public void AnchorFromCurrent_ComputePosition_RoundTrips(int x, int y, int w, int h, AnchorSide side)
    {
        // Each case places a note on one side of the same target; the anchor computed from that
        // placement must reproduce the exact original position.
        var t = R(100, 100, 400, 300);
        var a = SnapEngine.AnchorFromCurrent(R(x, y, w, h), Win(7, t));
        Assert.Equal(side, a.Side);
        var n = new NoteModel { Side = a.Side, HAlign = a.HAlign, VAlign = a.VAlign, OffsetX = a.OffsetX, OffsetY = a.OffsetY };
        var p = SnapEngine.ComputePosition(n, t, w, h);
        Assert.Equal((x, y), (p.X, p.Y));
    }

    [Fact]
    public void AnchorFromCurrent_DiagonalNoteTakesHorizontalSide()
    {
        var t = R(100, 100, 400, 300);
        // The note at 520, 420 lies past both the right and the bottom edge, and the horizontal
        // side is chosen; the note above and to the left of the target likewise gets Left.
        Assert.Equal(AnchorSide.Right, SnapEngine.AnchorFromCurrent(R(520, 420, 100, 60), Win(1, t)).Side);
        Assert.Equal(AnchorSide.Left, SnapEngine.AnchorFromCurrent(R(0, 0, 90, 60), Win(1, t)).Side);
    }

    [Fact]
    public void FindBestMatch_ExactInstanceWinsAndClaimedAreSkipped()
    {
        // ProcessId and ProcessStartTicks together identify a single process instance.
        var sig = new TargetSignature { ProcessName = "Excel.exe", ClassName = "XLMAIN", Title = "Budget.xlsx - Excel", ProcessId = 42, ProcessStartTicks = 777 };
        var c = new List<WindowInfo>
        {
            Win(1, "EXCEL", "XLMAIN", "Budget.xlsx - Excel", 42, 999), // pid reused by another instance
            Win(2, "other", "x", "y", 42, 777),
        };
        // Window 2 shares both the pid and the start ticks, so it wins even though nothing else
        // about it matches. Window 1 has the pid but different start ticks.
        Assert.Equal((nint)2, WindowScanner.FindBestMatch(sig, c));
        // With window 2 claimed, window 1 wins on process name (compared without case or .exe),
        // class and title; with both windows claimed, the result is 0.
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, c, new HashSet<nint> { 2 }));
        Assert.Equal((nint)0, WindowScanner.FindBestMatch(sig, c, new HashSet<nint> { 1, 2 }));
        // A matching title alone, without a process name, is not enough to match.
        Assert.Equal((nint)0, WindowScanner.FindBestMatch(new TargetSignature { Title = "Budget.xlsx - Excel" }, c));
    }

    [Fact]
    public void FindBestMatch_NeedsProcessPlusClassOrTitle()
    {
        var sig = new TargetSignature { ProcessName = "excel", ClassName = "XLMAIN", Title = "Budget" };
        // Process name alone fails, and so do class plus title without the process; the process
        // name together with either the class or the title passes.
        Assert.Equal((nint)0, WindowScanner.FindBestMatch(sig, new[] { Win(1, "excel", "Other", "Sales") }));
        Assert.Equal((nint)0, WindowScanner.FindBestMatch(sig, new[] { Win(1, "word", "XLMAIN", "Budget") }));
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, new[] { Win(1, "Excel.EXE", "XLMAIN", "Sales") }));
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, new[] { Win(1, "excel", "Other", "Budget") }));

        // a set TitleContains that misses costs 3 and drops process+class below the threshold
        sig.TitleContains = "budget";
        Assert.Equal((nint)0, WindowScanner.FindBestMatch(sig, new[] { Win(1, "excel", "XLMAIN", "Sales") }));
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, new[] { Win(1, "excel", "Other", "Q1 BUDGET") }));
    }

    [Fact]
    public void FindBestMatch_ReportsAmbiguityOnlyForWeakTies()
    {
        var sig = new TargetSignature { ProcessName = "app", ClassName = "Dlg", Title = "Save As" };
        var weak = new[] { Win(1, "app", "Dlg", "Open", z: 5), Win(2, "app", "Dlg", "Print", z: 1) };
        // Both windows match process and class but not title, so they tie. Window 2 has the lower
        // z and wins, and this weak tie sets the ambiguity flag.
        Assert.Equal((nint)2, WindowScanner.FindBestMatch(sig, weak, null, out var amb));
        Assert.True(amb); // front-most of the tie, flagged

        var strong = new[] { Win(1, "app", "Dlg", "Save As", z: 5), Win(2, "app", "Dlg", "Save As", z: 1) };
        // When both titles match exactly, the tie leaves the flag clear, and the lower z still
        // decides.
        Assert.Equal((nint)2, WindowScanner.FindBestMatch(sig, strong, null, out amb));
        Assert.False(amb);

        var oneBetter = new[] { Win(1, "app", "Dlg", "Save As - copy", z: 9), Win(2, "app", "Dlg", "Print", z: 0) };
        // Window 1's title contains the signature's title while window 2's does not; that lifts
        // window 1 above the front-most window and leaves the flag clear.
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, oneBetter, null, out amb));
        Assert.False(amb);

        // the window nearest the pinned rectangle beats a front-most one with the same score
        sig.RectX = 500; sig.RectY = 500; sig.RectW = 300; sig.RectH = 200;
        var near = Win(1, "app", "Dlg", "Open", z: 3); near.Rect = R(500, 500, 300, 200);
        var far = Win(2, "app", "Dlg", "Open", z: 0); far.Rect = R(0, 0, 300, 200);
        // near sits exactly on the saved rectangle and wins, even though far is listed first and
        // has the lower z.
        Assert.Equal((nint)1, WindowScanner.FindBestMatch(sig, new[] { far, near }));
    }
}
