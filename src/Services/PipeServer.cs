using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace WindowPin.Services;

/// <summary>
/// Per-user namespaced local named pipe. Newline-delimited JSON-RPC: one request per
/// line, one reply per line. The pipe's DACL grants access only to the current user's
/// SID, so one account can't drive another's wall.
/// </summary>
public sealed class PipeServer : IDisposable
{
    // The per-user namespaced pipe is the primary one; the literal "windowpin" is also
    // served as a single-instance legacy alias so clients installed before namespacing
    // keep working.
    public const int ApiVersion = 1;
    /// <summary>
    /// Computed once per process; the SID keeps the pipe names of different accounts on one machine
    /// apart.
    /// </summary>
    public static readonly string PipeName = "windowpin-" + CurrentSid();
    public const string LegacyPipeName = "windowpin";

    private static string CurrentSid()
    {
        // The user name stands in when no SID can be read, so the pipe name still differs per
        // account.
        try { return WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
        catch { return Environment.UserName; }
    }
    private const int MaxConcurrent = 4;
    private const int MaxLineBytes = 1024 * 1024; // oversized lines are dropped, never buffered forever

    public bool Running { get { return _cts != null && !_cts.IsCancellationRequested && !_refused; } }
    public string? LastError { get; private set; }

    private readonly Func<string, string?> _handle;
    private readonly List<Task> _loops = new List<Task>();
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private volatile bool _refused;

    public PipeServer(Func<string, string?> handle) { _handle = handle; }

    public void Start()
    {
        if (Running) return;
        _cts = new CancellationTokenSource();
        LastError = null;
        _refused = false;
        var ct = _cts.Token;
        _loops.Add(Task.Run(() => RunAsync(ct)));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        NamedPipeServerStream? first = null;
        // At most 5 attempts about 400 ms apart, roughly 2 s in all, before the name is treated as
        // taken. Cancellation during a wait ends the loop without marking the server refused.
        for (int i = 0; i < 5 && first == null; i++)
        {
            try { first = CreateServer(firstInstance: true); }
            catch (Exception ex)
            {
                LastError = ex.Message;
                try { await Task.Delay(400, ct).ConfigureAwait(false); }
                catch { return; }
            }
        }
        if (first == null)
        {
            // Once refused, Running reports false, so a later Start call can try again.
            _refused = true;
            LastError = "pipe name already in use: " + PipeName
                + (LastError != null ? " (" + LastError + ")" : "");
            return;
        }
        // Slots 0 to MaxConcurrent-1 hold the accept loops; the last slot holds the legacy loop.
        var tasks = new Task[MaxConcurrent + 1];
        // The first-instance pipe goes to one loop only; that loop clears it after one use and
        // then creates fresh instances.
        tasks[0] = AcceptLoopAsync(first, ct);
        for (int i = 1; i < MaxConcurrent; i++)
            tasks[i] = Task.Run(() => AcceptLoopAsync(null, ct));
        tasks[MaxConcurrent] = Task.Run(() => LegacyLoopAsync(ct));
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
    }

    public string? LegacyNote { get; private set; }

    private async Task LegacyLoopAsync(CancellationToken ct)
    {
        // The legacy pipe is created afresh for every connection and given up after
        // three failed attempts in a row.
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                string? note = null;
                for (int i = 0; i < 3 && pipe == null; i++)
                {
                    // Limit of 1 instance, so the legacy name serves one client at a time.
                    try { pipe = CreateServer(LegacyPipeName, 1, firstInstance: true); }
                    catch (Exception ex)
                    {
                        note = ex.Message;
                        await Task.Delay(400, ct).ConfigureAwait(false);
                    }
                }
                // Giving up on the legacy name ends only this loop; the primary pipe keeps
                // serving.
                if (pipe == null) { LegacyNote = "legacy pipe skipped: " + note; return; }
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await ServeAsync(pipe, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LegacyNote = ex.Message;
                try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { break; }
            }
            finally { try { pipe?.Dispose(); } catch { } }
        }
    }

    public void Stop()
    {
        // Only signals cancellation; the loops stop on their own as their awaits observe the
        // token.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _loops.Clear();
    }

