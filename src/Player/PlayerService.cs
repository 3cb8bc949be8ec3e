using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorviRia.Api;
using NorviRia.Data;
using NorviRia.Sources;

namespace NorviRia.Player;

/// <summary>
/// Owns the single mpv instance and everything that happens to it: loading an item, reporting how it is getting
/// on, saving progress and coming back when a live stream's link expires.
///
/// mpv raises events on its own thread, so every method here that touches state takes the same lock, and nothing
/// that waits on the network runs while it is held — a stalled provider must not be able to freeze the API.
/// </summary>
internal sealed partial class PlayerService : IDisposable
{
    private const int MaxRetries = 5;

    private static readonly string[] AspectModes = ["auto", "16:9", "4:3", "fill", "zoom"];

    // The properties whose changes mpv reports to this service.
    private static readonly (string Name, MpvFormat Format)[] Observed =
    [
        ("pause", MpvFormat.Flag),
        ("time-pos", MpvFormat.Double),
        ("duration", MpvFormat.Double),
        ("paused-for-cache", MpvFormat.Flag),
        ("seekable", MpvFormat.Flag),
        ("volume", MpvFormat.Double),
        ("mute", MpvFormat.Flag),
        ("track-list", MpvFormat.String),
        ("width", MpvFormat.Int64),
        ("height", MpvFormat.Int64),
        ("video-format", MpvFormat.String),
        ("audio-codec-name", MpvFormat.String),
        ("hwdec-current", MpvFormat.String),
        ("container-fps", MpvFormat.Double),
        ("demuxer-cache-duration", MpvFormat.Double),
        ("audio-params/channel-count", MpvFormat.Int64),
        ("cache-buffering-state", MpvFormat.Int64)
    ];

    private readonly Catalog _catalog;
    private readonly SourceManager _sources;
    private readonly SettingsStore _settings;
    private readonly EventHub _hub;
    private readonly Timer _flush;
    private readonly object _gate = new();
    private readonly PlayerSnapshot _state = new();

    private MpvPlayer? _mpv;
    private Context? _ctx;
    private bool _dirty;
    private bool _expectingReplace;
    private int _generation;
    private int _retries;
    private double _stableSince = -1;
    private CancellationTokenSource? _slide;
    private (double Left, double Top, double Right, double Bottom) _margins = (-1, -1, -1, -1);
    private readonly object _slideGate = new();
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal Func<long, (string Name, string Sub, string Image, string File)>? RecordingFile { get; set; }

    public PlayerService(Catalog catalog, SourceManager sources, SettingsStore settings, EventHub hub)
    {
        _catalog = catalog;
        _sources = sources;
        _settings = settings;
        _hub = hub;
        _state.Volume = settings.Current.Volume;

        _flush = new Timer(_ =>
        {
            Flush();
        }, null, 250, 250);
    }

    /// <summary>
    /// Options applied when mpv initializes. Playback behaviour that mpv is allowed to override has to wait until
    /// it is running; this is the part that has to be fixed from the start (hardware decoding, the live buffer).
    /// </summary>
    public static Dictionary<string, string> InitialOptions(AppSettings s) => new()
    {
        ["vo"] = "gpu-next",
        ["gpu-context"] = "d3d11",
        ["hwdec"] = s.Hwdec,
        ["idle"] = "yes",                                 // keep the player alive with nothing loaded
        ["force-window"] = "yes",                         // attach the window at once, before the first frame
        ["keep-open"] = "no",                             // an item that reaches the end must exit, not hold the screen
        ["config"] = "no",                                // nothing outside will tune this player
        ["osc"] = "no",
        ["osd-level"] = "0",                              // no text until there is something worth saying
        ["osd-bar"] = "no",
        ["input-default-bindings"] = "no",                // keys come from our own javascript, never mpv's
        ["input-vo-keyboard"] = "no",
        ["input-cursor"] = "no",
        ["cursor-autohide"] = "no",
        ["ytdl"] = "no",                                  // every stream already has a resolved URL
        ["load-scripts"] = "no",
        ["terminal"] = "no",
        ["audio-file-auto"] = "no",
        ["sub-auto"] = "no",                              // tracks are listed from the provider, not guessed from directory contents

        // The back buffer is what rewind works from; its size is a setting. 192 MB ahead of the playhead is
        // enough to ride out a provider stall while staying friendly to RAM.
        ["cache"] = "yes",
        ["demuxer-max-bytes"] = "192MiB",
        ["demuxer-max-back-bytes"] = $"{s.LiveBufferMb}MiB",
        ["demuxer-readahead-secs"] = "30",
        ["cache-pause-initial"] = "no",
        ["cache-pause-wait"] = "1",

        ["network-timeout"] = "20",
        ["stream-lavf-o"] = "reconnect=1,reconnect_streamed=1,reconnect_on_network_error=1,reconnect_delay_max=4",

        ["deinterlace"] = s.Deinterlace,
        ["audio-channels"] = AudioChannels(s.AudioChannels),
        ["volume"] = s.Volume.ToString("0", CultureInfo.InvariantCulture),
        ["volume-max"] = "150",
        ["user-agent"] = s.EffectiveUserAgent,
        ["background-color"] = "#0B0D12",
        ["title"] = "TvPal",
        ["audio-client-name"] = "TvPal"
    };

    private static string AudioChannels(string setting) => setting switch
    {
        "5.1" => "5.1,stereo",
        "7.1" => "7.1,5.1,stereo",
        _ => setting
    };

