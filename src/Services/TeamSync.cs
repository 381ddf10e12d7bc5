using System.Text;
using System.Text.Json;
using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>
/// 팀 동기화 — 공유 폴더에 클라이언트별 연산 로그(<c>{clientId}.jsonl</c>) 파일 하나씩.
/// 내 파일에만 append, 남의 파일은 내가 읽은 위치부터 증분으로 처리. 파일을 맡는 쓰기
/// 주체가 하나여서 파일 잠금·편집 충돌이 원천에 없다. 접근 불가(오프라인)·손상 행은 전부 조용히 건너뛴다.
/// </summary>
public sealed class TeamSync : IDisposable
{
    public event Action? Changed;

    public string? LastError { get; private set; }
    public bool Running { get; private set; }

    private const string FolderName = "windowpin-team";
    private const long CompactOverBytes = 2 * 1024 * 1024; // 넘으면 최신 연산만 남겨 스냅샷화
    private const int PollSeconds = 60;
    private const int TailBytes = 64;
    private readonly NoteStore _store;
    private readonly System.Windows.Forms.Timer _poll;       // 들어오는 쪽 백스톱 폴링
    private FileSystemWatcher? _watcher;                     // 들어오는 쪽 — 남의 저장을 즉시 감지
    private readonly Dictionary<string, ReadMark> _readMarks = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly SynchronizationContext? _ui;           // 파일 이벤트는 스레드풀에서 날아옴
    private bool _disposed;

    public TeamSync(NoteStore store)
    {
        _store = store;
        _poll = new System.Windows.Forms.Timer { Interval = PollSeconds * 1000 };
        _poll.Tick += (_, _) => PullAll();
        _ui = SynchronizationContext.Current; // 창 생성 전이면 null — 그땐 폴링만
    }

    private string? Root => string.IsNullOrWhiteSpace(_store.Settings.TeamFolder)
        ? null
        : Path.Combine(_store.Settings.TeamFolder!, FolderName);
    private string? MyFile => Root is null ? null : Path.Combine(Root, ClientId() + ".jsonl");

    private string ClientId()
    {
        if (string.IsNullOrEmpty(_store.Settings.ClientId))
        {
            // The id is created once and saved right away, so the log file name stays the same
            // across runs.
            _store.Settings.ClientId = Guid.NewGuid().ToString("N");
            _store.SaveSettings();
        }
        return _store.Settings.ClientId;
    }

    public void Start()
    {
        Stop();
        LastError = null;
        var root = Root;
        if (root is null) return;
        try { Directory.CreateDirectory(root); }
        catch (Exception ex) { LastError = ex.Message; return; }
        Running = true;
        // Pulling before pushing means this client's snapshot is published after the team's newer
        // edits have been merged in.
        PullAll();
        // Any notes that were already shared get their current state appended.
        PushAll();  // 켜기 전에 이미 공유돼 있던 로컬 노트를 연산으로 발행
        try
        {
            // 공유 폴더를 지켜봐 남의 저장을 폴링 공백 없이 바로 씹는다. 연속 저장은
            // 한 묶음의 배치로 — 누적치를 한 번에 읽어 빠르게 하나로 합친다.
            _watcher = new FileSystemWatcher(root, "*.jsonl")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            _watcher.Changed += (_, _) => Nudge();
            _watcher.Created += (_, _) => Nudge();
            _watcher.Renamed += (_, _) => Nudge();
        }
        catch (Exception ex) { LastError = ex.Message; } // 폴링만으로도 동작함
        _poll.Start();
    }

    /// <summary>
    /// 파일 이벤트가 난 스레드는 UI 스레드와 별개라, Windows Forms 타이머를 거기서 건드리면
    /// 조용히 안 멎는다. UI 스레드로 올려서 건드린다.
    /// </summary>
    private void Nudge()
    {
        // With no UI context captured, file events are dropped and the 60 s poll picks up the
        // changes.
        if (_ui is null) return;
        try { _ui.Post(_ => NudgeOnUi(), null); } catch { }
    }

    /// <summary>
    /// 파일 변경 뒤 1.2초 후 한 번 당겨 오도록 타이머를 앞당긴다 — 연속된 변경은 한 번의 PullAll로 묶인다.
    /// </summary>
    private void NudgeOnUi()
    {
        try
        {
            // A posted nudge can run after Stop or Dispose, so the timer is left alone in that
            // case.
            if (_disposed || !Running) return;
            _poll.Stop();
            _poll.Interval = 1200;
            _poll.Start();
        }
        catch { }
    }

