/*
 * Tests the note store's loading, repair and backups, and the transfer bundle's export, read and
 * import. TempHome points XDG_CONFIG_HOME at a throwaway folder, so each NoteStore built during a
 * test reads and writes only there. Store tests write raw JSON into that folder, build a store and
 * check what Load kept, repaired or recovered. Transfer tests use loose temp files and in-memory
 * note lists instead. The environment variable is process-wide, so these tests are grouped in one
 * collection that xUnit runs one test at a time.
 */
using System.IO;
using System.Text;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.Tests;

/// <summary>Points ApplicationData (XDG_CONFIG_HOME under Mono) at a fresh folder for one test.</summary>
sealed class TempHome : IDisposable
{
    /// <summary>
    /// Captured at construction, before the constructor overwrites the variable, so Dispose can put
    /// back the caller's value. If it was null, setting null removes the variable again.
    /// </summary>
    readonly string _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// A GUID in "N" format gives each instance its own folder, so leftovers from a failed run
    /// never meet a later test.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "wpin-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The store must resolve its root to this subfolder of Dir; Store() asserts it.
    /// </summary>
    public string Root => Path.Combine(Dir, "WindowPin");

    public TempHome()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Path.Combine(Root, "backups"));
        // Set only after the folders exist, and before any NoteStore is built, because the store
        // reads its root from this variable when constructed.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
    }

    /// <summary>
    /// Builds a store and first asserts that it picked up the redirected root, so a test can never
    /// touch a real data folder; load=false returns it before Load runs.
    /// </summary>
    public NoteStore Store(bool load = true)
    {
        var s = new NoteStore();
        Assert.Equal(Root, s.RootDir);
        if (load) s.Load();
        return s;
    }

    /// <summary>
    /// Written without a BOM, like the store's own files. Relative paths such as "backups/x.json"
    /// resolve under Root.
    /// </summary>
    public void Write(string relative, string text) => File.WriteAllText(Path.Combine(Root, relative), text, new UTF8Encoding(false));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
        // Cleanup failures are swallowed so they cannot fail a test that already passed.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

