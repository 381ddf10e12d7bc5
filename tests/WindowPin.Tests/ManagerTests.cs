using System.IO;
using System.Text.Json;
using WindowPin.Models;
using WindowPin.Services;
using WindowPin.UI;

namespace WindowPin.Tests;

/// <summary>The manager's export, import and rule list, and the finder, on a real store and core.</summary>
public class ManagerTests
{
    static List<NoteModel> SavedNotes(AppCore core) =>
        JsonSerializer.Deserialize<List<NoteModel>>(File.ReadAllText(core.Store.NotesPath));

    static string Notes(params NoteModel[] notes) => JsonSerializer.Serialize(notes);

    [Fact]
    public void ExportTwoNotes_ImportIntoEmptyStore_InEachMode()
    {
        string file = Path.Combine(Path.GetTempPath(), "wpin-bundle-" + Guid.NewGuid().ToString("N") + ".json");
        var alpha = new NoteModel { Text = "alpha", Tags = { "work" } };
        var beta = new NoteModel { Kind = "label", Text = "beta" };
        using (var app = new TestApp(",\"SortBy\":\"text\"", Notes(alpha, beta, new NoteModel { Text = "trashed", DeletedAt = DateTime.Now })))
        {
            using var mgr = new ManagerForm(app.Join());
            Assert.Equal(2, mgr.Export(file, withSettings: true));
        }
        try
        {
            foreach (Transfer.Mode mode in Enum.GetValues(typeof(Transfer.Mode)))
            {
                using var app = new TestApp();
                var core = app.Join();
                using var mgr = new ManagerForm(core);
                bool withSettings = mode == Transfer.Mode.AddMissing;

                var res = mgr.Import(Transfer.Read(file, out var error), mode, withSettings);
                Assert.True(res.Ok, error + res.Error);
                Assert.Equal((2, 0, 0), (res.Added, res.Updated, res.Skipped));
                var saved = SavedNotes(core);
                Assert.Equal(new[] { "alpha", "beta" }, saved.Select(n => n.Text).OrderBy(t => t));
                Assert.Equal(mode != Transfer.Mode.DuplicateAll, saved.Any(n => n.Id == alpha.Id) && saved.Any(n => n.Id == beta.Id));
                Assert.Equal(new[] { "work" }, saved.Single(n => n.Text == "alpha").Tags);
                Assert.Equal(2, mgr.NoteList.Items.Count);
                Assert.Equal(2, core.Notes.Count(f => !f.IsDisposed));   // imported notes open
                Assert.Equal(withSettings, res.SettingsApplied);
                Assert.Equal(withSettings ? "text" : "updated", JsonDocument.Parse(File.ReadAllText(core.Store.SettingsPath))
                             .RootElement.GetProperty("SortBy").GetString());

                // The same file again: only DuplicateAll adds; the others find both notes there.
                var again = mgr.Import(Transfer.Read(file, out _), mode, false);
                Assert.Equal(mode == Transfer.Mode.DuplicateAll ? (2, 0, 0) : (0, 0, 2), (again.Added, again.Updated, again.Skipped));
                Assert.Equal(mode == Transfer.Mode.DuplicateAll ? 4 : 2, SavedNotes(core).Count);
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Finder_FindsANoteByTagAndByItsWindowTitle()
    {
        var bank = new NoteModel
        {
            Text = "call the bank", Tags = { "finance" }, Attached = true,
            Target = new TargetSignature { ProcessName = "xterm", ClassName = "XTerm", Title = "admin@db1.example.com: ~" },
        };
        using var app = new TestApp("", Notes(bank, new NoteModel { Text = "groceries", Tags = { "home" } }));
        using var finder = new FinderForm(app.Join());

        foreach (var q in new[] { "finance", "DB1.example" })
        {
            finder.Query.Text = q;
            Assert.Equal(bank.Id, ((NoteModel)Assert.Single(finder.Hits.Items.Cast<ListViewItem>()).Tag).Id);
        }
        finder.Query.Text = "nothing like it";
        Assert.Empty(finder.Hits.Items);
    }

    [Fact]
    public void RuleAddedAndDeletedFromTheList_ReachesSettingsJson()
    {
        using var app = new TestApp();
        var core = app.Join();
        using var mgr = new ManagerForm(core);
        string Saved() => File.ReadAllText(core.Store.SettingsPath);

        var rule = new AttachRule { Match = { Exe = "xterm", TitleContains = "db1" }, Action = { Text = "PROD" } };
        mgr.AddRule(rule);
        Assert.Same(rule, Assert.Single(mgr.RuleList.Items.Cast<ListViewItem>()).Tag);
        Assert.Contains(rule.Id, Saved());

        mgr.Show();   // the check box reports through the list's handle
        mgr.RuleList.Items[0].Checked = false;
        Assert.False(core.Rules.Rules.Single().Enabled);
        Assert.Contains("\"Enabled\": false", Saved());

        mgr.DeleteRule((AttachRule)mgr.RuleList.Items[0].Tag);
        Assert.Empty(mgr.RuleList.Items);
        Assert.DoesNotContain(rule.Id, Saved());
    }

    [Fact]
    public void DoubleClickOnARule_OpensTheEditorAndLeavesEnabledAsItWas()
    {
        using var app = new TestApp();
        var core = app.Join();
        using var mgr = new ManagerForm(core);
        var rule = new AttachRule { Match = { Exe = "xterm" }, Action = { Text = "PROD" } };
        mgr.AddRule(rule);
        mgr.Show();
        ((TabControl)mgr.RuleList.Parent.Parent).SelectedTab = (TabPage)mgr.RuleList.Parent;
        TestApp.Pump(() => false, 300);

        bool edited = false;   // the editor is modal: a timer closes it from inside its loop
        using var close = new System.Windows.Forms.Timer { Interval = 100 };
        close.Tick += (_, _) => { foreach (var f in Application.OpenForms.OfType<RuleEditForm>().ToList()) { edited = true; f.Close(); } };
        close.Start();
        var b = mgr.RuleList.Items[0].Bounds;
        var p = mgr.RuleList.PointToScreen(new Point(b.X + b.Width / 2, b.Y + b.Height / 2));
        TestApp.Sh($"xdotool mousemove {p.X} {p.Y} click --repeat 2 --delay 60 1");
        Assert.True(TestApp.Pump(() => edited), "editor not opened");
        TestApp.Pump(() => false, 300);
        Assert.True(rule.Enabled);
        Assert.True(mgr.RuleList.Items[0].Checked);
    }
}
