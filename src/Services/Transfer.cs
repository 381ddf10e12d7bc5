using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using WindowPin.Models;
using WindowPin.UI;

namespace WindowPin.Services
{
    /// <summary>
    /// Export and import of notes. A backup is one JSON file, short and self described, with the
    /// notes and, optionally, the settings, so a second PC answers the same hotkey and reads the
    /// same language. On import a mode decides what happens when a note already exists.
    /// </summary>
    public static class Transfer
    {
        static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Every new Bundle is stamped with these two values by its initializers. Read rejects a
        /// file whose version is higher, and a file whose format name differs and that holds no
        /// notes.
        /// </summary>
        public const string FormatName = "windowpin-bundle";
        public const int FormatVersion = 1;

        // ---------------------------------------------------------- export

        /// <summary>Writes the notes and, when asked, the settings, saved atomically.</summary>
        public static void Export(string path, IEnumerable<NoteModel> notes, AppSettings settings,
                                  bool includeSettings, string appVersion)
        {
            // The notes are copied into a fresh list and null entries are dropped. A null sequence
            // gives an empty list, so the export still writes a valid bundle with zero notes.
            List<NoteModel> source = new List<NoteModel>();
            foreach (NoteModel n in notes ?? Array.Empty<NoteModel>())
                if (n != null) source.Add(n);

            Bundle bundle = new Bundle
            {
                App = appVersion ?? "",
                Machine = SafeMachineName(),
                ExportedAtUtc = DateTime.UtcNow,
                Notes = source,
                Settings = includeSettings ? Sanitize(settings) : null
            };
            // Writing to a sibling .tmp file first means an interrupted write leaves any previous
            // backup at path untouched until the finished file is swapped in.
            string tmp = path + ".tmp";
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(tmp, JsonSerializer.Serialize(bundle, Opt), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace swaps the new file in over the old one. If it throws, the old file
                // is deleted and the temp file is moved with overwrite. An exception from that
                // move reaches the caller and leaves the .tmp file behind.
                try { File.Replace(tmp, path, null); }
                catch { try { File.Delete(path); } catch { } File.Move(tmp, path, true); }
            }
            else File.Move(tmp, path, true);
        }

        /// <summary>A backup should not carry machine bound things, so they are reset.</summary>
        public static AppSettings Sanitize(AppSettings s)
        {
            // A null input gives null, which Export writes as an absent settings section.
            if (s == null) return null;
            // A new object is built, so the caller's settings are never changed. Per-install
            // values such as the client id, install and backup timestamps, endpoints, the backup
            // folder and autostart are reset. Hotkeys pass through their normalizers.
            return new AppSettings
            {
                Language = s.Language,
                AutoStart = false,
                SnapThreshold = s.SnapThreshold,
                SnapGap = s.SnapGap,
                ShowManagerOnStart = s.ShowManagerOnStart,
                DefaultColorIndex = s.DefaultColorIndex,
                DefaultOpacity = s.DefaultOpacity,
                HotkeyEnabled = s.HotkeyEnabled,
                NewNoteHotkey = HotkeyKeys.Normalize(HotkeyKind.NewNote, s.NewNoteHotkey),
                LabelHotkey = HotkeyKeys.Normalize(HotkeyKind.Label, s.LabelHotkey),
                FindHotkey = FindKeys.Normalize(s.FindHotkey),
                ReceiveNews = s.ReceiveNews,
                CheckUpdates = s.CheckUpdates,
                ClientId = "",
                InstalledUtc = DateTime.MinValue,
                FirstPinReported = false,
                LastAliveDay = 0,
                DismissedNews = new List<string>(),
                LastToastUtc = DateTime.MinValue,
                ApiBase = "",
                SiteUrl = "",
                MarkdownLite = s.MarkdownLite,
                DetectLinks = s.DetectLinks,
                SortBy = s.SortBy,
                GroupByWindow = s.GroupByWindow,
                BackupFolder = "",
                BackupEveryHours = s.BackupEveryHours,
                LastBackupUtc = DateTime.MinValue,
                FontScaleGlobal = s.FontScaleGlobal
            };
        }

        // ---------------------------------------------------------- import

        /// <summary>Reads a file, whatever its shape. A list made by an older build loads too.</summary>
        public static Bundle Read(string path, out string error)
        {
            // On success error stays empty; each failure path sets it and returns null.
            error = "";
            try
            {
                // A missing or unreadable file throws here and ends in the catch, which returns
                // the exception message.
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text)) { error = "empty file"; return null; }

