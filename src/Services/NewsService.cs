using System.Net.Http;
using System.Text;
using System.Text.Json;
using WindowPin.Models;

namespace WindowPin.Services;

/// <summary>
/// News / announcement feed. Decoration-grade: any failure (offline, timeout, server error)
/// is swallowed and the last cached feed keeps showing. Never affects window pinning.
/// </summary>
public sealed class NewsService : IDisposable
{
    /// <summary>
    /// One shared client for every feed, version and event request; the 12 s timeout caps each call
    /// so a stalled server only delays the next tick.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    static HttpClient CreateClient()
    {
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        h.Timeout = TimeSpan.FromSeconds(12);
        h.DefaultRequestHeaders.UserAgent.ParseAdd("WindowPin/" + LegalText.Version + " (Windows)");
        return h;
    }

    private const int UpdateIntervalMs = 86_400_000; // recheck lightly once per day
    private const int UpdateRetryMs = 3_600_000;

    private readonly NoteStore _store;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly System.Windows.Forms.Timer _updTimer;
    private bool _busy, _verBusy;
    private bool _disposed;

    public NewsFeed Feed { get; private set; } = new();
    public VersionInfo? Latest { get; private set; }
    public event Action? Updated;
    public event Action? VersionChecked;

    public NewsService(NoteStore store)
    {
        _store = store;
        // The first tick fires 20 s after Start, then the handler resets the interval from the
        // feed's PollSeconds.
        _timer = new System.Windows.Forms.Timer { Interval = 20_000 };
        // PollSeconds is clamped to 600..86,400 s, so a feed value of 60 still polls every 10
        // minutes and a missing feed uses 21,600 s (6 h).
        _timer.Tick += (_, _) => { _timer.Interval = Math.Clamp(Feed?.PollSeconds ?? 21_600, 600, 86_400) * 1000; _ = RefreshAsync(); };
        _updTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        // The first check runs 30 s after Start; the interval is set to a day before awaiting so a
        // thrown or failed check never leaves the short startup delay in place.
        _updTimer.Tick += async (_, _) =>
        {
            _updTimer.Interval = UpdateIntervalMs;
            // A failed check retries in an hour instead of a day, unless the service was disposed
            // or checks were switched off while the request was in flight.
            if (!await CheckVersionAsync(manual: false).ConfigureAwait(true) && !_disposed && _updTimer.Enabled)
                _updTimer.Interval = UpdateRetryMs;
        };
    }

    public void Start()
    {
        LoadCache();
        // Raised before any network call so cached notices render even when offline.
        Updated?.Invoke();
        if (_store.Settings.ReceiveNews) _timer.Start();
        if (_store.Settings.CheckUpdates) _updTimer.Start();
    }

    public void SetEnabled(bool on)
    {
        _store.Settings.ReceiveNews = on;
        _store.SaveSettings();
        if (on)
        {
            if (!_timer.Enabled) { _timer.Interval = 3_000; _timer.Start(); } // confirm immediately after a deliberate toggle
        }
        else _timer.Stop();
    }

    public void SetUpdateEnabled(bool on)
    {
        _store.Settings.CheckUpdates = on;
        _store.SaveSettings();
        if (on)
        {
            // A short 3 s first tick gives quick feedback after the user turns checks on; the tick
            // handler then restores the daily interval.
            if (!_updTimer.Enabled) { _updTimer.Interval = 3_000; _updTimer.Start(); }
        }
        else _updTimer.Stop();
    }

    private string CachePath => Path.Combine(_store.RootDir, "news.json");

