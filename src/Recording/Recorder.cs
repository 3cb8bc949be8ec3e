using System.Globalization;
using NorviRia.Data;
using NorviRia.Player;
using NorviRia.Sources;

namespace NorviRia.Recording;

/// <summary>
/// Records live channels to files: the provider's stream is copied as it arrives, from the start until the end,
/// into the recordings folder. A scheduled recording is started by a timer; one stopped early keeps what it has.
/// </summary>
internal sealed class Recorder : IDisposable
{
    private readonly Db _db;
    private readonly Catalog _catalog;
    private readonly PlayerService _player;
    private readonly SourceManager _sources;
    private readonly SettingsStore _settings;
    private readonly HttpClient _http;
    private readonly string _dataDir;
    private readonly object _gate = new();
    private readonly Dictionary<long, (CancellationTokenSource Cts, Task Run)> _running = new();
    private Timer? _timer;
    private bool _disposed;
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Asks for a folder; set by the app window, null where no folder can be picked.</summary>
    public Func<string?>? PickFolder { get; set; }

    public Recorder(Db db, Catalog catalog, PlayerService player, SourceManager sources, SettingsStore settings,
        HttpClient http, string dataDir)
    {
        _db = db;
        _catalog = catalog;
        _player = player;
        _sources = sources;
        _settings = settings;
        _http = http;
        _dataDir = dataDir;
        player.RecordingFile = id =>
        {
            using var c = _db.Open();
            var row = c.Query("SELECT title, channel, logo, file FROM recordings WHERE id = $id",
                r => (Name: r.S(0), Sub: r.S(1), Image: r.S(2), File: r.S(3)), ("$id", id)).FirstOrDefault();
            return row.File is { } file && File.Exists(file) ? row : throw new KeyNotFoundException("Recording not found.");
        };
    }

    /// <summary>Starts the timer that begins scheduled recordings, and carries on the ones the last run left going.</summary>
    public void Start() => _timer = new Timer(_ => StartDue(), null, 0, 1000);

    /// <summary>The recordings, newest first.</summary>
    public object List() => Items(null);

    private List<RecordingDto> Items(long? id)
    {
        using var c = _db.Open();
        return c.Query("SELECT id, channel_id, title, channel, logo, start, stop, state, file FROM recordings " +
            "WHERE $id IS NULL OR id = $id ORDER BY start DESC, id DESC",
            r => new RecordingDto(r.L(0), r.L(1), r.S(2)!, r.S(3)!, r.S(4), r.L(5), r.L(6), r.S(7)!,
                r.S(8) is { } f && File.Exists(f) ? new FileInfo(f).Length : 0), ("$id", id));
    }

    /// <summary>
    /// Records a channel from <c>Start</c> (none: now) until <c>End</c>. One that starts now resolves its link first,
    /// so a dead channel answers with a sentence instead of an empty file.
    /// </summary>
    public async Task<object> AddAsync(RecordingInput input, CancellationToken ct)
    {
        var ch = _catalog.Channel(input.ChannelId) ?? throw new KeyNotFoundException("Channel not found.");
        _player.CheckAdult("live", ch.Id);
        var start = Math.Max(input.Start ?? Now, Now);
        if (input.End <= start)
        {
            throw new SourceException("A recording has to end after it starts.");
        }
        var ctx = start <= Now ? await _player.ResolveAsync(new PlayRequest { Kind = "live", Id = ch.Id }, ct) : null;
        long id;
        using (var c = _db.Open())
        {
            id = c.Scalar<long>("INSERT INTO recordings (channel_id, title, channel, logo, start, stop, state) " +
                "VALUES ($ch, $t, $n, $l, $s, $e, 'scheduled') RETURNING id", ("$ch", ch.Id),
                ("$t", Json.Clean(input.Title) ?? ch.Name), ("$n", ch.Name), ("$l", ch.Logo), ("$s", start), ("$e", input.End));
        }
        if (ctx is not null)
        {
            Begin(id, ctx);
        }
        return Items(id)[0];
    }

    /// <summary>Stops a recording that is running and keeps its file; any other is deleted with its file.</summary>
    public object Delete(long id)
    {
        (CancellationTokenSource Cts, Task Run)? running;
        lock (_gate)
        {
            running = _running.TryGetValue(id, out var run) ? run : null;
        }
        using var c = _db.Open();
        if (running is { } r)
        {
            c.Exec("UPDATE recordings SET state = 'stopped' WHERE id = $id", ("$id", id));
            r.Cts.Cancel();
            r.Run.Wait();   // its file closed, so the next Delete removes it
            return Items(id)[0];
        }
        var file = c.Query("SELECT file FROM recordings WHERE id = $id", r => r.S(0), ("$id", id)).FirstOrDefault();
        if (c.Exec("DELETE FROM recordings WHERE id = $id", ("$id", id)) == 0)
        {
            throw new KeyNotFoundException("Recording not found.");
        }
        c.Exec("DELETE FROM history WHERE kind = 'recording' AND ext_id = $e", ("$e", id.ToString(CultureInfo.InvariantCulture)));
        if (file is not null && File.Exists(file))
        {
            File.Delete(file);
        }
        return List();
    }

