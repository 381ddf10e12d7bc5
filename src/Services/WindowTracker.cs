using System.Windows.Forms;
using WindowPin.Interop;
using static WindowPin.Interop.Native;
using WindowPin.Models;
using WindowPin.UI;

namespace WindowPin.Services;

/// <summary>
/// 창 추적의 중심.
/// - 전역 후크는 "어떤 창이든 움직임/전면화" 신호만 주고, 실제 위치 갱신은
///   tracked hwnd set 으로 필터링한 뒤 한다.
/// - 한 창에 메모가 여러 개 있어도 O(노트 수) 로 처리한다.
/// - 타이머는 동작이 없으면 주기를 늘린다(폴링 유휴 절전).
/// </summary>
public sealed class WindowTracker : IDisposable
{
    private readonly WinEventHook _hook = new();
    private readonly NoteStore _store;
    private readonly System.Windows.Forms.Timer _rescan;
    private readonly System.Windows.Forms.Timer _pump;

    private readonly List<NoteForm> _forms = new();
    /// <summary>대상 창 → 그 창에 붙은 메모들.</summary>
    private readonly Dictionary<nint, List<NoteForm>> _byTarget = new();
    private readonly Dictionary<nint, RECT> _lastRect = new();
    private readonly Dictionary<nint, bool> _lastUsable = new();
    private nint _lastFg;
    private DateTime _lastMotionUtc = DateTime.MinValue;
    private DateTime _lastZCheckUtc = DateTime.MinValue;
    private bool _disposed;

    /// <summary>설치된 WinEvent 후크 개수(진단에서 "외부 창 미추적" 원인을 보여 준다).</summary>
    public int HooksInstalled => _hook.InstalledCount;
    /// <summary>진단: 현재 추적 대상으로 인덱싱된 창 수('메모만 보임' 원인 확인용).</summary>
    public int TrackedTargets => _byTarget.Count;

    /// <summary>드래그 중인 메모(있을 때만).</summary>
    public NoteForm? DraggingForm { get; set; }

    /// <summary>'창 선택→메모작성' 중 true. 이 동안에는 z-order 를 적용하지 않는다.</summary>
    public bool Suppressed { get; set; }

    /// <summary>우리 프로세스가 아닌, 메모를 붙일 수 있는 마지막 전면 창.</summary>
    public nint LastForegroundWindow { get; private set; }

    public event Action? Attached;
    public event Action<nint>? WindowAppeared;
    public event Action<nint>? WindowTitleChanged;

    /// <summary>대상 창의 탭 호스트가 메모 출처와 다르면 보이지 않게 한다.</summary>
    public Func<nint, string>? HostProvider { get; set; }

    public event Action<nint>? WindowClosed;

    public bool TabAllows(NoteForm f)
    {
        var noteHost = f?.Model?.UrlHost;
        if (string.IsNullOrEmpty(noteHost) || HostProvider is not { } p) return true;
        string host;
        try { host = p(f!.TargetHwnd); }
        catch { return true; }
        return BrowserTab.Matches(noteHost!, host);
    }

    public WindowTracker(NoteStore store)
    {
        _store = store;
        _rescan = new System.Windows.Forms.Timer { Interval = 1500 };
        _rescan.Tick += (_, _) => Rescan();
        _pump = new System.Windows.Forms.Timer { Interval = 16 }; // 유휴 시 동적 조정
        _pump.Tick += (_, _) => Pump();
    }

    public void Start()
    {
        _hook.Event += OnWinEvent;
        _hook.Install();
        _rescan.Start();
        _pump.Start();
    }

    private void SetPumpInterval(int ms)
    {
        if (_pump.Interval != ms) _pump.Interval = ms;
    }

