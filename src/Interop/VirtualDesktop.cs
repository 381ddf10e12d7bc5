using System.Runtime.InteropServices;

namespace WindowPin.Interop;

/// <summary>IVirtualDesktopManager: keeps a note on its target window's virtual desktop.</summary>
public static class VirtualDesktop
{
    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IVirtualDesktopManager
    {
        [PreserveSig] int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, out bool onCurrentDesktop);
        [PreserveSig] int GetWindowDesktopId(nint topLevelWindow, out Guid desktopId);
        [PreserveSig] int MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }

    static readonly Guid CLSID_VirtualDesktopManager = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    // Without the manager (older Windows, no COM) notes simply do not follow desktops.
    static readonly Lazy<IVirtualDesktopManager?> _mgr = new(() => Native.CreateCom<IVirtualDesktopManager>(CLSID_VirtualDesktopManager));

    public static bool Available => _mgr.Value != null;

    /// <summary>The desktop a top-level window is on, or Guid.Empty.</summary>
    public static Guid DesktopOf(nint hwnd)
    {
        var m = _mgr.Value;
        if (m == null) return Guid.Empty;
        try
        {
            var root = Native.GetAncestor(hwnd, Native.GA_ROOT);
            return m.GetWindowDesktopId(root != 0 ? root : hwnd, out var id) == 0 ? id : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    /// <summary>Moves the note to the target's desktop when they differ.</summary>
    public static void FollowTarget(nint note, nint target)
    {
        var m = _mgr.Value;
        if (m == null) return;
        var want = DesktopOf(target);
        if (want == Guid.Empty || DesktopOf(note) == want) return;
        m.MoveWindowToDesktop(note, ref want);
    }
}
