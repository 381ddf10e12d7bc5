namespace WindowPin.UI;

/// <summary>What the news and update display share.</summary>
public static class NewsStyle
{
    /// <summary>Opens an http(s) address in the default browser; anything else is ignored.</summary>
    public static bool Open(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return false;
        try { MonoCompat.ShellOpen(u.AbsoluteUri); return true; }
        catch { return false; }
    }
}