    private void StartDue()
    {
        try
        {
            using var c = _db.Open();
            foreach (var id in c.Query("SELECT id FROM recordings WHERE state IN ('scheduled', 'recording') AND start <= $now",
                r => r.L(0), ("$now", Now)))
            {
                Begin(id, null);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Starting recordings failed: " + ex.Message);
        }
    }

    /// <summary>Marks a recording as running and copies its stream in the background, unless it already runs.</summary>
    private void Begin(long id, PlayerService.Context? ctx)
    {
        lock (_gate)
        {
            if (_disposed || _running.ContainsKey(id))
            {
                return;
            }
            using var c = _db.Open();
            var row = c.Query("SELECT channel_id, title, stop, file FROM recordings WHERE id = $id AND state IN ('scheduled', 'recording')",
                r => (Channel: r.L(0), Title: r.S(1)!, Stop: r.L(2), File: r.S(3)), ("$id", id)).FirstOrDefault();
            if (row.Title is null)
            {
                return;
            }
            var folder = Folder();
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Recording {row.Title} failed: {ex.Message}");
                c.Exec("UPDATE recordings SET state = 'failed' WHERE id = $id", ("$id", id));
                return;
            }
            var file = row.File ?? Path.Combine(folder, $"{id} {string.Join("_", row.Title.Split(Path.GetInvalidFileNameChars()))}.ts");
            c.Exec("UPDATE recordings SET state = 'recording', file = $f WHERE id = $id", ("$f", file), ("$id", id));
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(0, row.Stop - Now)));
            _running[id] = (cts, Task.Run(() => RecordAsync(id, row.Channel, row.Title, file, ctx, cts.Token)));
        }
    }

    /// <summary>
    /// Copies the stream once, until the end time or until the stream ends.
    /// </summary>
    private async Task RecordAsync(long id, long channelId, string title, string file, PlayerService.Context? ctx,
        CancellationToken ct)
    {
        Log.Info($"Recording {title}");
        try
        {
            ctx ??= await _player.ResolveAsync(new PlayRequest { Kind = "live", Id = channelId }, ct);
            var ch = _catalog.Channel(channelId) ?? throw new KeyNotFoundException("Channel not found.");
            var (ua, referrer) = PlayerService.Headers(ch.Headers);
            ua ??= _sources.Get(ch.SourceId) is { } src ? _sources.UserAgentFor(src) : _settings.Current.EffectiveUserAgent;
            await using var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var req = new HttpRequestMessage(HttpMethod.Get, ctx.Url);
            req.Headers.TryAddWithoutValidation("User-Agent", ua);
            if (referrer is not null)
            {
                req.Headers.TryAddWithoutValidation("Referer", referrer);
            }
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();
            await (await res.Content.ReadAsStreamAsync(ct)).CopyToAsync(output, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warn($"Recording {title} failed: {ex.Message}");
        }
        lock (_gate)
        {
            _running.Remove(id);
            if (_disposed)
            {
                return; // the next start carries on with it
            }
        }
        using var c = _db.Open();
        c.Exec("UPDATE recordings SET state = $s WHERE id = $id AND state = 'recording'",
            ("$s", File.Exists(file) && new FileInfo(file).Length > 0 ? "done" : "failed"), ("$id", id));
    }

    // --- storage ---

    /// <summary>The folder recordings are written to: the one chosen, or Recordings in the data folder.</summary>
    private string Folder()
    {
        using var c = _db.Open();
        return Path.GetFullPath(c.Scalar<string>("SELECT value FROM settings WHERE key = 'recordingsFolder'")
            ?? Path.Combine(_dataDir, "Recordings"));
    }

    private static List<DriveInfo> Drives() => DriveInfo.GetDrives()
        .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network).ToList();

    private static bool Holds(DriveInfo d, string folder) =>
        Dir(folder).StartsWith(Dir(d.Name), StringComparison.OrdinalIgnoreCase);

    private static string Dir(string path) => Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

    public RecordingStorageDto Storage()
    {
        var folder = Folder();
        var drives = Drives();
        var current = drives.Where(d => Holds(d, folder)).MaxBy(d => d.Name.Length);
        return new RecordingStorageDto(folder, current?.AvailableFreeSpace ?? 0, current?.TotalSize ?? 0, PickFolder != null,
            drives.Select(d => new RecordingVolumeDto(d.Name, d.VolumeLabel is { Length: > 0 } l && l != d.Name ? $"{l} ({d.Name})" : d.Name,
                d.AvailableFreeSpace, d.TotalSize, d == current)).ToList());
    }

    /// <summary>
    /// Records to a volume, in Recordings of the data folder when that is on it and in TvPal Recordings at its top
    /// otherwise, or, with <c>pick</c>, to a folder picked in the app window.
    /// </summary>
    public RecordingStorageDto SetStorage(RecordingStorageInput input)
    {
        string? folder;
        if (input.Pick == true)
        {
            folder = (PickFolder ?? throw new SourceException("A folder can only be picked in the app window."))();
        }
        else
        {
            var drives = Drives();
            var d = drives.FirstOrDefault(d => d.Name == input.Id) ?? throw new KeyNotFoundException("Volume not found.");
            var data = Path.Combine(Path.GetFullPath(_dataDir), "Recordings");
            folder = drives.Where(x => Holds(x, data)).MaxBy(x => x.Name.Length) == d
                ? data : Path.Combine(d.Name, "TvPal Recordings");
        }
        if (folder is null)
        {
            return Storage();
        }
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SourceException("Recordings can not be written there.");
        }
        using (var c = _db.Open())
        {
            c.Exec("INSERT INTO settings (key, value) VALUES ('recordingsFolder', $v) " +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", folder));
        }
        return Storage();
    }

    /// <summary>Ends the running recordings for now; they are carried on at the next start if their time has not passed.</summary>
    public void Dispose()
    {
        _timer?.Dispose();
        Task[] runs;
        lock (_gate)
        {
            _disposed = true;
            runs = _running.Values.Select(r => r.Run).ToArray();
            foreach (var r in _running.Values)
            {
                r.Cts.Cancel();
            }
        }
        Task.WaitAll(runs, TimeSpan.FromSeconds(3));
    }
}

internal sealed record RecordingDto(long Id, long ChannelId, string Title, string Channel, string? Logo, long Start, long End,
    string State, long Size);