    public void Stop()
    {
        Running = false;
        try { _poll.Stop(); } catch { }
        // Nudge may have cut the interval to 1.2 s; the next Start goes back to the normal 60 s.
        _poll.Interval = PollSeconds * 1000; // 다음 Start 때 들어오는 쪽 기본값으로
        try { if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); } } catch { }
        _watcher = null;
        // Clearing the offsets makes the next Start read every log from 0; Merge's timestamp
        // checks stop old ops from being applied twice.
        lock (_gate) _readMarks.Clear(); // 다음 켜짐 때 처음부터 다시 — 놓친 연산 보정
    }

    /// <summary>로컬 편집/삭제를 내 로그에 연산으로 기록(최신 상태가 아니라 의도를 보낸다).</summary>
    public void Push(NoteModel? n)
    {
        if (!Running || n == null) return;
        if (!n.Shared) return; // 공유하지 않는 노트는 기록하지 않음
        Append(new TeamOp
        {
            Ts = Now(),
            ClientId = ClientId(),
            Op = n.DeletedAt != null ? "delete" : "upsert",
            NoteId = n.Id,
            Note = n.DeletedAt != null ? null : n
        });
    }

    public void PushUnshare(string noteId)
    {
        if (!Running || string.IsNullOrEmpty(noteId)) return;
        // 공유를 끄면 팀 쪽에는 삭제 연산으로 내린다.
        Append(new TeamOp
        {
            Ts = Now(),
            ClientId = ClientId(),
            Op = "delete",
            NoteId = noteId
        });
    }

    /// <summary>켬 순간 — 이미 공유돼 있던 로컬 노트를 연산으로 발행한다.</summary>
    private void PushAll()
    {
        // The list is copied first because Push may change the store while this loop runs.
        foreach (var n in _store.Notes.Where(x => x.Shared && x.DeletedAt == null).ToList())
            Push(n);
    }

    private void Append(TeamOp op)
    {
        var path = MyFile;
        if (path is null) return;
        try
        {
            // Compaction happens before the append, so the new line always lands after the
            // snapshot.
            CompactIfBig(path);
            var line = JsonSerializer.Serialize(op, SerOpt) + "\n";
            // FileShare.ReadWrite lets other clients read the log while it is being appended to.
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // UTF-8 is written without a BOM, so every line, including the first, is pure JSON.
            var bytes = new UTF8Encoding(false).GetBytes(line);
            fs.Write(bytes, 0, bytes.Length);
            LastError = null;
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>한 클라이언트의 로그가 너무 커지면 노트별 최신 연산만 남겨 스냅샷화한다
    /// — 임시 파일에 쓴 뒤 교체.</summary>
    private void CompactIfBig(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length < CompactOverBytes) return;
            var latest = new Dictionary<string, TeamOp>(StringComparer.Ordinal);
            foreach (var op in ReadOps(path, 0, out _, out _))
            {
                var key = op.NoteId ?? op.Note?.Id;
                if (string.IsNullOrEmpty(key)) continue;
                // Using >= lets a later line with the same Ts replace an earlier one, so file
                // order breaks ties.
                if (!latest.TryGetValue(key, out var prev) || op.Ts >= prev.Ts) latest[key] = op;
            }
            var sb = new StringBuilder();
            // Ops are written out in time order, so a reader that starts over from byte 0 applies
            // them in the same order as before.
            foreach (var op in latest.Values.OrderBy(o => o.Ts))
                sb.Append(JsonSerializer.Serialize(op, SerOpt)).Append('\n');
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // The snapshot goes to a temp file first and then replaces the log in one move, so the
            // log is never left half written.
            File.Move(tmp, path, overwrite: true);
        }
        catch { } // 압축 실패는 데이터에 해롭지 않음(다음 기회에 재시도)
    }

    /// <summary>
    /// 다른 클라이언트들의 로그에서 아직 처리하지 않은 부분만 읽어 합친다.
    /// </summary>
    public void PullAll()
    {
        // Ticks can arrive after Stop, and this check turns them into no-ops.
        if (!Running) return; // 취소된 타이머가 막 틱을 한 번 더 보낸 경우
        // 재촉(Nudge)으로 당겨진 간격을 기본값으로 되돌림
        _poll.Interval = PollSeconds * 1000;
        var root = Root;
        if (root is null) return;
        bool changed = false;
        try
        {
            var mine = Path.GetFileName(MyFile);
            foreach (var path in Directory.GetFiles(root, "*.jsonl"))
            {
                // The own log is matched by name without case, the same as _readMarks keys,
                // because Windows paths ignore case.
                if (string.Equals(Path.GetFileName(path), mine, StringComparison.OrdinalIgnoreCase)) continue;
                ReadMark? mark;
                lock (_gate) _readMarks.TryGetValue(path, out mark);
                long size = 0;
                DateTime created;
                try
                {
                    var info = new FileInfo(path);
                    size = info.Length;
                    created = info.CreationTimeUtc;
                }
                catch { continue; }
                var from = mark?.Offset ?? 0;
                // A file that shrank, has a new creation time, or whose bytes before the old
                // offset differ has been replaced or compacted, so it is read again from the
                // start.
                if (mark != null && (size < from || created != mark.CreatedUtc ||
                                     !TailMatches(path, from, mark.Tail)))
                    from = 0; // 교체(제자리 덮어쓰기 압축) — 새로 합친다
                // When the file is the same size as the last read, there is nothing to do.
                if (size == from) continue;
                var ops = ReadOps(path, from, out long endOffset, out var tail);
                foreach (var op in ops)
                {
                    if (Merge(op)) changed = true;
                }

                lock (_gate)
                {
                    _readMarks[path] = new ReadMark
                    {
                        Offset = endOffset, CreatedUtc = created,
                        // A failed read gives no tail; the one checked before is kept.
                        Tail = tail.Length > 0 || mark == null ? tail : mark.Tail
                    };
                }
            }
            LastError = null;
        }
        catch (Exception ex) { LastError = ex.Message; }
        if (!changed) return;
        // 저장을 예약하고 구독자에게 알린다.
        _store.MarkDirty();
        try { Changed?.Invoke(); } catch { }
    }

    // ---------- 로그(파일) I/O ----------

    /// <summary>from(바이트 오프셋)부터 끝까지 온전한 줄만 파싱한다. endOffset은 마지막 줄바꿈 뒤,
    /// tail은 그 직전 최대 64바이트 — 다음 읽기에서 파일이 교체됐는지 확인하는 데 쓴다.</summary>
    private static IEnumerable<TeamOp> ReadOps(string path, long from, out long endOffset, out byte[] tail)
    {
        var list = new List<TeamOp>();
        endOffset = from;
        tail = Array.Empty<byte>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var seekStart = Math.Max(0L, from - TailBytes);
            fs.Seek(seekStart, SeekOrigin.Begin);
            var ms = new MemoryStream();
            fs.CopyTo(ms);
            var data = ms.GetBuffer();
            int total = (int)ms.Length;
            // ReadOps starts reading up to 64 bytes before from so the stored tail can be rebuilt
            // even when no new full line arrives; fromIn is where parsing begins inside that
            // buffer.
            int fromIn = (int)(from - seekStart);
            int lastNl = -1;
            for (int i = total - 1; i >= fromIn; i--)
                if (data[i] == (byte)'\n') { lastNl = i; break; }
            // With no newline after from, the partial last line is left for a later read:
            // endOffset stays at from and the tail is the same bytes that were checked before.
            if (lastNl < 0) { tail = Slice(data, Math.Max(0, fromIn - TailBytes), fromIn); return list; }
            int start = fromIn;
            for (int i = fromIn; i <= lastNl; i++)
            {
                if (data[i] != (byte)'\n') continue;
                // '\r' is trimmed so lines ending in CRLF still parse.
                var text = Encoding.UTF8.GetString(data, start, i - start).TrimEnd('\r');
                start = i + 1;
                if (text.Length == 0) continue;
                try { var op = JsonSerializer.Deserialize<TeamOp>(text, SerOpt); if (op != null) list.Add(op); }
                catch { } // 손상 줄은 건너뜀
            }
            // endOffset points just past the last newline, so a line still being written is read
            // again in full next time. Example: seekStart 936, lastNl 150 gives 1087.
            endOffset = seekStart + lastNl + 1;
            // The tail is the up-to-64 bytes ending at endOffset, the same span TailMatches
            // compares at that offset on the next pull.
            tail = Slice(data, Math.Max(0, (lastNl + 1) - TailBytes), lastNl + 1);
        }
        catch { }
        return list;
    }

    private static byte[] Slice(byte[] buf, int from, int to)
    {
        if (to <= from) return Array.Empty<byte>();
        var r = new byte[to - from];
        Buffer.BlockCopy(buf, from, r, 0, r.Length);
        return r;
    }

    /// <summary>이전 처리 위치 직전의 바이트가 저장돼 있던 꼬리와 같은지 — 압축(제자리 덮어쓰기)으로
    /// 파일이 짧아지거나 중간이 바뀐 경우를 잡아낸다.</summary>
    private static bool TailMatches(string path, long offset, byte[]? tail)
    {
        // An empty tail means nothing was read yet from that file, so there is nothing to compare.
        if (tail == null || tail.Length == 0) return true;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // An offset smaller than the tail, or past the end of the file, cannot match the
            // stored bytes.
            if (offset < tail.Length || fs.Length < offset) return false;
            fs.Seek(offset - tail.Length, SeekOrigin.Begin);
            var cur = new byte[tail.Length];
            int read = 0;
            while (read < cur.Length)
            {
                int n = fs.Read(cur, read, cur.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return new ReadOnlySpan<byte>(cur).SequenceEqual(tail);
        }
        catch { return false; }
    }

    private static readonly JsonSerializerOptions SerOpt = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>한 클라이언트 로그의 읽은 위치 — 오프셋과 식별용 메타.</summary>
    private sealed class ReadMark
    {
        public long Offset;
        public DateTime CreatedUtc;
        public byte[] Tail = Array.Empty<byte>(); // 처리 위치 직전 바이트(교체 감지용)
    }

    /// <summary>연산 하나를 로컬 스토어에 합친다. last-write-wins(클라이언트 시각 기준).</summary>
    private bool Merge(TeamOp op)
    {
        if (op == null) return false; // 손상·불완전한 로그 줄
        // Ops from this client are skipped even if a compacted file or a copied file carries our
        // own id.
        if (string.Equals(op.ClientId, _store.Settings.ClientId, StringComparison.Ordinal)) return false; // 내 연산
        var id = string.IsNullOrEmpty(op.NoteId) ? op.Note?.Id : op.NoteId;
        if (string.IsNullOrEmpty(id)) return false;
        var existing = _store.Notes.FirstOrDefault(n => n.Id == id);
        // Once a note is unshared locally, later team ops for it are ignored, and a replay from
        // offset 0 does not share it again.
        if (existing is { Shared: false }) return false; // Owner cancelled its publication; stale replay must remain cancelled

        if (string.Equals(op.Op, "delete", StringComparison.OrdinalIgnoreCase))
        {
            if (existing is null || existing.DeletedAt != null) return false;
            // A delete loses to a local edit that is newer than the op, with both compared in UTC
            // ms.
            if (ToUnixMs(existing.UpdatedAt) > op.Ts) return false; // 이미 더 새로운 수정이 있으면 무시
            // The delete time is local time, not op.Ts, which is the same style as UpdatedAt.
            existing.DeletedAt = DateTime.Now;
            // The op's timestamp is stored, so an older upsert read later cannot bring it back.
            existing.UpdatedAt = FromUnixMs(op.Ts);
            return true;
        }

        if (op.Note == null) return false;
        op.Note.Id = id;
        Transfer.Normalize(op.Note); // 격리: 멤버의 오염된 values 때문에 로컬 노트가 깨지지 않게
        if (existing == null)
        {
            // Notes that come from the team are marked Shared, so later edits to them go out
            // again.
            op.Note.Shared = true;
            // A new note only stays attached when its target is not empty.
            op.Note.Attached = op.Note.Attached && op.Note.Target is { IsEmpty: false };
            // As for an update below, the op's timestamp is stored.
            op.Note.UpdatedAt = FromUnixMs(op.Ts);
            _store.Notes.Add(op.Note);
            return true;
        }

        // An equal timestamp keeps the local copy, so an upsert never changes a note it is tied
        // with.
        if (ToUnixMs(existing.UpdatedAt) >= op.Ts) return false;
        existing.Text = op.Note.Text;
        existing.Items = op.Note.Items;
        existing.ChecklistMode = op.Note.ChecklistMode;
        existing.ColorIndex = op.Note.ColorIndex;
        existing.Kind = op.Note.Kind;
        existing.LabelIcon = op.Note.LabelIcon;
        existing.Tags = op.Note.Tags;
        // The incoming timestamp is stored, so replaying the same op later fails the check above.
        existing.UpdatedAt = FromUnixMs(op.Ts);
        existing.DeletedAt = null;
        existing.Shared = true;
        return true;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static long ToUnixMs(DateTime t) => new DateTimeOffset(t.ToUniversalTime()).ToUnixTimeMilliseconds();
    private static DateTime FromUnixMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        try { _poll.Dispose(); } catch { }
    }
}
