/*
 * Enforces one running instance: a second launch hands its parsed command to the first through
 * CommandBus or shows a notice. The first instance sets up DPI, visual styles and error logging,
 * loads NoteStore and the UI language, and may ask for a language on first run. It then runs
 * AppCore and flushes the store on session end and on exit.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WindowPin.Interop;
using WindowPin.Services;
using WindowPin.UI;

namespace WindowPin;

internal static class Program
{
    private static NoteStore _store;

    [STAThread]
    private static void Main(string[] args)
    {
        // Parsed before the instance check so a second launch can forward it; 0 means no command.
        int startupCmd = CommandBus.Parse(args);

        const string mutexName = @"Local\WindowPin.SingleInstance.9f2a";
        using Mutex mutex = new Mutex(true, mutexName, out bool firstInstance);
        // If either check fails, this process is treated as a later instance.
        firstInstance &= MonoCompat.ClaimInstance(mutexName);
        if (!firstInstance)
        {
            // Exits silently only when a command exists and Send reports success; otherwise the
            // notice is shown.
            if (startupCmd != 0 && CommandBus.Send(startupCmd)) return;
            // The store is never loaded on this path, so Loc starts with an empty language.
            Loc.Init("");
            MessageBox.Show(Loc.T("err.singleInstance"), "WindowPin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); } catch { }   // 고DPI 선명하게
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (s, e) => Log("ThreadException", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("Unhandled", e.ExceptionObject as Exception);

        _store = new NoteStore();
        bool firstRun = _store.IsFirstRun;
        _store.Load();
        Loc.Init(_store.Settings.Language);

        // 첫 실행: 설치 과정의 언어 안내를 실행 파일에서 한 번 더 보여준다.
        if (firstRun && string.IsNullOrEmpty(_store.Settings.Language))
        {
            try
            {
                using var pick = new LanguageForm(Loc.Lang);
                pick.ShowDialog();
                var chosen = pick.Chosen;
                // If the choice is missing or unsupported, the language setting stays empty and
                // nothing is saved.
                if (Loc.IsSupported(chosen)) { _store.Settings.Language = chosen; Loc.Init(chosen); _store.SaveSettings(); }
            }
            catch (Exception ex) { Log("LanguagePicker", ex); }
        }

        var core = new AppCore(_store);
        if (startupCmd != 0) core.QueueCommand(startupCmd);
        // 세션 종료/로그오프 시 지연 저장됐던 메모를 보존해 데이터 유실을 막는다.
        SystemEvents.SessionEnding += (s, e) => { try { _store.FlushNow(); } catch { } };
        Application.ApplicationExit += (s, e) => { try { _store.FlushNow(); } catch { } };
        Application.Run(core);
    }

    /// <summary>
    /// Writes to the store's folder, or to AppData\WindowPin if the store does not exist yet. Every
    /// failure is swallowed because this runs inside exception handlers.
    /// </summary>
    private static void Log(string tag, Exception ex)
    {
        try
        {
            var dir = _store?.RootDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowPin");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {tag}\r\n{ex}\r\n\r\n", new UTF8Encoding(true));
        }
        catch { }
    }
}
