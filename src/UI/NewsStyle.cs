using System.Diagnostics;

namespace WindowPin.UI;

/// <summary>What the news and update display share.</summary>
public static class NewsStyle
{
    /// <summary>Opens an http(s) address in the default browser (xdg-open under Mono); anything else is ignored.</summary>
    public static bool Open(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return false;
        try { using var p = Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); return true; }
        catch { return false; }
    }
}
