using System.Text.RegularExpressions;
using WindowPin.Services;

namespace WindowPin.Tests;

public class LocLicenseTests
{
    static string SrcDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "src", "WindowPin.csproj"))) return Path.Combine(d.FullName, "src");
        throw new DirectoryNotFoundException("src/WindowPin.csproj above " + AppContext.BaseDirectory);
    }

    static string[] Placeholders(string s) =>
        Regex.Matches(s, @"\{(\d+)[^}]*\}").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(x => x).ToArray();

    [Fact]
    public void EveryKeyTheCodeUsesHasTextInEveryLanguage()
    {
        var keys = Directory.GetFiles(SrcDir(), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Loc\.T\(""([^""]+)""").Cast<Match>())
            .Select(m => m.Groups[1].Value)
            .Concat(Enumerable.Range(0, WindowPin.UI.Theme.Palette.Length).Select(i => $"color.{i}"))  // PaletteName
            .Distinct().ToList();
        Assert.True(keys.Count > 100, "found only " + keys.Count + " keys");

        var problems = new List<string>();
        foreach (var key in keys)
        {
            var en = Loc.Lookup("en", key);
            foreach (var lang in Loc.Languages.Select(l => l.Code))
            {
                var text = Loc.Lookup(lang, key);
                if (string.IsNullOrWhiteSpace(text)) { problems.Add($"{lang}: {key} missing"); continue; }
                if (en != null && !Placeholders(text).SequenceEqual(Placeholders(en)))
                    problems.Add($"{lang}: {key} placeholders differ from en");
                try { string.Format(text, "a", "b", "c"); }
                catch (FormatException) { problems.Add($"{lang}: {key} is not a valid format string"); }
            }
        }
        Assert.True(problems.Count == 0, string.Join("\n", problems));
    }

    [Theory]
    [InlineData("", "format")]
    [InlineData("garbage", "format")]
    [InlineData("WPT1.e30", "format")]                        // two parts
    [InlineData("WPT2.e30.c2ln", "format")]                   // other prefix
    [InlineData("WPT1.!!!.c2ln", "format")]                   // not base64url
    [InlineData("WPT1.bm90IGpzb24.c2ln", "payload")]          // "not json"
    [InlineData("WPT1.e30.c2ln", "payload")]                  // {} has no org/seats/exp
    [InlineData("WPT1.eyJvcmciOiJBY21lIiwic2VhdHMiOjUsImV4cCI6IjIwOTktMDEtMDEifQ.c2lnbmF0dXJl", "no_public_key")]
    [InlineData("WPT1.eyJvcmciOiJBY21lIiwic2VhdHMiOjUsImV4cCI6IjIwMDAtMDEtMDEifQ.c2lnbmF0dXJl", "no_public_key")] // expired, but unchecked
    public void LicenseKeysStopAtTheFirstFailingCheck(string key, string reason)
    {
        var info = License.Verify(key, out var why);
        Assert.Equal(reason, why);
        Assert.False(info?.Valid ?? false);
    }
}
