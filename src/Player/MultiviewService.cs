/*
 * Runs up to four mpv players side by side as tiles, each drawn into a native video panel from the
 * window host, or with null outputs when headless. SetAsync, RetryAsync and StopAsync each hold
 * the _ops semaphore while they create, restart or release players, so these operations never
 * interleave. Tile fields and the shared flags are guarded by _gate, because mpv callbacks change
 * them from other threads. Every change sets _dirty, and a 250 ms timer then publishes a fresh
 * snapshot to the hub. Each tile's Generation counter rises on every start or release, which makes
 * any pending reconnect stale.
 */
using System.Globalization;
using NorviRia.Api;
using NorviRia.Data;
using NorviRia.Sources;

namespace NorviRia.Player;

/// <summary>Up to four live streams, one per native video panel. Audio comes from focus only; tile players stay muted. 250 ms events are coalesced.</summary>
internal sealed class MultiviewService : IDisposable
{
    /// <summary>
    /// Bounds the tile array, the viewport array and the channel list taken by SetAsync.
    /// </summary>
    public const int Max = 4;
    /// <summary>
    /// Sets how many automatic reconnects a tile makes before it shows an error; StartAsync and a
    /// clean run of over 20 seconds both reset the count.
    /// </summary>
    private const int MaxRetries = 5;
    private readonly PlayerService _player;
    private readonly Catalog _catalog;
    private readonly SettingsStore _settings;
    private readonly EventHub _hub;
    private readonly Func<IWindowHost?> _window;
    private readonly bool _headless;
    /// <summary>
    /// Calls Flush every 250 ms, from construction until Dispose.
    /// </summary>
    private readonly System.Threading.Timer _flush;
    private bool _active, _paused;
    /// <summary>
    /// _count is the number of slots SetAsync was given, empty ones included, and Snapshot reports
    /// exactly that many tiles; _focus stays within 0.._count-1.
    /// </summary>
    private int _count, _focus;
    private double _vw, _vh;
    /// <summary>
    /// Set on every change to published state and cleared by Flush, so repeated changes within one
    /// tick produce a single publish.
    /// </summary>
    private bool _dirty;
    private readonly object _gate = new();
    /// <summary>
    /// _gate covers only short field updates, while _ops serialises the awaited operations (player
    /// creation and disposal), which cannot run inside a lock.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);
    private readonly Tile[] _tiles = Enumerable.Range(0, Max).Select(i => new Tile { Index = i }).ToArray();
    /// <summary>
    /// An entry stays null until SetViewports supplies a rectangle, and PlacePanel hides a tile
    /// whose entry is null.
    /// </summary>
    private readonly double[][] _rects = new double[Max][];

    public MultiviewService(PlayerService player, Catalog catalog, SettingsStore settings, EventHub hub, Func<IWindowHost?> window, bool headless)
    {
        _player = player;
        _catalog = catalog;
        _settings = settings;
        _hub = hub;
        _window = window;
        _headless = headless;
        _flush = new System.Threading.Timer(_ => Flush(), null, 250, 250);
    }

    public MultiviewDto Focus(int index)
    {
        // Ignored while inactive; otherwise the index is clamped, so with three tiles a request
        // for 7 focuses tile 2.
        lock (_gate) { if (!_active) return Snapshot(); _focus = Math.Clamp(index, 0, Math.Max(0, _count - 1)); _dirty = true; }
        // Called outside the lock because it sets properties on the players.
        RouteAudio(); return Snapshot();
    }

    public void SetViewports(IReadOnlyList<double[]> rects, double vw, double vh)
    {
        lock (_gate)
        {
            for (int i = 0; i < Max; i++)
            {
                // Missing entries and arrays shorter than four numbers become null; two rectangles
                // given for four tiles leave tiles 2 and 3 hidden.
                _rects[i] = i < rects.Count && rects[i] is { Length: >= 4 } r ? r : null!;
            }
            _vw = vw; _vh = vh;
        }
        // Each PlacePanel call reads the new rectangles under its own lock.
        foreach (var t in _tiles) PlacePanel(t);
    }

    public async Task<MultiviewDto> RetryAsync(int index)
    {
        // An out-of-range index changes nothing and only returns the current state.
        if (index is < 0 or >= Max) return Snapshot();
        var t = _tiles[index];
        await _ops.WaitAsync();
        try
        {
            PlayerService.Context? ctx; double delay;
            // A retry reuses the tile's last context and audio delay; nothing restarts when
            // multiview is inactive or the tile has no context.
            lock (_gate) { ctx = _active ? t.Ctx : null; delay = t.Delay; }
            // StartAsync raises the tile's Generation, so a reconnect already waiting for this
            // tile is dropped.
            if (ctx is not null) await StartAsync(t, ctx, delay);
            RouteAudio(); return Snapshot();
        }
        finally { _ops.Release(); }
    }

