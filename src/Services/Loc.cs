using System.Globalization;
using System.Text.Json;

namespace WindowPin.Services;

/// <summary>One language the program ships strings for.</summary>
public sealed class LangInfo
{
    public string Code { get; }
    public string Native { get; }
    public string English { get; }
    public LangInfo(string code, string native, string english) { Code = code; Native = native; English = english; }
}

/// <summary>
/// UI strings. Tables are flat JSON files (Resources/strings.&lt;code&gt;.json) embedded in the exe;
/// a key missing from the current language falls back to English, then to the key itself.
/// </summary>
public static class Loc
{
    public static readonly LangInfo[] Languages =
    {
        new("en", "English", "English"),
        new("ko", "한국어", "Korean"),
    };

    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        Languages.ToDictionary(l => l.Code, l => Load(l.Code));

    public static string Lang { get; private set; } = "en";

    public static bool IsSupported(string code) => code != null && Languages.Any(l => l.Code == code);

    /// <summary>An empty code picks the system's UI language when shipped, else English.</summary>
    public static void Init(string lang)
    {
        lang = (lang ?? "").Trim().ToLowerInvariant();
        if (lang.Length == 0) lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Lang = IsSupported(lang) ? lang : "en";
    }

    public static string T(string key, params object[] args)
    {
        string s = Lookup(Lang, key) ?? Lookup("en", key) ?? key;
        if (args == null || args.Length == 0) return s;
        try { return string.Format(s, args); }
        catch (FormatException) { return s; }
    }

    /// <summary>The text of one key in one language, or null.</summary>
    internal static string Lookup(string lang, string key) =>
        key != null && Tables.TryGetValue(lang ?? "", out var t) && t.TryGetValue(key, out var s) ? s : null;

    private static Dictionary<string, string> Load(string code)
    {
        try
        {
            using var st = typeof(Loc).Assembly.GetManifestResourceStream($"WindowPin.Resources.strings.{code}.json");
            if (st == null) return new();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(st) ?? new();
        }
        catch { return new(); }
    }
}