                // A leading '[' means a bare array of notes. It is wrapped as version 0, and its
                // Format keeps the default name from the initializer.
                if (text.TrimStart().StartsWith("["))
                {
                    List<NoteModel> list = JsonSerializer.Deserialize<List<NoteModel>>(text, Opt);
                    if (list == null) { error = "could not read the note list"; return null; }
                    return new Bundle { Notes = list, Version = 0, App = "legacy" };
                }

                // An object is read as a Bundle, and properties absent from the text keep their
                // initializer defaults. So {"Format":"other","Notes":[]} is rejected below, while
                // an object with no Format property keeps FormatName and passes.
                Bundle bundle = JsonSerializer.Deserialize<Bundle>(text, Opt);
                if (bundle == null) { error = "could not read the file"; return null; }
                // An explicit "Notes": null becomes an empty list, so later code can count and
                // iterate it.
                if (bundle.Notes == null) bundle.Notes = new List<NoteModel>();
                // This runs against the raw text because deserialization alone cannot tell a
                // hotkey missing from the file apart from one set by AppSettings' own
                // construction.
                ClearMissingHotkeys(text, bundle.Settings);
                if (!string.Equals(bundle.Format, FormatName, StringComparison.OrdinalIgnoreCase)
                    && bundle.Notes.Count == 0)
                { error = "this does not look like a WindowPin backup"; return null; }
                // For example, a file with "Version": 2 is refused while FormatVersion is 1.
                if (bundle.Version > FormatVersion)
                { error = "this file was made by a newer version of WindowPin"; return null; }
                return bundle;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        // ---------------------------------------------------------- container

        public sealed class Bundle
        {
            /// <summary>
            /// These defaults serve both new exports and reads of files that omit a property.
            /// </summary>
            public string Format { get; set; } = FormatName;
            public int Version { get; set; } = FormatVersion;
            public string App { get; set; } = "";
            public string Machine { get; set; } = "";
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            public List<NoteModel> Notes { get; set; } = new List<NoteModel>();
            public AppSettings Settings { get; set; }
        }