    public void Attach(MpvPlayer mpv)
    {
        _mpv = mpv;
        mpv.PropertyChanged += OnProperty;
        mpv.EventRaised += OnEvent;
        mpv.LogMessage += OnLog;
        foreach (var (name, format) in Observed)
        {
            mpv.Observe(name, format);
        }
        _settings.Changed += ApplySettings;

        lock (_gate)
        {
            _state.Available = true;
            _dirty = true;
        }
    }

    private void ApplySettings(AppSettings s)
    {
        if (_mpv is not { } mpv)
        {
            return;
        }
        mpv.TrySetProperty("hwdec", s.Hwdec);
        // If mpv rejects the stored value, fall back to a plain yes/no.
        if (!mpv.TrySetProperty("deinterlace", s.Deinterlace))
        {
            mpv.TrySetProperty("deinterlace", s.Deinterlace == "yes" ? "yes" : "no");
        }
        mpv.TrySetProperty("audio-channels", AudioChannels(s.AudioChannels));
        mpv.TrySetProperty("demuxer-max-back-bytes", $"{s.LiveBufferMb}MiB");
        mpv.TrySetProperty("user-agent", s.EffectiveUserAgent);
        // The current delay has to survive the settings being saved; it is a per-item value everywhere else.
        mpv.TrySetProperty("audio-delay", _state.AudioDelay.ToString(CultureInfo.InvariantCulture));
    }

    // --- commands ---

    /// <summary>
    /// Starts an item. The link is resolved before mpv is told anything, so a dead link never reaches the player
    /// and the interface gets a sentence instead of a black window.
    /// </summary>
    public async Task<PlayItemDto> PlayAsync(PlayRequest req, CancellationToken ct)
    {
        CheckAdult(req.Kind, req.Id);
        if (_mpv is not { } mpv)
        {
            throw new SourceException("Playback is not available in this mode.");
        }

        var ctx = await ResolveAsync(req, ct);

        double? start = null;
        if (ctx.HistoryKind is "movie" or "episode" or "recording")
        {
            if (req.Position is { } p)
            {
                start = p;
            }
            else if (req.Resume)
            {
                var saved = _catalog.GetResume(ctx.HistoryKind, ctx.SourceId, ctx.ExtId);
                // Start over if it was nearly finished, so reopening a finished film does not land on the credits.
                if (saved is { } r && r.Position > 30 && (r.Duration <= 0 || r.Position < r.Duration * 0.95))
                {
                    start = Math.Max(0, r.Position - 5); // a few seconds back so the scene is not missed
                }
            }
        }

        double delay = _catalog.AudioDelay(DelayKey(ctx));

        // Saving still refers to the previous item until the new one could start.
        SaveProgress(force: true, wait: false);

        lock (_gate)
        {
            _ctx = ctx;
            _generation++;
            _retries = 0;
            _stableSince = -1;
            _lastStreamError = null;
            _state.AudioDelay = delay;
            _state.Status = "loading";
            _state.Item = ctx.Item;
            _state.Position = _state.Duration = 0;
            _state.Error = _state.Message = null;
            _state.Audio = [];
            _state.Subs = [];
            _state.Width = _state.Height = null;
            _state.VideoCodec = _state.AudioCodec = _state.Hwdec = null;
            _state.Fps = null;
            _dirty = true;
        }
        // Set before the file opens so the audio never plays once with the wrong offset.
        mpv.TrySetProperty("audio-delay", delay.ToString(CultureInfo.InvariantCulture));
        Load(mpv, ctx, start);
        WriteLater(() => _catalog.TouchHistory(ctx.HistoryKind, ctx.SourceId, ctx.ExtId,
            ctx.Item.Title, ctx.Item.Image, ctx.ParentExtId));
        Log.Info($"Play {ctx.Item.Kind} {ctx.Item.Title}");
        return ctx.Item;
    }

    private void Load(MpvPlayer mpv, Context ctx, double? start)
    {
        var options = ctx.Options;
        if (start is { } at)
        {
            options += ",start=" + at.ToString("0.###", CultureInfo.InvariantCulture);
        }
        // loadfile returns before open-file is raised, so the flag is set first or a failed open would be mistaken
        // for a successful one. Replacing a loaded file always emits an end-file for the old one; without this the
        // eof it produces would advance an episode run that nobody asked to end.
        lock (_gate)
        {
            _expectingReplace = true;
        }
        if (mpv.Command("loadfile", ctx.Url, "replace", "-1", options) < 0)
        {
            lock (_gate)
            {
                _state.Status = "error";
                _state.Error = "The player could not open this stream.";
                _dirty = true;
            }
        }
    }

    public void Stop()
    {
        SaveProgress(force: true);
        CancelSlide();
        lock (_gate)
        {
            _ctx = null;
            _generation++;
            _expectingReplace = false;
            _state.Status = "idle";
            _state.Item = null;
            _state.Position = _state.Duration = 0;
            _state.Error = _state.Message = null;
            _dirty = true;
        }
        // Waited on: mpv runs a waited-on loadfile ahead of queued async commands, so a queued stop could clear it.
        _mpv?.Command("stop");
    }

    public void Pause(bool? value)
    {
        var pause = value ?? !_state.Paused;
        _mpv?.TrySetProperty("pause", pause ? "yes" : "no");
    }