    private void Pump()
    {
        if (_disposed) return;

        if (_byTarget.Count == 0)
        {
            SetPumpInterval(250);
            // Hook events reach this thread only with its next call into user32 where no message
            // loop carries them (Mono's stand-in), so even an idle pump makes one.
            Native.GetForegroundWindow();
            return;
        }

        bool changed = false;
        // The dictionary is copied because dead targets are removed and Reposition can re-index
        // forms during the loop.
        foreach (var kv in _byTarget.ToList())
        {
            var hwnd = kv.Key;
            if (!Native.IsWindow(hwnd))
            {
                foreach (var f in kv.Value.ToList())
                {
                    f.TargetHwnd = nint.Zero;
                    f.SetShown(false);
                    f.RefreshChrome();
                }
                _byTarget.Remove(hwnd);
                _lastRect.Remove(hwnd);
                _lastUsable.Remove(hwnd);
                changed = true;
                continue;
            }

            RECT r = default;
            // Minimized windows are parked at about -32000,-32000, so a rect that far left or up
            // counts as unusable rather than a place to follow.
            bool usable = Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd)
                          && !Native.IsCloaked(hwnd)
                          && Native.TryGetVisualRect(hwnd, out r)
                          && r.Left > -30000 && r.Top > -30000;
            bool prevUsable = _lastUsable.TryGetValue(hwnd, out var pu) && pu;

            // 사용성이 바뀌었거나 창이 움직였을 때만 다시 배치한다.
            bool rectMoved = usable && (!_lastRect.TryGetValue(hwnd, out var prev) || !Native.SameRect(prev, r));
            if (usable != prevUsable || rectMoved)
            {
                _lastUsable[hwnd] = usable;
                if (usable) _lastRect[hwnd] = r;
                changed = true;
                // The list is copied because Reposition can call IndexForm, which edits these
                // lists while they are being walked.
                foreach (var f in kv.Value.ToList()) Reposition(f, false);
            }
        }

        // 전면 창이 바뀌면(클릭해 앞으로 꺼냄) 메모 위치와 순서를 다시 맞춘다.
        var fg = Native.GetForegroundWindow();
        // This catches foreground changes the hook missed or could not report, so the foreground
        // handling also runs on polling alone.
        if (fg != _lastFg)
        {
            _lastFg = fg;
            // A foreground change to this process's own window keeps the previous
            // LastForegroundWindow, because such windows are not attachable.
            if (fg != nint.Zero && IsAttachableWindow(fg)) LastForegroundWindow = fg;
            if (_byTarget.TryGetValue(fg, out var same))
            {
                foreach (var f in same.ToList()) {
                    Reposition(f, false);
                    ApplyZOrder(f, fg);
                }
            }
            ApplyAutoCollapse(fg);
        }

        // 대상 창을 덮는 메모의 z-order 를 주기적으로 다시 맞춘다.
        if ((DateTime.UtcNow - _lastZCheckUtc).TotalMilliseconds >= 500)
        {
            _lastZCheckUtc = DateTime.UtcNow;
            foreach (var f in _forms)
                if (!f.IsDisposed && f.Visible && f.CoversTarget && f.TargetHwnd != nint.Zero)
                    ApplyZOrder(f, f.TargetHwnd);
        }

