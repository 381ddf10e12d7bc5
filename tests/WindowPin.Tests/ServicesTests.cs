/*
 * Unit checks for the services around notes. They cover parsing hosts from a browser address bar,
 * classifying links, suggesting a remote-session host from a window title, comparing version
 * strings, filtering the news feed, and reading a product's file version from a PE file. They also
 * cover note search, choosing an update download, and syncing shared notes between two stores
 * through one folder. The PE tests write small synthetic executables to the temp folder with the
 * two builders, and the news and team tests work on stores under TempHome. The class sits in the
 * xUnit "store" collection, so it does not run in parallel with other classes in that collection.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.Tests;

[Collection("store")]
public class ServicesTests
{
    [Fact]
    public void BrowserTab_HostFromAddressBarNormalizeMatches()
    {
        Assert.Equal("example.com", BrowserTab.HostFromAddressBar(" https://WWW.Example.com/path?q=1 "));
        Assert.Equal("github.com", BrowserTab.HostFromAddressBar("github.com/user/repo"));
        Assert.Equal("localhost", BrowserTab.HostFromAddressBar("localhost:8080/x")); // port, not a scheme
        Assert.Equal("cdn.example.org", BrowserTab.HostFromAddressBar("//cdn.example.org/a.js"));
        // Both a trailing root dot and the port are dropped.
        Assert.Equal("sub.example.com", BrowserTab.HostFromAddressBar("http://sub.example.com.:8443/"));
        // Non-web schemes, text with spaces, a single-label name, empty input, a bare "//" and an
        // address of over two thousand characters all give null.
        foreach (var no in new[] { "file:///c:/x", "about:blank", "chrome://settings", "search words", "intranet", "", "//", new string('a', 2045) + ".com" })
            Assert.Null(BrowserTab.HostFromAddressBar(no));

        Assert.Equal("foo.com", BrowserTab.Normalize(" WWW.Foo.COM. "));
        Assert.Null(BrowserTab.Normalize(" "));
        Assert.True(BrowserTab.Matches("", "a.com")); // note without a site shows everywhere
        Assert.True(BrowserTab.Matches("a.com", null)); // unreadable host keeps whole-window behaviour
        Assert.True(BrowserTab.Matches("A.com", "a.com"));
        Assert.False(BrowserTab.Matches("a.com", "b.com"));
        // Browser detection ignores case and the .exe suffix.
        Assert.True(BrowserTab.IsBrowser("Chrome.EXE"));
        Assert.False(BrowserTab.IsBrowser("notepad"));
    }

    [Theory]
    [InlineData("www.example.com/a", LinkKind.Web, "https://www.example.com/a")]
    [InlineData("<https://example.com/x?y=1>", LinkKind.Web, "https://example.com/x?y=1")]
    [InlineData("http://", LinkKind.None, null)]
    [InlineData("mailto:bob@example.com", LinkKind.Mail, "mailto:bob@example.com")]
    [InlineData("mailto:bob", LinkKind.None, null)]
    [InlineData("file:///tmp/a%20b.txt", LinkKind.Path, "/tmp/a b.txt")]
    [InlineData("c:/work/report.txt", LinkKind.Path, "c:/work/report.txt")]
    [InlineData(@"\\server\share\f.txt", LinkKind.Path, @"\\server\share\f.txt")]
    [InlineData(@"\\?\c:\x", LinkKind.None, null)]
    [InlineData("c:file", LinkKind.None, null)]
    [InlineData("bob@example.com", LinkKind.Mail, "mailto:bob@example.com")]
    [InlineData("bob@example.", LinkKind.None, null)]
    [InlineData("a@b@c.com", LinkKind.None, null)]
    [InlineData("  ", LinkKind.None, null)]
    public void NoteLinks_Classify(string link, LinkKind kind, string target)
    {
        Assert.Equal(kind, NoteLinks.Classify(link, out var t));
        Assert.Equal(target, t);
    }

    [Theory]
    [InlineData("Code.EXE", "main.py - proj [SSH: prod-db01] - Visual Studio Code", "prod-db01")]
    [InlineData("code", "main.py - proj - Visual Studio Code", null)]
    [InlineData("mstsc.exe", "build-srv.corp.local - Remote Desktop Connection", "build-srv.corp.local")]
    [InlineData("mstsc", "My Saved Connection - Remote Desktop Connection", null)]
    [InlineData("putty", "admin@web01: ~", "web01")]
    [InlineData("WindowsTerminal", "mybox: ~", null)] // may be a local shell: needs user@ or a dot
    [InlineData("WindowsTerminal", "deploy@api.example.com: ~/app", "api.example.com")]
    [InlineData("ssms", "PRODSQL01 - Microsoft SQL Server Management Studio", "PRODSQL01")]
    [InlineData("dbeaver", "db.prod.example.com - DBeaver", "db.prod.example.com")]
    [InlineData("dbeaver", "DBeaver 23.1 - prod.db.example.com", "prod.db.example.com")] // a version is no host
    [InlineData("datagrip", "query.sql - db.example.com - DataGrip", "db.example.com")] // nor is the open file
    [InlineData("putty", "root@MyPC: ~", null)] // the local machine
    [InlineData("putty", "PuTTY: x", null)] // the program itself
    [InlineData("notepad", "admin@web01", null)]
    public void SessionLabeler_Suggest(string exe, string title, string host)
    {
        // "MYPC" is passed as the local machine name, so "root@MyPC" matches it despite the case
        // difference and gives no suggestion.
        var s = SessionLabeler.Suggest(exe, title, "MYPC");
        if (host == null) { Assert.Null(s); return; }
        Assert.Equal(host, s.Text);
        // The suggested exe is ExeName.Key of the process name with ".exe" appended.
        Assert.Equal(ExeName.Key(exe) + ".exe", s.Exe);
        // The expected colour is computed from the upper-cased host, so a host gets the same
        // palette index whatever its case.
        Assert.Equal(SessionLabeler.ColorFor(host.ToUpperInvariant()), s.ColorIndex); // stable per host, any case
        Assert.InRange(s.ColorIndex, 0, WindowPin.UI.Theme.Palette.Length - 1);
    }

    [Fact]
    public void News_IsNewerComparesNumerically()
    {
        // Parts compare as numbers, so 1.10 is newer than 1.9, and a missing part counts as zero,
        // so 1.2 and 1.2.0 tie and neither is newer.
        Assert.True(NewsService.IsNewer("1.10", "1.9"));
        Assert.True(NewsService.IsNewer("1.2.1", "1.2"));
        Assert.False(NewsService.IsNewer("1.2", "1.2.0"));
        Assert.False(NewsService.IsNewer("1.0", "1.0.1"));
        // A non-numeric part does not make a version newer on its own, but "2.0.beta.1" is ahead
        // of "2.0" through its later numeric part.
        Assert.False(NewsService.IsNewer("2.0.beta", "2.0"));
        Assert.True(NewsService.IsNewer("2.0.beta.1", "2.0"));
    }

    [Fact]
    public void News_VisibleDropsDismissedEndedAndIdless_StrongestFirst()
    {
        using var home = new TempHome();
        var store = home.Store();
        store.Settings.ReceiveNews = false;
        store.Settings.CheckUpdates = false;
        store.Settings.DismissedNews.Add("gone");
        var now = DateTime.UtcNow;
        // The items cover each drop rule: a dismissed id, end times in the past in both UTC and
        // local time, an empty id and a null entry. The three remaining items differ in priority
        // and publish time.
        var feed = new NewsFeed
        {
            Items =
            {
                new NewsItem { Id = "gone", Priority = 9 },
                new NewsItem { Id = "ended", EndsAt = now.AddMinutes(-1), Priority = 9 },
                new NewsItem { Id = "endedLocal", EndsAt = DateTime.Now.AddMinutes(-1), Priority = 9 },
                new NewsItem { Id = "later", EndsAt = now.AddDays(1), Priority = 1, PublishedAt = now.AddDays(-2) },
                new NewsItem { Id = "top", Priority = 5 },
                new NewsItem { Id = "", Priority = 9 },
                new NewsItem { Id = "newer", Priority = 1, PublishedAt = now.AddDays(-1) },
                null,
            },
        };
        File.WriteAllText(Path.Combine(store.RootDir, "news.json"), JsonSerializer.Serialize(feed));
        using var news = new NewsService(store);
        news.Start();
        // Higher priority comes first, then the more recently published item: "top" at priority 5,
        // then "newer" at one day old before "later" at two days old.
        Assert.Equal(new[] { "top", "newer", "later" }, news.Visible().Select(i => i.Id));
    }

    /// <summary>
    /// Builds one version resource block: a 6-byte header whose first ushort is the block length,
    /// the VS_VERSION_INFO key, padding, the 52-byte fixed file info, then a ProductName key and
    /// value, padded to a 4-byte boundary.
    /// </summary>
    static byte[] VersionBlock(string product, int a, int b, int c, int d, ushort? lengthOverride = null)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new byte[6]);
        w.Write(Encoding.Unicode.GetBytes("VS_VERSION_INFO\0"));
        w.Write((ushort)0);
        w.Write(0xFEEF04BDu);
        w.Write(0x00010000u);
        w.Write((uint)((a << 16) | b));
        w.Write((uint)((c << 16) | d));
        // Signature, structure version and the two version words use 16 of the fixed info's 52
        // bytes; the rest stays zero.
        w.Write(new byte[52 - 16]);
        w.Write(Encoding.Unicode.GetBytes("ProductName\0"));
        w.Write((ushort)0);
        w.Write(Encoding.Unicode.GetBytes(product + "\0"));
        while (ms.Length % 4 != 0) w.Write((byte)0);
        var bytes = ms.ToArray();
        // The length goes into the first two bytes once the size is known; lengthOverride writes a
        // different value there instead.
        BitConverter.GetBytes(lengthOverride ?? (ushort)bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>
    /// Writes a minimal PE file with one section whose raw data is the given blocks laid end to
    /// end, and returns its temp path; the caller deletes the file.
    /// </summary>
    static string WritePe(string sectionName, params byte[][] blocks)
    {
        var rsrc = blocks.SelectMany(x => x).ToArray();
        var f = new byte[0x200 + rsrc.Length];
        f[0] = (byte)'M'; f[1] = (byte)'Z';
        // e_lfanew at 0x3C points to the PE signature at 0x80. The file header follows at 0x84,
        // which puts its section count at 0x86.
        BitConverter.GetBytes(0x80).CopyTo(f, 0x3C);
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(f, 0x80);
        BitConverter.GetBytes((ushort)1).CopyTo(f, 0x86); // one section, empty optional header
        // With a zero-size optional header, the section table starts right after the 20-byte file
        // header, at 0x98. The name is the first field, SizeOfRawData is at +16, and
        // PointerToRawData at +20 points at 0x200.
        Encoding.ASCII.GetBytes(sectionName).CopyTo(f, 0x98);
        BitConverter.GetBytes(rsrc.Length).CopyTo(f, 0x98 + 16);
        BitConverter.GetBytes(0x200).CopyTo(f, 0x98 + 20);
        rsrc.CopyTo(f, 0x200);
        var path = Path.Combine(Path.GetTempPath(), "wpin-pe-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, f);
        return path;
    }

    [Fact]
    public void PeVersion_HighestVersionOfMatchingProduct()
    {
        var pe = WritePe(".rsrc", VersionBlock("foo", 2, 5, 1, 0), VersionBlock("Bar", 9, 0, 0, 0),
            VersionBlock("Foo", 1, 2, 3, 4), VersionBlock("Foo", 7, 0, 0, 0, lengthOverride: 60));
        // The same kind of block placed in a section named .text is not found.
        var other = WritePe(".text", VersionBlock("Foo", 1, 0, 0, 0));
        var notPe = Path.GetTempFileName();
        File.WriteAllBytes(notPe, new byte[0x100]);
        try
        {
            Assert.Equal(new Version(2, 5, 1, 0), PeVersion.ReadFileVersion(pe, "FOO"));
            Assert.Equal(new Version(9, 0, 0, 0), PeVersion.ReadFileVersion(pe, "Bar"));
            Assert.Null(PeVersion.ReadFileVersion(pe, "Baz"));
            Assert.Null(PeVersion.ReadFileVersion(other, "Foo"));
            // A zero-filled file and a missing path both give null rather than throwing.
            Assert.Null(PeVersion.ReadFileVersion(notPe, "Foo"));
            Assert.Null(PeVersion.ReadFileVersion(notPe + ".missing", "Foo"));
        }
        finally { File.Delete(pe); File.Delete(other); File.Delete(notPe); }
    }

    [Fact]
    public void SearchMatches_TextItemsTagsAndTarget()
    {
        var n = new NoteModel
        {
            Text = "Buy milk",
            Items = { new ChecklistItem { Text = "call Bob" }, null },
            Tags = { "Finance" },
            Target = new TargetSignature { Title = "Budget.xlsx", ProcessName = "excel" },
        };
        // Queries are trimmed and case-folded. They can hit the text, a checklist item, part of a
        // tag, or the target's title or process name; the null item is skipped.
        foreach (var q in new[] { " MILK ", "bob", "fin", "budget", "EXCEL" })
            Assert.True(RpcApi.SearchMatches(n, q), q);
        Assert.False(RpcApi.SearchMatches(n, "zzz"));
        // Blank or null queries, a null note, and a note whose searchable fields are all null give
        // false without throwing.
        Assert.False(RpcApi.SearchMatches(n, "  "));
        Assert.False(RpcApi.SearchMatches(n, null));
        Assert.False(RpcApi.SearchMatches(null, "milk"));
        Assert.False(RpcApi.SearchMatches(new NoteModel { Text = null, Items = null, Tags = null, Target = null }, "x"));
    }

    [Fact]
    public void PickArtifact_NeedsUrlAndSha256Pair()
    {
        // 64 hex digits in mixed case make an accepted SHA-256 value.
        var sha = new string('a', 32) + new string('F', 32);
        Assert.True(UpdateInstaller.PickArtifact(new VersionInfo { Url = "https://x/y.zip", Sha256 = sha }, out var url, out var h));
        Assert.Equal(("https://x/y.zip", sha), (url, h));
        // Rejected here: 63 digits, a non-hex character, a blank URL and a null VersionInfo. Each
        // also leaves both outputs null.
        foreach (var v in new[]
        {
            new VersionInfo { Url = "https://x/y.zip", Sha256 = sha.Substring(1) },
            new VersionInfo { Url = "https://x/y.zip", Sha256 = "g" + sha.Substring(1) },
            new VersionInfo { Url = " ", Sha256 = sha },
            null,
        })
        {
            Assert.False(UpdateInstaller.PickArtifact(v, out url, out h));
            Assert.Equal(((string)null, (string)null), (url, h));
        }
    }

    [Fact]
    public void TeamSync_TwoStoresThroughOneFolder()
    {
        // team sharing sits behind the licence, and no key can pass here
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The key has a prefix, a base64url payload and a base64url signature part, but the
        // signature part is not a valid signature, so Verify must report the key invalid.
        var key = "WPT1." + B64("{\"org\":\"Acme\",\"seats\":5,\"exp\":\"2099-12-31\"}") + "." + B64("signature");
        Assert.False(License.Verify(key, out _).Valid);

        using var homeA = new TempHome();
        var a = homeA.Store();
        using var homeB = new TempHome();
        var b = homeB.Store();
        var folder = Path.Combine(homeA.Dir, "share");
        // Both stores point at the same folder. ClientId names each store's log file in the
        // windowpin-team subfolder, as the check on clientA.jsonl shows.
        a.Settings.TeamFolder = b.Settings.TeamFolder = folder;
        a.Settings.ClientId = "clientA";
        b.Settings.ClientId = "clientB";
        // s1 is shared and attached, with an UpdatedAt ten minutes back so that later edits are
        // clearly newer; p1 is private.
        var s1 = new NoteModel { Id = "s1", Text = "hello", Shared = true, Attached = true, UpdatedAt = DateTime.Now.AddMinutes(-10) };
        var p1 = new NoteModel { Id = "p1", Text = "private" };
        a.Notes.AddRange(new[] { s1, p1 });
        // as on the program's UI thread: the folder watcher's nudges come back through its message loop
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var ta = new TeamSync(a);
        using var tb = new TeamSync(b);

        ta.Start();
        // Starting B reads A's log. Only the shared note arrives, and it comes in unattached
        // because it has no target.
        tb.Start();
        Assert.True(File.Exists(Path.Combine(folder, "windowpin-team", "clientA.jsonl")));
        var bs1 = Assert.Single(b.Notes); // the unshared note stays home
        Assert.Equal(("s1", "hello", true, false), (bs1.Id, bs1.Text, bs1.Shared, bs1.Attached)); // no target: not attached

        bs1.Text = "edited by B";
        bs1.UpdatedAt = DateTime.Now;
        tb.Push(bs1);
        ta.PullAll();
        // Pulling updates A's existing object in place rather than replacing it.
        Assert.Same(s1, a.Notes[0]);
        Assert.Equal("edited by B", s1.Text);

        s1.Text = "newer in A";
        s1.UpdatedAt = DateTime.Now.AddMinutes(5);
        bs1.Text = "older from B";
        // B pushes again with its older UpdatedAt, while A holds a time five minutes ahead.
        tb.Push(bs1);
        ta.PullAll();
        Assert.Equal("newer in A", s1.Text); // last write wins

        s1.DeletedAt = DateTime.Now;
        ta.Push(s1);
        ta.Push(p1);
        tb.PullAll();
        // The deletion reaches B as a DeletedAt on its copy. The private p1 pushed just before
        // does not reach B, as the final id list confirms.
        Assert.NotNull(bs1.DeletedAt);
        // a third client's upsert older than that delete, read after it, leaves the note deleted
        var log = Path.Combine(folder, "windowpin-team");
        // The last line of A's log is read as the delete operation. The operation written for
        // client C gets a timestamp one less, so it is older than the delete even though it is
        // read after it.
        var delTs = JsonSerializer.Deserialize<TeamOp>(File.ReadLines(Path.Combine(log, "clientA.jsonl")).Last()).Ts;
        File.WriteAllText(Path.Combine(log, "clientC.jsonl"), JsonSerializer.Serialize(new TeamOp
            { Ts = delTs - 1, ClientId = "clientC", NoteId = "s1", Note = new NoteModel { Id = "s1", Text = "stale from C" } }) + "\n");
        tb.PullAll();
        // B's text stays as it was and the note stays deleted.
        Assert.Equal("older from B", bs1.Text);
        Assert.NotNull(bs1.DeletedAt);

        var s2 = new NoteModel { Id = "s2", Text = "v1", Shared = true, UpdatedAt = DateTime.Now.AddMinutes(-10) };
        a.Notes.Add(s2);
        ta.Push(s2);
        tb.PullAll();
        var bs2 = b.Notes.Single(n => n.Id == "s2");
        // Clearing Shared on B's copy makes B ignore the later v2 push.
        bs2.Shared = false; // B stops sharing it: later team edits are ignored
        s2.Text = "v2";
        s2.UpdatedAt = DateTime.Now;
        ta.Push(s2);
        tb.PullAll();
        Assert.Equal("v1", bs2.Text);

        tb.Stop();
        // Stop followed by Start reads all logs again. Notes are not duplicated, the delete still
        // holds, and s2 stays at v1 and unshared.
        tb.Start(); // replays every log from the start without applying anything twice
        Assert.Equal(new[] { "s1", "s2" }, b.Notes.Select(n => n.Id));
        Assert.NotNull(bs1.DeletedAt);
        Assert.Equal(("v1", false), (bs2.Text, bs2.Shared));
    }
}