    // Explicit ownership: the current account as owner and a DACL holding only the
    // current user's SID. A pipe of that name already owned by another account is
    // refused.
    private static NamedPipeServerStream CreateServer(bool firstInstance)
        => CreateServer(PipeName, MaxConcurrent, firstInstance);

    private static NamedPipeServerStream CreateServer(string name, int maxInstances, bool firstInstance)
    {
        // A host without Windows accounts (Mono) can apply no ACL: the pipe is made without one.
        if (!HasAccounts) return new NamedPipeServerStream(name, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536);
        var sd = new PipeSecurity();
        var me = WindowsIdentity.GetCurrent().User!;
        sd.SetOwner(me);
        sd.AddAccessRule(new PipeAccessRule(me,
            PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        var opts = PipeOptions.Asynchronous |
            (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        var pipe = NamedPipeServerStreamAcl.Create(name,
            PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, opts,
            65536, 65536, sd);
        if (!OwnedBy(pipe, me)) { pipe.Dispose(); throw new UnauthorizedAccessException("pipe is owned by another account"); }
        return pipe;
    }

    private static bool HasAccounts { get { try { return WindowsIdentity.GetCurrent().User != null; } catch { return false; } } }

    private static bool OwnedBy(NamedPipeServerStream pipe, SecurityIdentifier me)
    {
        try
        {
            var o = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
            // An owner that cannot be read as a SID is not counted as a match.
            return o != null && o.Equals(me);
        }
        catch { return false; }
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream? initial, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = initial;
            initial = null;
            try
            {
                // Every instance after the first is created without FirstPipeInstance, so it joins
                // the name this process already holds. All instances count toward the
                // MaxConcurrent limit given at creation.
                pipe ??= CreateServer(firstInstance: false);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await ServeAsync(pipe, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // The pause keeps a loop that keeps failing from spinning; cancellation during it
                // ends the loop.
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch { break; }
            }
            finally { try { pipe?.Dispose(); } catch { } }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var buf = new byte[8192];
        var line = new MemoryStream();
        while (!ct.IsCancellationRequested && pipe.IsConnected)
        {
            int n;
            try { n = await pipe.ReadAsync(buf, ct).ConfigureAwait(false); }
            catch { break; }
            if (n <= 0) break;
            for (int i = 0; i < n; i++)
            {
                // Bytes past MaxLineBytes are read and discarded until the next newline, so the
                // stream stays aligned on line boundaries. For example, a 2 MiB line keeps only
                // its first 1 MiB, is flagged oversized and gets no reply; the next line is
                // handled normally.
                if (buf[i] != (byte)'\n') { if (line.Length < MaxLineBytes) line.WriteByte(buf[i]); continue; }
                // The over-cap flag is read before SetLength(0) clears the length.
                bool oversized = line.Length >= MaxLineBytes;
                // TrimEnd strips the carriage return, so CRLF-terminated clients are accepted too.
                var req = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
                line.SetLength(0);
                if (oversized || req.Length == 0) continue;
                string? resp;
                try { resp = _handle(req); }
                catch (Exception ex) { resp = RpcError(null, -32603, ex.Message); }
                if (resp == null) continue; // notification (no id) gets no reply
                // The newline marks the end of the reply, matching the one-line-per-message
                // framing.
                var bytes = Encoding.UTF8.GetBytes(resp + "\n");
                try
                {
                    await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
                    await pipe.FlushAsync(ct).ConfigureAwait(false);
                }
                catch { return; }
            }
        }
    }

    // JSON-RPC 2.0 error shape (method missing, bad params, internal).
    public static string RpcError(object? id, int code, string message)
    {
        var sb = new StringBuilder();
        sb.Append("{\"jsonrpc\":\"2.0\",\"id\":");
        // Serializing the id keeps its JSON type, so a string id stays quoted and a number id does
        // not.
        sb.Append(id == null ? "null" : JsonSerializer.Serialize(id));
        sb.Append(",\"error\":{\"code\":").Append(code).Append(",\"message\":");
        sb.Append(JsonSerializer.Serialize(message ?? ""));
        sb.Append("}}");
        return sb.ToString();
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
