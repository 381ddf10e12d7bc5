using System.Diagnostics;
using WindowPin.Interop;
using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>
/// 按规则匹配窗口并触发。
/// </summary>
public sealed class RuleEngine
{
    private readonly NoteStore _store;

    public event Action<AttachRule, IntPtr>? Applied;

    // (hwnd, ruleId) —— 配合 AttachRule.Once，同一窗口上每条 Once 规则只触发一次。
    private readonly HashSet<(IntPtr hwnd, string ruleId)> _applied = new();

    // 进程持续运行时 _applied 会随窗口 open/close 单调累积；超过上限
    // 时清掉已失效的句柄（IsWindow == false），避免长期内存泄漏。
    private const int AppliedMax = 2048;

    public RuleEngine(NoteStore store) => _store = store;

    public List<AttachRule> Rules
    {
        get
        {
            return _store.Settings.Rules ??= new List<AttachRule>();
        }
    }

    /// <summary>
    /// 对给定窗口求值，返回命中的规则。
    /// 本方法只负责匹配，不负责创建便签。
    /// </summary>
    public List<AttachRule> Evaluate(IntPtr hwnd)
    {
        var hits = new List<AttachRule>();
        var rules = Rules;
        if (rules.Count == 0) return hits;

        string? proc, title, cls;
        try
        {
            if (!Native.IsWindow(hwnd)) return hits;
            proc = WindowScanner.ProcessNameOf(hwnd);
            title = Native.GetWindowTitle(hwnd);
            cls = Native.GetClassName(hwnd);
        }
        catch
        {
            return hits;
        }
        foreach (var r in rules)
        {
            if (r == null) continue;
            if (!r.Matches(proc, title, cls)) continue;
            if (r.Once && _applied.Contains((hwnd, r.Id))) continue;
            hits.Add(r);
        }
        return hits;
    }

    /// <summary>记录已应用并触发事件。</summary>
    public void MarkApplied(AttachRule rule, IntPtr hwnd)
    {
        if (rule == null) return;
        if (_applied.Count >= AppliedMax) Prune();
        _applied.Add((hwnd, rule.Id));
        try
        {
            Applied?.Invoke(rule, hwnd);
        }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached) Debugger.Break();
#endif
        }
    }

    /// <summary>窗口关闭后释放对应的 (hwnd, ruleId) 组合。</summary>
    public void Forget(IntPtr hwnd) => _applied.RemoveWhere(x => x.hwnd == hwnd);

    /// <summary>规则被删除时释放它留在任意窗口上的 (hwnd, ruleId) 组合。</summary>
    public void ForgetRule(string ruleId)
    {
        if (string.IsNullOrEmpty(ruleId)) return;
        _applied.RemoveWhere(x => x.ruleId == ruleId);
    }

    private void Prune()
    {
        foreach (var k in _applied.Where(x => !Native.IsWindow(x.hwnd)).ToList())
            _applied.Remove(k);
        if (_applied.Count >= AppliedMax) _applied.Clear();
    }

    public void Add(AttachRule r)
    {
        if (r == null) return;
        Rules.Add(r);
        _store.SaveSettings();
    }

    public void Remove(string id)
    {
        Rules.RemoveAll(r => r.Id == id);
        ForgetRule(id);
        _store.SaveSettings();
    }

    public void Save() => _store.SaveSettings();

    /// <summary>
    /// 以指定窗口为模板构造一条标签规则。
    /// </summary>
    public static AttachRule FromWindow(IntPtr hwnd, int defaultColorIndex)
    {
        var proc = "";
        var title = "";
        try
        {
            proc = WindowScanner.ProcessNameOf(hwnd) ?? "";
            title = Native.GetWindowTitle(hwnd) ?? "";
        }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached) Debugger.Break();
#endif
        }

        var shortTitle = title.Trim();
        if (shortTitle.Length > 24) shortTitle = shortTitle[..24].Trim();

        return new AttachRule
        {
            Enabled = true,
            Match = new RuleMatch { Exe = proc, TitleContains = shortTitle },
            Action = new RuleAction
            {
                Kind = "label",
                Text = "",
                ColorIndex = defaultColorIndex,
                Side = AnchorSide.Top,
                HAlign = Align.End,
            },
            Once = true,
        };
    }
}
