using System.Runtime.InteropServices;

namespace WindowPin.Interop;

/// <summary>Out-of-context WinEvent hooks for top-level window changes, raised on the installing thread.</summary>
public sealed class WinEventHook : IDisposable
{
    delegate void WinEventProc(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmod, WinEventProc proc, uint idProcess, uint idThread, uint flags);
    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint hook);

    const uint WINEVENT_OUTOFCONTEXT = 0, WINEVENT_SKIPOWNPROCESS = 2;
    const int OBJID_WINDOW = 0, CHILDID_SELF = 0;

    // Six ranges: foreground, move/size end, minimise, show/hide/destroy, location/name, cloak.
    static readonly (uint min, uint max)[] Ranges =
    {
        (Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND),
        (Native.EVENT_SYSTEM_MOVESIZEEND, Native.EVENT_SYSTEM_MOVESIZEEND),
        (Native.EVENT_SYSTEM_MINIMIZESTART, Native.EVENT_SYSTEM_MINIMIZEEND),
        (Native.EVENT_OBJECT_DESTROY, Native.EVENT_OBJECT_HIDE),
        (Native.EVENT_OBJECT_LOCATIONCHANGE, Native.EVENT_OBJECT_NAMECHANGE),
        (Native.EVENT_OBJECT_CLOAKED, Native.EVENT_OBJECT_UNCLOAKED),
    };

    readonly List<nint> _hooks = new();
    readonly WinEventProc _proc; // kept alive while hooked

    public event Action<uint, nint>? Event;
    public int InstalledCount => _hooks.Count;

    public WinEventHook() => _proc = OnEvent;

    public void Install()
    {
        if (_hooks.Count > 0) return;
        foreach (var (min, max) in Ranges)
        {
            var h = SetWinEventHook(min, max, 0, _proc, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
            if (h != 0) _hooks.Add(h);
        }
    }

    void OnEvent(nint hook, uint type, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only whole windows; carets, cursors and child objects also raise these events.
        if (hwnd == 0 || idObject != OBJID_WINDOW || idChild != CHILDID_SELF) return;
        try { Event?.Invoke(type, hwnd); } catch { }
    }

    public void Dispose()
    {
        foreach (var h in _hooks) UnhookWinEvent(h);
        _hooks.Clear();
    }
}
