using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>
/// Persists notes and settings as JSON in %AppData%\WindowPin.
/// Saves are debounced so typing never hammers the disk.
/// </summary>
public sealed class NoteStore
{
    public string RootDir { get; }
    public string NotesPath { get; }
    public string SettingsPath { get; }
    public string BackupDir { get; }
    public bool IsFirstRun { get; private set; }
    public bool NotesFileExisted { get; private set; }
    public NotesRecovery Recovery { get; private set; }   // set when notes.json was corrupt and something was recovered

    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public List<NoteModel> Notes { get; private set; } = new();
    public AppSettings Settings { get; private set; } = new();

    private readonly System.Windows.Forms.Timer _debounce;
    private bool _dirty;

    public NoteStore()
    {
        RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowPin");
        NotesPath = Path.Combine(RootDir, "notes.json");
        SettingsPath = Path.Combine(RootDir, "settings.json");
        BackupDir = Path.Combine(RootDir, "backups");
        // Checked before the folder is created. First run means neither file has existed yet.
        IsFirstRun = !File.Exists(SettingsPath) && !File.Exists(NotesPath);

        Directory.CreateDirectory(RootDir);
        Directory.CreateDirectory(BackupDir);

        _debounce = new System.Windows.Forms.Timer { Interval = 900 };
        _debounce.Tick += (_, _) => { _debounce.Stop(); FlushNow(); };
    }

    public void Load()
    {
        // Missing or unreadable settings fall back to defaults. The lists are then made non-null
        // and rules without a match or action are dropped, so later code can skip null checks.
        Settings = LoadWithRecovery<AppSettings>(SettingsPath, "settings", out _, out _) ?? new();
        Settings.DismissedNews ??= new();
        Settings.SessionLabelMutedExes ??= new();
        Settings.Rules ??= new();
        // Removes rules whose match or action is missing or empty.
        Settings.Rules.RemoveAll(r => r == null || r.Match == null || r.Match.IsEmpty || r.Action == null);
        if (string.IsNullOrWhiteSpace(Settings.ApiBase)) Settings.ApiBase = "https://api.pinned-notes.example";
        if (string.IsNullOrWhiteSpace(Settings.SiteUrl)) Settings.SiteUrl = "https://pinned-notes.example";
        if (Settings.SnapThreshold < 48) Settings.SnapThreshold = 64;     // clamp a typo / empty-slider save
        if (Settings.SnapGap is < 0 or > 40) Settings.SnapGap = 6;
        if (Settings.FindHotkey != null) Settings.FindHotkey = FindKeys.Normalize(Settings.FindHotkey);
        if (Settings.NewNoteHotkey != null) Settings.NewNoteHotkey = HotkeyKeys.Normalize(HotkeyKind.NewNote, Settings.NewNoteHotkey);
        if (Settings.LabelHotkey != null) Settings.LabelHotkey = HotkeyKeys.Normalize(HotkeyKind.Label, Settings.LabelHotkey);

        NotesFileExisted = File.Exists(NotesPath);
        // The recovery details are recorded only when the file existed but was damaged. A missing
        // file gives null and no recovery.
        Notes = LoadWithRecovery<List<NoteModel>>(NotesPath, "notes", out var corrupt, out var restored);
        if (corrupt != null) Recovery = new NotesRecovery { CorruptCopy = corrupt, RestoredFrom = restored };
        Notes ??= new();
        Notes.RemoveAll(n => n == null);
        foreach (var n in Notes)
        {
            n.Target ??= new();
            n.Items ??= new();
            // Clamps sizes, opacity, colour index and font scale to usable ranges. A hand-edited
            // or damaged value then cannot make a note invisible or index past the palette.
            if (n.Width < 140) n.Width = 140;
            if (n.Height < 90) n.Height = 90;
            if (n.Opacity is < 0.35 or > 1.0) n.Opacity = 0.97;
            if (n.ColorIndex < 0 || n.ColorIndex >= UI.Theme.Palette.Length) n.ColorIndex = 0;
            n.Tags ??= new();
            if (n.FontScale is < 0.7 or > 2.0) n.FontScale = 1.0;
            if (string.IsNullOrEmpty(n.ReminderRepeat)) n.ReminderRepeat = "none";
        }
    }

