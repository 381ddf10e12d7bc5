using System.Text.Json;
using WindowPin.Interop;
using WindowPin.Models;
using WindowPin.Services;
using WindowPin.UI;

namespace WindowPin.Tests;

/// <summary>The note window on the joined core: edits reaching notes.json, links, pinning by drag, labels.</summary>
public class NoteFormTests
{
    static JsonElement Saved(AppCore core, string id)
    {
        var doc = JsonDocument.Parse(TestApp.Text(core.Store.NotesPath) is { Length: > 0 } s ? s : "[]");
        return doc.RootElement.EnumerateArray().FirstOrDefault(n => n.GetProperty("Id").GetString() == id);
    }

    /// <summary>Waits for the store's debounced flush to write what <paramref name="ok"/> looks for.</summary>
    static void SeenInFile(AppCore core, string id, Func<JsonElement, bool> ok, string what) =>
        Assert.True(TestApp.Pump(() => Saved(core, id) is { ValueKind: JsonValueKind.Object } n && ok(n), 8000), what);

    [Fact]
    public void TypedRecolouredListedAndDeletedNoteReachesNotesJson()
    {
        using var app = new TestApp();
        var core = app.Join();
        var f = core.CreateNote(false, "note");
        string id = f.Model.Id;
        Assert.True(f.Visible);

        f.Editor.Text = "milk\r\neggs";
        SeenInFile(core, id, n => n.GetProperty("Text").GetString()!.Contains("eggs"), "typed text");

        f.SetColor(3);
        SeenInFile(core, id, n => n.GetProperty("ColorIndex").GetInt32() == 3, "colour");
        Assert.Equal(Theme.Get(3).Body, f.BackColor);

        f.SetChecklist(true);
        Assert.True(f.List.Visible && !f.Editor.Visible);
        f.List.AddItem("bread");
        SeenInFile(core, id, n => n.GetProperty("ChecklistMode").GetBoolean()
            && n.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Text").GetString()).SequenceEqual(new[] { "milk", "eggs", "bread" }),
            "list items");
        for (int i = 0; i < 20; i++) f.List.AddItem("item " + i);
        f.List.AutoScrollPosition = new Point(0, 100);
        f.List.AddItem("rebuilt while scrolled down");
        Assert.True(f.List.AutoScrollPosition.Y < 0, "scrolled");
        Assert.Equal(2 + f.List.AutoScrollPosition.Y, f.List.Controls.OfType<Panel>().Min(r => r.Top)); // no gap above the first row
        f.SetChecklist(false);
        SeenInFile(core, id, n => !n.GetProperty("ChecklistMode").GetBoolean(), "back to text");
        Assert.False(f.List.Visible);

        f.SetTags("#home, shop");
        SeenInFile(core, id, n => n.GetProperty("Tags").GetArrayLength() == 2, "tags");

        f.DeleteNote();
        Assert.True(f.IsDisposed);
        Assert.DoesNotContain(f, core.Notes);
        SeenInFile(core, id, n => n.GetProperty("DeletedAt").ValueKind == JsonValueKind.String, "in the trash");
    }

    [Fact]
    public void LinkInANoteIsShownAndOpensOnClick()
    {
        using var app = new TestApp();
        string opened = Path.Combine(app.Config, "opened.txt"), browser = Path.Combine(app.Config, "browser.sh");
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {opened}\n");
        TestApp.Sh($"chmod +x {browser}");
        Environment.SetEnvironmentVariable("BROWSER", browser);   // xdg-open's choice when no desktop is detected
        try { OpensOnClick(app, opened); }
        finally { Environment.SetEnvironmentVariable("BROWSER", null); }
    }