[Collection("store")]
public class StoreTransferTests
{
    /// <summary>
    /// Local-kind base time for the UpdatedAt comparisons in the Apply tests; only offsets from it
    /// matter.
    /// </summary>
    static readonly DateTime T0 = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Local);

    [Fact]
    public void Load_ClampsNotesAndSettings()
    {
        using var home = new TempHome();
        // The null entry must be dropped, and the other three kept in file order. Out-of-range
        // values are reset rather than pinned to the nearest edge. Width 10 and Height 5 become
        // 140 and 90. Opacity 0.1 and 1.5 both become 0.97, ColorIndex 999 and -1 become 0, and
        // FontScale 5 and 0.5 both become 1.0. Blank ReminderRepeat becomes "none", and null Tags,
        // Items and Target become empty objects.
        home.Write("notes.json", """
            [ {"Id":"bad","Width":10,"Height":5,"Opacity":0.1,"ColorIndex":999,"FontScale":5,"ReminderRepeat":"","Tags":null,"Items":null,"Target":null},
              null,
              {"Id":"ok","Width":300,"Height":200,"Opacity":0.5,"ColorIndex":1,"FontScale":1.5,"ReminderRepeat":"daily"},
              {"Id":"neg","ColorIndex":-1,"Opacity":1.5,"FontScale":0.5} ]
            """);
        // SnapThreshold 10 and SnapGap 41 fall back to 64 and 6. An unknown hotkey gives the
        // default, and a padded upper-case one is trimmed and lower-cased. Blank ApiBase and null
        // DismissedNews are refilled. A rule whose match is blank, whose action is null, or which
        // is itself null is discarded, leaving only "keep".
        home.Write("settings.json", """
            {"SnapThreshold":10,"SnapGap":41,"FindHotkey":"bogus","NewNoteHotkey":" CTRL+ALT+SHIFT+N ","ApiBase":" ","DismissedNews":null,
             "Rules":[{"Id":"empty","Match":{"Exe":" "},"Action":{}},{"Id":"noact","Match":{"Exe":"a"},"Action":null},null,
                      {"Id":"keep","Match":{"TitleContains":"x"},"Action":{}}]}
            """);
        var s = home.Store();

        // A notes file was present and parsed, so this is neither a first run nor a recovery.
        Assert.False(s.IsFirstRun);
        Assert.True(s.NotesFileExisted);
        Assert.Null(s.Recovery);
        Assert.Equal(new[] { "bad", "ok", "neg" }, s.Notes.Select(n => n.Id));
        var bad = s.Notes[0];
        Assert.Equal((140, 90, 0.97, 0, 1.0, "none"), (bad.Width, bad.Height, bad.Opacity, bad.ColorIndex, bad.FontScale, bad.ReminderRepeat));
        Assert.NotNull(bad.Tags);
        Assert.NotNull(bad.Items);
        Assert.NotNull(bad.Target);
        var ok = s.Notes[1];
        Assert.Equal((300, 200, 0.5, 1, 1.5, "daily"), (ok.Width, ok.Height, ok.Opacity, ok.ColorIndex, ok.FontScale, ok.ReminderRepeat));
        var neg = s.Notes[2];
        Assert.Equal((0, 0.97, 1.0), (neg.ColorIndex, neg.Opacity, neg.FontScale));

        var st = s.Settings;
        Assert.Equal((64, 6), (st.SnapThreshold, st.SnapGap));
        Assert.Equal(FindKeys.Default, st.FindHotkey);
        Assert.Equal("ctrl+alt+shift+n", st.NewNoteHotkey);
        Assert.Null(st.LabelHotkey); // absent stays unset
        Assert.False(string.IsNullOrWhiteSpace(st.ApiBase));
        Assert.NotNull(st.DismissedNews);
        Assert.Equal("keep", Assert.Single(st.Rules).Id);
    }

    [Fact]
    public void Load_DamagedNotesRestoreNewestParsableBackup()
    {
        using var home = new TempHome();
        home.Write("backups/notes-20240101-000000.json", """[{"Id":"old"}]""");
        home.Write("backups/notes-20240102-000000.json", """[{"Id":"good"}]""");
        home.Write("backups/notes-20240103-000000.json", """[{"Id":"cut""");
        var b = Path.Combine(home.Root, "backups");
        // All three backups were written in the same instant, so write times are set explicitly.
        // Recovery picks the newest by these times; 0103 is newest but truncated, so 0102 must win
        // over the older 0101.
        File.SetLastWriteTimeUtc(Path.Combine(b, "notes-20240101-000000.json"), new DateTime(2024, 1, 1));
        File.SetLastWriteTimeUtc(Path.Combine(b, "notes-20240102-000000.json"), new DateTime(2024, 1, 2));
        File.SetLastWriteTimeUtc(Path.Combine(b, "notes-20240103-000000.json"), new DateTime(2024, 1, 3));
        home.Write("notes.json", """[{"Id":"live","Text":"half""");

        var s = home.Store();
        Assert.Equal("good", Assert.Single(s.Notes).Id);
        Assert.Equal("notes-20240102-000000.json", s.Recovery.RestoredFrom);
        // The damaged live file is kept, unchanged, under a notes.corrupt- name relative to Root.
        Assert.StartsWith("notes.corrupt-", s.Recovery.CorruptCopy);
        Assert.Equal("""[{"Id":"live","Text":"half""", File.ReadAllText(Path.Combine(home.Root, s.Recovery.CorruptCopy)));
        Assert.Equal("good", Assert.Single(home.Store().Notes).Id); // restored copy is live again
    }

    [Fact]
    public void Load_DamagedNotesWithoutBackupKeepsCopyAndStartsEmpty()
    {
        using var home = new TempHome();
        // Whitespace-only content counts as damaged, just like truncated JSON.
        home.Write("notes.json", "   ");
        var s = home.Store();
        Assert.Empty(s.Notes);
        Assert.Null(s.Recovery.RestoredFrom);
        Assert.True(File.Exists(Path.Combine(home.Root, s.Recovery.CorruptCopy)));
        Assert.False(File.Exists(s.NotesPath));
    }

    [Fact]
    public void BackupDue_ClampsIntervalAndToleratesClockGoingBack()
    {
        var last = new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        // BackupDue(last, intervalHours, now). A MinValue last means no backup has run, so it is
        // always due. 23.98 h is not yet due, while exactly 24 h is. A now three days before last,
        // as after a clock change, counts as due. Intervals of 0 and -5 behave like one hour: due
        // at 1 h, not at 59 min. 100000 is capped at a week: not due at 167 h, due at 168 h.
        Assert.True(NoteStore.BackupDue(DateTime.MinValue, 24, last));
        Assert.False(NoteStore.BackupDue(last, 24, last.AddHours(23.98)));
        Assert.True(NoteStore.BackupDue(last, 24, last.AddHours(24)));
        Assert.True(NoteStore.BackupDue(last, 24, last.AddDays(-3)));
        Assert.True(NoteStore.BackupDue(last, 0, last.AddHours(1)));
        Assert.False(NoteStore.BackupDue(last, -5, last.AddMinutes(59)));
        Assert.False(NoteStore.BackupDue(last, 100000, last.AddHours(167)));
        Assert.True(NoteStore.BackupDue(last, 100000, last.AddHours(168)));
    }

    [Fact]
    public void FolderBackupName_SanitisesMachineName()
    {
        // Seconds are dropped, so 07:08:59 gives "0708". Spaces and punctuation are stripped from
        // the machine name, while '-' and '_' survive. A name that strips to nothing, or null,
        // becomes "pc".
        var at = new DateTime(2024, 3, 5, 7, 8, 59);
        Assert.Equal("windowpin-backup-MyPC-20240305-0708.wpin.json", NoteStore.FolderBackupName("My PC!", at));
        Assert.Equal("windowpin-backup-a-b_c-20240305-0708.wpin.json", NoteStore.FolderBackupName("a-b_c", at));
        Assert.Equal("windowpin-backup-pc-20240305-0708.wpin.json", NoteStore.FolderBackupName("?!", at));
        Assert.Equal("windowpin-backup-pc-20240305-0708.wpin.json", NoteStore.FolderBackupName(null, at));
    }

    [Fact]
    public void BackupToFolderIfDue_WritesOnlyWhenDueAndPrunesOwnBackups()
    {
        using var home = new TempHome();
        var s = home.Store();
        s.Notes.Add(new NoteModel { Id = "n1", Text = "hello" });
        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Returns null and writes nothing when the settings name no folder, or name one that does
        // not exist. LastBackupUtc stays MinValue in both cases, so the backup stays due.
        Assert.Null(s.BackupToFolderIfDue(now)); // no folder chosen

        var folder = Path.Combine(home.Dir, "drive");
        s.Settings.BackupFolder = folder;
        Assert.Null(s.BackupToFolderIfDue(now)); // folder missing
        Assert.Equal(DateTime.MinValue, s.Settings.LastBackupUtc);

        Directory.CreateDirectory(folder);
        var machine = Environment.MachineName;
        // Thirty-two earlier backups for this machine on consecutive days of 2020. With the new
        // one that makes 33, and pruning keeps 30, so the three oldest must go.
        var old = Enumerable.Range(0, 32).Select(i => NoteStore.FolderBackupName(machine, new DateTime(2020, 1, 1).AddDays(i))).ToList();
        foreach (var f in old) File.WriteAllText(Path.Combine(folder, f), "{}");
        // Files named for another machine, or not following the backup pattern, must survive
        // pruning.
        var other = NoteStore.FolderBackupName(machine + "-2", new DateTime(2019, 1, 1)); // another machine
        File.WriteAllText(Path.Combine(folder, other), "{}");
        File.WriteAllText(Path.Combine(folder, "my-export.wpin.json"), "{}");

        var path = s.BackupToFolderIfDue(now);
        // The file name uses the local time of now, while LastBackupUtc stores now itself.
        Assert.Equal(Path.Combine(folder, NoteStore.FolderBackupName(machine, now.ToLocalTime())), path);
        Assert.Equal(now, s.Settings.LastBackupUtc);
        Assert.All(old.Take(3), f => Assert.False(File.Exists(Path.Combine(folder, f))));
        Assert.All(old.Skip(3), f => Assert.True(File.Exists(Path.Combine(folder, f)))); // 29 + the new one = 30 kept
        Assert.True(File.Exists(Path.Combine(folder, other)));
        Assert.True(File.Exists(Path.Combine(folder, "my-export.wpin.json")));

        // The backup is an ordinary transfer bundle that Read accepts with an empty error.
        var bundle = Transfer.Read(path, out var err);
        Assert.Equal("", err);
        Assert.Equal("n1", Assert.Single(bundle.Notes).Id);
        Assert.Null(s.BackupToFolderIfDue(now.AddHours(1))); // not due again yet
    }

    // ---------------------------------------------------------- Transfer

    static string TempFile() => Path.Combine(Path.GetTempPath(), "wpin-" + Guid.NewGuid().ToString("N") + ".json");

    [Fact]
    public void Export_WritesSanitisedSettingsAndReadsBack()
    {
        var path = TempFile();
        try
        {
            var s = new AppSettings
            {
                Language = "ko", SnapThreshold = 80, ClientId = "secret", ApiBase = "https://api.x", SiteUrl = "https://x",
                BackupFolder = "/b", AutoStart = true, NewNoteHotkey = "WIN+ALT+N", FindHotkey = "nope",
                DismissedNews = new() { "a" }, InstalledUtc = T0, LastBackupUtc = T0, TeamLicense = "key", TeamFolder = "/team",
            };
            // Longer existing content checks that Export replaces the whole file. Trailing bytes
            // left behind would make the later Read fail.
            File.WriteAllText(path, "old content that is longer than nothing");
            // The null entry in the note list is skipped; only "a" and "b" come back.
            Transfer.Export(path, new[] { new NoteModel { Id = "a" }, null, new NoteModel { Id = "b" } }, s, true, "1.2.3");

            Assert.Equal((byte)'{', File.ReadAllBytes(path)[0]); // no BOM
            var b = Transfer.Read(path, out var err);
            Assert.Equal("", err);
            Assert.Equal((Transfer.FormatName, Transfer.FormatVersion, "1.2.3"), (b.Format, b.Version, b.App));
            Assert.Equal(new[] { "a", "b" }, b.Notes.Select(n => n.Id));
            var o = b.Settings;
            Assert.Equal(("ko", 80), (o.Language, o.SnapThreshold));
            // Machine-specific and secret fields are blanked in the export: ClientId, URLs,
            // BackupFolder, AutoStart, timestamps, dismissed news and team fields. Preferences
            // such as Language and SnapThreshold are kept.
            Assert.Equal(("", "", "", "", false), (o.ClientId, o.ApiBase, o.SiteUrl, o.BackupFolder, o.AutoStart));
            Assert.Equal((DateTime.MinValue, DateTime.MinValue), (o.InstalledUtc, o.LastBackupUtc));
            Assert.Empty(o.DismissedNews);
            Assert.Equal(("", ""), (o.TeamLicense, o.TeamFolder));
            // Hotkeys are normalised on export. Upper case is lowered, the unset LabelHotkey gets
            // "ctrl+alt+l", and the invalid FindHotkey gets the default.
            Assert.Equal(("win+alt+n", "ctrl+alt+l", FindKeys.Default), (o.NewNoteHotkey, o.LabelHotkey, o.FindHotkey));
            Assert.Equal(("secret", "WIN+ALT+N"), (s.ClientId, s.NewNoteHotkey)); // caller's settings untouched

            // With the settings flag false and null notes, the bundle carries no settings and an
            // empty list. No .tmp file may remain next to the target.
            Transfer.Export(path, null, s, false, null);
            b = Transfer.Read(path, out err);
            Assert.Null(b.Settings);
            Assert.Empty(b.Notes);
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Read_AcceptsBothLayoutsRefusesNewerAndForeign()
    {
        var path = TempFile();
        try
        {
            string err;
            // A bare array with leading spaces and lower-case keys is read as the legacy layout,
            // reported as Version 0 with App "legacy".
            File.WriteAllText(path, """  [{"id":"x","text":"legacy"}]""");
            var b = Transfer.Read(path, out err);
            Assert.Equal((0, "legacy", "x", "legacy"), (b.Version, b.App, b.Notes[0].Id, b.Notes[0].Text));

            // An object without Format is taken as the current version, and property names match
            // regardless of case.
            File.WriteAllText(path, """{"notes":[{"Id":"y"}]}""");
            b = Transfer.Read(path, out err);
            Assert.Equal((Transfer.FormatVersion, "y"), (b.Version, b.Notes[0].Id));

            // A foreign Format is still accepted when it holds notes. With an empty note list it
            // is refused with an error.
            File.WriteAllText(path, """{"Format":"other","Notes":[{"Id":"z"}]}""");
            Assert.Equal("z", Transfer.Read(path, out err).Notes[0].Id);

            File.WriteAllText(path, """{"Format":"other","Notes":[]}""");
            Assert.Null(Transfer.Read(path, out err));
            Assert.NotEqual("", err);

            // A Version above the one this build supports is refused, and the message says
            // "newer".
            File.WriteAllText(path, """{"Format":"windowpin-bundle","Version":2,"Notes":[{"Id":"n"}]}""");
            Assert.Null(Transfer.Read(path, out err));
            Assert.Contains("newer", err);

            // A valid header with no Notes yields an empty list rather than null.
            File.WriteAllText(path, """{"Format":"windowpin-bundle","Version":1}""");
            Assert.Empty(Transfer.Read(path, out err).Notes);

            // Empty, malformed and truncated files, and a missing path, all give null plus a
            // non-empty error.
            foreach (var junk in new[] { "", "{ not json", "[1,2" })
            {
                File.WriteAllText(path, junk);
                Assert.Null(Transfer.Read(path, out err));
                Assert.NotEqual("", err);
            }
            Assert.Null(Transfer.Read(path + ".missing", out err));
            Assert.NotEqual("", err);

            // hotkeys absent from the file read as unset, present ones as written
            File.WriteAllText(path, """{"Format":"windowpin-bundle","Version":1,"settings":{"findHotkey":"win+alt+f","Language":"ja"}}""");
            var st = Transfer.Read(path, out err).Settings;
            Assert.Equal(("win+alt+f", (string)null, (string)null, "ja"), (st.FindHotkey, st.NewNoteHotkey, st.LabelHotkey, st.Language));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Existing notes: "a" is older than its incoming copy, and "b" is newer than its incoming
    /// copy.
    /// </summary>
    static List<NoteModel> Target() => new()
    {
        new NoteModel { Id = "a", Text = "old", UpdatedAt = T0 },
        new NoteModel { Id = "b", Text = "mine", UpdatedAt = T0.AddHours(2) },
    };

    /// <summary>
    /// Incoming notes: a newer "a" with invalid Width 0 and a stale "b". "c" appears twice, first
    /// damaged at T0, then at T0+5h. There is also a blank Id and a null entry, which is ignored by
    /// every mode.
    /// </summary>
    static Transfer.Bundle Incoming() => new()
    {
        Notes = new List<NoteModel>
        {
            new() { Id = "a", Text = "new", UpdatedAt = T0.AddHours(1), Width = 0 },
            new() { Id = "b", Text = "stale", UpdatedAt = T0.AddHours(1) },
            new() { Id = "c", Text = "c1", UpdatedAt = T0, ColorIndex = -3, Items = new() { null, new() { Text = "i" } }, Tags = null },
            new() { Id = "", Text = "no id" },
            new() { Id = "c", Text = "c2", UpdatedAt = T0.AddHours(5) },
            null,
        },
    };

    [Fact]
    public void Apply_AddMissingOnlyAddsUnknownIds()
    {
        var t = Target();
        var r = Transfer.Apply(Incoming(), t, Transfer.Mode.AddMissing, null, false);
        Assert.True(r.Ok);
        // "a" and "b" exist, so they are skipped. "c1" is added and "no id" is added with a
        // generated Id. "c2" is skipped because "c" is now known. That gives Added 2, Skipped 3.
        Assert.Equal((2, 0, 3), (r.Added, r.Updated, r.Skipped));
        Assert.Equal(new[] { "old", "mine", "c1", "no id" }, t.Select(n => n.Text));
        Assert.Equal(r.AddedNotes, t.Skip(2));
        Assert.False(string.IsNullOrEmpty(t[3].Id));
        var c = t[2];
        // Imported notes are repaired too. ColorIndex -3 becomes 0, the null item is removed, and
        // null Tags become an empty list.
        Assert.Equal((0, 1), (c.ColorIndex, c.Items.Count)); // imported notes are repaired
        Assert.NotNull(c.Tags);
    }

    [Fact]
    public void Apply_MergeNewerOverwritesOnlyOlderNotesInPlace()
    {
        var t = Target();
        var a = t[0];
        var r = Transfer.Apply(Incoming(), t, Transfer.Mode.MergeNewer, null, false);
        // "a" is newer, so it overwrites in place, and Width 0 is repaired to 140. "b" is stale
        // and skipped. "c1" is added, then overwritten by the newer "c2". That gives Added 2 ("c",
        // "no id"), Updated 2 ("a", "c") and Skipped 1 ("b").
        Assert.Equal((2, 2, 1), (r.Added, r.Updated, r.Skipped)); // a, and c by its newer duplicate
        Assert.Same(a, t[0]);
        Assert.Equal(("a", "new", 140, T0.AddHours(1)), (a.Id, a.Text, a.Width, a.UpdatedAt));
        Assert.Equal("mine", t[1].Text);
        Assert.Equal(new[] { "new", "mine", "c2", "no id" }, t.Select(n => n.Text));
    }

    [Fact]
    public void Apply_DuplicateAllAddsEveryNoteWithFreshIds()
    {
        var t = Target();
        var r = Transfer.Apply(Incoming(), t, Transfer.Mode.DuplicateAll, null, false);
        // Each of the five non-null notes is appended with a new unique Id, and the existing two
        // are left as they were.
        Assert.Equal((5, 0, 0), (r.Added, r.Updated, r.Skipped));
        Assert.Equal(7, t.Count);
        Assert.Equal(7, t.Select(n => n.Id).Distinct().Count());
        Assert.DoesNotContain(t.Skip(2), n => n.Id is "a" or "b" or "c" or "");
        Assert.Equal(("old", "mine"), (t[0].Text, t[1].Text));
    }

    [Fact]
    public void Apply_SettingsTakeOnlyValidPreferencesNeverMachineFields()
    {
        var cur = new AppSettings
        {
            ClientId = "mine", ApiBase = "https://api", BackupFolder = "/b", AutoStart = true, TeamFolder = "/t",
            FindHotkey = "win+alt+f", NewNoteHotkey = "ctrl+alt+n", LabelHotkey = "off",
        };
        var b = new Transfer.Bundle
        {
            Settings = new AppSettings
            {
                Language = "ja", SnapGap = 9, DefaultOpacity = 0.8, SortBy = "title", ReceiveNews = false,
                FindHotkey = " CTRL+SHIFT+F ", NewNoteHotkey = "bogus", LabelHotkey = null,
                ClientId = "theirs", ApiBase = "x", BackupFolder = "y", AutoStart = false, TeamFolder = "z",
            },
        };
        var r = Transfer.Apply(b, new List<NoteModel>(), Transfer.Mode.AddMissing, cur, false);
        // With the settings flag false, the bundle's settings are ignored entirely.
        Assert.False(r.SettingsApplied);
        Assert.Equal("", cur.Language);

        r = Transfer.Apply(b, new List<NoteModel>(), Transfer.Mode.AddMissing, cur, true);
        Assert.True(r.SettingsApplied);
        Assert.Equal(("ja", 9, 0.8, "title", false), (cur.Language, cur.SnapGap, cur.DefaultOpacity, cur.SortBy, cur.ReceiveNews));
        // A valid hotkey is trimmed and lower-cased. An invalid one ("bogus") or a null one leaves
        // the current value in place.
        Assert.Equal(("ctrl+shift+f", "ctrl+alt+n", "off"), (cur.FindHotkey, cur.NewNoteHotkey, cur.LabelHotkey));
        // Machine-specific fields keep their current values whatever the bundle holds.
        Assert.Equal(("mine", "https://api", "/b", true, "/t"), (cur.ClientId, cur.ApiBase, cur.BackupFolder, cur.AutoStart, cur.TeamFolder));

        // A null bundle or a null target list makes the result not Ok.
        Assert.False(Transfer.Apply(null, new List<NoteModel>(), Transfer.Mode.AddMissing, cur, true).Ok);
        Assert.False(Transfer.Apply(b, null, Transfer.Mode.AddMissing, cur, true).Ok);
    }
}