    public MultiviewDto Pause(bool? value)
    {
        bool next;
        // Passing null toggles the current pause state.
        lock (_gate) { if (!_active) return Snapshot(); next = value ?? !_paused; _paused = next; _dirty = true; }
        // Sent to every tile that has a player.
        foreach (var t in _tiles) t.Mpv?.TrySetProperty("pause", next ? "yes" : "no");
        return Snapshot();
    }

    public async Task StopAsync()
    {
        // Returns early without waiting when inactive; the check is repeated after the wait
        // because another operation may have stopped multiview in the meantime.
        lock (_gate) { if (!_active) return; }
        await _ops.WaitAsync();
        try
        {
            lock (_gate) { if (!_active) return; }
            // Releases all four tiles in parallel, disposing their players and removing their
            // panels.
            await Task.WhenAll(_tiles.Select(ClearAsync));
            lock (_gate) { _active = false; _paused = false; _count = 0; _focus = 0; _dirty = true; }
            // Publishes at once instead of waiting for the next timer tick.
            Flush();
        }
        finally { _ops.Release(); }
    }

    public MultiviewDto Snapshot()
    {
        lock (_gate)
        {
            if (!_active) return new MultiviewDto(false, 0, false, new());
            var tiles = new List<MultiviewTileDto>(_count);
            // Only the first _count tiles appear in the snapshot, so later slots are never
            // reported.
            for (int i = 0; i < _count; i++)
            {
                var t = _tiles[i];
                tiles.Add(new MultiviewTileDto(t.ChannelId, t.Ctx?.Item, t.Status, t.Error, t.Message, t.Width, t.Height));
            }
            return new MultiviewDto(true, _focus, _paused, tiles);
        }
    }

    private async Task StartAsync(Tile t, PlayerService.Context ctx, double delay)
    {
        // An existing player is reused for the new stream; one is created only when the tile has
        // none.
        var mpv = t.Mpv ?? await CreatePlayerAsync(t);
        // Reaches this branch when there is no window and the service is not headless, when no
        // panel could be added, or when the player failed to start.
        if (mpv is null) { await FailAsync(t, "Playback is not available in this mode."); return; }
        // The Generation bump makes reconnects scheduled for the previous stream stale; ReadySince
        // stays -1 until playback-restart arrives.
        lock (_gate) { t.Ctx = ctx; t.Generation++; t.Retries = 0; t.ReadySince = -1; t.Delay = delay; t.Error = t.Message = null; t.Width = t.Height = null; _dirty = true; }
        // Formatted with the invariant culture so the decimal separator is always a dot.
        mpv.TrySetProperty("audio-delay", delay.ToString(CultureInfo.InvariantCulture));
        // A new stream follows the current global pause state.
        mpv.TrySetProperty("pause", _paused ? "yes" : "no");
        Load(t, mpv, ctx);
        // History is written on the thread pool and does not delay the start.
        WriteHistory(ctx);
    }

    private void Load(Tile t, MpvPlayer mpv, PlayerService.Context ctx)
    {
        lock (_gate) { t.LastStreamError = null; t.Status = "loading"; _dirty = true; }
        // A negative return from loadfile counts as an immediate failure; any later failure
        // arrives through end-file.
        if (mpv.Command(["loadfile", ctx.Url, "replace", "-1", ctx.Options]) < 0)
            lock (_gate) { t.Status = "error"; t.Error = "The player could not open this channel."; _dirty = true; }
    }

    private Dictionary<string, string> TileOptions(bool headless)
    {
        // Starts from the main player's options, then caps the demuxer buffers for each tile,
        // forces stereo and starts muted.
        var opts = PlayerService.InitialOptions(_settings.Current);
        opts["demuxer-max-bytes"] = "48MiB";
        opts["demuxer-max-back-bytes"] = "8MiB";
        opts["demuxer-readahead-secs"] = "10";
        opts["audio-channels"] = "stereo";
        opts["mute"] = "yes";
        if (headless) { opts["vo"] = "null"; opts["ao"] = "null"; opts["force-window"] = "no"; }
        return opts;
    }