    /// <summary>The file might have been cut off (power loss / crash mid-write). The damaged copy is set aside
    /// as &lt;name&gt;.corrupt-&lt;stamp&gt;.json — never deleted — and the newest stored backup that parses
    /// becomes the live copy.</summary>
    private T? LoadWithRecovery<T>(string path, string prefix, out string corrupt, out string restored) where T : class
    {
        corrupt = null; restored = null;
        if (!File.Exists(path)) return null;
        if (TryReadJson<T>(path, out var value)) return value;

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var aside = Path.Combine(RootDir, $"{prefix}.corrupt-{stamp}.json");
        // Moving the damaged file away keeps the restore below from overwriting it. If the move
        // fails, a copy is tried. If that fails too, the recovery still reports the live file's
        // name.
        try { File.Move(path, aside); corrupt = Path.GetFileName(aside); }
        catch { try { File.Copy(path, aside); corrupt = Path.GetFileName(aside); } catch { corrupt = Path.GetFileName(path); } }

        try
        {
            // Tries backups from newest to oldest and takes the first that parses. A backup that
            // is itself damaged is skipped.
            var backups = new DirectoryInfo(BackupDir).GetFiles(prefix + "-*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            foreach (var b in backups)
                if (TryReadJson<T>(b.FullName, out var fromBackup))
                {
                    restored = b.Name;
                    // Writes the good backup back to the live path so the next start loads it
                    // directly. If that write fails, the data is still returned.
                    try { WriteAtomic(path, File.ReadAllText(b.FullName, Encoding.UTF8)); } catch { }
                    return fromBackup;
                }
        }
        catch { }
        return null;
    }

    private static bool TryReadJson<T>(string path, out T? value) where T : class
    {
        value = null;
        try
        {
            var raw = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(raw)) return false;
            value = JsonSerializer.Deserialize<T>(raw, JsonOpt);
            return value != null;
        }
        catch { return false; }
    }

    public void MarkDirty()
    {
        _dirty = true;
        // Stopping and restarting pushes the save back 900 ms from the latest edit. A steady
        // stream of edits therefore saves once, after the pause.
        _debounce.Stop();
        _debounce.Start();
    }

    public void FlushNow()
    {
        if (!_dirty) return;
        // The flag is cleared before saving. A failed save is not retried until something marks
        // the store dirty again.
        _dirty = false;
        SaveNotes();
        SaveSettings();
    }

    public void SaveNotes()
    {
        try
        {
            // The backup copies the file as it was before this write, so a bad write still leaves
            // the earlier state in the backups folder.
            Backup(NotesPath, "notes");
            WriteAtomic(NotesPath, JsonSerializer.Serialize(Notes, JsonOpt));
        }
        catch { /* disk full / locked — next edit retries */ }
    }

    public void SaveSettings()
    {
        try
        {
            Backup(SettingsPath, "settings");
            WriteAtomic(SettingsPath, JsonSerializer.Serialize(Settings, JsonOpt));
        }
        catch { }
    }

    /// <summary>Write through to a temp file and swap it in with File.Replace; if that fails the old file is
    /// removed and the temp file moved into place.</summary>
    private static void WriteAtomic(string path, string content)
    {
        var tmp = path + ".tmp";
        // UTF-8 without a byte-order mark. WriteThrough and Flush(true) push the bytes to disk
        // before the swap, so a crash leaves either the old file or the complete new one.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }
        if (File.Exists(path))
        {
            try { File.Replace(tmp, path, null); return; }
            catch { try { File.Delete(path); } catch { } }
        }
        File.Move(tmp, path, true);
    }

