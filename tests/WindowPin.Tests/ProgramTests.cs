/*
 * Runs the built program end to end through TestApp and checks what it does. It launches the
 * program and drives it through local RPC calls, a second launch with a command, a global hotkey
 * sent by a shell command, a newly opened terminal window and the settings form. Results are read
 * back from RPC replies, notes.json, visible window names and the registry. Checks that can only
 * become true later are handed to TestApp.Pump as delegates, so they can be evaluated again rather
 * than just once at that line.
 */
using System.Text.Json;
using Microsoft.Win32;
using WindowPin.Models;
using WindowPin.Services;
using WindowPin.UI;

namespace WindowPin.Tests;

/// <summary>The program started from its README command: start, commands, hotkeys, local API, rules.</summary>
public class ProgramTests
{
    /// <summary>
    /// Number of entries in an RPC array reply such as the one for notes.list; GetArrayLength
    /// throws if the element is not a JSON array.
    /// </summary>
    private static int Count(JsonElement list) => list.GetArrayLength();

    [Fact]
    public void StartRestoresLiveNotesAndShowsTheManager()
    {
        // Seeds three notes: a plain one, one with Hidden set and one with DeletedAt set. The list
        // below expects the hidden note to remain and the note with a deletion time to be left
        // out.
        using var app = new TestApp(",\"ShowManagerOnStart\":true",
            "[{\"Id\":\"a1b2c3d4\",\"Text\":\"first\"},{\"Id\":\"b1b2c3d4\",\"Text\":\"second\",\"Hidden\":true},"
            + "{\"Id\":\"c1b2c3d4\",\"Text\":\"trashed\",\"DeletedAt\":\"2026-01-01T00:00:00\"}]");
        app.Launch();
        var notes = app.Rpc("notes.list");
        Assert.Equal(new[] { "first", "second" }, notes.EnumerateArray().Select(n => n.GetProperty("text").GetString()));
        Loc.Init("en");
        // Loc.Init runs first so that Loc.T returns the English manager caption; with the " -
        // WindowPin" suffix, that caption is the exact name searched for among visible windows.
        Assert.True(TestApp.Pump(() => TestApp.Sh($"xdotool search --onlyvisible --name '{Loc.T("tray.manager") + " - WindowPin"}'") != ""));
    }

    [Fact]
    public void SecondLaunchHandsItsCommandToTheFirst()
    {
        using var app = new TestApp();
        app.Launch();
        Assert.Equal(0, Count(app.Rpc("notes.list")));
        // The second process receives --new-note and must exit within 20 seconds; the first
        // process's note count then reaching one shows the command was passed on to it.
        var second = app.Launch("--new-note");
        Assert.True(second.WaitForExit(20000));
        Assert.True(TestApp.Pump(() => Count(app.Rpc("notes.list")) == 1));
    }

    [Fact]
    public void NewNoteHotkeyMakesANote()
    {
        using var app = new TestApp();
        app.Launch();
        Assert.Equal(0, Count(app.Rpc("notes.list")));
        // Ctrl+Alt+N is the NewNote default, as the settings test below also asserts, so nothing
        // has to be configured before sending it.
        TestApp.Sh("xdotool key ctrl+alt+n");
        Assert.True(TestApp.Pump(() => Count(app.Rpc("notes.list")) == 1));
    }

    [Fact]
    public void LocalApiCreatesANoteThatReachesNotesJson()
    {
        using var app = new TestApp();
        app.Launch();
        var made = app.Rpc("notes.create", new { text = "from the pipe", kind = "note" });
        Assert.Equal("from the pipe", made.GetProperty("text").GetString());
        Assert.True(TestApp.Pump(() => TestApp.Text(Path.Combine(app.Data, "notes.json")).Contains("from the pipe")));
    }

    [Fact]
    public void RuleFromTheLocalApiLabelsAWindowThatAppearsAfterIt()
    {
        using var app = new TestApp();
        app.Launch();
        // The rule is created before the matching terminal window is opened. The expected result
        // is a label note carrying the rule's text and a numeric hwnd.
        app.Rpc("rules.create", new { match = new { titleContains = "wp-rule-window" }, action = new { kind = "label", text = "PROD" } });
        app.Xterm("wp-rule-window");
        Assert.True(TestApp.Pump(() => app.Rpc("notes.list").EnumerateArray()
            .Any(n => n.GetProperty("text").GetString() == "PROD" && n.GetProperty("kind").GetString() == "label"
                      && n.GetProperty("hwnd").ValueKind == JsonValueKind.Number)));
    }

    [Fact]
    public void SettingsSaveMovesAHotkeyAndWritesAndRemovesTheRegistryEntries()
    {
        using var app = new TestApp();
        var core = app.Join();
        Assert.Equal("Ctrl+Alt+N", core.HotkeyText(HotkeyKind.NewNote));

        void Save(int newNoteKey, bool on)
        {
            using var f = new SettingsForm(core);
            // Reads a private instance field of the form by name through reflection; if the field
            // is renamed, the null-forgiving chain makes the test throw here.
            T Field<T>(string name) => (T)typeof(SettingsForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f)!;
            // Index 1 in the NewNote key list gives Ctrl+Alt+Shift+N and index 0 gives Ctrl+Alt+N,
            // as the assertions after each Save show.
            Field<ComboBox[]>("_cboKeys")[(int)HotkeyKind.NewNote].SelectedIndex = newNoteKey;
            Field<CheckBox>("_chkAutoStart").Checked = on;
            Field<CheckBox>("_chkShellMenu").Checked = on;
            // OnSave is the form's private handler; it is called with a null sender and empty
            // event args, as a button click would call it.
            typeof(SettingsForm).GetMethod("OnSave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(f, new object?[] { null, EventArgs.Empty });
        }

        Save(1, true);
        Assert.Equal("Ctrl+Alt+Shift+N", core.HotkeyText(HotkeyKind.NewNote));
        Assert.True(core.IsAutoStartRegistered());
        Assert.True(ShellMenu.IsInstalled());
        // The settings file stores the hotkey in its lowercase normalized form.
        Assert.Contains("ctrl+alt+shift+n", TestApp.Text(core.Store.SettingsPath));

        // Choosing index 0 and clearing both boxes restores the default hotkey and removes both
        // the auto-start and the shell menu entries.
        Save(0, false);
        Assert.Equal("Ctrl+Alt+N", core.HotkeyText(HotkeyKind.NewNote));
        Assert.False(core.IsAutoStartRegistered());
        Assert.False(ShellMenu.IsInstalled());
    }
}