    /// <summary>
    /// <c>relative</c> moves from where playback is; <c>absolute</c> and <c>percent</c> jump to a position.
    /// Negative relative seeks are what rewind is: they work off the demuxer's back buffer, so there is no
    /// reconnection and nothing is missed.
    /// </summary>
    public void Seek(double seconds, string mode)
    {
        if (_mpv is not { } mpv)
        {
            return;
        }
        switch (mode)
        {
            case "absolute":
                mpv.CommandAsync("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture), "absolute");
                break;
            case "percent":
                mpv.CommandAsync("seek", Math.Clamp(seconds, 0, 100).ToString("0.###", CultureInfo.InvariantCulture),
                    "absolute-percent");
                break;
            case "live":
                // There is nothing to jump to; seeking far forward simply stops at the access point, which for a
                // live stream is "now".
                mpv.CommandAsync("seek", "86400", "relative");
                mpv.TrySetProperty("pause", "no");
                break;
            default:
                mpv.CommandAsync("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture), "relative");
                break;
        }
    }

    public void Volume(double? value, double? delta, bool? mute)
    {
        if (_mpv is not { } mpv)
        {
            return;
        }
        if (mute is { } m)
        {
            mpv.TrySetProperty("mute", m ? "yes" : "no");
        }
        var next = value ?? (delta is { } d ? _state.Volume + d : null);
        if (next is { } v)
        {
            v = Math.Clamp(Math.Round(v), 0, 150);
            mpv.TrySetProperty("volume", v.ToString("0", CultureInfo.InvariantCulture));
            if (v > 0)
            {
                mpv.TrySetProperty("mute", "no");
            }
            _settings.SetVolume(v);
        }
    }

    public void SetTrack(string type, long id)
    {
        var prop = type == "sub" ? "sid" : "aid";
        _mpv?.TrySetProperty(prop, id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "no");
    }

    public double SetAudioDelay(double seconds)
    {
        var value = Math.Round(Math.Clamp(seconds, -5, 5), 3);
        Context? ctx;
        lock (_gate)
        {
            _state.AudioDelay = value;
            _dirty = true;
            ctx = _ctx;
        }
        _mpv?.TrySetProperty("audio-delay", value.ToString(CultureInfo.InvariantCulture));
        if (ctx is not null)
        {
            var json = _catalog.SetAudioDelay(DelayKey(ctx), value);
            WriteLater(() => _catalog.StoreAudioDelays(json));
        }
        return value;
    }

    /// <summary>
    /// A show keeps one audio timing across its episodes, so the offset belongs to the show and not to each
    /// episode.
    /// </summary>
    internal static string DelayKey(Context ctx) =>
        ctx.HistoryKind == "episode" && ctx.ParentExtId is { Length: > 0 } series
            ? $"series:{ctx.SourceId}:{series}"
            : $"{ctx.HistoryKind}:{ctx.SourceId}:{ctx.ExtId}";

    /// <summary>
    /// Each mode is a whole frame setting, not part of a list, so every call sets all the properties it needs.
    /// Without a known mode the next one in the list is chosen.
    /// </summary>
    public string SetAspect(string? mode)
    {
        var mpv = _mpv;
        string value;
        lock (_gate)
        {
            value = mode is not null && AspectModes.Contains(mode)
                ? mode
                : AspectModes[(Array.IndexOf(AspectModes, _state.Aspect) + 1) % AspectModes.Length];
            _state.Aspect = value;
            _dirty = true;
        }
        if (mpv is null)
        {
            return value;
        }
        mpv.TrySetProperty("keepaspect", value == "fill" ? "no" : "yes");
        mpv.TrySetProperty("panscan", value == "zoom" ? "1.0" : "0");
        mpv.TrySetProperty("video-aspect-override", value is "16:9" or "4:3" ? value : "-1");
        return value;
    }

    /// <summary>
    /// Gives the rect the interface has left for the picture to mpv as margins on all four sides, as ratios of
    /// the viewport's size. <paramref name="animate"/> slides from the current margins to the new ones over that
    /// many milliseconds (at most a second) instead of cutting there.
    /// </summary>
    public void SetViewport(double x, double y, double w, double h, double vw, double vh, int animate = 0)
    {
        if (_mpv is not { } mpv || vw <= 0 || vh <= 0)
        {
            return;
        }
        (double Left, double Top, double Right, double Bottom) m = (Clamp01(x / vw), Clamp01(y / vh), Clamp01((vw - x - w) / vw), Clamp01((vh - y - h) / vh));
        // Margins that leave almost nothing of the window mean the layout has collapsed; they are ignored.
        if (m.Left + m.Right > 0.99 || m.Top + m.Bottom > 0.99)
        {
            return;
        }

        CancellationTokenSource cts;
        (double Left, double Top, double Right, double Bottom) from;
        lock (_slideGate)
        {
            _slide?.Cancel();
            _slide = null;
            from = _margins;
            if (m == from)
            {
                return;
            }
            if (animate <= 0 || from.Left < 0)
            {
                ApplyMargins(mpv, m);
                return;
            }
            cts = _slide = new CancellationTokenSource();
        }
        _ = SlideAsync(mpv, from, m, Math.Min(animate, 1000), cts.Token);
    }

    /// <summary>
    /// Eases the margins from one rect to the other over <paramref name="ms"/> milliseconds, setting them about
    /// every 10 ms. A newer viewport call cancels the slide.
    /// </summary>
    private async Task SlideAsync(MpvPlayer mpv, (double Left, double Top, double Right, double Bottom) from,
        (double Left, double Top, double Right, double Bottom) to, int ms, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var t = Math.Min(1, clock.Elapsed.TotalMilliseconds / ms);
            var e = 1 - Math.Pow(1 - t, 4);
            var now = (
                from.Left + (to.Left - from.Left) * e,
                from.Top + (to.Top - from.Top) * e,
                from.Right + (to.Right - from.Right) * e,
                from.Bottom + (to.Bottom - from.Bottom) * e);
            lock (_slideGate)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                ApplyMargins(mpv, now);
            }
            if (t >= 1)
            {
                return;
            }
            try
            {
                await Task.Delay(10, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }

    private void CancelSlide()
    {
        lock (_slideGate)
        {
            _slide?.Cancel();
            _slide = null;
        }
    }

    private void ApplyMargins(MpvPlayer mpv, (double Left, double Top, double Right, double Bottom) m)
    {
        _margins = m;
        var culture = CultureInfo.InvariantCulture;
        mpv.TrySetProperty("video-margin-ratio-left", m.Left.ToString(culture));
        mpv.TrySetProperty("video-margin-ratio-top", m.Top.ToString(culture));
        mpv.TrySetProperty("video-margin-ratio-right", m.Right.ToString(culture));
        mpv.TrySetProperty("video-margin-ratio-bottom", m.Bottom.ToString(culture));
    }

    // Rounded to four decimals, so tiny changes of the rect compare equal and do not count as a move.
    internal static double Clamp01(double v) => Math.Round(Math.Clamp(v, 0, 0.995), 4);

    // --- state ---

    public PlayerSnapshot Snapshot()
    {
        lock (_gate)
        {
            return _state.Copy();
        }
    }

    private string? _lastStreamError;

    /// <summary>
    /// mpv reports a failed connection in the log, not in a property, and ffmpeg's wording is what a provider's
    /// "account out of connections" or "that programme is gone" reduces to, so the last such line is kept.
    /// </summary>
    private void OnLog(string level, string message)
    {
        if (level is not ("error" or "fatal" or "warn"))
        {
            return;
        }
        if (message.Contains("HTTP error", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Failed to open", StringComparison.OrdinalIgnoreCase))
        {
            _lastStreamError = message;
        }
        if (level != "warn")
        {
            Log.Warn("mpv " + message);
        }
    }

    private void OnEvent(string name, string detail)
    {
        (int Gen, int Attempt, double ResumeAt) retry = (-1, 0, 0);
        lock (_gate)
        {
            switch (name)
            {
                case "start-file":
                    _expectingReplace = false;
                    _state.Status = "loading";
                    break;
                case "playback-restart":
                    if (_ctx is null)
                    {
                        break; // raised for a file that Stop has already ended
                    }
                    _state.Status = _state.Paused ? "paused" : "playing";
                    _state.Message = null;
                    _state.Error = null;
                    break;
                case "end-file":
                    if (detail is "stop" or "quit" or "redirect")
                    {
                        // Replacing a loaded file always finishes the old one first. That is not the item ending,
                        // and treating it as such is what ended episode runs early.
                        if (!_expectingReplace && detail != "redirect" && _ctx is null)
                        {
                            _state.Status = "idle";
                        }
                    }
                    else if (_ctx is { } ctx)
                    {
                        if (detail == "eof" && !ctx.IsLive)
                        {
                            _state.Status = "ended";
                            if (ctx.HistoryKind is "movie" or "episode" or "recording" && _state.Duration > 0)
                            {
                                var end = _state.Duration;
                                WriteLater(() => _catalog.TouchHistory(ctx.HistoryKind, ctx.SourceId, ctx.ExtId,
                                    null, null, ctx.ParentExtId, end, end));
                            }
                        }
                        else if (_retries < MaxRetries)
                        {
                            _retries++;
                            _state.Status = "buffering";
                            _state.Message = $"Reconnecting… ({_retries}/{MaxRetries})";
                            retry = (_generation, _retries, ctx.IsLive ? 0 : _state.Position);
                        }
                        else
                        {
                            _state.Status = "error";
                            _state.Message = null;
                            _state.Error = FriendlyError(detail, _lastStreamError);
                            Log.Warn("Playback failed: " + detail + " " + _lastStreamError);
                        }
                    }
                    break;
            }
            _dirty = true;
        }
        if (retry.Gen >= 0)
        {
            _ = RetryAsync(retry.Gen, retry.Attempt, retry.ResumeAt);
        }
    }

    private async Task RetryAsync(int generation, int attempt, double resumeAt)
    {
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(1 + attempt * 1.5, 8))).ConfigureAwait(false);
        Context? ctx;
        lock (_gate)
        {
            if (_generation != generation || _ctx is null)
            {
                return; // something else happened while waiting: the user moved on, or the retry count restarted
            }
            ctx = _ctx;
            _stableSince = -1; // stable again only counting from this reload's first tick
        }
        // A fresh link first. A link that never opened still expires, and "bad URL" is the wrong thing to
        // report when hitting retry fetches a new one.
        if (ctx.Renew is { } renew)
        {
            try
            {
                ctx.Url = await renew(CancellationToken.None).ConfigureAwait(false);
            }
            catch (SourceException ex)
            {
                lock (_gate)
                {
                    if (_generation != generation || !ReferenceEquals(_ctx, ctx))
                    {
                        return;
                    }
                    _state.Status = "error";
                    _state.Message = null;
                    _state.Error = ex.Message;
                    _dirty = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Could not renew the stream link: " + ex.Message);
            }
            lock (_gate)
            {
                if (_generation != generation || !ReferenceEquals(_ctx, ctx))
                {
                    return;
                }
            }
        }
        if (_mpv is { } mpv)
        {
            Load(mpv, ctx, resumeAt > 5 ? resumeAt : null);
        }
    }

    /// <summary>
    /// What a dead stream becomes in a sentence. mpv's own words are almost always the same dead end,
    /// "Error opening input", which says nothing the user can act on; the HTTP code in the log is what the
    /// provider actually returned and tells apart a full account from an expired one from one that was never there.
    /// </summary>
    internal static string FriendlyError(string? detail, string? log)
    {
        if (log is not null)
        {
            if (log.Contains("403", StringComparison.Ordinal))
            {
                return "The provider refused the stream (HTTP 403). The account may be using all of its connections.";
            }
            if (log.Contains("401", StringComparison.Ordinal))
            {
                return "The provider rejected the login for this stream (HTTP 401).";
            }
            if (log.Contains("404", StringComparison.Ordinal))
            {
                return "The provider says this stream does not exist (HTTP 404).";
            }
            if (log.Contains("458", StringComparison.Ordinal) || log.Contains("509", StringComparison.Ordinal))
            {
                return "The provider's connection limit was reached.";
            }
            if (log.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                return "The stream timed out.";
            }
        }
        return detail switch
        {
            "eof" => "The stream ended.",
            _ when detail?.Contains("unrecognized file format", StringComparison.OrdinalIgnoreCase) == true => "This stream format is not supported.",
            _ when detail?.Contains("no audio or video", StringComparison.OrdinalIgnoreCase) == true => "The stream sent no audio or video.",
            _ => "The stream could not be played."
        };
    }

    private void OnProperty(string name, object? value)
    {
        // mpv calls this on its own thread. Ticks are written to the database from here, so they have to be kept
        // off that thread or a slow write stalls playback.
        var tick = false;
        lock (_gate)
        {
            switch (name)
            {
                case "pause":
                    _state.Paused = value is true;
                    if (_state.Status is "playing" or "paused")
                    {
                        _state.Status = _state.Paused ? "paused" : "playing";
                    }
                    break;
                case "time-pos":
                    _state.Position = value as double? ?? 0;
                    if (_state.Position > 0 && _state.Status == "loading")
                    {
                        _state.Status = _state.Paused ? "paused" : "playing";
                    }
                    // Reset the retry budget only once playback has been stable for a while, so a stream that
                    // starts and dies still runs out of attempts instead of looping forever.
                    if (_stableSince < 0)
                    {
                        _stableSince = _state.Position;
                    }
                    else if (_state.Position - _stableSince > 20)
                    {
                        _retries = 0;
                    }
                    tick = true;
                    break;
                case "duration":
                    _state.Duration = value as double? ?? 0;
                    break;
                case "paused-for-cache":
                    if (value is true && _state.Status == "playing")
                    {
                        _state.Status = "buffering";
                    }
                    else if (value is not true && _state.Status == "buffering" && _state.Message is null)
                    {
                        _state.Status = _state.Paused ? "paused" : "playing";
                    }
                    break;
                case "cache-buffering-state":
                    _state.Buffering = (int)(value as long? ?? 0);
                    break;
                case "seekable":
                    _state.Seekable = value is true;
                    break;
                case "volume":
                    _state.Volume = value as double? ?? _state.Volume;
                    break;
                case "mute":
                    _state.Muted = value is true;
                    break;
                case "track-list":
                    ParseTracks(value as string);
                    break;
                case "width":
                    _state.Width = value is long w ? (int)w : null;
                    break;
                case "height":
                    _state.Height = value is long h ? (int)h : null;
                    break;
                case "video-format":
                    _state.VideoCodec = value as string;
                    break;
                case "audio-codec-name":
                    _state.AudioCodec = value as string;
                    break;
                case "hwdec-current":
                    _state.Hwdec = value as string;
                    break;
                case "container-fps":
                    _state.Fps = value as double?;
                    break;
                case "demuxer-cache-duration":
                    _state.Cache = value as double? ?? 0;
                    break;
                case "audio-params/channel-count":
                    _state.Channels = value is long ch ? (int)ch : null;
                    break;
            }
            _dirty = true;
        }
        if (tick)
        {
            SaveProgress(force: false, wait: false);
        }
    }

    private void ParseTracks(string? json)
    {
        var audio = new List<TrackDto>();
        var subs = new List<TrackDto>();
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in doc.RootElement.EnumerateArray())
                    {
                        var type = Json.Str(t, "type");
                        var id = Json.Long(t, "id") ?? 0;
                        var lang = Json.NonEmpty(t, "lang");
                        var codec = Json.NonEmpty(t, "codec");
                        var channels = Json.Long(t, "demux-channel-count");
                        var title = Json.NonEmpty(t, "title")
                            ?? (lang is null ? (type == "sub" ? "Subtitles" : "Audio") + " " + id : LanguageName(lang));
                        var track = new TrackDto(id, title, lang, codec, Json.Str(t, "selected") == "1",
                            channels is null ? null : (int)channels);
                        if (type == "audio")
                        {
                            audio.Add(track);
                        }
                        else if (type == "sub")
                        {
                            subs.Add(track);
                        }
                    }
                }
            }
            catch (JsonException)
            {
            }
        }
        _state.Audio = audio;
        _state.Subs = subs;
    }

