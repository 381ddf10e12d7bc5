using System.Drawing;
using System.Windows.Forms;
using WindowPin.Interop;
using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>
/// Result of attachment resolution.
/// </summary>
public sealed class SnapResult
{
    /// <summary>Target window handle.</summary>
    public nint Hwnd;

    /// <summary>Target window info.</summary>
    public WindowInfo? Window;

    /// <summary>Anchor side.</summary>
    public AnchorSide Side;

    /// <summary>How the horizontal edge was measured: nearest to the parent's left edge (Start) or right edge (End).</summary>
    public Align HAlign;

    /// <summary>How the vertical edge was measured: nearest to the parent's top edge (Start) or bottom edge (End).</summary>
    public Align VAlign;

    /// <summary>Horizontal offset.</summary>
    public int OffsetX;

    /// <summary>Vertical offset.</summary>
    public int OffsetY;
}

/// <summary>
/// Attachment resolution between a note and the windows around it.
/// </summary>
public static class SnapEngine
{

    /// <summary>
    /// Find an attachment target among candidate windows.
    /// The first window with an edge within <paramref name="threshold"/> wins, with its closest edge;
    /// otherwise the window containing the note's center; otherwise the first window the note overlaps.
    /// </summary>
    public static SnapResult? Resolve(Native.RECT noteRect, List<WindowInfo> candidates,
                                      int threshold, int gap)
    {
        int noteW = noteRect.Width;
        int noteH = noteRect.Height;
        int cx = noteRect.Left + noteW / 2;
        int cy = noteRect.Top + noteH / 2;

        // Candidates are scanned in list order, and the first window with any edge within the
        // threshold returns at once, even if a later window has a closer edge.
        foreach (var target in candidates)
        {
            var t = target.Rect;
            SnapResult? best = null;
            int bestDist = int.MaxValue;

            // The overlap tests are widened by the threshold, so a note that is just past a
            // window's corner can still snap to that window's side.
            bool yOverlap = noteRect.Bottom > t.Top - threshold &&
                            noteRect.Top < t.Bottom + threshold;
            bool xOverlap = noteRect.Right > t.Left - threshold &&
                            noteRect.Left < t.Right + threshold;

            if (yOverlap)
            {
                int distL = Math.Abs(noteRect.Left - t.Right);
                // Strict less-than means that on a distance tie the earlier test wins, so the
                // order Right, Left, Bottom, Top sets the priority.
                if (distL <= threshold && distL < bestDist)
                {
                    bestDist = distL;
                    best = MakeSide(target, AnchorSide.Right, noteRect, t, gap);
                }
                int distR = Math.Abs(t.Left - noteRect.Right);
                if (distR <= threshold && distR < bestDist)
                {
                    bestDist = distR;
                    best = MakeSide(target, AnchorSide.Left, noteRect, t, gap);
                }
            }
            if (xOverlap)
            {
                int distT = Math.Abs(noteRect.Top - t.Bottom);
                if (distT <= threshold && distT < bestDist)
                {
                    bestDist = distT;
                    best = MakeSide(target, AnchorSide.Bottom, noteRect, t, gap);
                }
                int distB = Math.Abs(t.Top - noteRect.Bottom);
                if (distB <= threshold && distB < bestDist)
                {
                    bestDist = distB;
                    best = MakeSide(target, AnchorSide.Top, noteRect, t, gap);
                }
            }

            if (best is not null) return best;
        }

        // Direct hit at center point (containment only)
        foreach (var target in candidates)
        {
            var t = target.Rect;
            if (cx >= t.Left && cx <= t.Right && cy >= t.Top && cy <= t.Bottom)
            {
                var r = new SnapResult
                {
                    Hwnd = target.Hwnd,
                    Window = target,
                    Side = AnchorSide.Inside,
                };
                // An exact tie at the centre picks Start. For example, with a window from 0 to 100
                // and cx at 50, HAlign is Start.
                bool preferHLeft = cx - t.Left <= t.Right - cx;
                bool preferVTop = cy - t.Top <= t.Bottom - cy;
                r.HAlign = preferHLeft ? Align.Start : Align.End;
                r.VAlign = preferVTop ? Align.Start : Align.End;
                // Offsets are measured from the chosen edge, so they stay positive while the note
                // lies inside the window.
                r.OffsetX = preferHLeft ? noteRect.Left - t.Left : t.Right - noteRect.Right;
                r.OffsetY = preferVTop ? noteRect.Top - t.Top : t.Bottom - noteRect.Bottom;
                return r;
            }
        }

        // Fallback: the first window the note overlaps at all becomes the container.
        foreach (var target in candidates)
        {
            var t = target.Rect;
            // Strict comparisons mean that touching edges do not count as overlap here, unlike the
            // threshold test in the first pass.
            bool isOverlap = noteRect.Left < t.Right && noteRect.Right > t.Left &&
                             noteRect.Top < t.Bottom && noteRect.Bottom > t.Top;
            if (isOverlap)
            {
                var r = new SnapResult
                {
                    Hwnd = target.Hwnd,
                    Window = target,
                    Side = AnchorSide.Inside,
                };
                // Absolute values are used because the note can stick out past the window, and
                // then one of the raw differences is negative.
                bool preferHLeft = Math.Abs(noteRect.Left - t.Left) <= Math.Abs(t.Right - noteRect.Right);
                bool preferVTop = Math.Abs(noteRect.Top - t.Top) <= Math.Abs(t.Bottom - noteRect.Bottom);
                r.HAlign = preferHLeft ? Align.Start : Align.End;
                r.VAlign = preferVTop ? Align.Start : Align.End;
                r.OffsetX = preferHLeft ? noteRect.Left - t.Left : t.Right - noteRect.Right;
                r.OffsetY = preferVTop ? noteRect.Top - t.Top : t.Bottom - noteRect.Bottom;
                return r;
            }
        }

        return null;
    }

