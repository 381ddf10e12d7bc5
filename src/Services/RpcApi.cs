/*
 * Answers one JSON-RPC 2.0 request line at a time. Handle parses the line and extracts id, method
 * and params. Dispatch picks an implementation by method name and runs it through Run, which
 * marshals the call onto the UI thread via the supplied Control. Implementations report failures
 * by setting a shared error code and message passed by ref, and Dispatch copies these to its out
 * parameters. Handle then serializes a result or an error, and returns null for notifications. The
 * parameter helpers read loosely typed values and fall back to defaults instead of throwing.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using WindowPin.Interop;
using WindowPin.Models;
using WindowPin.UI;

namespace WindowPin.Services;

/// <summary>
/// WindowPin 的工具协议(读写/创建/删除类)方法表,按 JSON-RPC 2.0 处理请求,
/// 供本地命名管道 PipeServer 等接入层共用。
/// </summary>
public sealed class RpcApi
{
    /// <summary>
    /// Source of the note store, window tracker and rule set that every method reads or changes.
    /// All of that access goes through Run on the UI thread.
    /// </summary>
    private readonly AppCore _core;
    /// <summary>
    /// Used only to marshal calls onto the UI thread. When it is null or disposed, every known
    /// method fails with -32603 "not ready".
    /// </summary>
    private readonly Control _ui;

    /// <summary>
    /// These are application error codes inside the JSON-RPC server-error range of -32000 to
    /// -32099.
    /// </summary>
    private const int ErrWindowNotFound = -32001;
    private const int ErrNoteNotFound = -32002;
    private static readonly JsonSerializerOptions JsonOpt = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public RpcApi(AppCore core, Control uiMarshal)
    {
        _core = core;
        _ui = uiMarshal;
    }

    /// <summary>handle 一行 JSON-RPC 文本,返回响应 JSON(通知返回 null)。</summary>
    public string? Handle(string line)
    {
        JsonElement root;
        // Any malformed input, including an empty line, becomes a -32700 parse error with a null
        // id, because no id could be read.
        try
        {
            using var doc = JsonDocument.Parse(line);
            root = doc.RootElement.Clone(); // 脱离 doc 的生命周期,供 UI 线程使用
        }
        catch
        {
            return PipeServer.RpcError(null, -32700, "parse error");
        }
        // Only a single object is handled. A batch array or a bare scalar is answered with -32600.
        if (root.ValueKind != JsonValueKind.Object)
            return PipeServer.RpcError(null, -32600, "invalid request");

        // A string id or an integral number id is echoed back. An explicit null id makes the
        // request a notification. Any other id kind, such as 1.5 or an object, still gets a
        // response, but that response carries a null id.
        object? id = null;
        bool hasId = root.TryGetProperty("id", out var idEl);
        if (hasId)
        {
            if (idEl.ValueKind == JsonValueKind.String) id = idEl.GetString();
            else if (idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var n)) id = n;
            else if (idEl.ValueKind == JsonValueKind.Null) hasId = false;
        }
        // A request without a string method gets an error only when it carries an id. A
        // notification without a method is dropped silently.
        if (!root.TryGetProperty("method", out var methodEl) ||
            methodEl.ValueKind != JsonValueKind.String)
        {
            return hasId ? PipeServer.RpcError(id, -32600, "invalid request") : null;
        }
        string method = methodEl.GetString() ?? "";
        // When params is absent, p stays a default element whose kind is Undefined. Every helper
        // checks for Object first, so each one then returns its default.
        var p = root.TryGetProperty("params", out var pEl) ? pEl : default;

        try
        {
            // An errCode of 0 means success, even when the result itself is null.
            var result = Dispatch(method, p, out int errCode, out string? errMsg);
            if (errCode != 0)
                return hasId ? PipeServer.RpcError(id, errCode, errMsg!) : null;
            return hasId
                ? JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, JsonOpt)
                : null; // 通知:副作用已生效,不回响应
        }
        catch (Exception ex)
        {
            // Exceptions from an implementation, or raised through Invoke, become -32603 with the
            // exception message. Notifications swallow them.
            return hasId ? PipeServer.RpcError(id, -32603, ex.Message) : null;
        }
    }

    /// <summary>
    /// Maps a method name to its implementation and returns the error code and message alongside
    /// the result.
    /// </summary>
    private object? Dispatch(string method, JsonElement p, out int errCode, out string? errMsg)
    {
        // These locals exist because out parameters cannot be captured by the local function or
        // the lambdas below. They are copied to errCode and errMsg only after the switch.
        int ec = 0; string? em = null;
        object? Run(Func<object?> f)
        {
            // 窗口/设置类数据的线程亲和性 —— 始终封送到 UI 线程执行
            if (_ui == null || _ui.IsDisposed)
            {
                ec = -32603; em = "not ready"; return null;
            }
            // Invoke blocks this thread until the UI thread has run f, then returns its value.
            // When the caller is already on the UI thread, f runs directly.
            return _ui.InvokeRequired ? _ui.Invoke(f) : f();
        }

        // Every known method goes through Run. An unknown name skips Run, so it fails with -32601
        // even when the UI is not ready.
        object? result = method switch
        {
            "app.version" => Run(() => new { version = LegalText.Version, toolSchemaVersion = PipeServer.ApiVersion }),
            "windows.list" => Run(() => ListWindows(p)),
            "notes.list" => Run(() => ListNotes(p)),
            "notes.search" => Run(() => SearchNotes(p)),
            "notes.create" => Run(() => CreateNote(p, ref ec, ref em)),
            "notes.update" => Run(() => UpdateNote(p, ref ec, ref em)),
            "notes.delete" => Run(() => DeleteNote(p, ref ec, ref em)),
            "rules.list" => Run(() => _core.Rules.Rules.Select(RuleDto).ToList()),
            "rules.create" => Run(() => CreateRule(p, ref ec, ref em)),
            "rules.delete" => Run(() => DeleteRule(p, ref ec, ref em)),
            _ => Unknown(ref ec, ref em),
        };
        errCode = ec;
        errMsg = em;
        return result;
    }

    private static object? Unknown(ref int ec, ref string? em)
    {
        ec = -32601; em = "method not found"; return null;
    }

    // ---- 方法实现(均在 UI 线程)----

    private object ListWindows(JsonElement p)
    {
        // Counts tracked forms per target window first, then enumerates the top-level windows. A
        // form whose target is not among the scanned windows adds to no entry.
        bool onlyWithNotes = Bool(p, "onlyWithNotes");
        var counts = new Dictionary<IntPtr, int>();
        foreach (var f in _core.Tracker.Forms)
        {
            if (f == null || f.IsDisposed || f.TargetHwnd == IntPtr.Zero) continue;
            // TryGetValue leaves c at 0 for a new key, so the first form for a window stores 1.
            counts.TryGetValue(f.TargetHwnd, out var c);
            counts[f.TargetHwnd] = c + 1;
        }
        var list = new List<object>();
        foreach (var w in WindowScanner.TopLevelWindows(false))
        {
            counts.TryGetValue(w.Hwnd, out var noteCount);
            if (onlyWithNotes && noteCount == 0) continue;
            list.Add(new
            {
                hwnd = w.Hwnd.ToInt64(),
                pid = w.ProcessId,
                exe = w.ProcessName,
                title = w.Title,
                @class = w.ClassName,
                notes = noteCount,
            });
        }
        return list;
    }

    /// <summary>
    /// The hwnd comes from the first undisposed tracked form showing this note. It is null when no
    /// form is attached, so a stored note can appear without a live window.
    /// </summary>
    private object NoteDto(NoteModel n)
    {
        var live = IntPtr.Zero;
        foreach (var f in _core.Tracker.Forms)
        {
            if (f != null && !f.IsDisposed && f.Model.Id == n.Id)
            {
                live = f.TargetHwnd;
                break;
            }
        }
        // Timestamps are converted to UTC and written in round-trip "o" format, for example
        // 2000-01-02T03:04:05.0000000Z.
        return new
        {
            id = n.Id,
            kind = n.Kind,
            text = n.Text,
            color = n.ColorIndex,
            hwnd = live == IntPtr.Zero ? (long?)null : live.ToInt64(),
            target = new
            {
                exe = n.Target?.ProcessName ?? "",
                titleContains = n.Target?.TitleContains ?? "",
                title = n.Target?.Title ?? "",
                @class = n.Target?.ClassName ?? "",
            },
            createdAt = n.CreatedAt.ToUniversalTime().ToString("o"),
            updatedAt = n.UpdatedAt.ToUniversalTime().ToString("o"),
            // 清单模式:返回具体条目(text/done);便签返回 null,调用方从 kind 判别。
            checklist = n.ChecklistMode
                ? n.Items.Select(i => new { text = i.Text, done = i.Done }).Cast<object>().ToList()
                : null,
        };
    }

    /// <summary>
    /// Null Match or Action parts fall back to empty strings, kind "label" and color 0, which are
    /// the same defaults CreateRule applies.
    /// </summary>
    private static object RuleDto(AttachRule r) => new
    {
        id = r.Id,
        enabled = r.Enabled,
        name = r.Name,
        match = new
        {
            exe = r.Match?.Exe ?? "",
            titleContains = r.Match?.TitleContains ?? "",
            titleRegex = r.Match?.TitleRegex ?? "",
            @class = r.Match?.ClassName ?? "",
        },
        action = new
        {
            kind = r.Action?.Kind ?? "label",
            text = r.Action?.Text ?? "",
            color = r.Action?.ColorIndex ?? 0,
        },
        once = r.Once,
    };

    /// <summary>
    /// An hwnd of 0, or one that is missing or unparsable, returns every live note. Otherwise only
    /// notes with an undisposed form attached to exactly that window are returned.
    /// </summary>
    private object ListNotes(JsonElement p)
    {
        long hwnd = Long(p, "hwnd");
        var all = _core.Store.Notes.Where(n => n.Live).ToList();
        if (hwnd == 0) return all.Select(NoteDto).ToList();
        var target = new IntPtr(hwnd);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in _core.Tracker.Forms)
            if (f != null && !f.IsDisposed && f.TargetHwnd == target) ids.Add(f.Model.Id);
        return all.Where(n => ids.Contains(n.Id)).Select(NoteDto).ToList();
    }

    /// <summary>
    /// A blank query returns an empty list rather than all notes.
    /// </summary>
    private object SearchNotes(JsonElement p)
    {
        string q = Str(p, "q");
        if (string.IsNullOrWhiteSpace(q))
            return new List<object>();
        return _core.Store.Notes
            .Where(n => n.Live)
            .Where(n => SearchMatches(n, q))
            .Select(NoteDto)
            .ToList();
    }

    /// <summary>notes.search 的匹配判定,提成独立方法便于直接断言。</summary>
    internal static bool SearchMatches(NoteModel n, string q)
    {
        if (n == null) return false;
        q = (q ?? "").Trim();
        if (q.Length == 0) return false;
        bool ContainsQuery(string? s) =>
            (s ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        if (ContainsQuery(n.Text)) return true;
        // Null item or tag lists, and null items within them, count as empty instead of throwing.
        if ((n.Items ?? new List<ChecklistItem>()).Any(i => ContainsQuery(i?.Text))) return true;
        if ((n.Tags ?? new List<string>()).Any(ContainsQuery)) return true;
        if (n.Target != null)
        {
            if (ContainsQuery(n.Target.Title) || ContainsQuery(n.Target.ProcessName)) return true;
        }
        return false;
    }

    private object? CreateNote(JsonElement p, ref int ec, ref string? em)
    {
        // Any kind other than "label", in any letter case, is stored as "note". Labels get a
        // 240x38 default size and notes get 250x190.
        string kind = Str(p, "kind");
        if (string.IsNullOrWhiteSpace(kind)) kind = "note";
        bool isLabel = string.Equals(kind, "label", StringComparison.OrdinalIgnoreCase);
        string text = Str(p, "text");

        // When no color is given, the color defaults to the settings value, which is also clamped;
        // opacity and font scale always come from settings.
        var s = _core.Store.Settings;
        // 只认调色盘的逻辑索引,钳制到 Theme.Palette 的范围内。
        int colorIdx = Math.Clamp(ColorOr(p, "color", s.DefaultColorIndex),
            0, Theme.Palette.Length - 1);
        var model = new NoteModel
        {
            Kind = isLabel ? "label" : "note",
            Text = text ?? "",
            ColorIndex = colorIdx,
            Opacity = s.DefaultOpacity,
            FontScale = s.FontScaleGlobal,
            Width = isLabel ? 240 : 250,
            Height = isLabel ? 38 : 190,
        };
        // Only a JSON true enables checklist mode. The text is split on '\n', blank lines are
        // dropped and each item is trimmed, so "a\r\n\n b " yields the items "a" and "b". The text
        // is then cleared.
        if (p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty("checklist", out var cl) && cl.ValueKind == JsonValueKind.True)
        {
            model.ChecklistMode = true;
            foreach (var ln in (text ?? "").Split('\n'))
                if (!string.IsNullOrWhiteSpace(ln))
                    model.Items.Add(new ChecklistItem { Text = ln.Trim() });
            model.Text = "";
        }

        // 绑定目标(可选):target.hwnd 优先(精确),否则 {exe, titleContains} 匹配。
        var target = ResolveTarget(p, out bool targetAsked);
        // Fails before any state changes when the caller asked for a target that could not be
        // found.
        if (targetAsked && target == IntPtr.Zero)
        {
            ec = ErrWindowNotFound; em = "window_not_found"; return null;
        }

        // The note must be in the store and have a form before it can attach. If the attach fails,
        // both the note and the form are rolled back, and the store is left unmarked.
        _core.Store.Notes.Add(model);
        var form = _core.AddFormPublic(model, toPlace: true);
        if (target != IntPtr.Zero && !_core.Tracker.AttachExact(form, target))
        {
            _core.Store.Notes.RemoveAll(n => n.Id == model.Id);
            _core.DiscardForm(form);
            ec = ErrWindowNotFound; em = "window_not_found"; return null;
        }
        _core.Store.MarkDirty();
        _core.RefreshManagerSoon();
        return NoteDto(model);
    }

    /// <summary>
    /// asked is set only when the caller supplied a nonzero hwnd, or an exe or titleContains value.
    /// A nonzero hwnd takes precedence and is only checked with IsWindow. Otherwise the first
    /// top-level window, in scan order, that meets every given criterion is returned.
    /// </summary>
    private IntPtr ResolveTarget(JsonElement p, out bool asked)
    {
        asked = false;
        if (p.ValueKind != JsonValueKind.Object) return IntPtr.Zero;
        if (!p.TryGetProperty("target", out var t) || t.ValueKind != JsonValueKind.Object)
            return IntPtr.Zero;
        // Long also accepts a decimal string, so "hwnd":"123" resolves to window 123.
        long hwnd = Long(t, "hwnd");
        if (hwnd != 0)
        {
            asked = true;
            var h = new IntPtr(hwnd);
            return Native.IsWindow(h) ? h : IntPtr.Zero;
        }
        string exe = Str(t, "exe");
        string contains = Str(t, "titleContains");
        if (string.IsNullOrWhiteSpace(exe) && string.IsNullOrWhiteSpace(contains))
            return IntPtr.Zero;                 // 没给出匹配条件:按普通便签处理,非错误
        asked = true;
        foreach (var w in WindowScanner.TopLevelWindows(false))
        {
            if (!string.IsNullOrWhiteSpace(exe) && !ExeName.Same(w.ProcessName, exe)) continue;
            if (!string.IsNullOrWhiteSpace(contains) &&
                (w.Title ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0) continue;
            return w.Hwnd;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Only fields that are present and non-null change. A non-string "text" still counts as
    /// present and sets the text to "". UpdatedAt is bumped even when no field was given, and only
    /// the first matching form redraws.
    /// </summary>
    private object? UpdateNote(JsonElement p, ref int ec, ref string? em)
    {
        string id = Str(p, "id");
        var model = _core.Store.Notes.FirstOrDefault(x => x.Id == id);
        if (model == null) { ec = ErrNoteNotFound; em = "note_not_found"; return null; }
        if (Has(p, "text")) model.Text = Str(p, "text") ?? "";
        // 与 create 同口径:只认调色盘的逻辑索引,钳制到 Palette 范围内。
        if (Has(p, "color")) model.ColorIndex = Math.Clamp(ColorOr(p, "color", model.ColorIndex), 0, Theme.Palette.Length - 1);
        // Bool is true only for a JSON true, so a present value such as 1 or "yes" sets collapsed
        // to false.
        if (Has(p, "collapsed")) model.Collapsed = Bool(p, "collapsed");
        if (Has(p, "checklist")) model.SetChecklistMode(Bool(p, "checklist"));
        model.UpdatedAt = DateTime.Now;
        foreach (var f in _core.Tracker.Forms)
            if (f != null && !f.IsDisposed && f.Model.Id == id) { f.ApplyModel(); break; }
        if (model.Shared) _core.PushToTeam(model);
        _core.Store.MarkDirty();
        _core.RefreshManagerSoon();
        return NoteDto(model);
    }

    /// <summary>
    /// This is a soft delete: the note stays in the store with DeletedAt set. Only the first
    /// matching form is discarded, and shared notes are pushed so the deletion propagates.
    /// </summary>
    private object? DeleteNote(JsonElement p, ref int ec, ref string? em)
    {
        string id = Str(p, "id");
        var model = _core.Store.Notes.FirstOrDefault(x => x.Id == id);
        if (model == null) { ec = ErrNoteNotFound; em = "note_not_found"; return null; }
        model.DeletedAt = DateTime.Now;
        // ToList takes a snapshot, so the loop does not depend on Tracker.Forms staying unchanged
        // while a form is discarded.
        foreach (var f in _core.Tracker.Forms.ToList())
            if (f != null && !f.IsDisposed && f.Model.Id == id) { _core.DiscardForm(f); break; }
        if (model.Shared) _core.PushToTeam(model);
        _core.Store.MarkDirty();
        _core.RefreshManagerSoon();
        return new { ok = true };
    }

    /// <summary>
    /// New rules start enabled and one-shot. When params is not an object, the match stays unset
    /// and the request is rejected below.
    /// </summary>
    private object? CreateRule(JsonElement p, ref int ec, ref string? em)
    {
        var r = new AttachRule { Enabled = true, Once = true };
        if (p.ValueKind == JsonValueKind.Object)
        {
            r.Name = Str(p, "name") ?? "";
            if (p.TryGetProperty("match", out var match) && match.ValueKind == JsonValueKind.Object)
            {
                r.Match.Exe = Str(match, "exe") ?? "";
                r.Match.TitleContains = Str(match, "titleContains") ?? "";
                r.Match.TitleRegex = Str(match, "titleRegex") ?? "";
                r.Match.ClassName = Str(match, "class") ?? "";
            }
            if (p.TryGetProperty("action", out var action) && action.ValueKind == JsonValueKind.Object)
            {
                r.Action.Kind = Str(action, "kind") ?? "label";
                r.Action.Text = Str(action, "text") ?? "";
                // Colors work as they do for notes: an index, a name or a hex string, clamped to
                // the palette, defaulting to 0.
                r.Action.ColorIndex = Math.Clamp(ColorOr(action, "color", 0), 0, Theme.Palette.Length - 1);
            }
            if (Has(p, "once")) r.Once = Bool(p, "once");
        }
        if (r.Match.IsEmpty)
        {
            ec = -32602; em = "match is empty"; return null;
        }
        // The rule is stored first, then applied at once to windows that are already open and
        // match.
        _core.Rules.Add(r);
        _core.ApplyRuleToOpenWindows(r);     // 立刻对已开着的匹配窗口套用
        return RuleDto(r);
    }

    /// <summary>
    /// Existence is checked first so that an unknown id is reported as -32602 instead of being
    /// removed silently.
    /// </summary>
    private object? DeleteRule(JsonElement p, ref int ec, ref string? em)
    {
        string id = Str(p, "id");
        if (!_core.Rules.Rules.Any(r => r.Id == id))
        {
            ec = -32602; em = "rule not found"; return null;   // 错误文案不带 id(外部性)
        }
        _core.Rules.Remove(id);
        return new { ok = true };
    }

    // ---- 参数辅助(健壮取值,不抛异常)----

    private static bool Has(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var e) &&
        e.ValueKind != JsonValueKind.Null && e.ValueKind != JsonValueKind.Undefined;

    /// <summary>
    /// Returns null for a missing or non-string value; numbers are not converted.
    /// </summary>
    private static string? Str(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object) return null;
        if (!p.TryGetProperty(name, out var e)) return null;
        if (e.ValueKind != JsonValueKind.String) return null;
        return e.GetString();
    }

    /// <summary>
    /// Accepts an integral number or a decimal string. Fractions, out-of-range values and anything
    /// else give 0, which callers treat as "not given".
    /// </summary>
    private static long Long(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object) return 0;
        if (!p.TryGetProperty(name, out var e)) return 0;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n)) return n;
        if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out var s)) return s;
        return 0;
    }

    /// <summary>
    /// Accepts only numbers that fit in an int; strings and fractions return dflt.
    /// </summary>
    private static int IntOr(JsonElement p, string name, int dflt)
    {
        if (p.ValueKind != JsonValueKind.Object) return dflt;
        if (!p.TryGetProperty(name, out var e)) return dflt;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)) return n;
        return dflt;
    }

    /// <summary>
    /// 同时兼容调色盘的整数索引与字符串色值(钳制由调用方负责)。
    /// 整数或数字串 → 原样作为索引返回;
    /// 字符串 → 已知色名(red/orange/yellow/green/blue/pink/purple/violet/gray …)或
    ///   3/6/8 位 hex,据此按色相距离找调色盘里最近的那一格。
    /// </summary>
    private static int ColorOr(JsonElement p, string name, int dflt)
    {
        // Examples: 3 and "3" both return 3 unclamped; "#f00" parses to 255,0,0 and returns the
        // palette entry nearest hue 0; "teal" is neither a known name nor valid hex, so it returns
        // dflt.
        if (p.ValueKind != JsonValueKind.Object) return dflt;
        if (!p.TryGetProperty(name, out var e)) return dflt;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var idx)) return idx;
        if (e.ValueKind != JsonValueKind.String) return dflt;
        string raw = (e.GetString() ?? "").Trim();
        if (raw.Length == 0) return dflt;
        if (int.TryParse(raw, out var asInt)) return asInt;       // "3" 也接受
        if (!TryParseColor(raw, out int r, out int g, out int b)) return dflt;
        return NearestPaletteIndex(r, g, b);
    }

    /// <summary>解析简单色名或 hex 串 → RGB;无效返回 false。</summary>
    private static bool TryParseColor(string t, out int r, out int g, out int b)
    {
        // Names not in this table fall through to hex parsing, with or without a leading '#'.
        r = g = b = 0;
        switch (t.ToLowerInvariant())
        {
            case "red": r = 220; g = 50; b = 50; return true;
            case "orange": r = 240; g = 140; b = 40; return true;
            case "yellow": r = 235; g = 200; b = 60; return true;
            case "green": r = 60; g = 170; b = 90; return true;
            case "blue": r = 50; g = 120; b = 230; return true;
            case "pink": r = 230; g = 120; b = 170; return true;
            case "purple": case "violet": r = 150; g = 100; b = 210; return true;
            case "gray": case "grey": case "black": r = 110; g = 115; b = 125; return true;
        }
        // "#1a2" expands to "11aa22", and an eight-digit value drops its first two digits. Any
        // other length fails. Non-hex digits make Convert throw, which becomes false.
        string h = t.StartsWith("#", StringComparison.Ordinal) ? t.Substring(1) : t;
        if (h.Length == 3) // #RGB → #RRGGBB
            h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
        else if (h.Length == 8) // #AARRGGBB → 丢掉 alpha
            h = h.Substring(2);
        if (h.Length != 6) return false;
        try
        {
            r = Convert.ToInt32(h.Substring(0, 2), 16);
            g = Convert.ToInt32(h.Substring(2, 2), 16);
            b = Convert.ToInt32(h.Substring(4, 2), 16);
            return true;
        }
        catch { return false; }
    }

    /// <summary>在 Theme.Palette 里找与给定 RGB 色相最接近的那一格索引。</summary>
    private static int NearestPaletteIndex(int r, int g, int b)
    {
        // Palette entries are compared by their Border color. The fallback is the least saturated
        // entry, and the first one wins ties.
        var pal = Theme.Palette;
        if (pal.Length == 0) return 0;
        // 先找出调色盘里饱和度最低(最灰)的那格,作为非彩色的回落
        int fallback = 0;
        float minSat = float.MaxValue;
        for (int i = 0; i < pal.Length; i++)
        {
            float s = pal[i].Border.GetSaturation();
            if (s < minSat) { minSat = s; fallback = i; }
        }
        // Saturation and brightness here are HSL values. For example, "gray" (110,115,125) has a
        // saturation near 0.06, below 0.18, so the fallback entry is returned.
        var c = Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
        float sat = c.GetSaturation(), bri = c.GetBrightness();
        if (sat < 0.18f || bri < 0.12f || bri > 0.95f)
            return fallback; // 非彩色 / 极暗 / 极亮 → 回落到 Palette 最灰那格
        // 饱和度不够的调色盘格视为非彩色,不参与色相匹配
        float hue = c.GetHue();
        int best = fallback;
        float bestScore = float.MaxValue;
        // Hue distance wraps around the 360° circle: hue 350 against an entry at 10 gives 340,
        // which becomes 20. Ties keep the lower index. If every entry is too grey to compare, the
        // fallback is returned.
        for (int i = 0; i < pal.Length; i++)
        {
            var p = pal[i].Border;
            if (p.GetSaturation() < 0.18f) continue;
            float dh = Math.Abs(p.GetHue() - hue);
            if (dh > 180f) dh = 360f - dh;                  // 色环弧度
            if (dh < bestScore) { bestScore = dh; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Only a JSON true counts; a missing value, false, 1 or "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object) return false;
        if (!p.TryGetProperty(name, out var e)) return false;
        return e.ValueKind == JsonValueKind.True;
    }
}
