using System;
using System.Diagnostics;
using System.IO;

namespace WindowPin.Services;

/// <summary>
/// Shell 右键菜单。
///
/// <c>DesktopBackground\Shell</c> 只匹配直接在「桌面」上的右键；资源管理器里文件夹窗口的空白处
/// 命中的是 <c>Directory\Background\shell</c>。本类同时注册两条根路径，子菜单相同。
///
/// 安装 / 卸载只处理本项目自己的 key，不触碰任何用户数据。
/// </summary>
public static class ShellMenu
{
    private static readonly string[] Roots =
    {
        @"Software\Classes\DesktopBackground\Shell\WindowPin",
        @"Software\Classes\Directory\Background\shell\WindowPin",
    };

    private const string Marker = "WindowPin";

    /// <summary>True when every root key exists.</summary>
    public static bool IsInstalled()
    {
        try
        {
            // Every root must still exist — otherwise if one registry key gets cleaned out we show
            // as installed and the menu never appears, with no step the user could take.
            foreach (var p in Roots)
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(p))
            {
                if (k == null) return false;
            }
            return true;
        }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached)
                Debugger.Break();
#endif
            return false;
        }
    }

    /// <summary>
    /// Install in HKCU. Idempotent; refuses to write over a key that this project does not own.
    /// </summary>
    public static bool Install(string exePath, ShellMenuLabels labels)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
        try
        {
            foreach (var p in Roots)
            using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(p))
            {
                if (existing != null &&
                    !string.Equals(existing.GetValue("WindowPinOwned") as string, Marker, StringComparison.Ordinal))
                    return false; // foreign content — never write.

                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(p, true))
                {
                    if (key == null) return false;

                    key.SetValue("MUIVerb", labels.Root);
                    key.SetValue("Icon", exePath + ",0");
                    key.SetValue("SubCommands", "");              // empty string value (not null)
                    key.SetValue("WindowPinOwned", Marker);

                    using (var shell = key.CreateSubKey("shell", true))
                    {
                        if (shell == null) return false;
                        AddItem(shell, "01newnote", labels.NewNote, exePath, "--new-note");
                        AddItem(shell, "02newlabel", labels.NewLabel, exePath, "--new-label");
                        AddItem(shell, "03manager", labels.Manager, exePath, "--manager");
                        AddItem(shell, "04find", labels.Find, exePath, "--find");
                    }
                }
            }
            return IsInstalled();
        }
        catch
        {
#if DEBUG
            if (Debugger.IsAttached)
                Debugger.Break();
#endif
            return false;
        }
    }

    private static void AddItem(Microsoft.Win32.RegistryKey shell, string key,
                                string label, string exePath, string arg)
    {
        using (var k = shell.CreateSubKey(key, true))
        {
            if (k == null) return;
            k.SetValue("MUIVerb", label);
            k.SetValue("Icon", exePath + ",0");
            using (var cmd = k.CreateSubKey("command", true))
            {
                if (cmd == null) return;
                cmd.SetValue("", "\"" + exePath + "\" " + arg);
            }
        }
    }

    /// <summary>
    /// Remove ONLY this project's <c>WindowPin</c> key(s). No user data is touched;
    /// keys that this project does not own are left alone.
    /// </summary>
    public static bool Uninstall()
    {
        bool allOk = true;
        foreach (var p in Roots)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(p))
                {
                    if (key == null) continue; // genuinely absent — nothing to do.
                    if (!string.Equals(key.GetValue("WindowPinOwned") as string, Marker, StringComparison.Ordinal))
                    {
                        allOk = false;
                        continue;
                    }
                }
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(p, false);
            }
            catch
            {
#if DEBUG
                if (Debugger.IsAttached)
                    Debugger.Break();
#endif
                allOk = false;
            }
        }
        return allOk;
    }

    /// <summary>Reinstall if installed and the program path or the menu text has changed.</summary>
    public static void RefreshIfInstalled(string exePath, ShellMenuLabels labels)
    {
        if (!IsInstalled() || labels == null) return;
        try
        {
            string? cur;
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Roots[0]))
            using (var cmd = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Roots[0] + "\\shell\\01newnote\\command"))
            using (var sub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Roots[0] + "\\shell\\01newnote"))
            {
                cur = cmd?.GetValue("") as string;
                bool pathOk = cur != null && cur.StartsWith("\"" + exePath + "\"",
                                StringComparison.OrdinalIgnoreCase);
                bool textOk = string.Equals(k?.GetValue("MUIVerb") as string, labels.Root,
                                StringComparison.Ordinal)
                           && string.Equals(sub?.GetValue("MUIVerb") as string, labels.NewNote,
                                StringComparison.Ordinal);
                if (pathOk && textOk) return;
            }
        }
        catch { }
        Install(exePath, labels);
    }
}

/// <summary>
/// Labels for the shell menu, supplied by the caller.
/// </summary>
public sealed class ShellMenuLabels
{
    public string Root { get; set; }    = "WindowPin";
    public string NewNote { get; set; } = "New note";
    public string NewLabel { get; set; } = "New label";
    public string Manager { get; set; } = "Notes";
    public string Find { get; set; }    = "Find";
}