        /// <summary>
        /// The text is parsed a second time as a document, and the Settings object is found by
        /// case-insensitive name, as the deserializer does. Each hotkey property missing from that
        /// object is set to null on the already deserialized settings. A parse error, or a Settings
        /// value that is not an object, leaves the settings as they were.
        /// </summary>
        static void ClearMissingHotkeys(string json, AppSettings s)
        {
            if (s == null) return;
            try
            {
                JsonElement root;
                // The document is disposed at the end of this block, so every element taken from
                // it is used inside.
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    root = doc.RootElement;
                    JsonElement? settingsJson = null;
                    foreach (JsonProperty p in root.EnumerateObject())
                        if (string.Equals(p.Name, "Settings", StringComparison.OrdinalIgnoreCase)) { settingsJson = p.Value; break; }
                    if (settingsJson == null || settingsJson.Value.ValueKind != JsonValueKind.Object) return;
                    if (!HasProperty("FindHotkey", settingsJson.Value)) s.FindHotkey = null;
                    if (!HasProperty("NewNoteHotkey", settingsJson.Value)) s.NewNoteHotkey = null;
                    if (!HasProperty("LabelHotkey", settingsJson.Value)) s.LabelHotkey = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// This is a linear, case-insensitive scan. A property that is present counts even when its
        /// value is null.
        /// </summary>
        static bool HasProperty(string name, JsonElement obj)
        {
            foreach (JsonProperty p in obj.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>What import did, in plain counts.</summary>
        public sealed class ImportResult
        {
            /// <summary>
            /// These are the same instances that were appended to the target list, so the caller
            /// can act on exactly the new notes.
            /// </summary>
            public List<NoteModel> AddedNotes = new List<NoteModel>();
            public int Added;
            public int Updated;
            public int Skipped;
            public bool SettingsApplied;
            /// <summary>
            /// Apply sets Error only when the bundle or the target list is null. Otherwise the
            /// result is Ok even if every note was skipped.
            /// </summary>
            public bool Ok { get { return string.IsNullOrEmpty(Error); } }
            public string Error = "";
        }

        public enum Mode { AddMissing, MergeNewer, DuplicateAll }

        /// <summary>
        /// Adds the bundle's notes to the target list. AddMissing only adds notes whose id is not
        /// already there; MergeNewer also overwrites a note when the bundle's is newer;
        /// DuplicateAll gives every imported note a fresh id.
        /// </summary>
        public static ImportResult Apply(Bundle bundle, List<NoteModel> target, Mode mode,
                                         AppSettings settings, bool applySettings)
        {
            ImportResult res = new ImportResult();
            if (bundle == null) { res.Error = "nothing to import"; return res; }
            if (target == null) { res.Error = "no note list"; return res; }

            // Existing notes are indexed by exact id. Notes that are null or have no id are left
            // out, and with duplicate ids in the target the later note wins.
            Dictionary<string, NoteModel> byId = new Dictionary<string, NoteModel>(StringComparer.Ordinal);
            foreach (NoteModel n in target)
                if (n != null && !string.IsNullOrEmpty(n.Id)) byId[n.Id] = n;

            foreach (NoteModel raw in bundle.Notes)
            {
                if (raw == null) continue;
                // Normalize repairs the bundle's own note objects in place. These same objects are
                // then added to the target, so the bundle and the target share them.
                Normalize(raw);
                // Ids from "N" formatting are 32 hex digits without dashes. The index is never
                // consulted here, so nothing is skipped or merged.
                if (mode == Mode.DuplicateAll)
                {
                    raw.Id = Guid.NewGuid().ToString("N");
                    target.Add(raw);
                    res.AddedNotes.Add(raw);
                    res.Added++;
                    continue;
                }
                // A note with no id gets a fresh one and so is always added.
                if (string.IsNullOrEmpty(raw.Id)) raw.Id = Guid.NewGuid().ToString("N");
                NoteModel existing;
                if (!byId.TryGetValue(raw.Id, out existing))
                {
                    target.Add(raw);
                    // Registering each added note means a later bundle note with the same id is
                    // treated as existing. In AddMissing it is skipped; in MergeNewer it is merged
                    // only if strictly newer.
                    byId[raw.Id] = raw;
                    res.AddedNotes.Add(raw);
                    res.Added++;
                }
                else if (mode == Mode.MergeNewer && raw.UpdatedAt > existing.UpdatedAt)
                {
                    // The existing object is overwritten field by field, so anything already
                    // holding it sees the new content while its id stays the same. Notes that are
                    // equal or older, and every match in AddMissing, fall to Skipped.
                    CopyInto(raw, existing);
                    res.Updated++;
                }
                else res.Skipped++;
            }

            // Only shared preferences are copied onto the caller's object. Per-install values such
            // as the client id, autostart and the backup folder keep their current values.
            if (applySettings && bundle.Settings != null && settings != null)
            {
                AppSettings s = bundle.Settings;
                settings.Language = s.Language;
                settings.SnapThreshold = s.SnapThreshold;
                settings.SnapGap = s.SnapGap;
                settings.ShowManagerOnStart = s.ShowManagerOnStart;
                settings.DefaultColorIndex = s.DefaultColorIndex;
                settings.DefaultOpacity = s.DefaultOpacity;
                settings.HotkeyEnabled = s.HotkeyEnabled;
                {
                    // Each hotkey is trimmed and lowercased before validation; " Ctrl+F " is
                    // checked as "ctrl+f". Values that fail validation, and nulls from
                    // ClearMissingHotkeys, leave the current hotkey in place.
                    string fk = (s.FindHotkey ?? "").Trim().ToLowerInvariant();
                    if (FindKeys.IsValid(fk)) settings.FindHotkey = fk;
                }
                {
                    string nk = (s.NewNoteHotkey ?? "").Trim().ToLowerInvariant();
                    if (HotkeyKeys.IsValid(HotkeyKind.NewNote, nk)) settings.NewNoteHotkey = nk;
                }
                {
                    string lk = (s.LabelHotkey ?? "").Trim().ToLowerInvariant();
                    if (HotkeyKeys.IsValid(HotkeyKind.Label, lk)) settings.LabelHotkey = lk;
                }
                settings.ReceiveNews = s.ReceiveNews;
                settings.CheckUpdates = s.CheckUpdates;
                settings.MarkdownLite = s.MarkdownLite;
                settings.DetectLinks = s.DetectLinks;
                settings.SortBy = s.SortBy;
                settings.GroupByWindow = s.GroupByWindow;
                settings.BackupEveryHours = s.BackupEveryHours;
                settings.FontScaleGlobal = s.FontScaleGlobal;
                res.SettingsApplied = true;
            }
            return res;
        }

        /// <summary>
        /// Every listed field except Id is copied, with null lists and strings replaced by empty
        /// ones. UpdatedAt is copied last, so re-importing the same file with MergeNewer finds
        /// nothing strictly newer and skips.
        /// </summary>
        static void CopyInto(NoteModel src, NoteModel dst)
        {
            dst.Kind = src.Kind; dst.Text = src.Text;
            dst.Items = src.Items ?? new List<ChecklistItem>();
            dst.ChecklistMode = src.ChecklistMode;
            dst.ColorIndex = src.ColorIndex; dst.Opacity = src.Opacity;
            dst.Width = src.Width; dst.Height = src.Height; dst.Collapsed = src.Collapsed;
            dst.AlwaysOnTop = src.AlwaysOnTop; dst.Hidden = src.Hidden;
            dst.FreeX = src.FreeX; dst.FreeY = src.FreeY;
            dst.Attached = src.Attached; dst.Side = src.Side; dst.HAlign = src.HAlign; dst.VAlign = src.VAlign;
            dst.OffsetX = src.OffsetX; dst.OffsetY = src.OffsetY;
            dst.Target = src.Target ?? new TargetSignature();
            dst.Favorite = src.Favorite; dst.Archived = src.Archived; dst.DeletedAt = src.DeletedAt;
            dst.Tags = src.Tags ?? new List<string>();
            dst.ReminderAt = src.ReminderAt; dst.ReminderRepeat = src.ReminderRepeat;
            dst.ClickThrough = src.ClickThrough; dst.FadeUnhovered = src.FadeUnhovered;
            dst.AutoCollapse = src.AutoCollapse; dst.FontScale = src.FontScale;
            dst.HideDoneItems = src.HideDoneItems; dst.LabelStyle = src.LabelStyle;
            dst.LabelSize = src.LabelSize; dst.LabelIcon = src.LabelIcon;
            dst.LabelNumber = src.LabelNumber; dst.LabelAutoWidth = src.LabelAutoWidth;
            dst.UrlHost = src.UrlHost ?? ""; dst.RuleId = src.RuleId ?? "";
            dst.UpdatedAt = src.UpdatedAt;
        }

        /// <summary>Repairs defaults so a note that lost a field still opens sensibly.</summary>
        public static void Normalize(NoteModel n)
        {
            if (n == null) return;
            if (n.Target == null) n.Target = new TargetSignature();
            if (n.Items == null) n.Items = new List<ChecklistItem>();
            // Null entries are removed so code that walks items or tags needs no null checks.
            n.Items.RemoveAll(delegate (ChecklistItem i) { return i == null; });
            if (n.Tags == null) n.Tags = new List<string>();
            n.Tags.RemoveAll(delegate (string t) { return t == null; });
            if (n.Text == null) n.Text = "";
            if (n.UrlHost == null) n.UrlHost = "";
            if (n.RuleId == null) n.RuleId = "";
            if (string.IsNullOrEmpty(n.Kind)) n.Kind = "note";
            // A stored width of 0 becomes 140 and a height of 50 becomes 90.
            if (n.Width < 140) n.Width = 140;
            if (n.Height < 90) n.Height = 90;
            // Opacity outside 0.35 to 1.0 is reset; for example, 0 becomes 0.97.
            if (n.Opacity < 0.35 || n.Opacity > 1.0) n.Opacity = 0.97;
            // The index must address an entry of Theme.Palette; otherwise the first colour is
            // used.
            if (n.ColorIndex < 0 || n.ColorIndex >= Theme.Palette.Length) n.ColorIndex = 0;
            // A scale outside 0.7 to 2.0, such as 0 from an absent field, falls back to 1.0.
            if (n.FontScale < 0.7 || n.FontScale > 2.0) n.FontScale = 1.0;
            if (string.IsNullOrEmpty(n.ReminderRepeat)) n.ReminderRepeat = "none";
            if (string.IsNullOrEmpty(n.LabelStyle)) n.LabelStyle = "tab";
            if (string.IsNullOrEmpty(n.LabelSize)) n.LabelSize = "m";
            if (n.LabelNumber < 0) n.LabelNumber = 0;
        }

        // ---------------------------------------------------------- helpers

        static string SafeMachineName()
        {
            // Any failure to read the machine name gives an empty string, so an export never fails
            // on this value.
            try { return Environment.MachineName ?? ""; } catch { return ""; }
        }
    }
}
