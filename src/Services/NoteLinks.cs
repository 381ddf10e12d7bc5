using System.Diagnostics;

namespace WindowPin.Services;

/// <summary>
/// Note-body link classifier + launcher.
/// </summary>
public static class NoteLinks
{
    /// <summary>Classifies one whitespace-delimited note link and returns the target to launch.</summary>
    public static LinkKind Classify(string? link, out string? target)
    {
        target = null;
        string s = (link ?? "").Trim().Trim('<', '>', '"', '\'');
        if (s.Length == 0 || s.Length > 2048) return LinkKind.None; // empty or overlong text is not a link
        if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) s = "https://" + s; // bare www. is web, not a local path
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(s, UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(u.Host)) { target = u.AbsoluteUri; return LinkKind.Web; }
            return LinkKind.None; // malformed web link such as a bare "http://"
        }
        if (s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // Needs at least one character after "mailto:" and an @ somewhere.
            if (s.Length <= 7 || s.IndexOf('@') < 0) return LinkKind.None; // bare "mailto:" is not actionable
            target = s;
            return LinkKind.Mail;
        }
        if (s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) // local file:// link
        {
            // The decoded LocalPath is launched, not the URI text, so escapes such as %20 become
            // spaces.
            if (Uri.TryCreate(s, UriKind.Absolute, out var f) && f.IsFile && !string.IsNullOrEmpty(f.LocalPath)) { target = f.LocalPath; return LinkKind.Path; }
            return LinkKind.None;
        }
        if (IsLocalPath(s)) { target = s; return LinkKind.Path; }
        // A bare address needs exactly one @ not at the start, no space, slash or colon, a dot at
        // least one character after the @, and no trailing dot.
        int at = s.IndexOf('@');
        if (at > 0 && at == s.LastIndexOf('@') && s.IndexOf(' ') < 0 && s.IndexOf('/') < 0 && s.IndexOf(':') < 0
            && s.IndexOf('.', at) > at + 1 && !s.EndsWith(".", StringComparison.Ordinal)) { target = "mailto:" + s; return LinkKind.Mail; }
        return LinkKind.None;
    }

    /// <summary>Drive-letter or UNC path. Accepts both separators, so `c:/work/report.txt` is a path as well.</summary>
    public static bool IsLocalPath(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Drive form needs a separator after the colon, so "c:file" or "ab:x" is not treated as a
        // path.
        if (s.Length >= 3 && IsAsciiLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/')) return true;
        // UNC needs a name after the leading \\; \\\, \\? and \\. prefixes are excluded.
        return s.Length > 2 && s.StartsWith(@"\\", StringComparison.Ordinal) && s[2] != '\\' && s[2] != '?' && s[2] != '.';
    }

    private static bool IsAsciiLetter(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

    /// <summary>Opens a classified link; returns false when nothing was opened.</summary>
    public static bool Open(string? link)
    {
        var kind = Classify(link, out var target);
        try
        {
            switch (kind)
            {
                case LinkKind.Web:
                case LinkKind.Mail:
                    MonoCompat.ShellOpen(target!);
                    return true;
                case LinkKind.Path:
                    var path = target!;
                    // drop trailing sentence punctuation when the path does not exist as written
                    if (!File.Exists(path) && !Directory.Exists(path)) path = path.TrimEnd('.', ',', ';', ':', ')', ']');
                    if (Directory.Exists(path))
                    {
                        // Folders open in Explorer; files are only selected in their folder
                        // through /select, never executed.
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                        return true;
                    }
                    if (File.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                        return true;
                    }
                    return false;
            }
        }
        catch { }
        return false;
    }
}
