using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using NorviRia.Api;
using NorviRia.Data;

namespace NorviRia.Sources;

/// <summary>
/// The playlists: their stored logins, the clients that talk to their providers, and the refreshes that
/// fill the catalog tables and the guide. Refreshes run one at a time in the background, queued by the
/// API and, while the program runs, by the clock.
/// </summary>
internal sealed partial class SourceManager : IDisposable
{
    private readonly Db _db;
    private readonly SettingsStore _settings;
    private readonly HttpClient _http;
    private readonly EventHub _hub;
    private readonly Dictionary<long, StalkerClient> _stalkers = [];
    private readonly Dictionary<long, bool> _queued = [];      // playlist id → its catalog too, not only the guide
    private readonly Channel<long> _queue = Channel.CreateUnbounded<long>();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private Timer? _timer;

    public SourceManager(Db db, SettingsStore settings, HttpClient http, EventHub hub)
    {
        _db = db;
        _settings = settings;
        _http = http;
        _hub = hub;
        _worker = Task.Run(WorkAsync);
    }

    public event Action? CatalogChanged;

    public RefreshState RefreshState { get; private set; } = new();

    public void NotifyChanged() => CatalogChanged?.Invoke();

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ---------------------------------------------------------------- the stored playlists

    /// <summary>
    /// The one key a provider account has on every PC: kind, login and server. Longer than the 80
    /// characters a group-order key may have, it is hashed.
    /// </summary>
    public static string AccountKey(string kind, string url, string? username)
    {
        var server = url.Trim().TrimEnd('/');
        if (kind != "m3u" && Uri.TryCreate(server, UriKind.Absolute, out var u))
            server = u.Authority.ToLowerInvariant() + u.AbsolutePath.TrimEnd('/');
        var key = kind + ":" + (Json.Clean(username) is { } user ? user + "@" : "") + server;
        return key.Length <= 80 ? key : kind + ":" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..40];
    }

    public List<SourceRecord> List() => Read("");

    public SourceRecord? Get(long id) => Read("WHERE id = $id", ("$id", id)).FirstOrDefault();

    private List<SourceRecord> Read(string where, params (string, object?)[] ps)
    {
        using var c = _db.Open();
        var active = c.Scalar<long?>("SELECT CAST(value AS INTEGER) FROM settings WHERE key = 'activePlaylist'");
        return c.Query("SELECT id, name, kind, url, username, password, epg_url, epg_urls_auto, epg_shift, user_agent, output, enabled, " +
            $"created_at, refreshed_at, epg_refreshed_at, status, status_message, account, counts FROM sources {where} ORDER BY sort, id",
            r => new SourceRecord
            {
                Id = r.L(0), Name = r.S(1)!, Kind = r.S(2)!, Url = r.S(3)!, Username = r.S(4), Password = Secrets.Unprotect(r.S(5)),
                EpgUrl = r.S(6), EpgUrlsAuto = r.S(7) is { } auto ? JsonSerializer.Deserialize<List<string>>(auto) ?? [] : [],
                EpgShift = r.I(8), UserAgent = r.S(9), Output = r.S(10)!, Enabled = r.B(11), Active = r.L(0) == active,
                CreatedAt = r.L(12), RefreshedAt = r.LN(13), EpgRefreshedAt = r.LN(14), Status = r.S(15), StatusMessage = r.S(16),
                AccountJson = r.S(17), CountsJson = r.S(18),
            }, ps);
    }

    /// <summary>Every playlist as the API shows it, without its password.</summary>
    public IEnumerable<object> Playlists() => List().Select(s => new
    {
        s.Id, s.Name, s.Kind, s.Url, s.Username, Mac = s.Kind == "stalker" ? s.Username : null, s.EpgUrl, s.EpgUrlsAuto, s.EpgShift,
        s.UserAgent, s.Output, s.Active, s.Enabled, s.CreatedAt, s.RefreshedAt, s.EpgRefreshedAt, s.Status, s.StatusMessage,
        Account = Parse(s.AccountJson), Counts = Parse(s.CountsJson),
    });

    private static JsonElement? Parse(string? json) => json is null ? null : JsonSerializer.Deserialize<JsonElement>(json);

    /// <summary>Writes a login: a new row (sorted last unless a sort is given), or over an existing one.</summary>
    private long Save(long? id, CloudLogin l, int? sort)
    {
        using var c = _db.Open();
        (string, object?)[] ps = [("$id", id), ("$n", l.Name), ("$k", l.Kind), ("$u", l.Url), ("$user", l.Username),
            ("$p", Secrets.Protect(l.Password)), ("$e", Json.Clean(l.EpgUrl)), ("$sh", l.EpgShift), ("$ua", Json.Clean(l.UserAgent)),
            ("$o", Json.Clean(l.Output) ?? "ts"), ("$en", l.Enabled), ("$so", sort), ("$now", Now)];
        if (id is null)
            return c.Scalar<long>("INSERT INTO sources (name, kind, url, username, password, epg_url, epg_shift, user_agent, output, enabled, sort, created_at) " +
                "VALUES ($n, $k, $u, $user, $p, $e, $sh, $ua, $o, $en, COALESCE($so, (SELECT COALESCE(MAX(sort), 0) + 1 FROM sources)), $now) RETURNING id", ps);
        c.Exec("UPDATE sources SET name = $n, kind = $k, url = $u, username = $user, password = $p, epg_url = $e, epg_shift = $sh, " +
            "user_agent = $ua, output = $o, enabled = $en, sort = COALESCE($so, sort) WHERE id = $id", ps);
        return id.Value;
    }

    private static CloudLogin Login(SourceInput i) =>
        new(i.Kind, i.Name, i.Url, i.Username, i.Password, i.EpgUrl, i.EpgShift ?? 0, i.UserAgent, i.Output, i.Enabled ?? true, 0);

    /// <summary>Adds a playlist once its login works, then queues its refresh.</summary>
    public async Task<long> AddAsync(SourceInput input, CancellationToken ct)
    {
        var (login, _) = await TestAsync(input, ct);
        var id = Save(null, Login(login), null);
        Log.Info($"Added the {login.Kind} playlist {login.Name}");
        Refresh(id);
        return id;
    }

    /// <summary>Edits a playlist, tested as a new one is (an empty password keeps the stored one), then refreshes it.</summary>
    public async Task UpdateAsync(long id, SourceInput input, CancellationToken ct)
    {
        var old = Get(id) ?? throw new KeyNotFoundException("Playlist not found.");
        if (string.IsNullOrEmpty(input.Password)) input.Password = old.Password;
        var (login, _) = await TestAsync(input, ct);
        Save(id, Login(login), null);
        Refresh(id);
    }

    public long AddFromCloud(CloudLogin login)
    {
        var id = Save(null, login, login.Sort);
        Refresh(id);
        return id;
    }

    public void UpdateFromCloud(long id, CloudLogin login)
    {
        Save(id, login, login.Sort);
        Refresh(id);
    }

    /// <summary>Removes a playlist and every row of it.</summary>
    public void Delete(long id, bool notify)
    {
        using (var c = _db.Open())
        using (var tx = new SqlTx(c))
        {
            c.Exec("DELETE FROM episodes WHERE series_id IN (SELECT id FROM series WHERE source_id = $s)", ("$s", id));
            foreach (var table in new[] { "categories", "channels", "movies", "series", "favorites", "history", "hidden_categories", "reminders", "info_cache" })
                c.Exec($"DELETE FROM {table} WHERE source_id = $s", ("$s", id));
            c.Exec("DELETE FROM sources WHERE id = $s", ("$s", id));
            tx.Commit();
        }
        lock (_stalkers) _stalkers.Remove(id);
        if (notify) NotifyChanged();
    }

    /// <summary>The playlist being watched (the `activePlaylist` row <see cref="Sql.Shown"/> reads), or none: every playlist.</summary>
    public void SetActive(long? id)
    {
        using (var c = _db.Open())
        {
            if (id is { } v)
                c.Exec("INSERT INTO settings (key, value) VALUES ('activePlaylist', $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    ("$v", v.ToString(CultureInfo.InvariantCulture)));
            else
                c.Exec("DELETE FROM settings WHERE key = 'activePlaylist'");
        }
        NotifyChanged();
    }

    // ---------------------------------------------------------------- the providers

    public XtreamClient Client(SourceRecord src) =>
        new(_http, src.Url, src.Username ?? "", src.Password ?? "", UserAgentFor(src));

    /// <summary>The portal client of a playlist, kept so that its session is reused.</summary>
    public StalkerClient Stalker(SourceRecord src)
    {
        lock (_stalkers)
        {
            if (!_stalkers.TryGetValue(src.Id, out var client) || client.Endpoint != src.Url || client.Mac != src.Username)
                _stalkers[src.Id] = client = new StalkerClient(_http, src.Url, src.Username ?? "", src.UserAgent);
            return client;
        }
    }

    public Task<string> StalkerLinkAsync(SourceRecord src, string type, string cmd, string? series, CancellationToken ct) =>
        Stalker(src).CreateLinkAsync(type, cmd, series, ct);

    public string UserAgentFor(SourceRecord src) => Json.Clean(src.UserAgent) ?? _settings.Current.EffectiveUserAgent;

    /// <summary>
    /// Checks a login as entered and returns it ready to store: the panel's root, the portal address that
    /// answered and its MAC, a name. The account comes from Xtream panels and Stalker portals.
    /// </summary>
    public async Task<(SourceInput Input, AccountInfo? Account)> TestAsync(SourceInput input, CancellationToken ct)
    {
        input.Url = (input.Url ?? "").Trim();
        input.Username = Json.Clean(input.Username);
        if (input.Url.Length == 0) throw new SourceException("Enter the playlist address.");
        AccountInfo? account = null;
        try
        {
            switch (input.Kind)
            {
                case "m3u":
                    using (var reader = new StreamReader(await OpenAsync(input.Url, Json.Clean(input.UserAgent) ?? _settings.Current.EffectiveUserAgent, ct)))
                        await foreach (var _ in M3uParser.ParseAsync(reader, new M3uHeader(), ct)) break;
                    break;
                case "xtream":
                    input.Url = XtreamClient.NormalizeBase(input.Url);
                    if (input.Username is null || string.IsNullOrEmpty(input.Password)) throw new SourceException("Enter the username and password.");
                    account = await new XtreamClient(_http, input.Url, input.Username, input.Password,
                        Json.Clean(input.UserAgent) ?? _settings.Current.EffectiveUserAgent).AccountAsync(ct);
                    break;
                case "stalker":
                    input.Username = StalkerClient.NormalizeMac(input.Mac ?? input.Username);
                    (var portal, account) = await StalkerClient.ConnectAsync(_http, input.Url, input.Username, Json.Clean(input.UserAgent), ct);
                    input.Url = portal.Endpoint;
                    break;
                default:
                    throw new SourceException("Pick M3U, Xtream or Stalker.");
            }
        }
        catch (HttpRequestException e) { throw new SourceException("Could not reach the server: " + e.Message); }
        input.Name = Json.Clean(input.Name) ?? Json.Clean(Uri.TryCreate(input.Url, UriKind.Absolute, out var u) ? u.Host : null)
                     ?? Path.GetFileNameWithoutExtension(input.Url);
        return (input, account);
    }

    /// <summary>A playlist or guide from a web address or a file path.</summary>
    private async Task<Stream> OpenAsync(string url, string userAgent, CancellationToken ct)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return File.Exists(url) ? File.OpenRead(url) : throw new SourceException("There is no file at " + url + ".");
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode) return await resp.Content.ReadAsStreamAsync(ct);
        resp.Dispose();
        throw new SourceException($"The server answered HTTP {(int)resp.StatusCode}.");
    }

    // ---------------------------------------------------------------- the refresh queue

    /// <summary>Queues a refresh of the catalog and then the guide.</summary>
    public void Refresh(long id) => Queue(id, true);

    private void Queue(long id, bool catalog)
    {
        lock (_queued)
        {
            var waiting = _queued.TryGetValue(id, out var before);
            _queued[id] = before || catalog;
            if (!waiting) _queue.Writer.TryWrite(id);
        }
        var s = RefreshState;
        Publish(new RefreshState { Busy = s.Busy, SourceId = s.SourceId, SourceName = s.SourceName, Phase = s.Phase, Message = s.Message });
    }

    private void Publish(RefreshState state)
    {
        lock (_queued) state.Queued = _queued.Count;
        RefreshState = state;
        _hub.Publish("refresh", state);
    }

    private void State(bool busy, SourceRecord? src, string? phase, string? message) =>
        Publish(new RefreshState { Busy = busy, SourceId = src?.Id, SourceName = src?.Name, Phase = phase, Message = message });

    /// <summary>While the program runs, playlists older than PlaylistRefreshHours and guides older than EpgRefreshHours refresh by themselves.</summary>
    public void Start() => _timer = new Timer(_ => Due(), null, TimeSpan.Zero, TimeSpan.FromMinutes(10));

    private void Due()
    {
        var settings = _settings.Current;
        foreach (var s in List().Where(s => s.Enabled && !(RefreshState.Busy && RefreshState.SourceId == s.Id)))
        {
            if (Now - (s.RefreshedAt ?? 0) >= settings.PlaylistRefreshHours * 3600L) Refresh(s.Id);
            else if (Now - (s.EpgRefreshedAt ?? 0) >= settings.EpgRefreshHours * 3600L) Queue(s.Id, false);
        }
    }

    private async Task WorkAsync()
    {
        try
        {
            await foreach (var id in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                bool catalog;
                lock (_queued) catalog = _queued.Remove(id, out var full) && full;
                SourceRecord? src = null;
                string? message;
                try { message = (src = Get(id)) is null ? null : await RefreshAsync(src, catalog, _stop.Token); }
                catch (Exception e) when (!_stop.IsCancellationRequested)
                {
                    Log.Error($"Refreshing playlist {id} failed", e);
                    message = e.Message;
                }
                State(false, src, null, message);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The catalog (unless only the guide is due), then the guide. Answers what went wrong, or null.</summary>
    private async Task<string?> RefreshAsync(SourceRecord src, bool catalog, CancellationToken ct)
    {
        string? failed = null;
        if (catalog)
        {
            State(true, src, "catalog", null);
            try
            {
                Write(src, src.Kind switch
                {
                    "m3u" => await FetchM3uAsync(src, ct),
                    "xtream" => await FetchXtreamAsync(src, ct),
                    "stalker" => await FetchStalkerAsync(src, ct),
                    _ => throw new SourceException("This playlist type is unknown."),
                });
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                if (e is not SourceException) Log.Warn($"Loading {src.Name} failed: {e.Message}");
                failed = e is SourceException ? e.Message : "Could not load the playlist: " + e.Message;
                using var c = _db.Open();
                c.Exec("UPDATE sources SET refreshed_at = $now, status = 'error', status_message = $m WHERE id = $s",
                    ("$now", Now), ("$m", failed), ("$s", src.Id));
                return failed;
            }
            NotifyChanged();
            src = Get(src.Id) ?? src;
        }
        State(true, src, "guide", null);
        try { await GuideAsync(src, ct); }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Log.Warn($"The guide of {src.Name} failed: {e.Message}");
            failed = "The guide could not be loaded: " + e.Message;
        }
        using (var c = _db.Open())
            c.Exec("UPDATE sources SET epg_refreshed_at = $now, status_message = IIF(status = 'error', status_message, $m) WHERE id = $s",
                ("$now", Now), ("$m", failed), ("$s", src.Id));
        return failed;
    }

    // ---------------------------------------------------------------- reading the providers

    /// <summary>What one refresh read from the provider, written in one go afterwards. Rows name their group by its provider id.</summary>
    private sealed class Fetched
    {
        public readonly List<(string Kind, string Ext, string Name, bool Adult)> Groups = [];
        private readonly HashSet<(string, string)> _groups = [];
        public readonly Dictionary<string, List<(string Group, string Ext, object?[] Values)>> Rows = new() { ["live"] = [], ["movie"] = [], ["series"] = [] };
        public readonly Dictionary<string, List<(string Ext, int Season, int Episode, string Title, string Url)>> Episodes = [];
        public readonly List<(string Kind, string Ext, string Json)> Info = [];
        public AccountInfo? Account;
        public List<string> EpgUrls = [];

        public void Group(string kind, string ext, string name, bool adult)
        {
            if (_groups.Add((kind, ext))) Groups.Add((kind, ext, name, adult || AdultName().IsMatch(name)));
        }

        public void Add(string kind, string group, string ext, params object?[] values) => Rows[kind].Add((group, ext, values));
    }

    /// <summary>The columns each kind fills, in the order the fetchers hand them over.</summary>
    private static readonly (string Kind, string Table, string Columns)[] Tables =
    [
        ("live", "channels", "num, name, logo, epg_key, url, catchup, catchup_days, catchup_source, headers"),
        ("movie", "movies", "name, poster, rating, year, added, container, url"),
        ("series", "series", "name, poster, rating, year, added, plot, genre"),
    ];

    [GeneratedRegex(@"\b(adults?|xxx|porn)\b|18\+", RegexOptions.IgnoreCase)]
    private static partial Regex AdultName();

    /// <summary>Movie and episode files of a list, as opposed to live streams.</summary>
    [GeneratedRegex(@"/(movie|series)/|\.(mp4|mkv|avi|mov|m4v|webm)$", RegexOptions.IgnoreCase)]
    private static partial Regex VodPath();

    /// <summary>An M3U entry has no id of its own: its stream address, hashed, stays the same across refreshes.</summary>
    private static string Ext(string url) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16];

    private async Task<Fetched> FetchM3uAsync(SourceRecord src, CancellationToken ct)
    {
        var f = new Fetched();
        var header = new M3uHeader();
        using var reader = new StreamReader(await OpenAsync(src.Url, UserAgentFor(src), ct));
        await foreach (var e in M3uParser.ParseAsync(reader, header, ct))
        {
            var group = e.Group ?? "Uncategorized";
            var path = e.Url.Split('?')[0];
            if (!VodPath().IsMatch(path))
            {
                f.Group("live", group, group, false);
                // A list without channel numbers is numbered in its own order.
                var headers = e.UserAgent is null && e.Referrer is null ? null : JsonSerializer.Serialize(new { userAgent = e.UserAgent, referrer = e.Referrer });
                f.Add("live", group, Ext(e.Url), e.ChannelNumber ?? f.Rows["live"].Count + 1, e.Name, e.Logo, e.TvgId?.ToLowerInvariant(), e.Url,
                    e.Catchup, e.CatchupDays, e.CatchupSource, headers);
            }
            else if (M3uParser.ParseEpisode(e.Name) is { } ep)
            {
                f.Group("series", group, group, false);
                if (!f.Episodes.TryGetValue(ep.Show, out var episodes))
                {
                    f.Episodes[ep.Show] = episodes = [];
                    f.Add("series", group, ep.Show, ep.Show, e.Logo, null, null, null, null, null);
                }
                episodes.Add((Ext(e.Url), ep.Season, ep.Episode, e.Name, e.Url));
            }
            else
            {
                f.Group("movie", group, group, false);
                f.Add("movie", group, Ext(e.Url), e.Name, e.Logo, null, null, null, Json.Clean(Path.GetExtension(path).TrimStart('.')), e.Url);
            }
        }
        f.EpgUrls = header.EpgUrls;
        return f;
    }

    private static int? Year(string? date) => date is { Length: >= 4 } && int.TryParse(date[..4], out var y) && y > 1900 ? y : null;

    private async Task<Fetched> FetchXtreamAsync(SourceRecord src, CancellationToken ct)
    {
        var xtream = Client(src);
        var f = new Fetched { Account = await xtream.AccountAsync(ct) };
        foreach (var (kind, action) in new[] { ("live", "get_live_categories"), ("movie", "get_vod_categories"), ("series", "get_series_categories") })
            await foreach (var g in xtream.GetArrayAsync(action, ct))
                if (Json.Str(g, "category_id") is { } id) f.Group(kind, id, Json.NonEmpty(g, "category_name") ?? id, false);
        await foreach (var e in xtream.GetArrayAsync("get_live_streams", ct))
            if (Json.Str(e, "stream_id") is { } id)
                f.Add("live", Json.Str(e, "category_id") ?? "", id, Json.Long(e, "num"), Json.NonEmpty(e, "name") ?? id, Json.NonEmpty(e, "stream_icon"),
                    Json.NonEmpty(e, "epg_channel_id")?.ToLowerInvariant(), null, Json.Long(e, "tv_archive") == 1 ? "xc" : null,
                    Json.Long(e, "tv_archive_duration") ?? 0, null, null);
        await foreach (var e in xtream.GetArrayAsync("get_vod_streams", ct))
            if (Json.Str(e, "stream_id") is { } id)
                f.Add("movie", Json.Str(e, "category_id") ?? "", id, Json.NonEmpty(e, "name") ?? id, Json.NonEmpty(e, "stream_icon"),
                    Json.Dbl(e, "rating"), Json.Long(e, "year"), Json.Long(e, "added"), Json.NonEmpty(e, "container_extension"), null);
        await foreach (var e in xtream.GetArrayAsync("get_series", ct))
            if (Json.Str(e, "series_id") is { } id)
                f.Add("series", Json.Str(e, "category_id") ?? "", id, Json.NonEmpty(e, "name") ?? id, Json.NonEmpty(e, "cover"),
                    Json.Dbl(e, "rating"), Json.Long(e, "year") ?? Year(Json.NonEmpty(e, "releaseDate")), Json.Long(e, "last_modified"),
                    Json.NonEmpty(e, "plot"), Json.NonEmpty(e, "genre"));
        return f;
    }

    /// <summary>A portal answer's list: the answer itself, or its `data`.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement js) =>
        (js.ValueKind == JsonValueKind.Array ? js : js.Prop("data")) is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray() : [];

    private async Task<Fetched> FetchStalkerAsync(SourceRecord src, CancellationToken ct)
    {
        var portal = Stalker(src);
        var f = new Fetched { Account = await portal.LoginAsync(ct) };
        foreach (var g in Items(await portal.CallAsync("type=itv&action=get_genres&JsHttpRequest=1-xml", ct)))
            if (Json.Str(g, "id") is { } id && id != "*") f.Group("live", id, Json.NonEmpty(g, "title") ?? id, Json.Long(g, "censored") == 1);
        // A channel without a guide id of its own is keyed by the portal's id, which its guide uses.
        await foreach (var e in portal.PagesAsync("type=itv&action=get_all_channels", ct))
            if (Json.Str(e, "id") is { } id)
                f.Add("live", Json.Str(e, "tv_genre_id") ?? "", id, Json.Long(e, "number"), Json.NonEmpty(e, "name") ?? id,
                    portal.LogoUrl(Json.NonEmpty(e, "logo")), (Json.NonEmpty(e, "xmltv_id") ?? $"stalker-{src.Id}-{id}").ToLowerInvariant(),
                    Json.NonEmpty(e, "cmd"), null, 0, null, null);
        // Series sit in the vod module (flagged is_series, played through it) and in a series module of their own.
        foreach (var module in new[] { "vod", "series" })
        {
            foreach (var g in Items(await portal.CallAsync($"type={module}&action=get_categories&JsHttpRequest=1-xml", ct)))
            {
                if (Json.Str(g, "id") is not { } cat || cat == "*") continue;
                var name = Json.NonEmpty(g, "title") ?? cat;
                await foreach (var e in portal.PagesAsync($"type={module}&action=get_ordered_list&category={Uri.EscapeDataString(cat)}&sortby=added", ct))
                {
                    if (Json.Str(e, "id") is not { } id) continue;
                    var kind = module == "series" || Json.Long(e, "is_series") == 1 ? "series" : "movie";
                    var ext = module == "vod" && kind == "series" ? "vod:" + id : id;
                    f.Group(kind, cat, name, Json.Long(g, "censored") == 1);
                    var (title, poster, rating, year, added) = (Json.NonEmpty(e, "name") ?? id, portal.ImageUrl(Json.NonEmpty(e, "screenshot_uri")),
                        Json.Dbl(e, "rating_imdb"), Json.Long(e, "year"), StalkerClient.ParseDate(Json.NonEmpty(e, "added")));
                    if (kind == "series") f.Add(kind, cat, ext, title, poster, rating, year, added, Json.NonEmpty(e, "description"), Json.NonEmpty(e, "genres_str"));
                    else f.Add(kind, cat, ext, title, poster, rating, year, added, null, Json.NonEmpty(e, "cmd"));
                    f.Info.Add((kind, ext, JsonSerializer.Serialize(new { info = e })));
                }
            }
        }
        return f;
    }

    // ---------------------------------------------------------------- writing the catalog

    /// <summary>A prepared upsert on the table's unique key: a row already there is updated in place, so it keeps its id.</summary>
    private static Func<object?[], long> Upserter(SqliteConnection c, string table, string key, string columns)
    {
        var names = columns.Split(", ");
        var cmd = c.Cmd($"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", names.Select(n => "$" + n))}) " +
                        $"ON CONFLICT({key}) DO UPDATE SET {string.Join(", ", names.Select(n => $"{n} = excluded.{n}"))} RETURNING id",
                        [.. names.Select(n => ("$" + n, (object?)null))]);
        return values =>
        {
            for (var i = 0; i < names.Length; i++) cmd.Parameters[i].Value = values[i] ?? DBNull.Value;
            return (long)cmd.ExecuteScalar()!;
        };
    }

    /// <summary>
    /// Writes a refresh in one transaction. Every row it saw carries its generation; rows of an older one
    /// were not seen and go. New adult groups start hidden unless adult content is shown.
    /// </summary>
    private void Write(SourceRecord src, Fetched f)
    {
        var gen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        (string, object?) s = ("$s", src.Id), g = ("$g", gen);
        var showAdult = _settings.Current.ShowAdult;   // read before the transaction: SettingsStore.Update writes under its lock
        using var c = _db.Open();
        using var tx = new SqlTx(c);
        if (c.Scalar<long>("SELECT COUNT(*) FROM sources WHERE id = $s", s) == 0) return;   // deleted meanwhile
        var known = c.Query("SELECT kind, ext_id FROM categories WHERE source_id = $s", r => (r.GetString(0), r.GetString(1)), s).ToHashSet();
        var category = Upserter(c, "categories", "source_id, kind, ext_id", "source_id, kind, ext_id, name, sort, adult, gen");
        var categories = new Dictionary<(string, string), long>();
        foreach (var (kind, ext, name, adult) in f.Groups)
        {
            categories[(kind, ext)] = category([src.Id, kind, ext, name, categories.Count, adult, gen]);
            if (adult && !showAdult && !known.Contains((kind, ext)))
                c.Exec("INSERT OR IGNORE INTO hidden_categories (source_id, kind, ext_id) VALUES ($s, $k, $e)", s, ("$k", kind), ("$e", ext));
        }
        foreach (var (kind, table, columns) in Tables)
        {
            var row = Upserter(c, table, "source_id, ext_id", "source_id, ext_id, category_id, sort, gen, " + columns);
            var sort = 0;
            foreach (var (group, ext, values) in f.Rows[kind])
            {
                var id = row([src.Id, ext, categories.TryGetValue((kind, group), out var cat) ? cat : null, sort++, gen, .. values]);
                if (kind != "series" || !f.Episodes.TryGetValue(ext, out var episodes)) continue;
                c.Exec("DELETE FROM episodes WHERE series_id = $id", ("$id", id));
                foreach (var (i, e) in episodes.Index())
                    c.Exec("INSERT INTO episodes (series_id, ext_id, season, episode, title, url, sort) VALUES ($id, $e, $se, $ep, $t, $u, $o)",
                        ("$id", id), ("$e", e.Ext), ("$se", e.Season), ("$ep", e.Episode), ("$t", e.Title), ("$u", e.Url), ("$o", i));
            }
        }
        c.Exec("DELETE FROM episodes WHERE series_id IN (SELECT id FROM series WHERE source_id = $s AND gen <> $g)", s, g);
        foreach (var table in new[] { "channels", "movies", "series", "categories" })
            c.Exec($"DELETE FROM {table} WHERE source_id = $s AND gen <> $g", s, g);
        // Stored as fetched long ago, so series details still ask the portal for their episodes.
        foreach (var (kind, ext, json) in f.Info)
            c.Exec("INSERT INTO info_cache (kind, source_id, ext_id, fetched_at, json) VALUES ($k, $s, $e, 0, $j) " +
                   "ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET fetched_at = 0, json = excluded.json", ("$k", kind), s, ("$e", ext), ("$j", json));
        c.Exec("UPDATE sources SET refreshed_at = $now, status = 'ok', status_message = NULL, account = $a, epg_urls_auto = $auto, " +
               "counts = json_object('live', (SELECT COUNT(*) FROM channels WHERE source_id = $s), 'vod', (SELECT COUNT(*) FROM movies WHERE source_id = $s), " +
               "'series', (SELECT COUNT(*) FROM series WHERE source_id = $s)) WHERE id = $s",
            ("$now", Now), ("$a", f.Account is null ? null : JsonSerializer.Serialize(f.Account, Json.Web)), ("$auto", JsonSerializer.Serialize(f.EpgUrls)), s);
        tx.Commit();
        Log.Info($"Refreshed {src.Name}: {f.Rows["live"].Count} channels, {f.Rows["movie"].Count} movies, {f.Rows["series"].Count} series");
    }

    // ---------------------------------------------------------------- the guide

    /// <summary>
    /// The guide: the playlist's own XMLTV address, else the ones its M3U header names, else the panel's
    /// xmltv.php; a portal without an address writes its own. Imported for the window the settings ask for.
    /// </summary>
    private async Task GuideAsync(SourceRecord src, CancellationToken ct)
    {
        var settings = _settings.Current;
        List<string> urls = Json.Clean(src.EpgUrl) is { } own ? [own] : src.EpgUrlsAuto.Count > 0 ? src.EpgUrlsAuto
            : src.Kind == "xtream" ? [Client(src).XmltvUrl] : [];
        var file = Path.Combine(Path.GetTempPath(), $"tvpal-guide-{Guid.NewGuid():N}.xml");
        try
        {
            if (urls.Count == 0 && src.Kind == "stalker")
            {
                Dictionary<string, string> keys;
                using (var c = _db.Open())
                    keys = c.Query("SELECT ext_id, epg_key FROM channels WHERE source_id = $s AND epg_key IS NOT NULL",
                        r => (r.GetString(0), r.GetString(1)), ("$s", src.Id)).ToDictionary(k => k.Item1, k => k.Item2);
                await Stalker(src).WriteGuideAsync(settings.EpgFutureDays * 24, keys, file, n => State(true, src, "guide", $"{n >> 20} MB of guide"), ct);
                urls = [file];
            }
            foreach (var url in urls)
            {
                if (url != file)
                {
                    await using var input = await OpenAsync(url, UserAgentFor(src), ct);
                    await using var output = File.Create(file);
                    await input.CopyToAsync(output, ct);
                }
                var now = Now;
                var result = XmltvImporter.Import(file, _db, now - settings.EpgPastDays * 86400L, now + settings.EpgFutureDays * 86400L,
                    src.EpgShift, m => State(true, src, "guide", m), ct);
                Log.Info($"Guide of {src.Name}: {result.Programs} programmes on {result.Channels} channels");
            }
        }
        finally { File.Delete(file); }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _stop.Cancel();
        _worker.Wait(TimeSpan.FromSeconds(5));
    }
}