    private void Backup(string path, string prefix)
    {
        try
        {
            if (!File.Exists(path)) return;
            var dir = new DirectoryInfo(BackupDir);
            var existing = dir.GetFiles(prefix + "-*.json").OrderByDescending(f => f.LastWriteTime).ToList();
            // throttle: only one backup per 20 min per kind
            if (existing.Count > 0 && (DateTime.Now - existing[0].LastWriteTime).TotalMinutes < 20) return;
            // Names the copy by the live file's own write time. The check below skips a copy that
            // already exists with that name.
            var stamp = new FileInfo(path).LastWriteTime.ToString("yyyyMMdd-HHmmss");
            var dest = Path.Combine(BackupDir, $"{prefix}-{stamp}.json");
            if (!File.Exists(dest)) File.Copy(path, dest);
            foreach (var f in dir.GetFiles(prefix + "-*.json").OrderByDescending(x => x.LastWriteTime).Skip(FolderBackupKeep))
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    // ----- scheduled folder backups —————————————————
    // The rolling backups above are the automatic first line of defence; these are the deliberate
    // second one, at a place the user chose (e.g. Google Drive/OneDrive Backup and Sync), in the current
    // portable format, optionally encrypted — for a machine that dies or a fresh PC. Off until a folder is picked.

    /// <summary>How many scheduled folder backups to keep per machine name; older ones are deleted.</summary>
    public const int FolderBackupKeep = 30;

    /// <summary>File-name prefix for scheduled folder backups — also what lets pruning find only our own files.</summary>
    public const string FolderBackupPrefix = "windowpin-backup-";

    /// <summary>True when enough time has passed since the last backup. Pure so it's testable; a last-backup
    /// time in the future (the clock went backwards) errs toward backing up rather than never again.</summary>
    public static bool BackupDue(DateTime lastUtc, int everyHours, DateTime nowUtc)
    {
        // Limits the interval to between 1 hour and one week (168 h). Zero, negative or huge
        // settings cannot stop backups or make them run without pause.
        var every = Math.Clamp(everyHours, 1, 168);
        if (lastUtc == DateTime.MinValue) return true;                      // never done
        // Without this check, a clock set back by days would give a negative gap. No backup would
        // then run until the clock caught up again.
        if (lastUtc > nowUtc) return true;                                  // clock moved back — don't stall forever
        // With every = 24, a last backup at 10:00 is not due at 09:59 the next day (23.98 h) and
        // is due from 10:00 on.
        return (nowUtc - lastUtc).TotalHours >= every;
    }

    /// <summary>File name for a scheduled folder backup — the machine name is sanitised, so a
    /// shared backup folder keeps each machine's backups together and separate from every other machine's.</summary>
    public static string FolderBackupName(string machine, DateTime local)
    {
        // Keeps only letters, digits, '-' and '_', so "My PC!" becomes "MyPC". A name that ends up
        // empty becomes "pc".
        var m = new string((machine ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (m.Length == 0) m = "pc";
        return $"{FolderBackupPrefix}{m}-{local:yyyyMMdd-HHmm}.wpin.json";
    }

    /// <summary>Writes a scheduled folder backup if one is due. It flushes first, so the file on disk is current;
    /// the export itself goes through <see cref="Transfer.Export"/>. The folder is checked every call rather than
    /// kept open — a full disk or a removed cloud-sync folder must not crash the app, and it
    /// should be picked up the moment it's back. Returns the path written, or null.</summary>
    public string BackupToFolderIfDue(DateTime nowUtc)
    {
        var s = Settings;
        var dir = (s.BackupFolder ?? "").Trim();
        if (dir.Length == 0) return null;                                   // feature off
        if (!BackupDue(s.LastBackupUtc, s.BackupEveryHours, nowUtc)) return null;
        try
        {
            if (!Directory.Exists(dir)) return null;                        // unplugged / cloud sync stopped — retry later
            // Flushing first writes pending edits to disk before the export reads Notes and
            // Settings.
            FlushNow();
            string machine = ""; try { machine = Environment.MachineName ?? ""; } catch { }
            var path = Path.Combine(dir, FolderBackupName(machine, nowUtc.ToLocalTime()));
            Transfer.Export(path, Notes.ToList(), Settings, true, LegalText.Version);
            // The time is stamped only after a successful export. A failure leaves the backup due,
            // so it runs again on the next call.
            s.LastBackupUtc = nowUtc;
            SaveSettings();
            PruneFolderBackups(dir, machine);
            return path;
        }
        catch { return null; }   // a failed backup must never take the app down; the rolling backups remain
    }

    private static void PruneFolderBackups(string dir, string machine)
    {
        try
        {
            // Keeps the newest FolderBackupKeep backups by name. Only ever deletes our own files,
            // never a user export sitting in there.
            var mine = FolderBackupName(machine, DateTime.Now);
            // Cuts the fixed-width timestamp and suffix off a name built for this machine. What is
            // left is the stem "windowpin-backup-<machine>-" that every backup from this machine
            // starts with.
            var stem = mine[..^"yyyyMMdd-HHmm.wpin.json".Length];
            // Windows "?" can match one character of a longer machine name too: "pc-2-…" fits the
            // "pc-" stem. The length check drops those, so another machine's backups are never
            // pruned here. The timestamp is fixed-width, so an ordinal name sort is also a time
            // sort.
            foreach (var f in new DirectoryInfo(dir).GetFiles(stem + "????????-????.wpin.json")
                         .Where(f => f.Name.Length == mine.Length).OrderByDescending(f => f.Name, StringComparer.Ordinal)
                         .Skip(FolderBackupKeep))
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    public sealed class NotesRecovery
    {
        public string CorruptCopy;
        public string RestoredFrom;
    }
}
