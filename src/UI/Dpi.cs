using System.Runtime.InteropServices;
using WindowPin.Interop;

namespace WindowPin.UI;

/// <summary>
/// Per-monitor DPI plumbing. The app runs PerMonitorV2, so every value WE supply must also
/// be in the CURRENT monitor's pixels - px SIZES scale by hand, and fonts get derived via
/// FontFor so toasts/note/settings text scales to match its chrome.
/// Controls scale automatically; this is for the non-control pixel contract.
/// </summary>
internal static class Dpi
{
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    private static int _system;

    /// <summary>Startup DPI. Per-monitor working DPI comes from the monitor (see <see cref="Of"/>).</summary>
    public static int SystemDpi
    {
        get
        {
            // Computed once and cached; a failed probe falls back to 96.
            if (_system > 0) return _system;
            try
            {
                // The screen's DPI, read without a handle; Mono has no Control.DeviceDpi.
                using var g = Graphics.FromHwnd(nint.Zero);
                _system = (int)g.DpiX;
            }
            catch { }
            if (_system <= 0) _system = 96;
            return _system;
        }
    }

    /// <summary>v at <paramref name="dpi"/>, rounded (6*144/96 = 9).</summary>
    public static int Scale(int v, int dpi) => (int)Math.Round(v * dpi / 96.0);
    public static int Scale(Control c, int v) => Scale(v, Of(c));

    /// <summary>Working DPI for <paramref name="c"/>: the DPI of the monitor of the nearest control
    /// (itself or an ancestor) whose handle exists, else <see cref="SystemDpi"/>.</summary>
    public static int Of(Control c)
    {
        // A control is only on a monitor once a handle exists, so the first ancestor with a
        // handle is used.
        for (var p = c; p != null; p = p.Parent)
            if (p.IsHandleCreated) return AtPoint(p.PointToScreen(Point.Empty));
        return SystemDpi;
    }

    /// <summary>DPI of the virtual-screen point's monitor.</summary>
    public static int AtPoint(Point pt)
    {
        try
        {
            // Nearest-monitor lookup means points off every screen still get a real DPI.
            var mon = Native.MonitorFromPoint(new Native.POINT(pt.X, pt.Y), 2u /* MONITOR_DEFAULTTONEAREST */);
            // Only the X DPI is used; a nonzero HRESULT or zero DPI falls back to the system DPI.
            if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out uint dpiY) == 0 && dpiX > 0)
                return (int)dpiX;
        }
        catch { }
        return SystemDpi;
    }

    /// <summary>DPI of the monitor containing the center of <paramref name="s"/>'s work area.</summary>
    public static int ForScreen(Screen s)
    {
        var wa = (s ?? Screen.PrimaryScreen).WorkingArea;
        return AtPoint(new Point(wa.X + wa.Width / 2, wa.Y + wa.Height / 2));
    }

    /// <summary>DPI of <paramref name="owner"/>'s monitor (its visible window bounds, else the cursor's).</summary>
    public static int ForOwner(IWin32Window owner)
    {
        var a = Anchor(owner);
        return AtPoint(new Point(a.X + a.Width / 2, a.Y + a.Height / 2));
    }

    private static readonly Dictionary<string, Font> Cache = new();

    /// <summary>Copy of <paramref name="f"/> scaled from <see cref="SystemDpi"/> to <paramref name="dpi"/>:
    /// size' = size * dpi / SystemDpi, in points. Cached per (family, size, style, dpi).</summary>
    public static Font FontFor(Font f, int dpi)
    {
        // Returns the original font unchanged at the system DPI, so callers must not dispose what
        // comes back.
        if (f == null || dpi <= 0 || dpi == SystemDpi) return f;
        // Size is formatted to three decimals so near-equal sizes share one cache entry.
        string key = f.FontFamily.Name + "|" + f.Size.ToString("0.###") + "|" + ((int)f.Style) + "|" + dpi;
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
            // 9pt at 144 DPI on a 96 DPI system gives 13.5pt; cached fonts are kept for the
            // process lifetime.
            var scaled = new Font(f.FontFamily, f.Size * dpi / SystemDpi, f.Style, GraphicsUnit.Point);
            Cache[key] = scaled;
            return scaled;
        }
    }

    /// <summary>
    /// Center <paramref name="f"/> without growing it in the work area of <paramref name="owner"/>'s
    /// monitor (the cursor's monitor when the owner isn't a visible window), fitted and clamped into
    /// that work area. <paramref name="overOwner"/> centers over the owner itself instead, for dialogs
    /// that should open over the note they serve.
    /// </summary>
    public static void Place(Form f, IWin32Window owner, bool overOwner = false)
    {
        var anchor = Anchor(owner);
        // The work area is taken from the anchor's centre even when centring over the owner, so
        // the dialog stays on the owner's monitor.
        var wa = Screen.FromPoint(Center(anchor)).WorkingArea;
        if (!overOwner) anchor = wa;
        FitTo(f, wa);                                       // never larger than the work area
        int x = anchor.X + (anchor.Width - f.Width) / 2;
        int y = anchor.Y + (anchor.Height - f.Height) / 2;
        // Clamping after centring keeps the form fully inside the work area.
        x = Math.Max(wa.Left, Math.Min(x, wa.Right - f.Width));
        y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - f.Height));
        f.StartPosition = FormStartPosition.Manual;         // keep it where we put it
        f.Location = new Point(x, y);
    }

    /// <summary>
    /// Clamp <paramref name="f"/> into 90% of a work area: both axes of the SIZE, and the
    /// min/max constraints -- without that, a window MinimumSize'd bigger than the display
    /// is impossible to shrink back.
    /// </summary>
    public static void FitTo(Form f, Rectangle wa)
    {
        // A 1920x1040 work area allows at most 1728x936.
        int mw = wa.Width * 9 / 10, mh = wa.Height * 9 / 10;
        if (f.Width <= mw && f.Height <= mh) return;
        int w = Math.Min(f.Width, mw), h = Math.Min(f.Height, mh);
        var min = f.MinimumSize;
        // Minimum size is lowered before Size is set, otherwise the minimum would block the
        // shrink.
        f.MinimumSize = new Size(Math.Min(min.Width, w), Math.Min(min.Height, h));
        var max = f.MaximumSize;
        // Zero means unlimited on either axis, so only a set maximum is tightened.
        if (max.Width > 0 || max.Height > 0)
            f.MaximumSize = new Size(max.Width > 0 ? Math.Min(max.Width, w) : 0,
                                     max.Height > 0 ? Math.Min(max.Height, h) : 0);
        f.Size = new Size(w, h);
    }

    private static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>Owner's screen bounds when it's a visible, non-minimized control, otherwise the cursor monitor's work area.</summary>
    private static Rectangle Anchor(IWin32Window owner)
    {
        try
        {
            var ctrl = owner as Control ?? (owner != null ? Control.FromHandle(owner.Handle) : null);
            if (ctrl != null && !ctrl.IsDisposed && ctrl.IsHandleCreated && ctrl.Visible)
            {
                var form = ctrl.FindForm();
                if (form == null || form.WindowState != FormWindowState.Minimized)
                {
                    // a child control reports its client area in screen coordinates
                    return ctrl.Parent == null ? ctrl.Bounds : ctrl.RectangleToScreen(ctrl.ClientRectangle);
                }
            }
        }
        catch { }
        return Screen.FromPoint(Cursor.Position).WorkingArea;
    }
}
