using System.Diagnostics;
using WindowPin.Interop;
using WindowPin.Services;

namespace WindowPin.Tests;

/// <summary>The Win32 layer on the display's real windows: an xterm stands in for the app a note pins to.</summary>
public class InteropTests
{
    sealed class Xterm : IDisposable
    {
        readonly Process _p;
        public readonly string Title = "wp-test-" + Guid.NewGuid().ToString("N")[..8];
        public nint Hwnd;

        public Xterm(int x, int y)
        {
            _p = Process.Start(new ProcessStartInfo("xterm", $"-T {Title} -geometry 60x20+{x}+{y}") { UseShellExecute = false })!;
            Assert.True(Until(() => (Hwnd = Find(Title)?.Hwnd ?? 0) != 0), "xterm never showed up");
        }

        public void Close() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } }
        public void Dispose() => Close();
    }

    static WindowInfo? Find(string title) => WindowScanner.TopLevelWindows().FirstOrDefault(w => w.Title == title);

    static void Tool(string args) => Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!.WaitForExit();

    static bool Until(Func<bool> done, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    static Form ShowForm(string text)
    {
        var f = new Form { Text = text, StartPosition = FormStartPosition.Manual, Location = new Point(40, 40), Size = new Size(200, 120) };
        f.Show();
        Until(() => Native.IsWindowVisible(f.Handle));
        return f;
    }

    [Fact]
    public void Scanner_ListsXterm_FindsItAgain_AndLeavesOwnFormsOut()
    {
        using var form = ShowForm("wp-own-form");
        using var xt = new Xterm(120, 90);
        var all = WindowScanner.TopLevelWindows();
        var w = all.Single(x => x.Title == xt.Title);
        Assert.Equal("XTerm", w.ClassName);
        Assert.Equal("xterm", w.ProcessName);
        Assert.Equal(120, w.Rect.Left);
        Assert.Equal(90, w.Rect.Top);
        Assert.True(w.Rect.Width > 100 && w.Rect.Height > 100);
        Assert.Equal(xt.Hwnd, Native.GetAncestor(xt.Hwnd, Native.GA_ROOT));
        Assert.DoesNotContain(all, x => x.ProcessId == Process.GetCurrentProcess().Id || x.Title == "wp-own-form");

        // The form's handle lies below its top-level window, which belongs to this process.
        var top = Native.GetAncestor(form.Handle, Native.GA_ROOT);
        Assert.NotEqual(0, top);
        Assert.Equal(Process.GetCurrentProcess().Id, WindowScanner.ProcessIdOf(top));

        var sig = WindowScanner.SignatureOf(xt.Hwnd);
        Assert.Equal(xt.Title, sig.Title);
        Assert.Equal(xt.Hwnd, WindowScanner.FindBestMatch(sig, all));
    }

    [Fact]
    public void MovingAndUnmappingXterm_ShowsInRectAndVisibility()
    {
        using var xt = new Xterm(100, 100);
        Tool($"windowmove {xt.Hwnd} 333 222");
        Native.RECT r = default;
        Assert.True(Until(() => Native.TryGetVisualRect(xt.Hwnd, out r) && r.Left == 333 && r.Top == 222), $"rect {r}");

        Tool($"windowunmap --sync {xt.Hwnd}");
        Assert.True(Native.IsWindow(xt.Hwnd));
        Assert.False(Native.IsWindowVisible(xt.Hwnd));
        Tool($"windowmap --sync {xt.Hwnd}");
        Assert.True(Native.IsWindowVisible(xt.Hwnd));

        xt.Close();
        Assert.True(Until(() => !Native.IsWindow(xt.Hwnd)));
    }

    [Fact]
    public void SetWindowPos_MovesForm_AndLocationFollows()
    {
        using var form = ShowForm("wp-move");
        Assert.True(Native.SetWindowPos(form.Handle, 0, 310, 260, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE));
        Assert.True(Until(() => form.Location == new Point(310, 260)), $"at {form.Location}");
        Assert.True(Native.GetWindowRect(form.Handle, out var r));
        Assert.Equal((310, 260), (r.Left, r.Top));
    }

    [Fact]
    public void WinEventHook_RaisesShowMoveAndDestroy_OnInstallingThread()
    {
        using var hook = new WinEventHook();
        var seen = new List<(uint type, nint hwnd)>();
        int me = Environment.CurrentManagedThreadId, other = 0;
        hook.Event += (t, h) => { lock (seen) seen.Add((t, h)); if (Environment.CurrentManagedThreadId != me) other++; };
        hook.Install();
        Assert.Equal(6, hook.InstalledCount);

        bool Got(uint type, nint h) { Native.GetForegroundWindow(); lock (seen) return seen.Contains((type, h)); }
        using var xt = new Xterm(150, 150);
        Assert.True(Until(() => Got(Native.EVENT_OBJECT_SHOW, xt.Hwnd)));
        Tool($"windowmove {xt.Hwnd} 260 180");
        Assert.True(Until(() => Got(Native.EVENT_OBJECT_LOCATIONCHANGE, xt.Hwnd)));
        xt.Close();
        Assert.True(Until(() => Got(Native.EVENT_OBJECT_DESTROY, xt.Hwnd)));
        Assert.Equal(0, other);
    }
}
