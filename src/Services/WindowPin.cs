/*
 * Two services live here: an in-place updater and a window finder. The updater works only when the
 * running exe sits in a writable folder outside the package-manager paths. It downloads the
 * artifact named by the version descriptor, then checks it in order: SHA-256, Authenticode chain
 * plus publisher CN, and a higher version. After that it hands the file swap to a hidden cmd that
 * waits for this process to exit. The window finder lists candidate top-level windows in Z order
 * and records a signature for a chosen window. It later scores candidates against that signature,
 * comparing process names through ExeName and caching per-pid data in shared static dictionaries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;
using WindowPin.Interop;
using WindowPin.Models;
namespace WindowPin.Services;

/// <summary>
/// 自更新安装器（仅 Portable 形态且可写时）：下载 → SHA256 核验 → Authenticode 校验（信任链 + 发布者 CN）
/// → 版本核验 → 临时 cmd 命令替换并重启。绝不执行远端内容。
/// </summary>
public sealed class UpdateInstaller
{
    /// <summary>
    /// 期望的主证书 Subject CN（全大写硬编码）。若将来换证书/换账号，
    /// 须在此处更新并发新版本，否则老版本会因 CN 不匹配而拒绝静默自更新。
    /// </summary>
    public const string ExpectedSubjectCn = "CN=SYTETRO";
    private const string ExpectedCn = "SYTETRO";

    /// <summary>
    /// One shared client for every download; redirects are followed, so the final host may differ
    /// from the descriptor URL.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = true
    }) { Timeout = TimeSpan.FromMinutes(30) };

    private readonly NoteStore _store;
    public UpdateInstaller(NoteStore store) { _store = store; }

    public static string SelfPath
    {
        // On Unix the WinForms path is used, elsewhere the process path; a null result or any
        // exception becomes an empty string, which callers treat as "path unknown".
        get { try { return (Environment.OSVersion.Platform == PlatformID.Unix ? Application.ExecutablePath : Environment.ProcessPath) ?? ""; } catch { return ""; } }
    }

    /// <summary>
    /// 识别安装形态 + 可写性（按下文优先级）：本进程路径含 \winget\packages\ → WinGet；
    /// 含 \scoop\apps\ → Scoop；否则探测本 exe 所在目录是否可写：可写
    /// → Portable，不可写（Program Files / per-machine 安装等）→ Protected（不尝试原地自更新）。
    /// </summary>
    public static InstallKind DetectInstallKind()
    {
        // Package-manager folders are checked before writability, so a writable WinGet or Scoop
        // install is still reported as that manager and never self-updates.
        var p = SelfPath;
        if (string.IsNullOrEmpty(p)) return InstallKind.Protected;   // 取不到路径 → 最保守：不自动下载
        // Separators and case are normalised first, so "C:/Users/X/Scoop/Apps/..." still matches
        // the Scoop marker.
        var lp = p.Replace('/', '\\').ToLowerInvariant();
        if (lp.Contains("\\winget\\packages\\")) return InstallKind.WinGet;
        if (lp.Contains("\\scoop\\apps\\")) return InstallKind.Scoop;
        if (!CanWriteBeside(p)) return InstallKind.Protected;
        return InstallKind.Portable;
    }

    /// <summary>实际尝试在本 exe 所在目录创建并删除一个临时测试文件，确认是否有写权限。</summary>
    private static bool CanWriteBeside(string exePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(dir)) return false;
            // A random name avoids colliding with a leftover test file, which CreateNew would
            // otherwise reject as a failure.
            var test = Path.Combine(dir, ".windowpin-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            // DeleteOnClose removes the probe when the stream is disposed, so a successful probe
            // leaves nothing behind; any exception (access denied, read-only media) means not
            // writable.
            using (var fs = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                           bufferSize: 1, FileOptions.DeleteOnClose))
                fs.WriteByte(0);
            return true;
        }
        catch { return false; }
    }

    /// <summary>供「提示更新」对话框展示：该形态下用户手动更新时应在外部执行的命令；
    /// 其它形态返回空串（那些形态不靠包管理器）。</summary>
    public static string ManagerCommand(InstallKind kind) => kind switch
    {
        InstallKind.WinGet => "winget upgrade --id WindowPin.WindowPin",
        InstallKind.Scoop => "scoop update windowpin",
        _ => "",
    };

    /// <summary>
    /// 唯一的资产选择入口：版本描述符顶层 url+sha256 即完整一对。
    /// 缺少任一字段或 sha256 格式不对时返回 false（交由「提示更新」处理）。
    /// </summary>
    public static bool PickArtifact(VersionInfo v, out string url, out string sha256)
    {
        // Both outputs are reset on every failure path, so callers never see a URL without a valid
        // hash or the reverse.
        url = null; sha256 = null;
        if (v == null) return false;
        url = v.Url;
        sha256 = v.Sha256;
        // The hash must be exactly 64 hex characters, the length of a SHA-256 digest; a blank URL
        // or a 63-character hash both reject the whole pair.
        if (string.IsNullOrWhiteSpace(url) || !IsHex64(sha256)) { url = null; sha256 = null; return false; }
        return true;
    }

    /// <summary>保留给旧调用兼容；固定返回 false。</summary>
    public static bool LiteRuntimeMissing(VersionInfo v, out int need)
    {
        need = v?.LiteRuntime ?? 0;
        return false;
    }

    /// <summary>检查本机是否装有指定主版本的 .NET 桌面运行时。</summary>
    public static bool DesktopRuntimeInstalled(int major)
    {
        // DOTNET_ROOT_X64 is searched before DOTNET_ROOT, and both come before the default Program
        // Files location.
        var roots = new List<string>();
        foreach (var env in new[] { "DOTNET_ROOT_X64", "DOTNET_ROOT" })
        {
            var value = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(value)) roots.Add(value);
        }
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
        foreach (var root in roots)
        {
            try
            {
                var desktopRuntimeDir = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
                // For major 8 the pattern "8.*" matches a version folder such as "8.0.11"; an
                // unreadable root is skipped and the next one is tried.
                if (Directory.Exists(desktopRuntimeDir) && Directory.EnumerateDirectories(desktopRuntimeDir, major + ".*").Any()) return true;
            }
            catch { }
        }
        return false;
    }

    private static bool IsHex64(string s)
    {
        // Case is not checked, so upper and lower hex digits are both accepted; the later
        // comparison is case-insensitive too.
        if (s == null || s.Length != 64) return false;
        foreach (var c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
        return true;
    }

    public static bool CanSelfUpdate(VersionInfo v)
    {
        // 只 Portable 形态且有 url+sha256 成对资产才可「静默」替换（见 DetectInstallKind）。
        // 版本描述符没有这两个字段时不可下载，只能打开 Release 页面手动升级。
        return DetectInstallKind() == InstallKind.Portable && !string.IsNullOrEmpty(SelfPath)
            && PickArtifact(v, out _, out _);
    }

    /// <summary>
    /// A fixed folder under %TEMP%, reused across attempts; the target file is deleted before each
    /// download.
    /// </summary>
    private static string WorkDir => Path.Combine(Path.GetTempPath(), "WindowPin-update");

    public async Task<bool> DownloadAndApplyAsync(VersionInfo v, IProgress<int> progress,
        Action<UpdateStage> stage, CancellationToken ct = default)
    {
        // Cleared first so a stale message from an earlier attempt is never shown for this one.
        LastError = null;
        var self = SelfPath;
        // 整体配对：url 与 sha256 必已成对（见 PickArtifact）。缺一即中止。
        if (!PickArtifact(v, out var url, out var expectSha) || string.IsNullOrEmpty(self))
        { LastError = Loc.T("upd.errNoArtifact"); stage?.Invoke(UpdateStage.Failed); return false; }
        var newExe = Path.Combine(WorkDir, "WindowPin.new.exe");
        try
        {
            Directory.CreateDirectory(WorkDir);
            // Removing any earlier partial download matters because DownloadAsync reports success
            // just for a non-empty file.
            TryDelete(newExe);
            stage?.Invoke(UpdateStage.Downloading);
            if (!await DownloadAsync(url, newExe, v.SizeBytes, progress, ct))
            { LastError = LastError ?? Loc.T("upd.errDownload"); stage?.Invoke(UpdateStage.Failed); TryDelete(newExe); return false; }
            stage?.Invoke(UpdateStage.Verifying);
            // Checksum comes first, then signature, then version; each failure deletes the
            // candidate and reports Failed with its own message.
            if (!string.Equals(Sha256File(newExe), expectSha, StringComparison.OrdinalIgnoreCase))
            { LastError = Loc.T("upd.errChecksum"); stage?.Invoke(UpdateStage.Failed); TryDelete(newExe); return false; }
            if (!VerifySignature(newExe, out var sigError))
            { LastError = sigError; stage?.Invoke(UpdateStage.Failed); TryDelete(newExe); return false; }
            if (!IsNewerThanCurrent(newExe))
            { LastError = Loc.T("upd.errDowngrade", LegalText.Version); stage?.Invoke(UpdateStage.Failed); TryDelete(newExe); return false; }
            stage?.Invoke(UpdateStage.Replacing);
            // 重启后横幅按这两个字段展示
            _store.Settings.UpdatedFromVersion = LegalText.Version;
            _store.Settings.UpdatedNotes = v.Notes ?? "";
            _store.Settings.SkipUpdateVersion = "";            // 本次升级已落地，撤销永久跳过
            _store.Settings.UpdateDeferUntilUtc = DateTime.MinValue;
            _store.SaveSettings();
            if (!ScheduleReplace(newExe, self))
            {
                // If the swap could not be scheduled, the banner fields are cleared again so the
                // old version does not claim an update on its next start; the skip and defer
                // values stay cleared.
                _store.Settings.UpdatedFromVersion = "";
                _store.Settings.UpdatedNotes = "";
                _store.SaveSettings();
                LastError = Loc.T("upd.errReplace");
                stage?.Invoke(UpdateStage.Failed);
                return false;
            }
            // Done only means the cmd was started; the file is moved after this process exits, so
            // the caller is expected to shut the app down.
            stage?.Invoke(UpdateStage.Done);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { TryDelete(newExe); return false; }
        catch (Exception ex) { LastError = ex.Message; stage?.Invoke(UpdateStage.Failed); TryDelete(newExe); return false; }
    }

    /// <summary>最近一次失败的可显示原因。</summary>
    public string LastError { get; private set; }

    // ------------------------------------------------------------------

    private static async Task<bool> DownloadAsync(string url, string dest, long expectedSize,
        IProgress<int> progress, CancellationToken ct)
    {
        // Reading headers first lets the body stream straight to disk instead of buffering the
        // whole file in memory.
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode) return false;
        // Content-Length is preferred; the descriptor size is the fallback, and if both are
        // missing or zero no progress is reported.
        var total = res.Content.Headers.ContentLength ?? expectedSize;
        using var src = await res.Content.ReadAsStreamAsync(ct);
        using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
        {
            var buf = new byte[64 * 1024];
            long done = 0; int last = -1; int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Example: total 2,000,000 and done 500,000 gives 25; a report is sent only when
                // the whole percent changes, so at most about 101 reports are made.
                if (total > 0) { int p = (int)Math.Min(100, done * 100 / total); if (p != last) { last = p; progress?.Report(p); } }
            }
        }
        // Success here only means some bytes arrived; integrity is left to the SHA-256 check that
        // follows.
        return new FileInfo(dest).Length > 0;
    }

    private static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Lower-case hex, 64 characters, matching the format IsHex64 accepts.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Authenticode 核验：1) WinVerifyTrust —— 信任链必须闭合（未签名/签名损坏/被篡改一律拒绝）；
    /// 2) 主证书 Subject 的 CN 必须为 SYTETRO（同一发布者）。
    /// </summary>
    public static bool VerifySignature(string path, out string error)
    {
        error = null;
        try
        {
            // Zero is the only success code; any non-zero trust result rejects the file before the
            // certificate is read.
            if (WinVerifyTrustFile(path) != 0) { error = Loc.T("upd.errUnsigned"); return false; }
            // This reads the signer certificate from the file's embedded signature; an unsigned
            // file throws and lands in the catch as "unsigned".
            using var cert = X509Certificate.CreateFromSignedFile(path);
            if (!string.Equals(SubjectCommonName(cert.Subject), ExpectedCn, StringComparison.OrdinalIgnoreCase))
            { error = Loc.T("upd.errPublisher"); return false; }
            return true;
        }
        catch { error = Loc.T("upd.errUnsigned"); return false; }
    }

    /// <summary>解析证书 Subject 中唯一的 CN 字段；出现多个 CN 视为异常直接拒绝（更安全）。</summary>
    private static string SubjectCommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return null;
        try
        {
            // The subject string is parsed as a distinguished name instead of being split by hand,
            // so a quoted comma inside a value cannot fake a CN.
            var dn = new X500DistinguishedName(subject);
            string cn = null;
            foreach (var rdn in dn.EnumerateRelativeDistinguishedNames())
            {
                // Multi-valued RDNs are skipped entirely, so a CN joined to other attributes in
                // one RDN is not counted.
                if (rdn.HasMultipleElements) continue;
                if (rdn.GetSingleElementType().Value != "2.5.4.3") continue;   // 2.5.4.3 = CN
                // A second single-valued CN returns null, which fails the publisher comparison.
                if (cn != null) return null;   // 多个 CN：拒绝
                cn = rdn.GetSingleElementValue();
            }
            return cn;
        }
        catch { return null; }
    }

    /// <summary>
    /// 拒绝旧/相同版本的工件：优先读 PE 版本资源；读不到时退回 FileVersionInfo，并要求 ProductName 相符；
    /// 候选 exe 的 Major.Minor.Build 必须高于当前版本。
    /// </summary>
    private static bool IsNewerThanCurrent(string path)
    {
        try
        {
            // An unparsable current version counts as "not newer", so the update is refused.
            if (!Version.TryParse(LegalText.Version, out var cur)) return false;
            // Build is clamped because a two-part version such as "1.4" has Build -1; it becomes
            // 1.4.0, and the revision is dropped from both sides.
            cur = new Version(cur.Major, cur.Minor, Math.Max(0, cur.Build));
            // A null result falls through to FileVersionInfo, which is accepted only when its
            // ProductName matches.
            var v = PeVersion.ReadFileVersion(path, "WindowPin");
            if (v == null)
            {
                var fi = FileVersionInfo.GetVersionInfo(path);
                if (!string.Equals(fi.ProductName, "WindowPin", StringComparison.OrdinalIgnoreCase)) return false;
                v = new Version(fi.FileMajorPart, fi.FileMinorPart, fi.FileBuildPart);
            }
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build)) > cur;
        }
        catch { return false; }
    }

    private static int WinVerifyTrustFile(string path)
    {
        // The file path is marshalled as an unmanaged string inside this struct, which is why the
        // finally block destroys it before freeing the block.
        var fileInfo = new Native.WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<Native.WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero,
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_FILE_INFO>());
        IntPtr dataPtr = IntPtr.Zero;
        var action = Native.WINTRUST_ACTION_GENERIC_VERIFY_V2;
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to free.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new Native.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<Native.WINTRUST_DATA>(),
                dwUIChoice = Native.WTD_UI_NONE,
                fdwRevocationChecks = Native.WTD_REVOKE_NONE,   // 离线/无联网环境也可调用
                dwUnionChoice = Native.WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = Native.WTD_STATEACTION_VERIFY,
                dwProvFlags = 0x100u,   // WTD_SAFER_FLAG
            };
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_DATA>());
            Marshal.StructureToPtr(data, dataPtr, false);
            // The verify call fills a state handle inside the unmanaged WINTRUST_DATA. The struct
            // is read back, and the same block is passed with the CLOSE action to release that
            // state. Only the first return code is reported.
            int rc = Native.WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
            // 释放 state data
            var closeData = Marshal.PtrToStructure<Native.WINTRUST_DATA>(dataPtr);
            closeData.dwStateAction = Native.WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(closeData, dataPtr, false);
            Native.WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
            return rc;
        }
        finally
        {
            if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
            // 先释放结构内编组出的字符串，再释放内存块本身
            Marshal.DestroyStructure<Native.WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// 启动一个隐藏的 cmd：轮询等待当前进程退出（最多约 60 次）→ 用新 exe 覆盖旧文件 → 重启。
    /// 路径含双引号时拒绝，避免命令行被截断。
    /// </summary>
    private static bool ScheduleReplace(string newExe, string selfExe)
    {
        try
        {
            // Every path is wrapped in double quotes in the command line, so a quote inside a path
            // would end the argument early; such paths are refused instead.
            if (newExe.Contains('"') || selfExe.Contains('"')) return false;
            var sysDir = Environment.SystemDirectory;
            if (string.IsNullOrEmpty(sysDir) || sysDir.Contains('"')) return false;
            var pid = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
            // tasklist and find are run from the system directory by full path instead of being
            // looked up through PATH.
            var tasklist = "\"" + Path.Combine(sysDir, "tasklist.exe") + "\"";
            var find = "\"" + Path.Combine(sysDir, "find.exe") + "\"";
            // Up to 60 passes. While tasklist output still contains the pid, find succeeds and
            // ping waits about a second. Once the pid is gone, wp_gone is set and the remaining
            // passes do nothing. %i takes a single percent sign because this runs via /c, not from
            // a batch file.
            var waitLoop = "set \"wp_gone=\" & (for /l %i in (1,1,60) do @if not defined wp_gone (" + tasklist
                + " /fi \"PID eq " + pid + "\" /nh 2>nul | " + find + " \"" + pid + "\" >nul && ping 127.0.0.1 -n 2 >nul || set wp_gone=1))";
            // After the wait there is one more pause. move /y then overwrites the old exe, and
            // start relaunches it. These steps run even if the loop used all 60 passes.
            var args = "/c " + waitLoop + " & ping 127.0.0.1 -n 2 >nul & move /y \"" + newExe + "\" \"" + selfExe
                + "\" & start \"\" \"" + selfExe + "\"";
            var psi = new ProcessStartInfo("cmd.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath(),
            };
            // True only means cmd launched; whether the move later succeeds is not observed here.
            return Process.Start(psi) != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Cleanup errors are swallowed so a locked leftover never hides the real failure message.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}

/// <summary>一个候选顶层窗口的快照。</summary>
public sealed class WindowInfo
{
    public nint Hwnd;
    public string Title = "";
    public string ClassName = "";
    public string ProcessName = "";
    public int ProcessId;
    /// <summary>
    /// Zero means the start time could not be read; with the pid it tells apart a reused pid from
    /// the original process.
    /// </summary>
    public long ProcessStartTicks;
    public Native.RECT Rect;
    public int ZIndex;     // 越小越靠前
}

/// <summary>
/// 唯一的 exe 名规范化入口：目标匹配、规则匹配等都通过它比较进程名。
/// 规范形式：去首尾空白 + 小写 + 去掉末尾的 ".exe"。
/// </summary>
public static class ExeName
{
    /// <summary>规范化一个进程名：修剪空白、转小写、去掉 .exe 扩展名。空串得到空串。</summary>
    public static string Key(string name)
    {
        // Null, empty and whitespace all map to "", so two blank names compare as the same.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var k = name.Trim().ToLowerInvariant();
        // 进程名可能带或不带 ".exe"，统一去掉后再比较。
        if (k.EndsWith(".exe", StringComparison.Ordinal)) k = k[..^4];
        return k;
    }

    /// <summary>两个 exe 名是否指向同一程序（规范化后相等）。</summary>
    public static bool Same(string a, string b) => string.Equals(Key(a), Key(b), StringComparison.Ordinal);
}

/// <summary>枚举可见顶层窗口，并提供目标匹配/签名抓取。</summary>
public static class WindowScanner
{
    // 进程级缓存（进程名 / 创建时间）。以 pid 为键，每 20 秒整体清空一次。
    private static readonly Dictionary<uint, string> ProcCache = new();
    /// <summary>
    /// Both caches are static and unsynchronised. StartCache is cleared only when ProcessNameOf
    /// finds the 20-second window has passed.
    /// </summary>
    private static readonly Dictionary<uint, long> StartCache = new();     // 0 = 未知（进程已退出或无权限）
    private static DateTime _procCacheStamp = DateTime.MinValue;

    public static long ProcessStartOf(int pid)
    {
        if (pid <= 0) return 0;
        var key = (uint)pid;
        // A cached 0 is returned as well, so a pid whose start time could not be read is not
        // retried until the next clear.
        if (StartCache.TryGetValue(key, out var t)) return t;
        long ticks = 0;
        try
        {
            using var p = Process.GetProcessById(pid);
            // Stored as UTC ticks so the value does not shift with time-zone changes between a
            // save and a later match.
            ticks = p.StartTime.ToUniversalTime().Ticks;     // 进程生命周期内不变；pid 复用后会不同
        }
        catch { }
        StartCache[key] = ticks;
        return ticks;
    }

    public static int ProcessIdOf(nint hwnd)
    {
        // A failed lookup yields 0, which ProcessStartOf turns into 0 ticks as well.
        try { Native.GetWindowThreadProcessId(hwnd, out var pid); return (int)pid; } catch { return 0; }
    }

    public static string ProcessNameOf(nint hwnd)
    {
        try
        {
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return "";
            // 缓存超过 20 秒即清空，避免 pid 复用后读到旧名字
            if ((DateTime.UtcNow - _procCacheStamp).TotalSeconds > 20) { ProcCache.Clear(); StartCache.Clear(); _procCacheStamp = DateTime.UtcNow; }
            if (ProcCache.TryGetValue(pid, out var name)) return name;
            // An exited or inaccessible process caches "" so the failure is not repeated for every
            // window in the same scan.
            try { using var p = Process.GetProcessById((int)pid); name = p.ProcessName ?? ""; }
            catch { name = ""; }
            ProcCache[pid] = name;
            return name;
        }
        catch { return ""; }
    }

    /// <summary>
    /// 抓取所有候选顶层窗口（按 Z 序）。排除：Shell 窗口、不可见窗口、非根窗口、本进程窗口、
    /// 被 DWM 隐藏（cloaked）的窗口、无 WS_EX_APPWINDOW 的工具窗口、无标题窗口（除非 includeUntitled）、
    /// 过小或被移到屏幕外的窗口，以及桌面/任务栏等系统外壳窗口。
    /// </summary>
    public static List<WindowInfo> TopLevelWindows(bool includeUntitled = false)
    {
        var list = new List<WindowInfo>();
        var shell = Native.GetShellWindow();
        var ownPid = (uint)Environment.ProcessId;
        // EnumWindows visits windows top-most first, so the counter gives kept windows 0, 1, 2…;
        // skipped windows do not use up a number.
        var z = 0;

        Native.EnumWindows((hwnd, _) =>
        {
            try
            {
                if (hwnd == shell) return true;
                if (!Native.IsWindowVisible(hwnd)) return true;
                // Only windows that are their own root pass; child and embedded windows are
                // dropped.
                if (Native.GetAncestor(hwnd, Native.GA_ROOT) != hwnd) return true;
                Native.GetWindowThreadProcessId(hwnd, out var pid);
                if (pid == ownPid) return true;
                if (Native.IsCloaked(hwnd)) return true;

                var ex = Native.GetWindowLongW(hwnd, Native.GWL_EXSTYLE);
                bool isToolWindow = (ex & Native.WS_EX_TOOLWINDOW) != 0;
                bool appWindow = (ex & Native.WS_EX_APPWINDOW) != 0;
                // A tool window is still listed when it also sets WS_EX_APPWINDOW, mirroring which
                // windows get a taskbar button.
                if (isToolWindow && !appWindow) return true;

                var title = Native.GetWindowTitle(hwnd);
                if (!includeUntitled && string.IsNullOrWhiteSpace(title)) return true;

                if (!Native.TryGetVisualRect(hwnd, out var rect)) return true;
                // Windows narrower than 60 or shorter than 40 pixels are treated as helpers or
                // slivers and are not offered.
                if (rect.Width < 60 || rect.Height < 40) return true;
                // 最小化的窗口会被移到 -32000 附近，过滤掉
                if (rect.Left <= -30000 || rect.Top <= -30000) return true;

                var cls = Native.GetClassName(hwnd);
                // 排除典型「应该永不置顶的系统级浮层」
                if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd") return true;
                if (cls == "Windows.UI.Core.CoreWindow" && string.IsNullOrEmpty(title)) return true;

                list.Add(new WindowInfo
                {
                    Hwnd = hwnd,
                    Title = title,
                    ClassName = cls,
                    ProcessName = ProcessNameOf(hwnd),
                    ProcessId = (int)pid,
                    ProcessStartTicks = ProcessStartOf((int)pid),
                    Rect = rect,
                    ZIndex = z++,
                });
            }
            catch { }
            // Returning true keeps the enumeration going even when this window throws or is
            // filtered out.
            return true;
        }, IntPtr.Zero);

        return list;
    }

    /// <summary>为目标窗口生成弱签名（用于下次自动匹配）。</summary>
    public static TargetSignature SignatureOf(nint hwnd)
    {
        // Pid and start time are recorded so that FindBestMatch can later recognise the exact same
        // process instance directly.
        int pid = ProcessIdOf(hwnd);
        var sig = new TargetSignature
        {
            ProcessName = ProcessNameOf(hwnd),
            ClassName = Native.GetClassName(hwnd),
            Title = Native.GetWindowTitle(hwnd),
            TitleContains = "",
            ProcessId = pid,
            ProcessStartTicks = ProcessStartOf(pid)
        };

        // Position and size are stored only when the visual rect is readable; otherwise they stay
        // 0, and FindBestMatch then skips the distance bonus.
        if (Native.TryGetVisualRect(hwnd, out var r))
        {
            sig.RectX = r.Left; sig.RectY = r.Top; sig.RectW = r.Width; sig.RectH = r.Height;
        }
        return sig;
    }

    /// <summary>
    /// 从候选窗口里找出与签名最匹配的一个（用于「启用守护」时自动绑定）。
    /// `alreadyClaimed` 用于把已经被其它守护/窗口占用的句柄排除掉，避免两个守护
    /// 抢到同一个目标而彼此冲突。
    ///
    /// 进程匹配遵循 ExeName.Same（规范化后的进程名相等）。
    /// </summary>
    public static nint FindBestMatch(TargetSignature sig, IEnumerable<WindowInfo> candidates,
                                     HashSet<nint>? alreadyClaimed = null)
        => FindBestMatch(sig, candidates, alreadyClaimed, out _);

    /// <summary>
    /// 与上一个重载相同，但额外告知：最高分（低于 10 分）有多个候选并列时 ambiguous=true。
    /// 调用方据此决定是否要提示用户「到底绑哪个窗口」——
    /// 多个同类对话框同时开着就是最典型的情况。
    /// </summary>
    public static nint FindBestMatch(TargetSignature sig, IEnumerable<WindowInfo> candidates,
                                     HashSet<nint>? alreadyClaimed, out bool ambiguous)
    {
        ambiguous = false;
        // An empty signature never binds to anything.
        if (sig == null || sig.IsEmpty) return IntPtr.Zero;

        // 进程 ID + 创建时间一致 = 同一个进程实例的确定证据，直接取用
        if (sig.ProcessId > 0 && sig.ProcessStartTicks > 0)
        {
            // The first unclaimed window of that process instance in candidate order wins; with
            // the Z-ordered list from TopLevelWindows, that is its top-most window.
            foreach (var c in candidates)
            {
                if (alreadyClaimed != null && alreadyClaimed.Contains(c.Hwnd)) continue;
                if (c.ProcessId == sig.ProcessId && c.ProcessStartTicks == sig.ProcessStartTicks)
                    return c.Hwnd;
            }
        }

        IntPtr best = IntPtr.Zero;
        int bestScore = 0;
        int bestWeight = 0;
        int bestTies = 0;
        foreach (var c in candidates)
        {
            if (alreadyClaimed != null && alreadyClaimed.Contains(c.Hwnd)) continue;

            int score = 0;

            // A candidate from a different process gets no score at all and can never become best,
            // whatever its title or class.
            if (!string.IsNullOrEmpty(sig.ProcessName)
                && ExeName.Same(sig.ProcessName, c.ProcessName))
            {
                score += 4;
                if (!string.IsNullOrEmpty(sig.ClassName)
                    && string.Equals(sig.ClassName, c.ClassName, StringComparison.Ordinal))
                    score += 3;

                if (!string.IsNullOrWhiteSpace(sig.TitleContains))
                {
                    if (c.Title.IndexOf(sig.TitleContains, StringComparison.OrdinalIgnoreCase) >= 0)
                        score += 6;
                    else
                        score -= 3;
                }
                else if (!string.IsNullOrWhiteSpace(sig.Title))
                {
                    if (string.Equals(sig.Title, c.Title, StringComparison.Ordinal))
                        score += 6;
                    else
                    {
                        // Example: "Document1 - Editor" and "Document2 - Editor" share 8
                        // characters, so +3; together with process and class that reaches 10.
                        int prefix = CommonPrefixLength(sig.Title, c.Title);
                        if (prefix >= 8) score += 3;    // 标题开头大部分相同
                        else if (prefix >= 4) score += 1;
                    }
                }

                // Score is scaled by 1000 while the tie-breakers add at most 900 + 60, so a higher
                // score always beats a lower one. The tie-breakers only pick among candidates with
                // the same score.
                int weight = score * 1000;
                if (sig.RectW > 0 && sig.RectH > 0)
                {
                    int d = Math.Abs(c.Rect.Left - sig.RectX) + Math.Abs(c.Rect.Top - sig.RectY)
                          + Math.Abs(c.Rect.Width - sig.RectW) + Math.Abs(c.Rect.Height - sig.RectH);
                    // d is the summed pixel drift. Example: moved 100 px left and 20 px wider
                    // gives d = 120, d / 4 = 30, so the bonus is 870. A drift of 3600 px or more
                    // gives 0.
                    weight += Math.Max(0, 900 - Math.Min(900, d / 4));
                }
                // Among otherwise equal windows the one higher in Z order wins; only the top 60
                // positions get any bonus.
                weight += Math.Max(0, 60 - c.ZIndex);

                // Ties are counted against the running best score and reset whenever a higher
                // score appears, so bestTies ends up as the count at the final best score.
                if (score > bestScore) { bestScore = score; bestTies = 1; }
                else if (score == bestScore) bestTies++;
                if (weight > bestWeight) { bestWeight = weight; best = c.Hwnd; }
            }
        }
        // 门槛：最佳候选至少要有「进程名 + 类名 or 标题」这种真实相似（>= 7 分），否则不绑定
        if (bestScore < 7 || best == IntPtr.Zero) return IntPtr.Zero;
        // 没有强信号（< 10 分）且有并列者 → 仍绑最佳，但告知调用方不确定
        if (bestScore < 10 && bestTies > 1) ambiguous = true;
        // Example: two dialogs from one process with the same class and unrelated titles both
        // score 7. The one nearer the saved rect is returned, and ambiguous is true.
        return best;
    }

    private static int CommonPrefixLength(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
        int n = Math.Min(a.Length, b.Length);
        int i = 0;
        while (i < n && a[i] == b[i]) i++;
        return i;
    }
}