    private void LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            var f = JsonSerializer.Deserialize<NewsFeed>(File.ReadAllText(CachePath, Encoding.UTF8));
            if (f != null) Feed = f;
        }
        catch { }
    }

    private void SaveCache()
    {
        // Writes UTF-8 without a BOM; failures are ignored because the cache is only a display
        // fallback.
        try { File.WriteAllText(CachePath, JsonSerializer.Serialize(Feed, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false)); }
        catch { }
    }

    /// <summary>Notices the user has not dismissed, unexpired, strongest first.</summary>
    public List<NewsItem> Visible()
    {
        var hidden = _store.Settings.DismissedNews ?? new();
        var now = DateTime.UtcNow;
        // Items without an Id are dropped because dismissal is tracked by Id; EndsAt is compared
        // in UTC so local and UTC timestamps expire alike.
        return (Feed?.Items ?? new()).Where(i => i != null && !string.IsNullOrEmpty(i.Id))
            .Where(i => !hidden.Contains(i.Id))
            .Where(i => !i.EndsAt.HasValue || i.EndsAt.Value.ToUniversalTime() > now)
            .OrderByDescending(i => i.Priority).ThenByDescending(i => i.PublishedAt ?? DateTime.MinValue).ToList();
    }

    public void Dismiss(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _store.Settings.DismissedNews ??= new();
        if (!_store.Settings.DismissedNews.Contains(id)) _store.Settings.DismissedNews.Add(id);
        // Keeps only the newest 300 dismissed ids, dropping the oldest from the front; with 305
        // entries the first 5 are removed.
        if (_store.Settings.DismissedNews.Count > 300)
            _store.Settings.DismissedNews.RemoveRange(0, _store.Settings.DismissedNews.Count - 300);
        _store.SaveSettings();
        _ = ReportAsync(id, "dismiss");
        Updated?.Invoke();
    }

    public async Task RefreshAsync()
    {
        // _busy stops overlapping fetches when a tick arrives while a slow request is still
        // pending.
        if (_disposed || _busy || !_store.Settings.ReceiveNews) return;
        _busy = true;
        try
        {
            var url = _store.Settings.ApiBase.TrimEnd('/')
                      + "/v1/feed?lang=" + Uri.EscapeDataString(Loc.Lang)
                      + "&ver=" + Uri.EscapeDataString(LegalText.Version) + "&os=win";
            var json = await Http.GetStringAsync(url).ConfigureAwait(true); // back on UI thread to update state/raise Updated
            var f = JsonSerializer.Deserialize<NewsFeed>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A notice the feed gives without a date counts as published when it first came, so a
            // toast pops up once.
            foreach (var i in f?.Items?.Where(i => i is { PublishedAt: null }) ?? [])
                i.PublishedAt = Feed?.Items?.FirstOrDefault(o => o?.Id == i.Id)?.PublishedAt ?? DateTime.UtcNow;
            // The cache and UI change only on a successfully parsed feed, so a failed fetch keeps
            // the previous notices.
            if (f != null) { f.FetchedAt = DateTime.UtcNow; Feed = f; SaveCache(); Updated?.Invoke(); }
        }
        catch { /* offline / 5xx */ }
        finally { _busy = false; }
    }

    public Task CheckVersionAsync() => CheckVersionAsync(false);

    /// <summary>
    /// Asks the service for stable channel updates. Returns true only on a successful response
    /// from the service (even if no update). Returns false on network errors so the caller can
    /// retry soon instead of waiting a whole day. Null Latest = never synced.
    /// </summary>
    public async Task<bool> CheckVersionAsync(bool manual)
    {
        if (_disposed || _verBusy) return false;
        if (!manual && !_store.Settings.CheckUpdates) return false;
        _verBusy = true;
        try
        {
            var url = _store.Settings.ApiBase.TrimEnd('/')
                      + "/v1/version?channel=stable&os=win";
            var json = await Http.GetStringAsync(url).ConfigureAwait(true);
            var v = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A body that parses to null counts as a failure so the retry timer stays short.
            if (v == null) return false;
            Latest = v;
            VersionChecked?.Invoke();
            return true;
        }
        catch { return false; }
        finally { _verBusy = false; }
    }

    /// <summary>True only when the server reports a version strictly newer than the installed one (numeric compare).</summary>
    public bool UpdateAvailable(out string? version, out string? url)
    {
        version = null; url = null;
        var v = Latest;
        if (v == null || string.IsNullOrWhiteSpace(v.Latest)) return false;
        if (!IsNewer(v.Latest!, LegalText.Version)) return false;
        version = v.Latest;
        // Falls back to the configured site URL when the server gives no download link.
        url = string.IsNullOrWhiteSpace(v.Url) ? _store.Settings.SiteUrl : v.Url;
        return true;
    }

    /// <summary>
    /// Whether the shell may (re)open the upgrade prompt: a newer build exists and the user has
    /// neither skipped this version nor deferred the prompt within the last 24h.
    /// </summary>
    public bool ShouldPromptUpdate()
    {
        if (!UpdateAvailable(out var v, out _)) return false;
        var s = _store.Settings;
        if (string.Equals(s.SkipUpdateVersion, v, StringComparison.OrdinalIgnoreCase)) return false;
        // A deferral that has not expired suppresses the prompt for every version, unlike a skip,
        // which matches one version string only.
        if (s.UpdateDeferUntilUtc > DateTime.UtcNow) return false;
        return true;
    }

    /// <summary>Defer the upgrade prompt for 24h.</summary>
    public void DeferUpdate()
    {
        var s = _store.Settings;
        s.UpdateDeferUntilUtc = DateTime.UtcNow.AddHours(24);
        s.LastUpdateNotified = "";
        _store.SaveSettings();
    }

    /// <summary>Skip one announced version.</summary>
    public void SkipUpdate(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        _store.Settings.SkipUpdateVersion = version;
        _store.SaveSettings();
    }

    internal static bool IsNewer(string a, string b)
    {
        try
        {
            // Non-numeric parts count as 0, so "1.2.beta" compares as 1.2.0.
            int[] pa = a.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            int[] pb = b.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            // Missing trailing parts count as 0, so "1.2" versus "1.2.0" is not newer; equal
            // versions return false.
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x > y;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Best-effort report of a user action on a feed item.</summary>
    public async Task ReportAsync(string id, string type)
    {
        // Usage signals are sent only while news is enabled, so turning news off also stops event
        // reports.
        if (!_store.Settings.ReceiveNews || string.IsNullOrEmpty(id)) return;
        try
        {
            var url = _store.Settings.ApiBase.TrimEnd('/') + "/v1/events";
            var body = JsonSerializer.Serialize(new { c = ClientId(), id, type, lang = Loc.Lang, ver = LegalText.Version });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content).ConfigureAwait(true);
        }
        catch { /* best effort */ }
    }

    /// <summary>One-shot lifecycle signals (install / Nth-day alive).</summary>
    private async Task SendLifecycleAsync(string kind, int day)
    {
        if (!_store.Settings.ReceiveNews) return;
        try
        {
            var url = _store.Settings.ApiBase.TrimEnd('/') + "/v1/app-event";
            var body = JsonSerializer.Serialize(new { c = ClientId(), e = kind, d = day, l = Loc.Lang, v = LegalText.Version });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content).ConfigureAwait(true);
        }
        catch { }
    }

    private static readonly int[] AliveDays = { 1, 7, 30 };

    /// <summary>Call once per launch: records install time and emits alive@N once per N.</summary>
    public async Task MarkStartupAsync()
    {
        var s = _store.Settings;
        if (s.InstalledUtc == DateTime.MinValue)
        {
            s.InstalledUtc = DateTime.UtcNow;
            _store.SaveSettings();
            await SendLifecycleAsync("install", 0).ConfigureAwait(true);
            return;
        }
        // Whole days since install, truncated; 6.9 days counts as 6, so alive@7 waits for day 7.
        int days = (int)(DateTime.UtcNow - s.InstalledUtc).TotalDays;
        foreach (var d in AliveDays)
        {
            // LastAliveDay only rises, so after a long gap every passed milestone fires once, in
            // ascending order, on the same launch.
            if (days < d || d <= s.LastAliveDay) continue;
            s.LastAliveDay = d; // mark first so a crash mid-POST can't double-signal
            _store.SaveSettings();
            await SendLifecycleAsync("alive", d).ConfigureAwait(true);
        }
    }

    /// <summary>One-shot first real pin after install.</summary>
    public async Task MarkFirstPinAsync()
    {
        var s = _store.Settings;
        if (s.FirstPinReported) return;
        s.FirstPinReported = true; // single best-effort POST; never retried
        _store.SaveSettings();
        await SendLifecycleAsync("first_pin", 0).ConfigureAwait(true);
    }

    private string ClientId()
    {
        if (string.IsNullOrEmpty(_store.Settings.ClientId))
        {
            // Created lazily and persisted so every later signal reuses the same id.
            _store.Settings.ClientId = Guid.NewGuid().ToString("N");
            _store.SaveSettings();
        }
        return _store.Settings.ClientId;
    }

    public void Dispose()
    {
        // Timers are stopped here, but the shared HttpClient is static and outlives this instance.
        if (_disposed) return;
        _disposed = true;
        try { _timer.Stop(); _timer.Dispose(); } catch { }
        try { _updTimer.Stop(); _updTimer.Dispose(); } catch { }
    }
}
