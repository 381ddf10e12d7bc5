using WindowPin.Interop;

namespace WindowPin.Services;

// Sekme bağlama: tarayıcıda not tek bir siteye bağlanabilir. Burada host çıkarma,
// normalize ve eşleştirme yapılır; host bulunamazsa tüm pencere davranışı korunur.
public static class BrowserTab
{
    // Sekmeleri destekleyen Chromium + Firefox ailesi (exe kısa adı, küçük harf).
    static readonly HashSet<string> Browsers = new(StringComparer.Ordinal)
    {
        "chrome", "msedge", "brave", "firefox", "vivaldi", "opera", "whale", "arc"
    };

    /// <summary>
    /// Matching uses the normalized short exe name from ExeName.Key against the lowercase set, with
    /// an ordinal comparison.
    /// </summary>
    public static bool IsBrowser(string exe)
        => !string.IsNullOrEmpty(exe) && Browsers.Contains(ExeName.Key(exe!));

    // UI Automation nesnesi tembel oluşturulur, tek örnek.
    static readonly System.Lazy<Uia.IUIAutomation?> _uia = new(Uia.TryCreate, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    static Uia.IUIAutomation? Automation() => _uia.Value;

    /// <summary>
    /// Returns null when automation is unavailable or no address-bar value yields a host; callers
    /// then fall back to the whole-window behavior.
    /// </summary>
    public static string? HostOf(nint hwnd)
    {
        var automation = Automation();
        if (automation == null) return null;
        try
        {
            if (automation.ElementFromHandle(hwnd, out var root) != 0 || root == null) return null;
            // Adres çubuğu: değer deseni olan Edit denetimleri aranır; değeri host'a çevrilebilen ilk sonuç döner.
            if (automation.CreatePropertyCondition(30003, 50004, out var editCond) == 0 && editCond != null &&
                automation.CreatePropertyCondition(30043, true, out var valueCond) == 0 && valueCond != null &&
                automation.CreateAndCondition(editCond, valueCond, out var editWithValue) == 0 && editWithValue != null &&
                root.FindAll(4 /*Descendants*/, editWithValue, out var edits) == 0 && edits != null &&
                edits.get_Length(out int count) == 0)
            {
                // Checks at most 8 matches to limit cross-process UI Automation calls on large
                // trees.
                int limit = Math.Min(count, 8);
                for (int i = 0; i < limit; i++)
                    if (edits.GetElement(i, out var e) == 0 && e != null && e.GetCurrentPropertyValue(30045, out var v) == 0 &&
                        HostFromAddressBar(v as string) is { } h) return h;
            }
        }
        catch { }
        return null;
    }

    // Adres çubuğu metninden host çıkarır; yalnız http/https kabul edilir.
    public static string HostFromAddressBar(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string text = value.Trim();
        // Text longer than 2048 characters is rejected outright.
        if (text.Length > 2048) return null;
        if (text.IndexOf(' ') >= 0) return null;                    // boşluk içeren metin adres değil, arama
        // A protocol-relative "//host/path" is reduced to "host/path" before the scheme check.
        if (text.StartsWith("//", StringComparison.Ordinal)) text = text.Substring(2);
        if (text.Length == 0) return null;

        string work = text;
        int colon = text.IndexOf(':');
        if (colon > 0)
        {
            string scheme = text.Substring(0, colon), rest = text.Substring(colon + 1);
            // "localhost:8080" looks like a scheme followed by digits, so a colon followed by
            // digits is read as a port, not a scheme. Any real scheme other than http or https,
            // such as file: or about:, yields no host.
            if (IsSchemeName(scheme) && !IsAllDigits(TakeWhileDigits(rest)))
            {
                if (!scheme.Equals("http", StringComparison.OrdinalIgnoreCase) && !scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return null;
            }
            else if (IsSchemeName(scheme) && IsAllDigits(TakeWhileDigits(rest)) && TakeWhileDigits(rest).Length > 0)
                work = "https://" + text; // "host:port" biçimi
        }
        if (!work.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !work.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            work = "https://" + work;                                         // şemasız "domain/path"
        if (!Uri.TryCreate(work, UriKind.Absolute, out var u)) return null;
        if (u.Scheme is not ("http" or "https")) return null;

        string h = u.Host;
        if (string.IsNullOrEmpty(h)) return null;
        // Single-label hosts other than localhost are rejected, since they are usually search
        // words.
        if (!h.Contains('.') && !h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return null;
        return Normalize(h);
    }

    static bool IsSchemeName(string s)
    {
        if (string.IsNullOrEmpty(s) || !char.IsLetter(s[0])) return false;
        foreach (var c in s) if (!char.IsLetterOrDigit(c) && c != '+' && c != '-' && c != '.') return false;
        return true;
    }
    static string TakeWhileDigits(string s) { int i = 0; while (i < s.Length && char.IsDigit(s[i])) i++; return s.Substring(0, i); }
    static bool IsAllDigits(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var c in s) if (!char.IsDigit(c)) return false;
        return true;
    }

    // Host'u standartlaştırır: küçük harf, sondaki '.' ve baştaki "www." atılır.
    public static string Normalize(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        string t = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (t.StartsWith("www.", StringComparison.Ordinal)) t = t.Substring(4);
        return t.Length == 0 ? null : t;
    }

    // Not host'u ile aktif sekmenin host'u eşleşiyor mu.
    public static bool Matches(string noteHost, string currentHost)
    {
        // An empty note host or an unreadable current host both count as a match, so a lookup
        // failure never hides a note.
        if (string.IsNullOrEmpty(noteHost)) return true;            // sitesiz not her yerde görünür
        if (string.IsNullOrEmpty(currentHost)) return true;         // host okunamadı: tüm pencere davranışı
        return string.Equals(noteHost, currentHost, StringComparison.OrdinalIgnoreCase);
    }
}