    static void OpensOnClick(TestApp app, string opened)
    {
        var core = app.Join();
        var m = new NoteModel { Text = "# Today\n- see https://example.com/page and **soon**", FreeX = 300, FreeY = 300 };
        core.Store.Notes.Add(m);
        var f = core.AddFormPublic(m);
        TestApp.Pump(() => false, 300);

        Assert.True(f.View.Visible);                                  // Markdown look while not editing
        var (box, link) = Assert.Single(f.View.Links);
        Assert.Equal(LinkKind.Web, NoteLinks.Classify(link, out var target));
        Assert.Equal("https://example.com/page", target);

        var p = f.View.PointToScreen(new Point(box.X + box.Width / 2, box.Y + box.Height / 2));
        TestApp.Sh($"xdotool mousemove {p.X} {p.Y} click 1");
        Assert.True(TestApp.Pump(() => TestApp.Text(opened).Contains("example.com/page"), 10000), "browser not started");
    }

    [Fact]
    public void NoteDroppedBesideXtermPinsFollowsHidesAndComesBack_LabelSitsAbove()
    {
        using var app = new TestApp();
        var core = app.Join();
        app.Xterm("wp-note-target");
        WindowInfo? win = null;
        Assert.True(TestApp.Pump(() => (win = WindowScanner.TopLevelWindows().FirstOrDefault(w => w.Title == "wp-note-target")) != null));
        string xid = TestApp.Sh("xdotool search --name wp-note-target").Split('\n')[0];
        Assert.True(Native.TryGetVisualRect(win!.Hwnd, out var r));

        var f = core.CreateNote(false, "note");
        f.Location = new Point(r.Right + 300, r.Top + 120);
        TestApp.Pump(() => false, 300);

        // A real drag on the grip strip, step by step so each move is handled before the next.
        var grip = f.PointToScreen(new Point(40, 10));
        int dx = r.Right + 20 - f.Left, dy = r.Top + 30 - f.Top;
        TestApp.Sh($"xdotool mousemove {grip.X} {grip.Y} mousedown 1");
        TestApp.Pump(() => false, 200);
        for (int i = 1; i <= 4; i++)
        {
            TestApp.Sh($"xdotool mousemove {grip.X + dx * i / 4} {grip.Y + dy * i / 4}");
            TestApp.Pump(() => false, 150);
            if (i < 4) Assert.True(f.IsDragging);
        }
        TestApp.Sh("xdotool mouseup 1");
        Assert.True(TestApp.Pump(() => f.Model.Attached && f.TargetHwnd == win.Hwnd));
        Assert.False(f.IsDragging);
        Assert.Equal(AnchorSide.Right, f.Model.Side);
        Assert.Equal("wp-note-target", f.Model.Target.Title);
        Assert.Equal(r.Right + core.Store.Settings.SnapGap, f.Left);
        SeenInFile(core, f.Model.Id, n => n.GetProperty("Attached").GetBoolean(), "attached");

        // Follows the xterm when it moves.
        var before = f.Location;
        TestApp.Sh($"xdotool windowmove {xid} {r.Left + 150} {r.Top + 80}");
        Assert.True(TestApp.Pump(() => f.Location == new Point(before.X + 150, before.Y + 80)), $"at {f.Location}, was {before}");

        // Hides while it is unmapped, comes back with it.
        TestApp.Sh($"xdotool windowunmap {xid}");
        Assert.True(TestApp.Pump(() => !f.Visible), "still shown");
        TestApp.Sh($"xdotool windowmap {xid}");
        Assert.True(TestApp.Pump(() => f.Visible), "not back");

        // A label sits just above the window's top edge.
        Assert.True(Native.TryGetVisualRect(win.Hwnd, out r));
        var label = core.CreateNote(false, "label");
        Assert.True(core.Tracker.AttachToWindow(label, win.Hwnd));
        Assert.True(TestApp.Pump(() => label.Visible && label.Bottom <= r.Top && label.Bottom >= r.Top - 8 && label.Left == r.Left + 12),
            $"label at {label.Bounds}, window {r}");
        Assert.True(label.Height < 50);
    }
}
