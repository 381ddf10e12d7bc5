/*
 * Holds the data the app saves and edits: notes that can attach to another window, the signature
 * used to find that window again, rules that act when a window's exe, class or title matches, news
 * and update payloads, and app settings. Most types are plain property bags serialized with
 * System.Text.Json, and computed helpers carry JsonIgnore so they are never written. Rules and
 * notes clone with new Ids and creation times. TagText normalizes typed tags. FindKeys and
 * HotkeyKeys map stored hotkey strings onto fixed choice tables, and HotkeyKeys reads and writes
 * the three hotkey strings on AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WindowPin.Services;

namespace WindowPin.Models;

/// <summary>
/// Each nonblank field is one condition, and AttachRule.Matches requires all of them to pass; blank
/// or whitespace fields are ignored.
/// </summary>
public sealed class RuleMatch
{
    public string Exe { get; set; } = "";

    public string TitleContains { get; set; } = "";

    public string TitleRegex { get; set; } = "";

    public string ClassName { get; set; } = "";

    /// <summary>
    /// True when every criterion is blank. Matches refuses such a rule, so an empty rule never
    /// fires on every window.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Exe)
        && string.IsNullOrWhiteSpace(TitleContains)
        && string.IsNullOrWhiteSpace(TitleRegex)
        && string.IsNullOrWhiteSpace(ClassName);

    public RuleMatch Clone()
    {
        return new RuleMatch
        {
            Exe = Exe,
            TitleContains = TitleContains,
            TitleRegex = TitleRegex,
            ClassName = ClassName,
        };
    }
}

/// <summary>
/// Fields Kind, ColorIndex, Side, HAlign and VAlign share names with NoteModel fields. HAlign
/// defaults to End, while VAlign keeps the enum's default value.
/// </summary>
public sealed class RuleAction
{
    public string Kind { get; set; } = "label";

    public string Text { get; set; } = "";

    public int ColorIndex { get; set; }

    public AnchorSide Side { get; set; } = AnchorSide.Top;

    public Align HAlign { get; set; } = Align.End;

    public Align VAlign { get; set; }

    public RuleAction Clone()
    {
        return new RuleAction
        {
            Kind = Kind,
            Text = Text,
            ColorIndex = ColorIndex,
            Side = Side,
            HAlign = HAlign,
            VAlign = VAlign,
        };
    }
}

public sealed class AttachRule
{
    /// <summary>
    /// A 32-character hex GUID without dashes ("N" format). Construction generates one, and a value
    /// read from JSON replaces it when settings load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public bool Enabled { get; set; } = true;

    public string Name { get; set; } = "";

    public RuleMatch Match { get; set; } = new();

    public RuleAction Action { get; set; } = new();

    public bool Once { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// The three regex cache fields exist only at runtime and are kept out of JSON. They let
    /// Matches reuse one compiled Regex until the TitleRegex text changes.
    /// </summary>
    [JsonIgnore]
    private System.Text.RegularExpressions.Regex? _rx;

    [JsonIgnore]
    private string? _rxSource;

    /// <summary>
    /// Marks that the pattern in _rxSource failed to compile, so the same bad pattern is not
    /// compiled again on every call.
    /// </summary>
    [JsonIgnore]
    private bool _rxBad;

    public bool Matches(string exe, string title, string className)
    {
        if (!Enabled)
        {
            return false;
        }

        RuleMatch m = Match;
        if (m == null || m.IsEmpty)
        {
            return false;
        }

        // Null inputs become empty strings so the comparisons below cannot throw; an empty title
        // then fails any nonblank TitleContains.
        exe ??= "";
        title ??= "";
        className ??= "";

        if (!string.IsNullOrWhiteSpace(m.Exe))
        {
            if (!ExeName.Same(exe, m.Exe))
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(m.ClassName))
        {
            // Class names must match exactly and case-sensitively; only the rule's value is
            // trimmed, not the window's.
            if (!string.Equals(className, m.ClassName.Trim(), StringComparison.Ordinal))
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(m.TitleContains))
        {
            if (title.IndexOf(m.TitleContains.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(m.TitleRegex))
        {
            // A pattern that does not compile comes back null, and the rule simply does not match
            // instead of throwing.
            System.Text.RegularExpressions.Regex? rx = CompiledRegex(m.TitleRegex);
            if (rx == null)
            {
                return false;
            }

            // IsMatch throws RegexMatchTimeoutException when one match exceeds the 50 ms limit set
            // in CompiledRegex; the catch turns that into a non-match.
            try
            {
                if (!rx.IsMatch(title))
                {
                    return false;
                }
            }
            catch
            {
                // 念のため。1件の壊れたルールは1件だけ無効にする。
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The cache is keyed on the exact pattern string. A known-bad pattern returns null, a
    /// known-good one returns the cached Regex, and any other text is compiled fresh with
    /// IgnoreCase and CultureInvariant.
    /// </summary>
    private System.Text.RegularExpressions.Regex? CompiledRegex(string pattern)
    {
        if (_rxBad && _rxSource == pattern)
        {
            return null;
        }

        if (_rx != null && _rxSource == pattern)
        {
            return _rx;
        }

        // The pattern is recorded before compiling so that both success and failure are cached
        // against it.
        _rxSource = pattern;
        _rxBad = false;
        try
        {
            // 凝ったパターンに備えて、照合1回あたりの上限を設ける。
            _rx = new System.Text.RegularExpressions.Regex(
                pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
            return _rx;
        }
        catch
        {
            _rx = null;
            _rxBad = true;
            return null;
        }
    }

    /// <summary>
    /// Name wins when set. Otherwise the present criteria are joined with " · " in a fixed order:
    /// exe, quoted substring, slashed regex, bracketed class. Example: Exe "app.exe" and TitleRegex
    /// "^Main" give app.exe · /^Main/. With no criteria the result is "-".
    /// </summary>
    public string Describe()
    {
        if (!string.IsNullOrWhiteSpace(Name))
        {
            return Name;
        }

        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(Match?.Exe))
        {
            parts.Add(Match.Exe);
        }

        if (!string.IsNullOrWhiteSpace(Match?.TitleContains))
        {
            parts.Add("\"" + Match.TitleContains + "\"");
        }

        if (!string.IsNullOrWhiteSpace(Match?.TitleRegex))
        {
            parts.Add("/" + Match.TitleRegex + "/");
        }

        if (!string.IsNullOrWhiteSpace(Match?.ClassName))
        {
            parts.Add("[" + Match.ClassName + "]");
        }

        return parts.Count == 0 ? "-" : string.Join(" · ", parts);
    }

    /// <summary>
    /// The copy counts as a new rule, with its own Id and CreatedAt. Match and Action are
    /// deep-copied, and a null one is replaced by a fresh default.
    /// </summary>
    public AttachRule Clone()
    {
        return new AttachRule
        {
            Id = Guid.NewGuid().ToString("N"),
            Enabled = Enabled,
            Name = Name,
            Match = Match?.Clone() ?? new RuleMatch(),
            Action = Action?.Clone() ?? new RuleAction(),
            Once = Once,
            CreatedAt = DateTime.Now,
        };
    }
}

/// <summary>
/// Kind is compared without case, so "Sponsored" sets IsSponsored. Any value other than "sponsored"
/// or "update" sets neither flag.
/// </summary>
public sealed class NewsItem
{
    public string Id { get; set; } = "";

    public string Kind { get; set; } = "notice";

    public string Title { get; set; } = "";

    public string Body { get; set; } = "";

    public string LinkUrl { get; set; } = "";

    public string Cta { get; set; } = "";

    public string ImageUrl { get; set; } = "";

    public int Priority { get; set; }

    public bool Toast { get; set; }

    public DateTime? PublishedAt { get; set; }

    public DateTime? EndsAt { get; set; }

    [JsonIgnore]
    public bool IsSponsored => string.Equals(Kind, "sponsored", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsUpdate => string.Equals(Kind, "update", StringComparison.OrdinalIgnoreCase);
}

public sealed class NewsFeed
{
    public List<NewsItem> Items { get; set; } = new();

    /// <summary>
    /// The default of 21600 seconds is six hours.
    /// </summary>
    public int PollSeconds { get; set; } = 21600;

    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real fetch time.
    /// </summary>
    public DateTime FetchedAt { get; set; } = DateTime.MinValue;
}

/// <summary>
/// Notes may be plain text or a per-language JSON object and is read through NotesFor. The
/// Lite-prefixed fields parallel Url, SizeBytes, Sha256 and Filename.
/// </summary>
public sealed class VersionInfo
{
    public string Latest { get; set; } = "";

    public string Url { get; set; } = "";

    /// <summary>
    /// リリースノート。平文か、言語コードで分けた JSON オブジェクト:
    ///   {"ja": "# 変更内容\n…", "en": "# Changes\n…"}
    /// 見つからない言語のときは言語の主部分、次に英語、それもなければ最初の空でない文字列を出す。
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>notes から言語を選んで返す。</summary>
    public string NotesFor(string lang)
    {
        // Empty Notes gives "". Text whose first non-whitespace character is not '{' is returned
        // untouched, leading whitespace included.
        string raw = Notes ?? "";
        if (raw.Length == 0)
        {
            return "";
        }

        string t = raw.TrimStart();
        if (t.Length == 0 || t[0] != '{')
        {
            return raw;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            JsonElement root = doc.RootElement;
            // An array or any other non-object root falls back to the raw text.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return raw;
            }

            // Example: with lang "ja-JP" and {"ja":"A","en":"B"}, the exact lookup fails, and the
            // cut below tries "ja" and returns "A".
            if (Pick(root, lang, out string? s))
            {
                return s!;
            }

            // dash > 0 skips a leading dash, so "-x" is never cut down to an empty key. A null
            // lang gives -1 here, and Pick also rejects it above.
            int dash = (lang ?? "").IndexOf('-');
            if (dash > 0 && Pick(root, lang!.Substring(0, dash), out s))
            {
                return s!;
            }

            if (Pick(root, "en", out s))
            {
                return s!;
            }

            // This last fallback accepts any non-empty string, including whitespace only, while
            // Pick requires non-whitespace.
            foreach (JsonProperty p in root.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString()?.Length > 0)
                {
                    return p.Value.GetString()!;
                }
            }
        }
        catch
        {
            // JSONでなければそのまま平文として出す
        }

        return raw;
    }

    /// <summary>
    /// Scans every property and compares names without case, so "EN" matches "en". A same-named
    /// property whose value is not a string, or is blank, does not end the scan, so a later
    /// duplicate key can still match. A null or empty key returns false.
    /// </summary>
    private static bool Pick(JsonElement obj, string key, out string? value)
    {
        value = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        foreach (JsonProperty p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                {
                    value = p.Value.GetString();
                    return true;
                }
            }
        }

        return false;
    }

    public string Sha256 { get; set; } = "";

    public string Filename { get; set; } = "";

    public string MinOs { get; set; } = "";

    public bool Mandatory { get; set; }

    public long SizeBytes { get; set; }

    public DateTime? PublishedAt { get; set; }

    public string LiteUrl { get; set; } = "";

    public long LiteSizeBytes { get; set; }

    public string LiteSha256 { get; set; } = "";

    public string LiteFilename { get; set; } = "";

    public int LiteRuntime { get; set; }
}

// チェックリストの1項目
public sealed class ChecklistItem
{
    /// <summary>
    /// Text and Done are the only state of a checklist line. Progress and SetChecklistMode skip
    /// lines whose Text is blank.
    /// </summary>
    public string Text { get; set; } = "";

    public bool Done { get; set; }
}

// ピン留めの「相棒」ウインドウを見つける手がかり。
public sealed class TargetSignature
{
    /// <summary>
    /// ProcessName is compared through ExeName.Same in SameAs; the other strings are compared
    /// exactly.
    /// </summary>
    public string ProcessName { get; set; } = "";

    public string ClassName { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>
    /// タイトルに含まれている文字列で探すための控え。
    /// </summary>
    public string TitleContains { get; set; } = "";

    // プロセスID
    public int ProcessId { get; set; }

    // プロセス開始時刻（PID の再使用対策）
    public long ProcessStartTicks { get; set; }

    // ピン留めした瞬間の位置と大きさ
    public int RectX { get; set; }

    public int RectY { get; set; }

    public int RectW { get; set; }

    public int RectH { get; set; }

    /// <summary>
    /// Only ProcessName and ClassName count here, so a signature with just a title or rectangle is
    /// still empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(ProcessName) && string.IsNullOrEmpty(ClassName);

    public TargetSignature Clone()
    {
        return new TargetSignature
        {
            ProcessName = ProcessName,
            ClassName = ClassName,
            Title = Title,
            TitleContains = TitleContains,
            ProcessId = ProcessId,
            ProcessStartTicks = ProcessStartTicks,
            RectX = RectX,
            RectY = RectY,
            RectW = RectW,
            RectH = RectH,
        };
    }

    /// <summary>
    /// Compares the process name, ordinal case-sensitive strings, and the exact PID and start
    /// ticks. The Rect fields are left out, so the same window still matches after it moves or
    /// resizes.
    /// </summary>
    public bool SameAs(TargetSignature? o)
    {
        if (o == null)
        {
            return false;
        }

        return ExeName.Same(ProcessName, o.ProcessName)
            && string.Equals(ClassName, o.ClassName, StringComparison.Ordinal)
            && string.Equals(Title, o.Title, StringComparison.Ordinal)
            && string.Equals(TitleContains, o.TitleContains, StringComparison.Ordinal)
            && ProcessId == o.ProcessId
            && ProcessStartTicks == o.ProcessStartTicks;
    }

    /// <summary>画面に出す短い説明。</summary>
    public string Describe()
    {
        // Falls back to the class name when the title is blank, cuts it at 48 characters plus "…",
        // then prefixes the process name. Example: ProcessName "app" with a 60-character title
        // gives "app · " followed by the first 48 characters and "…".
        string t = string.IsNullOrWhiteSpace(Title) ? ClassName : Title;
        if (t.Length > 48)
        {
            t = t.Substring(0, 48) + "…";
        }

        return string.IsNullOrEmpty(ProcessName) ? t : ProcessName + " · " + t;
    }
}

// 付箋モデル
public sealed class NoteModel
{
    /// <summary>
    /// The same 32-character hex form as AttachRule.Id; Clone gives the copy a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Kind { get; set; } = "note"; // "note" | "label"

    public string Text { get; set; } = "";

    public List<ChecklistItem> Items { get; set; } = new();

    public bool ChecklistMode { get; set; }

    public int ColorIndex { get; set; }

    /// <summary>
    /// Matches the AppSettings.DefaultOpacity default.
    /// </summary>
    public double Opacity { get; set; } = 0.97;

    public int Width { get; set; } = 250;

    public int Height { get; set; } = 190;

    public int FreeX { get; set; } = 200;

    public int FreeY { get; set; } = 200;

    public bool Collapsed { get; set; }

    public bool AlwaysOnTop { get; set; }

    public bool Hidden { get; set; }

    public bool Attached { get; set; }

    public AnchorSide Side { get; set; }

    public Align HAlign { get; set; }

    public Align VAlign { get; set; }

    public int OffsetX { get; set; }

    public int OffsetY { get; set; }

    /// <summary>
    /// Starts as an empty TargetSignature rather than null, which Clone relies on when it calls
    /// Target.Clone().
    /// </summary>
    public TargetSignature Target { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public bool Favorite { get; set; }

    public bool Archived { get; set; }

    public DateTime? DeletedAt { get; set; }

    public DateTime? ReminderAt { get; set; }

    public string ReminderRepeat { get; set; } = "none";

    public List<string> Tags { get; set; } = new();

    [JsonIgnore]
    public bool IsLabel => string.Equals(Kind, "label", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A note with DeletedAt set is in the trash and not Live even if not archived. An archived
    /// note without DeletedAt is neither in the trash nor Live.
    /// </summary>
    [JsonIgnore]
    public bool InTrash => DeletedAt.HasValue;

    /// <summary>
    /// Live requires both no deletion time and not archived.
    /// </summary>
    [JsonIgnore]
    public bool Live => !DeletedAt.HasValue && !Archived;

    public bool ClickThrough { get; set; }

    public bool FadeUnhovered { get; set; }

    public bool AutoCollapse { get; set; }

    public bool HideDoneItems { get; set; }

    public double FontScale { get; set; } = 1.0;

    public string LabelStyle { get; set; } = "tab";

    public string LabelSize { get; set; } = "m";

    public string LabelIcon { get; set; } = "";

    public bool LabelAutoWidth { get; set; } = true;

    // どのルールが作ったか。
    public string RuleId { get; set; } = "";

    public string UrlHost { get; set; } = "";

    public int LabelNumber { get; set; }

    public bool Shared { get; set; }

    // リスト用の進行度（完了数 / 項目数）
    [JsonIgnore]
    public (int done, int total) Progress
    {
        // Null items and items with blank Text are left out of both counts. Example: items done
        // "a", blank "", not-done "b" give (1, 2). A null Items list gives (0, 0).
        get
        {
            int done = 0;
            int total = 0;
            foreach (ChecklistItem i in Items ?? new List<ChecklistItem>())
            {
                if (i == null || string.IsNullOrWhiteSpace(i.Text))
                {
                    continue;
                }

                total++;
                if (i.Done)
                {
                    done++;
                }
            }

            return (done, total);
        }
    }

    /// <summary>
    /// Content is converted only on a real mode change and only when the destination side is empty,
    /// so existing items or text are never overwritten; in every other case only the flag flips.
    /// Text is kept when switching on, and Items are kept when switching off, so switching back
    /// restores either side.
    /// </summary>
    public void SetChecklistMode(bool on)
    {
        // Items can be null after loading JSON that holds an explicit null.
        Items ??= new List<ChecklistItem>();
        if (on && !ChecklistMode && Items.Count == 0 && !string.IsNullOrWhiteSpace(Text))
        {
            // 本文を行ごとに分けて、しるしのない項目に。
            foreach (string line in Text.Replace("\r\n", "\n").Split('\n'))
            {
                // Lines split on CRLF or LF are trimmed and blank ones dropped. Example:
                // "milk\r\n\r\n eggs " becomes items "milk" and "eggs", both not done.
                if (line.Trim().Length > 0)
                {
                    Items.Add(new ChecklistItem { Text = line.Trim() });
                }
            }
        }
        else if (!on && ChecklistMode && string.IsNullOrWhiteSpace(Text) && Items.Count > 0)
        {
            // 項目を行にして、本文だけの付箋に戻す。
            Text = string.Join("\r\n", Items.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Text))
                .Select(i => i.Text.Trim()));
        }

        ChecklistMode = on;
    }

    /// <summary>
    /// Checklist mode shows the first three items, blank ones included, with [v] or [ ] markers
    /// joined by " / ". Line breaks become spaces, and the result is trimmed and cut to 60
    /// characters plus "…".
    /// </summary>
    [JsonIgnore]
    public string Preview
    {
        get
        {
            string t = ChecklistMode
                ? string.Join(" / ", Items.Take(3).Select(i => (i.Done ? "[v] " : "[ ] ") + i.Text))
                : Text;
            t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return t.Length <= 60 ? t : t.Substring(0, 60) + "…";
        }
    }

    /// <summary>
    /// The copy gets a new Id and new timestamps and is always visible and expanded. FreeX, FreeY
    /// and OffsetY are shifted by 24 so it does not sit exactly on the original. Items, Tags and
    /// Target are copied into new objects. Favorite, Archived, DeletedAt, reminders, RuleId,
    /// UrlHost, LabelNumber and Shared are not copied and keep their defaults.
    /// </summary>
    public NoteModel Clone()
    {
        return new NoteModel
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = Kind,
            Text = Text,
            Items = Items.Select(i => new ChecklistItem { Text = i.Text, Done = i.Done }).ToList(),
            ChecklistMode = ChecklistMode,
            ColorIndex = ColorIndex,
            Opacity = Opacity,
            Width = Width,
            Height = Height,
            Collapsed = false,
            AlwaysOnTop = AlwaysOnTop,
            Hidden = false,
            FreeX = FreeX + 24,
            FreeY = FreeY + 24,
            Attached = Attached,
            Side = Side,
            HAlign = HAlign,
            VAlign = VAlign,
            OffsetX = OffsetX,
            OffsetY = OffsetY + 24,
            Target = Target.Clone(),
            Tags = new List<string>(Tags ?? new List<string>()),
            FontScale = FontScale,
            ClickThrough = ClickThrough,
            FadeUnhovered = FadeUnhovered,
            AutoCollapse = AutoCollapse,
            HideDoneItems = HideDoneItems,
            LabelStyle = LabelStyle,
            LabelSize = LabelSize,
            LabelIcon = LabelIcon,
            LabelAutoWidth = LabelAutoWidth,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
        };
    }
}

// #タグの共通部品。
public static class TagText
{
    /// <summary>
    /// Parse stops after this many distinct tags.
    /// </summary>
    public const int MaxTags = 20;

    public const int MaxLength = 40;

    /// <summary>
    /// Includes the full-width space and full-width and ideographic commas, so input in either
    /// character width splits the same way.
    /// </summary>
    private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n', '\u3000', '、', '，' };

    /// <summary>
    /// Splits on the separators, strips one or more leading '#' or '＃', cuts to MaxLength, drops
    /// case-insensitive duplicates keeping the first, and stops at MaxTags. Example: "#Work, work
    /// ＃Home" gives ["Work", "Home"].
    /// </summary>
    public static List<string> Parse(string? s)
    {
        List<string> result = new();
        if (string.IsNullOrWhiteSpace(s))
        {
            return result;
        }

        foreach (string part in s.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = part.Trim().TrimStart('#', '＃').Trim();
            if (t.Length == 0)
            {
                continue;
            }

            // The cut happens before the duplicate check, so two long tags that share their first
            // 40 characters collapse into one.
            if (t.Length > MaxLength)
            {
                t = t.Substring(0, MaxLength);
            }

            if (result.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            result.Add(t);
            if (result.Count >= MaxTags)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Prefixes each nonblank tag with '#' and joins with spaces. A tag containing a separator
    /// would split apart if the result were fed back to Parse.
    /// </summary>
    public static string Format(IEnumerable<string>? tags)
    {
        return string.Join(" ", (tags ?? Enumerable.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => "#" + t.Trim()));
    }
}

/// <summary>
/// Holds the fixed set of stored ids for the find hotkey. The Find table in HotkeyKeys is built
/// from these same constants, so both helpers agree.
/// </summary>
public static class FindKeys
{
    public const string Default = "ctrl+alt+shift+f";

    public const string WinAlt = "win+alt+f";

    public const string Legacy = "ctrl+shift+f";

    public const string Off = "off";

    public static readonly string[] All = { Default, WinAlt, Legacy, Off };

    /// <summary>
    /// An exact, case-sensitive lookup, so callers pass values through Normalize first.
    /// </summary>
    public static bool IsValid(string v)
    {
        return v != null && Array.IndexOf(All, v) >= 0;
    }

    /// <summary>
    /// Trims and lowercases, then falls back to Default for unknown input. Example: " Win+Alt+F "
    /// gives "win+alt+f", while "ctrl+f" gives "ctrl+alt+shift+f".
    /// </summary>
    public static string Normalize(string v)
    {
        v = (v ?? "").Trim().ToLowerInvariant();
        return IsValid(v) ? v : Default;
    }

    /// <summary>
    /// Resolved through the HotkeyKeys Find table, so "off" displays as empty text.
    /// </summary>
    public static string Display(string v)
    {
        return HotkeyKeys.Display(HotkeyKind.Find, v);
    }
}

/// <summary>ホットキーの選択肢</summary>
public static class HotkeyKeys
{
    /// <summary>
    /// Modifier bit flags, combined with | into Choice.Mods.
    /// </summary>
    public const uint ModAlt = 0x0001;

    public const uint ModCtrl = 0x0002;

    public const uint ModShift = 0x0004;

    public const uint ModWin = 0x0008;

    public const string Off = "off";

    /// <summary>
    /// Id is the string stored in settings, Mods and Vk are the key combination, Text is what is
    /// shown, and Auto decides whether AutoOrder lists the choice.
    /// </summary>
    public sealed class Choice
    {
        public string Id;
        public uint Mods;
        public uint Vk;
        public string Text;
        public bool Auto;

        public Choice(string id, uint mods, uint vk, string text, bool auto)
        {
            Id = id;
            Mods = mods;
            Vk = vk;
            Text = text;
            Auto = auto;
        }
    }

    private const uint VK_N = 0x4E;

    private const uint VK_L = 0x4C;

    private const uint VK_F = 0x46;

    /// <summary>
    /// In each table the first entry is the kind's default, and Off comes last with zero keys and
    /// empty text.
    /// </summary>
    private static readonly Choice[] NewNote = new[]
    {
        new Choice("ctrl+alt+n", ModCtrl | ModAlt, VK_N, "Ctrl+Alt+N", true),
        new Choice("ctrl+alt+shift+n", ModCtrl | ModAlt | ModShift, VK_N, "Ctrl+Alt+Shift+N", true),
        new Choice("win+alt+n", ModWin | ModAlt, VK_N, "Win+Alt+N", true),
        new Choice(Off, 0, 0, "", false),
    };

    private static readonly Choice[] Label = new[]
    {
        new Choice("ctrl+alt+l", ModCtrl | ModAlt, VK_L, "Ctrl+Alt+L", true),
        new Choice("ctrl+alt+shift+l", ModCtrl | ModAlt | ModShift, VK_L, "Ctrl+Alt+Shift+L", true),
        new Choice("win+alt+l", ModWin | ModAlt, VK_L, "Win+Alt+L", true),
        new Choice(Off, 0, 0, "", false),
    };

    public static readonly HotkeyKind[] Kinds = { HotkeyKind.NewNote, HotkeyKind.Label, HotkeyKind.Find };

    /// <summary>
    /// Legacy has Auto false, so AutoOrder never offers it even though it stays a valid stored
    /// value.
    /// </summary>
    private static readonly Choice[] Find = new[]
    {
        new Choice(FindKeys.Default, ModCtrl | ModAlt | ModShift, VK_F, "Ctrl+Alt+Shift+F", true),
        new Choice(FindKeys.WinAlt, ModWin | ModAlt, VK_F, "Win+Alt+F", true),
        new Choice(FindKeys.Legacy, ModCtrl | ModShift, VK_F, "Ctrl+Shift+F", false),
        new Choice(Off, 0, 0, "", false),
    };

    /// <summary>
    /// Any kind other than NewNote or Label uses the Find table.
    /// </summary>
    public static Choice[] Choices(HotkeyKind k) => k switch
    {
        HotkeyKind.NewNote => NewNote,
        HotkeyKind.Label => Label,
        _ => Find,
    };

    public static string[] Ids(HotkeyKind k) => Choices(k).Select(c => c.Id).ToArray();

    public static string Default(HotkeyKind k) => Choices(k)[0].Id;

    /// <summary>
    /// An exact comparison against the table ids; Normalize does the trimming and lowercasing.
    /// </summary>
    public static bool IsValid(HotkeyKind k, string v)
        => v != null && Choices(k).Any(c => c.Id == v);

    public static string Normalize(HotkeyKind k, string v)
    {
        v = (v ?? "").Trim().ToLowerInvariant();
        return IsValid(k, v) ? v : Default(k);
    }

    /// <summary>
    /// Normalize always returns an id that exists in the table, so First cannot fail here.
    /// </summary>
    public static Choice Get(HotkeyKind k, string v)
    {
        string id = Normalize(k, v);
        return Choices(k).First(c => c.Id == id);
    }

    public static string Display(HotkeyKind k, string v) => Get(k, v).Text;

    // 自動で試す順番
    public static IEnumerable<string> AutoOrder(HotkeyKind k)
        => Choices(k).Where(c => c.Auto).Select(c => c.Id);

    /// <summary>
    /// Returns the stored string without normalizing it; pass it through Normalize or Get, which
    /// map null or unknown values to the kind's default.
    /// </summary>
    public static string Read(AppSettings s, HotkeyKind k) => k == HotkeyKind.NewNote ? s.NewNoteHotkey : (k == HotkeyKind.Label ? s.LabelHotkey : s.FindHotkey);

    public static void Write(AppSettings s, HotkeyKind k, string v)
    {
        if (k == HotkeyKind.NewNote) s.NewNoteHotkey = v;
        else if (k == HotkeyKind.Label) s.LabelHotkey = v;
        else s.FindHotkey = v;
    }
}

// 設定モデル
public sealed class AppSettings
{
    /// <summary>
    /// Flat, serialized app settings. The three hotkey strings are reached by kind through
    /// HotkeyKeys.Read and Write, and Rules holds the AttachRule list.
    /// </summary>
    public bool AutoStart { get; set; }

    public int DefaultColorIndex { get; set; }

    public int SnapThreshold { get; set; } = 64;

    public int SnapGap { get; set; } = 6;

    public bool ShowManagerOnStart { get; set; } = true;

    // 新規付箋の既定不透明度
    public double DefaultOpacity { get; set; } = 0.97;

    /// <summary>
    /// The three hotkey properties have no initializer, so a fresh settings object holds null until
    /// HotkeyKeys normalizes it to the first choice.
    /// </summary>
    public string NewNoteHotkey { get; set; }

    public string LabelHotkey { get; set; }

    public string FindHotkey { get; set; }

    public bool GroupByWindow { get; set; }

    public bool ShellContextMenu { get; set; }

    public bool FirstPinReported { get; set; }

    public bool HintHiddenNoteShown { get; set; }

    public bool HintTrayShown { get; set; }

    public int LastAliveDay { get; set; }

    public bool HotkeyEnabled { get; set; } = true;

    public string Language { get; set; } = ""; // 空は自動

    public bool ReceiveNews { get; set; } = true;

    public bool CheckUpdates { get; set; } = true;

    public string ClientId { get; set; } = "";

    public List<string> DismissedNews { get; set; } = new();

    /// <summary>
    /// This and the other Utc-named timestamps start at DateTime.MinValue, earlier than any real
    /// time.
    /// </summary>
    public DateTime LastToastUtc { get; set; } = DateTime.MinValue;

    public string ApiBase { get; set; } = "https://api.notes-service.example";

    public string SiteUrl { get; set; } = "https://notes-service.example";

    // 付箋の文をMarkdownの見た目で見せるか
    public bool MarkdownLite { get; set; } = true;

    // 付箋の文のURLをリンクとして見せるか
    public bool DetectLinks { get; set; } = true;

    public string SortBy { get; set; } = "updated";

    public string BackupFolder { get; set; } = "";

    /// <summary>
    /// The default is 24 hours between backups.
    /// </summary>
    public int BackupEveryHours { get; set; } = 24;

    public DateTime LastBackupUtc { get; set; } = DateTime.MinValue;

    public double FontScaleGlobal { get; set; } = 1.0;

    public string LastUpdateNotified { get; set; } = "";

    public string SkipUpdateVersion { get; set; } = "";

    public DateTime UpdateDeferUntilUtc { get; set; } = DateTime.MinValue;

    public string UpdatedFromVersion { get; set; } = "";

    public string UpdatedNotes { get; set; } = "";

    public bool AltRightClickMenu { get; set; } = true;

    public DateTime InstalledUtc { get; set; } = DateTime.MinValue;

    public bool SessionLabels { get; set; } = true;

    public List<string> SessionLabelMutedExes { get; set; } = new();

    public bool LocalApi { get; set; } = true;

    public bool BrowserTabs { get; set; } = true;

    public string TeamLicense { get; set; } = "";

    public string TeamFolder { get; set; } = "";

    // 乗り移りルール
    public List<AttachRule> Rules { get; set; } = new();
}