    /// <summary>
    /// Infer side/align/offset from where the note currently sits relative to the target window.
    /// </summary>
    public static SnapResult AnchorFromCurrent(Native.RECT note, WindowInfo target)
    {
        var t = target.Rect;
        var r = new SnapResult { Hwnd = target.Hwnd, Window = target };

        // Outside sides are tested in the order Right, Left, Bottom, Top, so a note that is
        // diagonal from a corner gets a horizontal side.
        if (note.Left >= t.Right) r.Side = AnchorSide.Right;
        else if (note.Right <= t.Left) r.Side = AnchorSide.Left;
        else if (note.Top >= t.Bottom) r.Side = AnchorSide.Bottom;
        else if (note.Bottom <= t.Top) r.Side = AnchorSide.Top;
        else r.Side = AnchorSide.Inside;

        bool preferHLeft = Math.Abs(note.Left - t.Left) <= Math.Abs(t.Right - note.Right);
        bool preferVTop = Math.Abs(note.Top - t.Top) <= Math.Abs(t.Bottom - note.Bottom);
        r.HAlign = preferHLeft ? Align.Start : Align.End;
        r.VAlign = preferVTop ? Align.Start : Align.End;

        switch (r.Side)
        {
            case AnchorSide.Right:
                // For outside sides the primary offset is the gap from the edge, and it is
                // negative if the note overlaps that edge.
                r.OffsetX = note.Left - t.Right;
                r.OffsetY = r.VAlign == Align.Start ? note.Top - t.Top : t.Bottom - note.Bottom;
                break;
            case AnchorSide.Left:
                r.OffsetX = t.Left - note.Right;
                r.OffsetY = r.VAlign == Align.Start ? note.Top - t.Top : t.Bottom - note.Bottom;
                break;
            case AnchorSide.Top:
                r.OffsetY = t.Top - note.Bottom;
                r.OffsetX = r.HAlign == Align.Start ? note.Left - t.Left : t.Right - note.Right;
                break;
            case AnchorSide.Bottom:
                r.OffsetY = note.Top - t.Bottom;
                r.OffsetX = r.HAlign == Align.Start ? note.Left - t.Left : t.Right - note.Right;
                break;
            default: // Inside
                r.OffsetX = r.HAlign == Align.Start ? note.Left - t.Left : t.Right - note.Right;
                r.OffsetY = r.VAlign == Align.Start ? note.Top - t.Top : t.Bottom - note.Bottom;
                break;
        }
        return r;
    }

    private static SnapResult MakeSide(WindowInfo w, AnchorSide side, Native.RECT note, Native.RECT t, int gap)
    {
        // For side anchors the primary offset is always the configured gap, so the note lands
        // exactly gap pixels from the edge, whatever its real distance.
        var r = new SnapResult { Hwnd = w.Hwnd, Window = w, Side = side, OffsetX = gap, OffsetY = gap };
        if (side == AnchorSide.Left || side == AnchorSide.Right)
        {
            r.OffsetX = gap;
            bool preferV = note.Top - t.Top <= t.Bottom - note.Bottom;
            r.VAlign = preferV ? Align.Start : Align.End;
            int offY = preferV ? note.Top - t.Top : t.Bottom - note.Bottom;
            // A cross-axis offset within AlignTol becomes 0. For example, an offset of 12 becomes
            // 0, so the note sits flush with the corner, while 20 stays 20.
            r.OffsetY = SnapToZero(offY, AlignTol);
        }
        else
        {
            r.OffsetY = gap;
            bool preferH = note.Left - t.Left <= t.Right - note.Right;
            r.HAlign = preferH ? Align.Start : Align.End;
            int offX = preferH ? note.Left - t.Left : t.Right - note.Right;
            r.OffsetX = SnapToZero(offX, AlignTol);
        }
        return r;
    }

