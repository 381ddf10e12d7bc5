using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using WindowPin.Models;
using WindowPin.Services;
using WindowPin.UI;

namespace WindowPin.Tests;

/// <summary>The services as the core window joins them: session labels, reminders, folder backups,
/// news and updates from stubs/api, and the team licence.</summary>
public class JoinedServicesTests
{
    [Fact]
    public void SuggestedSessionLabelIsOfferedAndAdded()
    {
        using var app = new TestApp();
        var core = app.Join();
        app.Xterm("admin@db1.example.com", "putty");
        Button? add = null;
        Assert.True(TestApp.Pump(() => (add = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Cast<Control>())
            .SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().FirstOrDefault(b => b.Text == Loc.T("sess.add"))) != null));
        add!.PerformClick();
        var label = core.Notes.Single(f => f.Model.IsLabel);
        Assert.Equal("db1.example.com", label.Model.Text);
        Assert.NotEqual(nint.Zero, label.TargetHwnd);
    }

    [Fact]
    public void DueRemindersFireAndRepeatingOnesMoveOn()
    {
        var past = DateTime.Now.AddMinutes(-5);
        using var app = new TestApp("", "[{\"Id\":\"r1r1r1r1\",\"Text\":\"daily\",\"ReminderAt\":\"" + past.ToString("s")
            + "\",\"ReminderRepeat\":\"daily\"},{\"Id\":\"r2r2r2r2\",\"Text\":\"once\",\"Hidden\":true,\"ReminderAt\":\"" + past.ToString("s") + "\"}]");
        var core = app.Join();
        core.FireDueReminders(DateTime.Now);
        var daily = core.Store.Notes[0];
        var once = core.Store.Notes[1];
        Assert.Equal(past.AddDays(1).ToString("s"), daily.ReminderAt?.ToString("s"));
        Assert.Null(once.ReminderAt);
        Assert.False(once.Hidden);
        Assert.True(core.Notes.Single(f => f.Model == once).Visible);
        Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), AppCore.NextReminder(new DateTime(2026, 12, 11, 9, 0, 0), "weekdays", new DateTime(2026, 12, 12)));
    }

    [Fact]
    public void FolderBackupIsWrittenWhenDue()
    {
        var folder = Path.Combine(Path.GetTempPath(), "wp-backups-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        using var app = new TestApp(",\"BackupFolder\":\"" + folder + "\"", "[{\"Id\":\"b1b1b1b1\",\"Text\":\"keep me\"}]");
        var core = app.Join();
        var file = Directory.GetFiles(folder, NoteStore.FolderBackupPrefix + "*").Single();
        Assert.Contains("keep me", File.ReadAllText(file));
        Assert.NotEqual(DateTime.MinValue, core.Store.Settings.LastBackupUtc);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void NewsAndANewerVersionComeFromTheServiceAndTheDownloadStopsAtTheSignature()
    {
        var data = Path.Combine(Path.GetTempPath(), "wp-api-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "files"));
        File.WriteAllText(Path.Combine(data, "feed.json"), "{\"Items\":[{\"Id\":\"n1\",\"Title\":\"Hello\",\"Body\":\"news\",\"Toast\":true}]}");
        File.WriteAllText(Path.Combine(data, "version.json"), "{\"Latest\":\"9.9.9\",\"Filename\":\"WindowPin.exe\"}");
        File.WriteAllBytes(Path.Combine(data, "files", "WindowPin.exe"), File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "WindowPin.exe")));
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(TestApp.Root, "stubs", "api", "server.py")}\" --port {port} --data \"{data}\"") { UseShellExecute = false })!;
        try
        {
            Assert.True(TestApp.Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } }), "server");
            using var app = new TestApp($",\"ApiBase\":\"http://127.0.0.1:{port}\",\"ReceiveNews\":true,\"CheckUpdates\":true");
            var core = app.Join();
            Assert.True(TestApp.Pump(() => { _ = core.News.RefreshAsync(); return core.News.Visible().Any(i => i.Id == "n1"); }), "feed");
            // The toast has no date: it pops up once, not again on the next feed updates.
            int Toasts() => Application.OpenForms.Cast<Form>().Count(f => f.Controls.OfType<Label>().Any(l => l.Text == "Hello\nnews"));
            Assert.True(TestApp.Pump(() => Toasts() == 1), "toast");
            TestApp.Pump(() => { _ = core.News.RefreshAsync(); return false; }, 1500);
            Assert.Equal(1, Toasts());
            Assert.True(TestApp.Pump(() => File.Exists(Path.Combine(data, "events.jsonl"))), "events");
            var check = core.News.CheckVersionAsync(true);
            Assert.True(TestApp.Pump(() => check.IsCompleted && Application.OpenForms.OfType<UpdateForm>().Any()), "update " + check.IsCompleted + core.News.Latest?.Latest);

            var stages = new List<UpdateStage>();
            var inst = new UpdateInstaller(core.Store);
            var run = inst.DownloadAndApplyAsync(core.News.Latest!, new Progress<int>(), stages.Add);
            Assert.True(TestApp.Pump(() => run.IsCompleted, 30000));
            Assert.False(run.Result);
            Assert.Contains(UpdateStage.Verifying, stages);
            Assert.NotEqual(Loc.T("upd.errChecksum"), inst.LastError);
            Assert.DoesNotContain(UpdateStage.Replacing, stages);
        }
        finally
        {
            server.Kill();
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void TeamLicenceIsRefusedWithItsReasonAndSyncDoesNotStart()
    {
        var team = Path.Combine(Path.GetTempPath(), "wp-team-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(team);
        const string key = "WPT1.eyJvcmciOiJBY21lIiwic2VhdHMiOjUsImV4cCI6IjIwOTktMDEtMDEifQ.c2ln";
        using var app = new TestApp(",\"TeamLicense\":\"" + key + "\",\"TeamFolder\":\"" + team + "\"");
        var core = app.Join();
        Assert.False(License.Verify(key, out var reason)?.Valid ?? false);
        Assert.Equal("no_public_key", reason);
        Assert.False(core.TeamRunning);
        Assert.Empty(Directory.GetFileSystemEntries(team));
        Directory.Delete(team, true);
    }
}