    /// <summary>
    /// Runs on the thread pool, so panel creation and player construction do not block the caller.
    /// </summary>
    private Task<MpvPlayer?> CreatePlayerAsync(Tile t) => Task.Run<MpvPlayer?>(() =>
    {
        var window = _window();
        if (window is null && !_headless) return null;
        IntPtr panel = window?.AddVideoPanel() ?? IntPtr.Zero;
        // If a window exists but cannot supply a panel, no player is created.
        if (window is not null && panel == IntPtr.Zero) return null;
        MpvPlayer mpv;
        // Null outputs are chosen when there is no window, not from the _headless flag.
        try { mpv = new MpvPlayer(panel, TileOptions(window is null)); }
        catch (Exception e) { Log.Error("A multiview player failed to start", e); if (panel != IntPtr.Zero) window!.RemoveVideoPanel(panel); return null; }
        // The handlers capture the tile, so every callback updates only its own slot.
        mpv.PropertyChanged += (name, value) => OnProperty(t, name, value);
        mpv.EventRaised += (name, detail) => OnEvent(t, name, detail);
        mpv.LogMessage += (level, message) => OnLog(t, level, message);
        foreach (var (name, format) in Observed) mpv.Observe(name, format);
        // The player is stored only once its handlers and observations are in place.
        lock (_gate) { t.Mpv = mpv; t.Panel = panel; }
        PlacePanel(t);
        return mpv;
    });

    private async Task FailAsync(Tile t, string error)
    {
        // The player and panel are released first, so the error tile shows no video.
        await ReleaseAsync(t);
        lock (_gate) { t.Status = "error"; t.Message = null; t.Error = error; _dirty = true; }
    }

    private async Task ClearAsync(Tile t)
    {
        await ReleaseAsync(t);
        // Also forgets the channel, so a later SetAsync with the same id starts that channel
        // again.
        lock (_gate) { t.ChannelId = null; t.Ctx = null; t.Status = "idle"; t.Error = t.Message = null; t.Width = t.Height = null; t.Retries = 0; _dirty = true; }
    }

    private async Task ReleaseAsync(Tile t)
    {
        MpvPlayer? mpv; IntPtr panel;
        // Takes the player and panel under the lock and clears the fields at once, so callbacks
        // and other operations stop seeing them; the Generation bump stops pending reconnects.
        lock (_gate) { mpv = t.Mpv; panel = t.Panel; t.Mpv = null; t.Panel = 0; t.Generation++; t.ReadySince = -1; }
        if (mpv is not null) await Task.Run(mpv.Dispose);
        // The panel is removed only after its player has been disposed.
        if (panel != 0) _window()?.RemoveVideoPanel(panel);
    }

    private void PlacePanel(Tile t)
    {
        IntPtr panel; double[] rect; double vw, vh; bool show;
        // Only active tiles below _count are shown.
        lock (_gate) { panel = t.Panel; rect = _rects[t.Index]; vw = _vw; vh = _vh; show = _active && t.Index < _count; }
        if (panel == 0 || _window() is not { } window) return;
        // Hidden panels are placed at zero size with a 1×1 viewport instead of being removed.
        if (!show || rect is null || vw <= 0 || vh <= 0) { window.PlaceVideoPanel(panel, 0, 0, 0, 0, 1, 1); return; }
        window.PlaceVideoPanel(panel, rect[0], rect[1], rect[2], rect[3], vw, vh);
    }

    /// <summary>Only the focused tile is audible; all others stay muted.</summary>
    private void RouteAudio()
    {
        int focus;
        lock (_gate) focus = _focus;
        // Volume is clamped to 0..150 and rounded, so a setting of 172.4 gives "150" and one of
        // 87.6 gives "88".
        string v = Math.Clamp(_settings.Current.Volume, 0, 150).ToString("0", CultureInfo.InvariantCulture);
        foreach (var t in _tiles)
        {
            var mpv = t.Mpv;
            if (mpv is null) continue;
            mpv.TrySetProperty("volume", v);
            mpv.TrySetProperty("mute", t.Index == focus ? "no" : "yes");
        }
    }

    private void WriteHistory(PlayerService.Context ctx) => Task.Run(() =>
    {
        try { _catalog.TouchHistory(ctx.HistoryKind, ctx.SourceId, ctx.ExtId, ctx.Item.Title, ctx.Item.Image, ctx.ParentExtId); }
        catch (Exception ex) { Log.Warn("Saving watch history failed: " + ex.Message); }
    });

