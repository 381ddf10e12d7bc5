using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WindowPin.Services;

/// <summary>建议的会话标签。</summary>
public sealed class LabelSuggestion
{
    public int ColorIndex { get; init; }
    public string Text { get; init; } = "";
    public string Exe { get; init; } = "";
}

/// <summary>
/// 从终端/RDP/编辑器/数据库窗口标题推导「会话标签」。
/// 标题里的本机计算机名与进程名本身不作为标签。
/// </summary>
public static class SessionLabeler
{
    private const int MaxHostLength = 40;

    private static readonly string[] RdpExes = { "mstsc", "msrdc", "rdcman" };
    private static readonly string[] TerminalExes =
    {
        "windowsterminal", "putty", "kitty", "mobaxterm", "mintty", "xshell", "securecrt", "termius",
    };
    private static readonly string[] DbExes =
    {
        "ssms", "datagrip64", "datagrip", "dbeaver", "heidisql", "pgadmin4", "navicat",
    };

    private static readonly Regex UserAtHost = new(
        @"(?<![A-Za-z0-9._-])(?:(?<user>[A-Za-z0-9._-]{1,32})@)?(?<host>(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,30}[A-Za-z0-9])?)(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,30}[A-Za-z0-9])?)*)(?![A-Za-z0-9._-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VsCodeRemote = new(
        @"\[(?:SSH|WSL|Dev\s*Container|Container)\s*:\s*(?<host>[^\]]{1,40})\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // 这些终端可能承载本机 shell：标题里的主机名需要远端证据（user@ 或点号）。
    private static readonly string[] LocalShellTerminals = { "windowsterminal", "mintty" };

    // ---------- suggestion model ----------

    /// <param name="exe">Process name with or without extension, e.g. <c>code.exe</c>.</param>
    /// <param name="title">Window title.</param>
    public static LabelSuggestion? Suggest(string exe, string title) => Suggest(exe, title, LocalMachineName());

    /// <param name="exe">Process name with or without extension, e.g. <c>code.exe</c>.</param>
    /// <param name="title">Window title.</param>
    /// <param name="localMachine">本机计算机名。标题里的本机主机名一律不出提示（任何 exe）。</param>
    public static LabelSuggestion? Suggest(string exe, string title, string? localMachine)
    {
        if (string.IsNullOrWhiteSpace(exe) || string.IsNullOrWhiteSpace(title)) return null;

        var key = ExeName.Key(exe);
        string? host = null;

        // VS Code and its forks show the remote endpoint as `[SSH: host]`, `[WSL: distro]` etc.
        if (key is "code" or "code - insiders" or "cursor" or "windsurf")
        {
            var m = VsCodeRemote.Match(title);
            if (!m.Success) return null;
            host = m.Groups["host"].Value.Trim();
        }
        else if (Contains(RdpExes, key))
            host = FirstSegment(title);
        else if (Contains(TerminalExes, key))
            host = FromTerminalTitle(title, Contains(LocalShellTerminals, key));
        else if (Contains(DbExes, key))
            host = FromDbTitle(title);
        else
            return null;

        host = Clean(host);
        if (!Plausible(host)) return null;

        // The process name itself is never a host.
        if (string.Equals(host, key, StringComparison.OrdinalIgnoreCase)) return null;

        // The local machine name is never shown as a session label.
        if (!string.IsNullOrEmpty(localMachine) &&
            string.Equals(host, localMachine, StringComparison.OrdinalIgnoreCase)) return null;

        return new LabelSuggestion { Text = host, Exe = key + ".exe", ColorIndex = ColorFor(host) };
    }

    /// <summary>Convenience overload when chasing a window handle.</summary>
    /// <param name="hwnd">Window handle.</param>
    public static LabelSuggestion? Suggest(nint hwnd)
    {
        try { return Suggest(WindowScanner.ProcessNameOf(hwnd), Interop.Native.GetWindowTitle(hwnd)); }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached) Debugger.Break();
#endif
            return null;
        }
    }

    private static bool Contains(string[] set, string key)
    {
        foreach (var s in set)
            if (s == key) return true;
        return false;
    }

    // Drop trailing product name: "prod-api.example.com - Windows Terminal – ..." → "prod-api.example.com".
    private static string FirstSegment(string title)
    {
        var sep = title.IndexOf(" - ", StringComparison.Ordinal);
        if (sep < 0) sep = title.IndexOf(" – ", StringComparison.Ordinal);
        return sep > 0 ? title[..sep] : title;
    }

    /// <summary>本机计算机名。</summary>
    private static string LocalMachineName()
    {
        try { return Environment.MachineName ?? ""; }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached) Debugger.Break();
#endif
            return "";
        }
    }

    private static string? FromTerminalTitle(string title, bool needRemoteEvidence)
    {
        var sep = title.IndexOf(':');
        var head = sep > 0 ? title[..sep] : title;
        var m = UserAtHost.Match(head);
        if (m.Success)
        {
            var host = m.Groups["host"].Value;
            // 不带 user@、也不带点号的主机名需要远端证据
            if (needRemoteEvidence && !m.Groups["user"].Success && host.IndexOf('.') < 0)
                return null;
            if (!string.IsNullOrEmpty(host)) return host;
            return null;
        }
        return null;
    }

    private static string? FromDbTitle(string title)
    {
        // A dotted host anywhere in the title wins, the last one, as an open script's file name
        // comes before it; a version ("23.1") is no host. Otherwise the first segment.
        string? host = null;
        foreach (Match m in UserAtHost.Matches(title))
            if (m.Groups["host"].Value is var h && h.Contains('.') && char.IsLetter(h[h.LastIndexOf('.') + 1])) host = h;
        return host ?? FirstSegment(title);
    }

    private static string? Clean(string? s)
    {
        if (s == null) return null;
        s = s.Trim().Trim('-', '–', '—', ':', '·', '|').Trim();
        while (s.Length > 0 && (s[0] == '*' || s[0] == '•' || s[0] == '●'))
            s = s[1..].Trim();
        return s;
    }

    private static bool Plausible(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Long titles never describe a single host.
        if (host.Length < 2 || host.Length > MaxHostLength) return false;
        // Real machine/host names never carry spaces.
        if (host.Contains(' ')) return false;
        if (host.Contains('\\') || host.Contains('/')) return false;
        var hasWord = false;
        foreach (var c in host)
        {
            if (char.IsLetterOrDigit(c)) hasWord = true;
            else if (c != '.' && c != '-' && c != '_') return false;
        }
        return hasWord;
    }

    /// <summary>
    /// Deterministic, stable color for a given host so the same server always gets the same color:
    /// FNV-1a over the lower-cased host, modulo the palette size.
    /// </summary>
    public static int ColorFor(string host)
    {
        var len = WindowPin.UI.Theme.Palette.Length;
        if (len <= 0) return 0;
        if (string.IsNullOrEmpty(host)) return 0;

        unchecked
        {
            uint hash = 2166136261u;
            foreach (var c in host.ToLowerInvariant())
            {
                hash ^= c;
                hash *= 16777619u; // FNV-1a prime
            }
            // % Palette.Length, not & (Length-1): works for 16 or any future size
            return (int)(hash % (uint)len);
        }
    }
}