    private static string LanguageName(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return code.ToUpperInvariant();
        }
    }

    // --- persistence ---

    private long _lastSaveTick;
    private readonly object _historyGate = new();
    private Task _historyWrites = Task.CompletedTask;

    private void SaveProgress(bool force, bool wait = true)
    {
        Context? ctx;
        double pos, dur;
        lock (_gate)
        {
            ctx = _ctx;
            pos = _state.Position;
            dur = _state.Duration;
            if (ctx is null || ctx.HistoryKind is not ("movie" or "episode" or "recording") || pos < 5)
            {
                return;
            }
            if (!force && Environment.TickCount64 - _lastSaveTick < 10_000)
            {
                return;
            }
            _lastSaveTick = Environment.TickCount64;
        }
        if (!wait)
        {
            // Queued, so the caller's thread never waits on the database.
            WriteLater(() => _catalog.TouchHistory(ctx.HistoryKind, ctx.SourceId, ctx.ExtId,
                null, null, ctx.ParentExtId, pos, dur));
            return;
        }
        try
        {
            _catalog.TouchHistory(ctx.HistoryKind, ctx.SourceId, ctx.ExtId,
                null, null, ctx.ParentExtId, pos, dur);
        }
        catch (Exception ex)
        {
            Log.Warn("Saving progress failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Queues a history write off mpv's thread. Chained so the writes keep the order they were made in; without
    /// that a delayed write of an old position could land after a newer one.
    /// </summary>
    private void WriteLater(Action write)
    {
        lock (_historyGate)
        {
            _historyWrites = _historyWrites.ContinueWith(_ =>
            {
                try
                {
                    write();
                }
                catch (Exception ex)
                {
                    Log.Warn("Saving watch history failed: " + ex.Message);
                }
            }, TaskScheduler.Default);
        }
    }

    private void Flush()
    {
        PlayerSnapshot snap;
        lock (_gate)
        {
            if (!_dirty)
            {
                return;
            }
            _dirty = false;
            snap = _state.Copy();
        }
        _hub.Publish("player", snap);
    }

    // --- URLs ---

    private static string Opt(string name, string value)
        => $"{name}=%{Encoding.UTF8.GetByteCount(value)}%{value}";

    private static string Options(string title, string userAgent, string? referrer)
    {
        var parts = new List<string>
        {
            Opt("force-media-title", title),
            Opt("user-agent", userAgent)
        };
        if (referrer is not null)
        {
            parts.Add(Opt("referrer", referrer));
        }
        return string.Join(",", parts);
    }

    internal static (string? UserAgent, string? Referrer) Headers(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return (null, null);
        }
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            return (Json.NonEmpty(doc, "userAgent"), Json.NonEmpty(doc, "referrer"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    // --- resolving ---

    internal sealed class Context
    {
        public required PlayItemDto Item;
        public required string Url;
        public required string Options;
        public required string HistoryKind;
        public long SourceId;
        public string ExtId = "";
        public string? ParentExtId;
        public bool IsLive;
        /// <summary>Fetches a fresh provider link when mpv has to reconnect; null where the link does not expire.</summary>
        public Func<CancellationToken, Task<string>>? Renew;
    }

    /// <summary>Refuses an item of an adult group while adult content is locked: playing it, in multiview or recorded.</summary>
    internal void CheckAdult(string kind, long id)
    {
        if (_catalog.IsLockedAdult(kind, id))
        {
            throw new SourceException("Adult content is locked. Turn on Show adult content in Settings.");
        }
    }

    internal async Task<Context> ResolveAsync(PlayRequest req, CancellationToken ct)
    {
        switch (req.Kind)
        {
            case "movie":
                {
                    var m = _catalog.Movie(req.Id) ?? throw new KeyNotFoundException("Movie not found.");
                    var src = _sources.Get(m.SourceId) ?? throw new KeyNotFoundException("Playlist not found.");
                    // Stalker links are fetched fresh now, and again whenever a retry needs one.
                    Func<CancellationToken, Task<string>>? vodRenew = src.Kind == "stalker"
                        ? c => _sources.StalkerLinkAsync(src, "vod", m.Url!, null, c) : null;
                    var vodUrl = vodRenew is not null
                        ? await vodRenew(ct).ConfigureAwait(false)
                        : src.Kind == "xtream"
                            ? _sources.Client(src).MovieUrl(m.ExtId, m.Container)
                            : m.Url ?? throw new SourceException("This movie has no stream address.");
                    return new Context
                    {
                        Item = new PlayItemDto("movie", m.Id, null, m.Name, null, m.Poster),
                        Url = vodUrl,
                        Options = Options(m.Name, _sources.UserAgentFor(src), null),
                        HistoryKind = "movie",
                        SourceId = m.SourceId,
                        ExtId = m.ExtId,
                        Renew = vodRenew
                    };
                }

            case "episode":
                {
                    var m = _catalog.Series(req.Id) ?? throw new KeyNotFoundException("Series not found.");
                    var src = _sources.Get(m.SourceId) ?? throw new KeyNotFoundException("Playlist not found.");
                    var epId = req.EpisodeId ?? throw new SourceException("Pick an episode.");
                    // Each provider kind finds its episodes differently; only Stalker links need renewing.
                    Func<CancellationToken, Task<string>>? epRenew = null;
                    string epUrl, epName, epLabel;
                    if (src.Kind == "stalker")
                    {
                        var info = await _catalog.StalkerSeriesInfoAsync(src, m.ExtId, ct).ConfigureAwait(false);
                        var e = Catalog.EnumerateEpisodes(info).FirstOrDefault(e => Json.Str(e, "id") == epId);
                        if (e.ValueKind != JsonValueKind.Object)
                        {
                            throw new KeyNotFoundException("Episode not found.");
                        }
                        var cmd = Json.NonEmpty(e, "cmd");
                        var part = Json.NonEmpty(e, "series");
                        epRenew = c => _sources.StalkerLinkAsync(src, "vod", cmd!, part, c);
                        epUrl = await epRenew(ct).ConfigureAwait(false);
                        epName = Json.NonEmpty(e, "title") ?? "Episode";
                        epLabel = $"{m.Name} · S{Json.Long(e, "season") ?? 1} E{Json.Long(e, "episode_num") ?? 1}";
                    }
                    else if (src.Kind == "xtream")
                    {
                        var info = await _catalog.SeriesInfoAsync(src, m.ExtId, ct).ConfigureAwait(false);
                        var e = Catalog.EnumerateEpisodes(info).FirstOrDefault(e => Json.Str(e, "id") == epId);
                        if (e.ValueKind != JsonValueKind.Object)
                        {
                            throw new KeyNotFoundException("Episode not found.");
                        }
                        epUrl = _sources.Client(src).EpisodeUrl(epId,
                            Json.NonEmpty(e, "container_extension"));
                        epName = Json.NonEmpty(e, "title") ?? "Episode";
                        epLabel = $"{m.Name} · S{Json.Long(e, "season") ?? 1} E{Json.Long(e, "episode_num") ?? 1}";
                    }
                    else
                    {
                        var (m3uUrl, title, season, episode) = _catalog.M3uEpisode(m.Id, epId)
                            ?? throw new KeyNotFoundException("Episode not found.");
                        epUrl = m3uUrl ?? throw new SourceException("This episode has no stream address.");
                        epName = title ?? "Episode";
                        epLabel = $"{m.Name} · S{season} E{episode}";
                    }
                    return new Context
                    {
                        Item = new PlayItemDto("episode", m.Id, epId, epName, epLabel, m.Poster),
                        Url = epUrl,
                        Options = Options(epName, _sources.UserAgentFor(src), null),
                        HistoryKind = "episode",
                        SourceId = m.SourceId,
                        ExtId = epId,
                        ParentExtId = m.ExtId,
                        Renew = epRenew
                    };
                }

            case "recording":
                {
                    var (name, sub, image, file) = (RecordingFile
                        ?? throw new KeyNotFoundException("Recording not found."))(req.Id);
                    return new Context
                    {
                        Item = new PlayItemDto("recording", req.Id, null, name, sub, image),
                        Url = file,
                        Options = Options(name, _settings.Current.EffectiveUserAgent, null),
                        HistoryKind = "recording",
                        SourceId = 0,
                        ExtId = req.Id.ToString(CultureInfo.InvariantCulture)
                    };
                }

            case "live":
            case "catchup":
                {
                    var ch = _catalog.Channel(req.Id) ?? throw new KeyNotFoundException("Channel not found.");
                    var src = _sources.Get(ch.SourceId) ?? throw new KeyNotFoundException("Playlist not found.");
                    var (ua, referrer) = Headers(ch.Headers);
                    ua ??= _sources.UserAgentFor(src);
                    var label = ch.Name;
                    string url;
                    string? channelName = null;
                    long? starts = null, ends = null;
                    // A Stalker live URL is a provider link that expires, so the player asks for a fresh one before
                    // it opens and again when mpv gives up reconnecting. Resolving the first one here means a dead
                    // link never reaches the player at all.
                    Func<CancellationToken, Task<string>>? renew = null;
                    if (req.Kind == "live")
                    {
                        if (src.Kind == "stalker")
                        {
                            renew = c => _sources.StalkerLinkAsync(src, "itv", ch.Url!, null, c);
                            url = await renew(ct).ConfigureAwait(false);
                        }
                        else
                        {
                            url = src.Kind == "xtream"
                                ? _sources.Client(src).LiveUrl(ch.ExtId, src.Output)
                                : ch.Url ?? throw new SourceException("This channel has no stream address.");
                        }
                    }
                    else
                    {
                        if (req.Start is not { } start || req.End is not { } end || end <= start)
                        {
                            throw new SourceException("Pick a programme to watch.");
                        }
                        if (start > Now)
                        {
                            throw new SourceException("That programme has not started yet.");
                        }
                        if (ch.Catchup == null && ch.CatchupDays <= 0)
                        {
                            throw new SourceException("This channel has no catch-up.");
                        }
                        starts = start;
                        ends = end;
                        url = src.Kind == "xtream" || ch.Catchup == "xc"
                            ? XtreamCatchupUrl(src, ch, start, end)
                            : M3uCatchupUrl(ch, start, end)
                              ?? throw new SourceException("Catch-up is not available for this channel.");
                        label = _catalog.ProgramAt(ch.Id, start + 1)?.T ?? ch.Name;
                        channelName = ch.Name;
                    }
                    return new Context
                    {
                        Item = new PlayItemDto(req.Kind, ch.Id, null, label, channelName, ch.Logo, starts, ends, ch.Num),
                        Url = url,
                        Options = Options(label, ua, referrer),
                        HistoryKind = "live",
                        SourceId = ch.SourceId,
                        ExtId = ch.ExtId,
                        IsLive = req.Kind == "live",
                        Renew = renew
                    };
                }

            default:
                throw new SourceException("Unknown item type.");
        }
    }

    private string XtreamCatchupUrl(SourceRecord src, Catalog.ChannelRow ch, long start, long end)
    {
        var serverZone = ServerTimeZone(src);
        var dt = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime;
        var local = serverZone is null ? dt : TimeZoneInfo.ConvertTimeFromUtc(dt, serverZone);
        var minutes = Math.Max(1, (int)Math.Ceiling((end - start) / 60.0));

        if (src.Kind == "xtream")
        {
            return _sources.Client(src).TimeshiftUrl(ch.ExtId, local, minutes);
        }

        // An M3U list whose links follow the Xtream layout still has the timeshift path.
        var match = XtreamLivePath().Match(ch.Url ?? "");
        if (!match.Success)
        {
            throw new SourceException("Catch-up is not available for this channel.");
        }
        return $"{match.Groups["base"].Value}/timeshift/{match.Groups["u"].Value}/{match.Groups["p"].Value}/{minutes}/{local.ToString("yyyy-MM-dd':'HH-mm", CultureInfo.InvariantCulture)}/{match.Groups["id"].Value}.ts";
    }

    [GeneratedRegex(@"^(?<base>https?://[^/]+(?:/.*?)?)/live/(?<u>[^/]+)/(?<p>[^/]+)/(?<id>\d+)(?:\.\w+)?$")]
    private static partial Regex XtreamLivePath();

    private static TimeZoneInfo? ServerTimeZone(SourceRecord src)
    {
        if (src.AccountJson is null)
        {
            return null;
        }
        try
        {
            var acc = JsonSerializer.Deserialize<AccountInfo>(src.AccountJson, Json.Web);
            var tz = acc?.Timezone;
            return tz is null ? null : TimeZoneInfo.FindSystemTimeZoneById(tz);
        }
        catch (Exception ex) when (ex is JsonException or TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a catch-up URL from the playlist file itself, which is all a plain M3U provider gives us.
    /// Covers the catchup dialects in the wild: <c>append</c> (the template is glued onto the base URL),
    /// <c>shift</c>/<c>timeshift</c>, Flussonic's <c>/archive-TIME-DURATION.ts</c>, and a template.
    /// </summary>
    private static string? M3uCatchupUrl(Catalog.ChannelRow ch, long start, long end)
    {
        var url = ch.Url ?? "";
        var template = ch.CatchupSource;
        var sep = url.Contains('?') ? "&" : "?";
        var now = Now;

        switch (ch.Catchup)
        {
            case "append":
                return template is null ? null : url + Expand(template, start, end, now);
            case "shift" or "timeshift":
                return url + sep + "utc=" + start + "&lutc=" + now;
            case "flussonic" or "flussonic-hls" or "flussonic-ts" or "fs":
                {
                    var slash = url.LastIndexOf('/');
                    if (slash < 0)
                    {
                        return null;
                    }
                    var ext = url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ? "m3u8" : "ts";
                    return url[..slash] + "/archive-" + start + "-" + (end - start) + "." + ext;
                }
        }

        // "default" and anything unfamiliar: fall back on whatever template shipped, then on ?utc=.
        if (template is null)
        {
            return url + sep + "utc=" + start + "&lutc=" + now;
        }
        var built = Expand(template, start, end, now);
        return built.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? built : url + built;
    }

    private static string Expand(string template, long start, long end, long now)
    {
        string S(long v) => v.ToString(CultureInfo.InvariantCulture);
        var when = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime;
        var whenEnd = DateTimeOffset.FromUnixTimeSeconds(end).UtcDateTime;
        return template
            .Replace("${start}", S(start)).Replace("{utc}", S(start)).Replace("{start}", S(start))
            .Replace("${end}", S(end)).Replace("{utcend}", S(end)).Replace("{end}", S(end))
            .Replace("${now}", S(now)).Replace("${timestamp}", S(now)).Replace("{lutc}", S(now)).Replace("{now}", S(now))
            .Replace("${duration}", S(end - start)).Replace("{duration:60}", S((end - start) / 60)).Replace("{duration}", S(end - start))
            .Replace("${offset}", S(now - start)).Replace("{offset}", S(now - start))
            .Replace("{Y}", when.ToString("yyyy", CultureInfo.InvariantCulture))
            .Replace("{m}", when.ToString("MM", CultureInfo.InvariantCulture))
            .Replace("{d}", when.ToString("dd", CultureInfo.InvariantCulture))
            .Replace("{H}", when.ToString("HH", CultureInfo.InvariantCulture))
            .Replace("{M}", when.ToString("mm", CultureInfo.InvariantCulture))
            .Replace("{S}", when.ToString("ss", CultureInfo.InvariantCulture))
            .Replace("{(e)Y}", whenEnd.ToString("yyyy", CultureInfo.InvariantCulture));
    }

    public void Dispose()
    {
        SaveProgress(force: true);
        Task pending;
        lock (_historyGate)
        {
            pending = _historyWrites;
        }
        try
        {
            pending.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
        }
        _flush.Dispose();
        _mpv?.Dispose();
    }
}