        // Any placement change restarts a 2-second window at a 16 ms interval; after that the pump
        // drops to 120 ms, and to 250 ms when nothing is tracked.
        if (changed) _lastMotionUtc = DateTime.UtcNow;
        bool active = (DateTime.UtcNow - _lastMotionUtc).TotalSeconds < 2;
        SetPumpInterval(active ? 16 : 120);
    }

    // ---- 폼 ↔ 대상 인덱스 관리 ----

    public IReadOnlyList<NoteForm> Forms => _forms;

    public void Register(NoteForm f)
    {
        if (!_forms.Contains(f)) _forms.Add(f);
        IndexForm(f);
    }

    public void Unregister(NoteForm f)
    {
        _forms.Remove(f);
        // The form may sit under any target, so every list is searched.
        foreach (var kv in _byTarget) kv.Value.Remove(f);
        CleanIndex();
    }

    private void IndexForm(NoteForm f)
    {
        // A form is in at most one target list; it is removed from all of them first, so a target
        // change cannot leave it in two.
        foreach (var kv in _byTarget) kv.Value.Remove(f);
        if (f.TargetHwnd != nint.Zero)
        {
            if (!_byTarget.TryGetValue(f.TargetHwnd, out var list))
                _byTarget[f.TargetHwnd] = list = new List<NoteForm>();
            if (!list.Contains(f)) list.Add(f);
        }
        // Removing the form can leave empty lists, and an empty entry would still count in
        // TrackedTargets and be polled.
        CleanIndex();
    }

    private void CleanIndex()
    {
        foreach (var k in _byTarget.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList())
            _byTarget.Remove(k);
    }

    // ---- 부착/해제 ----

    public void Attach(NoteForm f, SnapResult snap)
    {
        var m = f.Model;
        m.Attached = true;
        m.Side = snap.Side;
        m.HAlign = snap.HAlign;
        m.VAlign = snap.VAlign;
        m.OffsetX = snap.OffsetX;
        m.OffsetY = snap.OffsetY;

        var sig = WindowScanner.SignatureOf(snap.Hwnd);
        // SignatureOf builds a fresh signature, so the user's chosen title key is copied across or
        // it would be lost on every reattach.
        sig.TitleContains = m.Target?.TitleContains ?? ""; // 사용자가 고른 키 유지
        // Values from the window list win over the fresh read only when they are non-empty.
        if (snap.Window is { } win)
        {
            if (!string.IsNullOrEmpty(win.ProcessName)) sig.ProcessName = win.ProcessName;
            if (!string.IsNullOrEmpty(win.ClassName))   sig.ClassName   = win.ClassName;
            if (!string.IsNullOrEmpty(win.Title))       sig.Title       = win.Title;
        }
        m.Target = sig;

        f.TargetHwnd = snap.Hwnd;
        IndexForm(f);
        _store.MarkDirty();
        Reposition(f, restack: true);
        f.RefreshChrome();
        // Handler exceptions are swallowed so one failing subscriber cannot stop the attach after
        // the model has already changed.
        try { Attached?.Invoke(); } catch { /* 처리기 실패가 UI를 흔들지 않도록 */ }
    }

    /// <summary>'붙일 창 선택'(클릭용): 그 창의 위치·크기에 맞춰 붙인다.
    /// 창의 오른쪽에 공간이 있으면 오른쪽 바깥에 창 윗선과 맞춰 붙이고, 없으면 창 안쪽에 붙인다.
    /// 창이 없으면 false.</summary>
    public bool AttachToWindow(NoteForm f, nint hwnd)
    {
        if (hwnd == nint.Zero || !Native.IsWindow(hwnd)) return false;
        if (!Native.TryGetVisualRect(hwnd, out var r)) return false;
        var info = new WindowInfo
        {
            Hwnd = hwnd,
            Title = Native.GetWindowTitle(hwnd),
            ClassName = Native.GetClassName(hwnd),
            ProcessName = WindowScanner.ProcessNameOf(hwnd),
            Rect = r,
        };
        var screen = SystemInformation.VirtualScreen;
        SnapResult snap;
        if (f.Model.IsLabel)
        {
            // 단일 선은 제목줄 '바로 위'에 붙인다. 위 공간이 없으면 창 안쪽으로 폴백.
            bool above = r.Top - f.Height - 2 >= screen.Top;
            snap = new SnapResult
            {
                Hwnd = hwnd, Window = info,
                Side = above ? AnchorSide.Top : AnchorSide.Inside,
                HAlign = Align.Start, VAlign = Align.Start,
                OffsetX = 12, OffsetY = above ? 2 : 6,
            };
        }
        else
        {
            // Example: window right 1800, gap 8, note width 200 fits only if the virtual screen
            // reaches 2008.
            bool rightFits = r.Right + _store.Settings.SnapGap + f.Width <= screen.Right;
            snap = new SnapResult
            {
                Hwnd = hwnd, Window = info,
                Side = rightFits ? AnchorSide.Right : AnchorSide.Inside,
                HAlign = Align.End, VAlign = Align.Start,
                OffsetX = rightFits ? _store.Settings.SnapGap : 16,
                OffsetY = rightFits ? 0 : 16,
            };
        }
        Attach(f, snap);
        return true;
    }

    /// <summary>메모의 현재 위치를 기준으로 변·정렬·오프셋을 뽑아 대상 창에 붙인다.
    /// 창 정보를 모르면 hwnd 에서 읽는다. 창이 없으면 false.</summary>
    public bool AttachExact(NoteForm f, nint hwnd, WindowInfo? info = null)
    {
        if (f is null || hwnd == nint.Zero || !Native.IsWindow(hwnd)) return false;
        if (!Native.TryGetVisualRect(hwnd, out var r)) return false;
        if (info is null)
            info = new WindowInfo
            {
                Hwnd = hwnd,
                Title = Native.GetWindowTitle(hwnd),
                ClassName = Native.GetClassName(hwnd),
                ProcessName = WindowScanner.ProcessNameOf(hwnd),
                Rect = r,
            };
        // The caller's info may be stale, so the rect is refreshed before the anchor is computed
        // from it.
        info.Rect = r; // 최신 위치로(잡는 창이 살짝 움직였을 수 있음)
        Native.GetWindowRect(f.Handle, out var noteRect);
        var exact = SnapEngine.AnchorFromCurrent(noteRect, info);
        Attach(f, exact);
        return true;
    }

    /// <summary>메모를 화면 좌표 screenPt 근처로 옮기고(가상 화면 안으로 클램프)
    /// 그 위치를 기준으로 대상 창에 붙인다. 창이 없으면 false.</summary>
    public bool AttachExactAt(NoteForm f, nint hwnd, WindowInfo? info, Point screenPt)
    {
        if (f is null || hwnd == nint.Zero || !Native.IsWindow(hwnd)) return false;
        if (!Native.TryGetVisualRect(hwnd, out var r)) return false;
        if (info is null) info = BuildInfo(hwnd, r);
        info.Rect = r;

        int nw = f.Width, nh = f.Height;
        // The note is placed so the point lands inside its top-left area: up to 40 px, or a
        // quarter of the width if less, from the left edge, and 12 px below the top.
        var pt = new Native.POINT(screenPt.X - Math.Min(40, nw / 4), screenPt.Y - 12);
        pt = SnapEngine.ClampToVirtualScreen(pt, nw, nh);
        Native.SetWindowPos(f.Handle, nint.Zero, pt.X, pt.Y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOOWNERZORDER);
        // The rect is read back after the move because clamping may have shifted it from the
        // requested point.
        Native.GetWindowRect(f.Handle, out var noteRect);
        var exact = SnapEngine.AnchorFromCurrent(noteRect, info);
        Attach(f, exact);
        return true;
    }

    private static WindowInfo BuildInfo(nint hwnd, RECT rect)
    {
        return new WindowInfo
        {
            Hwnd = hwnd,
            Title = Native.GetWindowTitle(hwnd),
            ClassName = Native.GetClassName(hwnd),
            ProcessName = WindowScanner.ProcessNameOf(hwnd),
            Rect = rect,
        };
    }

    /// <summary>드래그로 옮긴 메모를 '현재 놓인 위치' 기준으로 대상 창에 정밀 재부착한다.
    /// 놓인 위치에서 가장 가까운 변·정렬·오프셋을 뽑으므로, 드롭 전과 화면상 정확히
    /// 같은 자리에 다시 그려진다(원래 오프셋으로 되돌리지 않는다). 창이 없으면 false.</summary>
    public bool ReanchorToTarget(NoteForm f, RECT noteRect)
    {
        if (f is null || f.TargetHwnd == nint.Zero || !Native.IsWindow(f.TargetHwnd)) return false;
        if (!Native.TryGetVisualRect(f.TargetHwnd, out var r)) return false;
        // 창 목록 스캔을 기다리지 않고 제목/클래스/프로세스를 지금 읽는다.
        var info = new WindowInfo
        {
            Hwnd = f.TargetHwnd,
            Title = Native.GetWindowTitle(f.TargetHwnd),
            ClassName = Native.GetClassName(f.TargetHwnd),
            ProcessName = WindowScanner.ProcessNameOf(f.TargetHwnd),
            Rect = r,
        };
        var exact = SnapEngine.AnchorFromCurrent(noteRect, info);
        Attach(f, exact);
        return true;
    }

    public void Detach(NoteForm f)
    {
        var m = f.Model;
        m.Attached = false;
        m.Target = new TargetSignature();
        // The current screen position becomes the free position, so detaching leaves the note
        // exactly where it was.
        m.FreeX = f.Left;
        m.FreeY = f.Top;
        f.TargetHwnd = nint.Zero;
        IndexForm(f);
        _store.MarkDirty();
        f.SetShown(true);
        f.RefreshChrome();
    }

    // ---- 위치 계산 ----

    /// <summary>restack=true 는 Z순서 복구가 필요할 때만(창이 앞으로 나오는 순간 등) 건다.
    /// 드래그 중인 메모는 건드리지 않는다.</summary>
    public void Reposition(NoteForm f, bool restack)
    {
        if (f is null || f.IsDisposed) return;
        // A note being dragged is placed by the drag itself; moving it here would fight the
        // pointer.
        if (f.IsDragging) return;
        var m = f.Model;
        if (!m.Attached || f.TargetHwnd == nint.Zero)
        {
            f.CoversTarget = false;
            // A free note stays visible unless the user hid it.
            if (!m.Hidden) f.SetShown(true);
            if (restack) ApplyZOrder(f, nint.Zero);
            return;
        }

        var hwnd = f.TargetHwnd;
        if (!Native.IsWindow(hwnd))
        {
            f.TargetHwnd = nint.Zero;
            IndexForm(f);
            f.SetShown(false);
            f.RefreshChrome();
            return;
        }

        bool usable = Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd)
                      && !Native.IsCloaked(hwnd);
        var r = default(RECT);
        if (usable)
            usable = Native.TryGetVisualRect(hwnd, out r)
                     && r.Left > -30000 && r.Top > -30000; // 최소화된 창의 은닉 좌표 방어

        // The order of these checks does not change the result; each one hides the note without
        // moving it, so its last position is kept.
        if (!usable) { f.SetShown(false); return; }
        if (m.Hidden) { f.SetShown(false); return; }
        if (!TabAllows(f)) { f.SetShown(false); return; }

        var pos = SnapEngine.ComputePosition(m, r, f.Width, f.Height);
        pos = SnapEngine.ClampToVirtualScreen(pos, f.Width, f.Height);

        // Covering means the note rect overlaps the target rect at all; an Inside note usually
        // covers, a Right note normally does not.
        bool covers = pos.X < r.Right && pos.X + f.Width > r.Left
                   && pos.Y < r.Bottom && pos.Y + f.Height > r.Top;
        bool wasCovering = f.CoversTarget;
        f.CoversTarget = covers;

        // Desktop follow runs only when the note is about to reappear, so a visible note is not
        // moved between desktops on every frame.
        if (!f.Visible)
        {
            FollowDesktop(f, hwnd);
            f.SetShown(true);
        }

        Native.SetWindowPos(f.Handle, nint.Zero, pos.X, pos.Y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_NOOWNERZORDER);

        // 가림 상태가 바뀌었을 때만 z-order를 다시 맞춘다(매 프레임 재적용하지 않는다)
        if (restack || covers != wasCovering)
        {
            ApplyZOrder(f, hwnd);
        }
    }

    /// <summary>디버그: 데스크톱 GUID 의 앞 8자(없으면 "?").</summary>
    private static string Short(Guid g) => g == Guid.Empty ? "?" : g.ToString("N")[..8];

    /// <summary>메모를 대상 창이 속한 가상 데스크톱으로 옮긴다.</summary>
    private void FollowDesktop(NoteForm f, nint target)
    {
        if (f is null || f.IsDisposed || target == nint.Zero) return;
        if (!VirtualDesktop.Available) return;
        try { if (!f.IsHandleCreated) return; VirtualDesktop.FollowTarget(f.Handle, target); }
        catch { /* 호출 실패는 추적을 깨지 않는다 */ }
    }

    public void ApplyZOrder(NoteForm f, nint target)
    {
        // 창 선택 중에는 z-order 를 건드리지 않는다.
        if (Suppressed) return;
        if (f is null || f.IsDisposed || !f.Visible) return;
        // A normal note with no target has no reference window, so its stacking is left alone.
        if (!f.Model.AlwaysOnTop && target == nint.Zero) return;

        var hwnd = f.Handle;
        nint z;
        if (f.Model.AlwaysOnTop) z = Native.HWND_TOPMOST;
        else if (f.Model.Side == AnchorSide.Inside || f.CoversTarget)
        {
            // 안쪽 메모나 창을 덮는 바깥 메모는 대상 창 바로 위에 둔다.
            // 바로 위 창이 없거나 최상위 창이면 HWND_TOP 으로 올린다.
            var under = Native.GetWindow(target, Native.GW_HWNDPREV);
            // A topmost window directly above the target cannot serve as an insert-after point for
            // a normal note, so HWND_TOP is used instead.
            bool underTopmost = under != nint.Zero && (Native.GetWindowLongW(under, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
            z = under == nint.Zero || underTopmost ? Native.HWND_TOP : under;
        }
        else
        {
            // 창을 덮지 않는 바깥 메모는 대상 창 바로 아래에 둔다.
            z = target;
        }
        Native.SetWindowPos(hwnd, z, 0, 0, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }

    /// <summary>자동 접기: 외부 창이 전면이 되면, 자동 접기를 켠 메모 중 대상 창이
    /// 전면이 아닌 것을 접고 나머지는 편다. 우리 프로세스 창이 전면이면 아무것도 하지 않는다.</summary>
    private void ApplyAutoCollapse(nint fg)
    {
        if (fg == nint.Zero) return;
        // When this process's own window comes forward, nothing is folded or unfolded, so clicking
        // a note does not collapse it.
        try { Native.GetWindowThreadProcessId(fg, out var pid); if ((int)pid == Environment.ProcessId) return; }
        catch { return; }
        foreach (var f in _forms.ToList())
        {
            if (f is null || f.IsDisposed || !f.Model.AutoCollapse) continue;
            // The fold state is set on every pass for auto-collapse notes, so a note unfolds again
            // when its target returns to the front.
            f.SetAutoFolded(AutoFoldWanted(f.Model.AutoCollapse, f.Model.IsLabel, f.Model.Attached, f.TargetHwnd, fg));
        }
    }

    /// <summary>자동 접기 판정(순수): 켬 + '일반 메모'(단일 선 끝줄은 제외) + 부착됨 + 대상 창이 전면이 아님.</summary>
    internal static bool AutoFoldWanted(bool autoCollapse, bool isLabel, bool attached,
                                        nint target, nint fg) =>
        autoCollapse && !isLabel && attached && target != nint.Zero && target != fg;

    public void RepositionAll(bool restack = false)
    {
        foreach (var f in _forms.ToList()) Reposition(f, restack);
    }

    // ---- 이벤트 처리 ----

    /// <summary>후크 이벤트를 그 창에 붙은 메모들에 전달한다.</summary>
    private void OnWinEvent(uint type, nint hwnd)
    {
        switch (type)
        {
            case Native.EVENT_SYSTEM_FOREGROUND:
                if (IsAttachableWindow(hwnd)) LastForegroundWindow = hwnd;
                // 자동 접기: 전면 창이 바뀐 순간 즉시 판정한다.
                ApplyAutoCollapse(hwnd);
                if (_byTarget.TryGetValue(hwnd, out var forms))
                    foreach (var f in forms.ToList()) { Reposition(f, false); ApplyZOrder(f, hwnd); }
                else
                    foreach (var f in _forms.Where(x => x.Model.AlwaysOnTop).ToList())
                        ApplyZOrder(f, nint.Zero);
                break;

            case Native.EVENT_SYSTEM_MOVESIZEEND or Native.EVENT_SYSTEM_MINIMIZEEND
                or Native.EVENT_OBJECT_SHOW or Native.EVENT_OBJECT_LOCATIONCHANGE or Native.EVENT_OBJECT_UNCLOAKED:
                if (_byTarget.TryGetValue(hwnd, out var showForms))
                    foreach (var f in showForms.ToList())
                    {
                        // Location changes arrive many times per move, so they only move notes;
                        // the rarer events also restack them.
                        Reposition(f, restack: type != Native.EVENT_OBJECT_LOCATIONCHANGE);
                    }
                if (type is Native.EVENT_OBJECT_SHOW or Native.EVENT_OBJECT_UNCLOAKED)
                    AnnounceNew(hwnd);
                break;

            case Native.EVENT_OBJECT_HIDE or Native.EVENT_OBJECT_CLOAKED or Native.EVENT_SYSTEM_MINIMIZESTART:
                // 추적 대상이 숨으면 그 창에 붙은 메모도 맞춰 숨긴다.
                if (_byTarget.TryGetValue(hwnd, out var hideForms))
                    foreach (var f in hideForms.ToList()) f.SetShown(false);
                break;

            case Native.EVENT_OBJECT_DESTROY:
                if (_byTarget.TryGetValue(hwnd, out var destroyed))
                {
                    // 대상이 파괴되면 핸들을 끊고 숨긴다. 다음 Rescan 이 다시 찾는다.
                    foreach (var f in destroyed.ToList())
                    {
                        f.TargetHwnd = nint.Zero;
                        f.SetShown(false);
                        f.RefreshChrome();
                    }
                    // The cached rect and usable state are kept here; the pump drops them once
                    // IsWindow fails for that handle.
                    _byTarget.Remove(hwnd);
                }
                // A destroyed handle can be reused by a new window, so it is taken out of the set
                // to let that window be announced.
                _announced.Remove(hwnd);
                try { WindowClosed?.Invoke(hwnd); } catch { }
                break;

            case Native.EVENT_OBJECT_NAMECHANGE:
                // 대상 창 제목이 바뀌면 서명의 제목을 갱신해, 바뀐 제목으로도 같은 창을 알아보고 다시 잡을 수 있게 한다.
                if (_byTarget.TryGetValue(hwnd, out var byTitle))
                {
                    var title = Native.GetWindowTitle(hwnd);
                    // An empty title is not saved, so a window that briefly clears its title is
                    // still matched by its last real one.
                    if (!string.IsNullOrEmpty(title))
                        foreach (var f in byTitle)
                            if (f.Model.Target is { } t && t.Title != title)
                            {
                                t.Title = title;
                                _store.MarkDirty();
                            }
                }
                if (IsAttachableWindow(hwnd))
                {
                    try { WindowTitleChanged?.Invoke(hwnd); }
                    catch { }
                }
                break;
        }
    }

    // ---- 뜬 창 감지 ----
    private const int AnnouncedMax = 512;
    private readonly HashSet<nint> _announced = new();
    // 진단: 후보가 여럿이라 대기하는 메모(원인 파악·안내 문구용)
    private readonly HashSet<string> _ambiguous = new(StringComparer.Ordinal);

    /// <summary>새로 나타난, 붙일 수 있는 창을 한 번만 알린다.</summary>
    private void AnnounceNew(nint hwnd)
    {
        if (WindowAppeared is null) return;
        if (_announced.Contains(hwnd)) return;
        if (!IsAttachableWindow(hwnd)) return;
        // At the cap, handles of closed windows are dropped first; if every one is still live the
        // set is cleared, which may announce some windows again.
        if (_announced.Count >= AnnouncedMax)
        {
            foreach (var h in _announced.Where(x => !Native.IsWindow(x)).ToList())
                _announced.Remove(h);
            if (_announced.Count >= AnnouncedMax) _announced.Clear();
        }
        _announced.Add(hwnd);
        try { WindowAppeared.Invoke(hwnd); }
        catch { }
    }

    /// <summary>메모를 붙일 수 있는, 보이는 외부 최상위 창인지(바탕 화면·작업 표시줄 제외).</summary>
    private static bool IsAttachableWindow(nint hwnd)
    {
        try
        {
            if (!Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd)) return false;
            // Only root windows qualify; child and owned controls report a different root
            // ancestor.
            if (Native.GetAncestor(hwnd, Native.GA_ROOT) != hwnd) return false;
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            if ((int)pid == Environment.ProcessId) return false;
            if (Native.IsCloaked(hwnd)) return false;
            // Untitled windows are skipped, which also drops most tool and helper windows.
            if (string.IsNullOrWhiteSpace(Native.GetWindowTitle(hwnd))) return false;
            var cls = Native.GetClassName(hwnd);
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd") return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>부착 상태인데 대상 창을 아직 찾지 못한 메모.</summary>
    public IReadOnlyList<NoteForm> Orphans => _forms.Where(f => !f.IsDisposed
        && f.Model.Attached && f.TargetHwnd == nint.Zero).ToList();

    /// <summary>대상 후보가 여럿이라 다시 붙지 못하고 대기 중인 메모인지.</summary>
    public bool IsAmbiguous(NoteForm f) => f is not null && _ambiguous.Contains(f.Model.Id);

    /// <summary>현재 대상 창에서 서명을 다시 읽어 저장한다(사용자가 고른 제목 키는 유지).</summary>
    public void RefreshSignature(NoteForm f)
    {
        if (f is null || f.IsDisposed || f.TargetHwnd == nint.Zero) return;
        if (!Native.IsWindow(f.TargetHwnd)) return;
        try
        {
            var titleKey = f.Model.Target?.TitleContains ?? "";
            var sig = WindowScanner.SignatureOf(f.TargetHwnd);
            sig.TitleContains = titleKey;
            f.Model.Target = sig;
            _store.MarkDirty();
        }
        catch { /* 기록 실패가 실행을 멈추지 않게 */ }
    }

    public void Rescan()
    {
        if (_disposed) return;
        var orphans = _forms.Where(f => f.Model.Attached && f.TargetHwnd == nint.Zero && !f.IsDisposed).ToList();
        if (orphans.Count > 0)
        {
            var windows = WindowScanner.TopLevelWindows(includeUntitled: true);
            // 이미 붙은 창은 다른 메모가 다시 잡지 않게 제외한다.
            var attached = new Dictionary<nint, TargetSignature>();
            foreach (var f in _forms.Where(x => !x.IsDisposed && x.TargetHwnd != nint.Zero))
                attached[f.TargetHwnd] = f.Model.Target!;
            foreach (var f in orphans)
            {
                var exclude = new HashSet<nint>();
                // A window held by a note with the same signature stays a candidate, so several
                // notes on one window can all find it again.
                foreach (var kv in attached)
                    if (kv.Value is null || !kv.Value.SameAs(f.Model.Target)) exclude.Add(kv.Key);
                var hit = WindowScanner.FindBestMatch(f.Model.Target!, windows, exclude, out bool ambiguous);
                // With several equal candidates the note stays unattached and is marked ambiguous,
                // rather than guessing a window.
                if (ambiguous) { _ambiguous.Add(f.Model.Id); continue; }
                _ambiguous.Remove(f.Model.Id);
                if (hit != nint.Zero)
                {
                    // The claimed window joins the attached set so later orphans in this pass see
                    // it.
                    attached[hit] = f.Model.Target!;
                    f.TargetHwnd = hit;
                    IndexForm(f);
                    // The stored signature is refreshed from the found window so the next match
                    // uses its current title and class.
                    RefreshSignature(f);  // 재부착된 창의 최신 정보로 저장
                    f.RefreshChrome();
                    Reposition(f, restack: true);
                }
            }
        }
        // 주기 점검: 이벤트로 놓친 이동도 따라잡는다.
        foreach (var f in _forms.ToList())
            if (!f.IsDisposed && f.Model.Attached && f.TargetHwnd != nint.Zero)
                Reposition(f, false);
    }

    // ---- 진단 ----

    /// <summary>진단 보고서 텍스트를 만든다.</summary>
    public string Diagnose()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("WindowPin 진단 - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("프로세스 권한 상승(관리자) 여부: " + ElevationText());
        sb.AppendLine("WinEvent 후크 설치 수: " + HooksInstalled + " / 6");
        sb.AppendLine("폴링 주기(ms): " + _pump.Interval + "   추적 중인 대상 창 수: " + _byTarget.Count);
        sb.AppendLine("가상 데스크톱 연동: " + (VirtualDesktop.Available ? "사용 가능" : "사용 불가(이 Windows 에서 인터페이스를 얻지 못함)"));
        sb.AppendLine();
        sb.AppendLine("[메모 상태]");
        foreach (var f in _forms)
        {
            var m = f.Model;
            // Substring(0, 6) assumes every id has at least six characters; a shorter id throws
            // here.
            sb.AppendLine($"  - id={m.Id.Substring(0, 6)} attached={m.Attached} hwnd=0x{f.TargetHwnd.ToInt64():X} " +
                          $"side={m.Side} halign={m.HAlign} valign={m.VAlign} off=({m.OffsetX},{m.OffsetY}) " +
                          $"visible={!f.IsDisposed && f.Visible} hidden={m.Hidden}");
            // 부착 매칭 실패의 원인을 보려면 저장된 서명을 직접 봐야 한다
            if (m.Target is { } t)
                sb.AppendLine($"      target: proc={t.ProcessName} class={t.ClassName} title={t.Title}");
            // The desktop line is written only when the note handle exists, since reading Handle
            // would otherwise create it.
            if (VirtualDesktop.Available && f.TargetHwnd != nint.Zero && !f.IsDisposed && f.IsHandleCreated)
            {
                var nd = VirtualDesktop.DesktopOf(f.Handle);
                var td = VirtualDesktop.DesktopOf(f.TargetHwnd);
                string mark = nd == td ? "같음" : "다름 <-- 메모가 대상 창과 다른 데스크톱에 있습니다";
                sb.AppendLine($"      desktop: note={Short(nd)} target={Short(td)}  {mark}");
            }
            if (f.TargetHwnd != nint.Zero && Native.TryGetVisualRect(f.TargetHwnd, out var rr))
                sb.AppendLine($"      target rect: {rr}  iconic={Native.IsIconic(f.TargetHwnd)} cloaked={Native.IsCloaked(f.TargetHwnd)}");
        }
        sb.AppendLine();
        sb.AppendLine("[감지된 최상위 창]");
        try
        {
            foreach (var w in WindowScanner.TopLevelWindows(includeUntitled: true))
                sb.AppendLine($"  z={w.ZIndex,-3} proc={w.ProcessName,-20} class={w.ClassName,-28} rect={w.Rect} title={w.Title}");
        }
        catch (Exception ex) { sb.AppendLine("  열거 실패: " + ex.Message); }
        return sb.ToString();
    }

    private static string ElevationText()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "예" : "아니오";
        }
        catch { return "확인 불가"; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so a timer tick already queued returns at once instead of using
        // disposed state.
        _disposed = true;
        _rescan.Stop(); _rescan.Dispose();
        _pump.Stop(); _pump.Dispose();
        _hook.Event -= OnWinEvent;
        _hook.Dispose();
    }
}