    private void OnLog(Tile t, string level, string message)
    {
        // Warnings are not logged but may still record a stream error.
        if (level is not ("error" or "fatal" or "warn")) return;
        if (level != "warn") Log.Warn($"mpv tile {t.Index}: {message}");
        // A message matching one of these network phrases becomes the tile's last stream error,
        // which OnEvent uses both for the fatal check and for the error text.
        if (message.Contains("HTTP error", StringComparison.OrdinalIgnoreCase) || message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timed out", StringComparison.OrdinalIgnoreCase) || message.Contains("Failed to open", StringComparison.OrdinalIgnoreCase))
            lock (_gate) t.LastStreamError = message;
    }

    private void OnEvent(Tile t, string name, string detail)
    {
        // A generation of -1 means no reconnect is scheduled.
        int generation = -1, attempt = 0;
        lock (_gate)
        {
            // Events other than start-file, playback-restart and end-file are ignored; an end-file
            // for stop, quit or redirect, or one for a tile without a context or player, only
            // marks the state dirty.
            if (name == "start-file") t.Status = "loading";
            else if (name == "playback-restart") { t.Status = _paused ? "paused" : "playing"; t.Error = t.Message = null; t.ReadySince = Environment.TickCount64; }
            else if (name != "end-file") return;
            else if (detail is not ("stop" or "quit" or "redirect") && t.Ctx is not null && t.Mpv is not null)
            {
                // a clean run of more than 20 seconds resets earlier failures
                if (t.ReadySince > 0 && Environment.TickCount64 - t.ReadySince > 20000) t.Retries = 0;
                // Cleared so that the same clean run cannot reset the count a second time.
                t.ReadySince = -1;
                // a refused or missing link cannot recover without new tokens - ending at once leaves the other tiles streaming
                bool fatal = t.LastStreamError is { } e && (e.Contains("401", StringComparison.Ordinal) || e.Contains("404", StringComparison.Ordinal));
                // Each failure uses one of five attempts; without a clean run of 20 seconds in
                // between, the sixth end-file turns the tile into an error.
                if (!fatal && t.Retries < MaxRetries) { t.Retries++; t.Status = "buffering"; t.Message = $"Reconnecting… ({t.Retries}/{MaxRetries})"; generation = t.Generation; attempt = t.Retries; }
                else { t.Status = "error"; t.Message = null; t.Error = PlayerService.FriendlyError(detail, t.LastStreamError); Log.Warn($"Multiview tile {t.Index} failed: {detail} {t.LastStreamError}"); }
            }
            _dirty = true;
        }
        // The reconnect runs without being awaited and outside the lock, carrying the generation
        // it was scheduled for.
        if (generation >= 0) _ = ReconnectAsync(t, generation, attempt);
    }

    /// <summary>Reconnects a failed tile after a back-off, renewing its link when possible.</summary>
    private async Task ReconnectAsync(Tile t, int generation, int attempt)
    {
        // The back-off is 1 + 1.5 × attempt seconds, capped at 8: attempts 1 to 5 wait 2.5, 4,
        // 5.5, 7 and 8 seconds.
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(1 + attempt * 1.5, 8))).ConfigureAwait(false);
        PlayerService.Context ctx;
        // Gives up if multiview stopped or the tile was restarted or released during the delay.
        lock (_gate) { if (!_active || t.Generation != generation || t.Ctx is null) return; ctx = t.Ctx; }
        if (ctx.Renew is { } renew)
        {
            // A SourceException ends the tile in an error as long as it was not restarted
            // meanwhile; any other failure is only logged, and the old URL is loaded again.
            try { ctx.Url = await renew(CancellationToken.None).ConfigureAwait(false); }
            catch (SourceException e) { lock (_gate) { if (t.Generation != generation) return; t.Status = "error"; t.Message = null; t.Error = e.Message; _dirty = true; } return; }
            catch (Exception e) { Log.Warn("Could not renew a multiview link: " + e.Message); }
        }
        MpvPlayer? mpv;
        // Checked again because the renewal was awaited.
        lock (_gate) { if (!_active || t.Generation != generation) return; mpv = t.Mpv; }
        if (mpv is not null) Load(t, mpv, ctx);
    }

    private void OnProperty(Tile t, string name, object? value)
    {
        lock (_gate)
        {
            // The old values are captured so that _dirty is set only on a real change.
            var status = t.Status; var width = t.Width; var height = t.Height;
            switch (name)
            {
                // Any value that is not a positive long clears the size.
                case "width": t.Width = value is long w && w > 0 ? (int)w : null; break;
                case "height": t.Height = value is long h && h > 0 ? (int)h : null; break;
                case "paused-for-cache":
                    // Buffering starts only from playing; it ends only when no reconnect message
                    // is shown, so a reconnecting tile keeps its status.
                    if (value is true && t.Status == "playing") t.Status = "buffering";
                    else if (value is not true && t.Status == "buffering" && t.Message is null) t.Status = _paused ? "paused" : "playing";
                    break;
                case "pause":
                    // Pause flips only between playing and paused, leaving loading, buffering and
                    // error unchanged.
                    if (t.Status is "playing" or "paused") t.Status = value is true ? "paused" : "playing";
                    break;
            }
            if (t.Status != status || t.Width != width || t.Height != height) _dirty = true;
        }
    }

    /// <summary>
    /// Width and height arrive as Int64 and the two flags as booleans, which matches the patterns
    /// in OnProperty.
    /// </summary>
    private static readonly (string, MpvFormat)[] Observed = [("width", MpvFormat.Int64), ("height", MpvFormat.Int64), ("paused-for-cache", MpvFormat.Flag), ("pause", MpvFormat.Flag)];

    private void Flush()
    {
        // The flag is cleared under the lock, and Snapshot then takes the lock again to publish.
        lock (_gate) { if (!_dirty) return; _dirty = false; }
        _hub.Publish("multiview", Snapshot());
    }

    /// <summary>Tears down all tile players synchronously, waiting up to four seconds.</summary>
    public void Shutdown()
    {
        var players = new List<MpvPlayer>();
        lock (_gate)
        {
            // Collects the players under the lock and bumps each Generation; panels are not
            // removed from the window here.
            foreach (var t in _tiles) { if (t.Mpv is { } m) players.Add(m); t.Mpv = null; t.Panel = 0; t.Generation++; }
            _active = false; _count = 0;
        }
        // Waits at most four seconds; players still disposing after that are left to finish on
        // their own.
        Task.WaitAll(players.Select(p => Task.Run(p.Dispose)).ToArray(), TimeSpan.FromSeconds(4));
    }

    public void Dispose()
    {
        // The timer is disposed first to stop further scheduled flushes.
        _flush.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Mutable state of one slot; everything except Index is read and written under _gate.
    /// </summary>
    private sealed class Tile
    {
        public required int Index;
        public long? ChannelId;
        public PlayerService.Context? Ctx;
        public MpvPlayer? Mpv;
        public IntPtr Panel;
        public string? Error, Message;
        public int? Width, Height;
        /// <summary>
        /// Rises on every start and release, and reconnects compare it with the value they
        /// captured.
        /// </summary>
        public int Generation;
        public int Retries;
        public string? LastStreamError;
        public string Status = "idle";
        /// <summary>
        /// Tick count of the last playback-restart, or -1 while not playing.
        /// </summary>
        public long ReadySince = -1;
        public double Delay;
    }

    /// <summary>Starts multiview or changes its tiles: up to Max live channels (null leaves a tile empty) and the focus. The main player stops meanwhile; a tile already on its channel keeps playing.</summary>
    public async Task<MultiviewDto> SetAsync(MultiviewSetInput input, CancellationToken ct)
    {
        // A null channel list counts as empty, and entries beyond Max are dropped.
        var ids = (input.Channels ?? []).Take(Max).ToList();
        var ctxs = new PlayerService.Context?[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            if (ids[i] is not { } id) continue;
            // Channels are checked and resolved before _ops is taken, so if either call throws,
            // the method exits before any tile changes.
            _player.CheckAdult("live", id);
            ctxs[i] = await _player.ResolveAsync(new PlayRequest { Kind = "live", Id = id }, ct);
        }
        await _ops.WaitAsync(ct);
        try
        {
            _player.Stop();
            // _count includes empty slots, so an empty entry still occupies a tile position.
            lock (_gate) { _active = true; _count = ids.Count; _focus = Math.Clamp(input.Focus, 0, Math.Max(0, _count - 1)); _dirty = true; }
            foreach (var t in _tiles)
            {
                var ctx = t.Index < ids.Count ? ctxs[t.Index] : null;
                // Empty entries and slots beyond the list are released and set idle.
                if (ctx is null) { await ClearAsync(t); continue; }
                // A tile already on this channel with a live player keeps its stream untouched.
                if (t.ChannelId == ids[t.Index] && t.Mpv is not null) continue;
                lock (_gate) t.ChannelId = ids[t.Index];
                // Each channel's stored audio delay is looked up by its delay key.
                await StartAsync(t, ctx, _catalog.AudioDelay(PlayerService.DelayKey(ctx)));
            }
            // Panels are placed after every tile is set up, so visibility matches the new count.
            foreach (var t in _tiles) PlacePanel(t);
            RouteAudio(); return Snapshot();
        }
        finally { _ops.Release(); }
    }
}