    private static int SnapToZero(int v, int tol) => Math.Abs(v) <= tol ? 0 : v;

    /// <summary>Close-enough align tolerance: offsets within it snap to 0 for flush edges.</summary>
    private const int AlignTol = 16;


    /// <summary>Absolute screen position of the note for given parent window + anchor geometry.</summary>
    public static Native.POINT ComputePosition(NoteModel n, Native.RECT t, int noteW, int noteH)
    {
        int x, y;
        switch (n.Side)
        {
            case AnchorSide.Left:
                // OffsetX is the gap to the left of the window, so the note's right edge lands
                // OffsetX pixels left of t.Left.
                x = t.Left - noteW - n.OffsetX;
                // With End, OffsetY is measured up from the bottom edge, so the note's bottom sits
                // OffsetY above t.Bottom.
                y = n.VAlign == Align.Start ? t.Top + n.OffsetY : t.Bottom - n.OffsetY - noteH;
                break;
            case AnchorSide.Top:
                y = t.Top - noteH - n.OffsetY;
                x = n.HAlign == Align.Start ? t.Left + n.OffsetX : t.Right - n.OffsetX - noteW;
                break;
            case AnchorSide.Bottom:
                y = t.Bottom + n.OffsetY;
                x = n.HAlign == Align.Start ? t.Left + n.OffsetX : t.Right - n.OffsetX - noteW;
                break;
            case AnchorSide.Inside:
                x = n.HAlign == Align.Start ? t.Left + n.OffsetX : t.Right - n.OffsetX - noteW;
                y = n.VAlign == Align.Start ? t.Top + n.OffsetY : t.Bottom - n.OffsetY - noteH;
                break;
            // Right and any unknown side both place the note to the right of the window.
            default:
                x = t.Right + n.OffsetX;
                y = n.VAlign == Align.Start ? t.Top + n.OffsetY : t.Bottom - n.OffsetY - noteH;
                break;
        }
        return new Native.POINT(x, y);
    }

    /// <summary>
    /// Keeps at least a strip of the note on screen so it never becomes untouchable.
    /// The position is first limited to the virtual screen (at least 48px left visible horizontally,
    /// top edge not above it); if the note's top strip then lies on no monitor, it is clamped
    /// into the working area of the nearest monitor.
    /// </summary>
    public static Native.POINT ClampToVirtualScreen(Native.POINT p, int w, int h)
    {
        var vs = SystemInformation.VirtualScreen;
        // Keeps at least 48px of the note horizontally inside the virtual screen. For example,
        // with vs.Left at 0 and w at 200, X is never below -152.
        int cx = Math.Min(Math.Max(p.X, vs.Left - w + 48), vs.Right - 48);
        // The top edge never goes above the virtual screen, so the title strip stays reachable. At
        // least 48px stay visible at the bottom.
        int cy = Math.Min(Math.Max(p.Y, vs.Top), vs.Bottom - 48);

        var screens = Screen.AllScreens.Select(s => s.Bounds).ToArray();
        // Only the top strip of the note, at most 48px high, is checked, because that strip is
        // what the user grabs. The minimum of 1 avoids an empty rectangle.
        var anchor = new Rectangle(cx, cy, Math.Max(1, w), Math.Max(1, Math.Min(h, 48)));

        bool onAnyScreen = false;
        foreach (var r in screens)
        {
            var inter = Rectangle.Intersect(r, anchor);
            // The virtual screen can hold gaps between monitors of different sizes, so the strip
            // has to overlap a real monitor by at least 48 by 12 px.
            if (inter.Width >= Math.Min(48, anchor.Width) &&
                inter.Height >= Math.Min(12, anchor.Height))
            {
                onAnyScreen = true;
                break;
            }
        }
        if (!onAnyScreen)
        {
            var r = Screen.FromRectangle(anchor).WorkingArea;
            // When the note is wider than the working area, it is pinned to the left edge and the
            // clamp range never inverts.
            cx = Math.Clamp(cx, r.Left, Math.Max(r.Left, r.Right - Math.Min(w, r.Width)));
            cy = Math.Clamp(cy, r.Top, Math.Max(r.Top, r.Bottom - Math.Min(h, r.Height)));
        }
        return new Native.POINT(cx, cy);
    }
}
