// Stand-in for the IPTV provider: an Xtream Codes panel (player_api.php, xmltv.php, get.php and the live, movie,
// series and timeshift stream paths), a Stalker ("Ministra") portal under /stalker_portal/ with its guide and
// create_link, and the stream files behind both. It serves catalogue.json; every stream answers media/sample.ts
// (with range requests, so a player can seek; a live channel's then stays open, as live never ends) and every
// picture media/logo.png. Guide times are laid out around the moment of the request: back-to-back half hours from
// two days ago to two days ahead.

using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace StandIn;

public static class Provider
{
    record Group(string Id, string Kind, string Name, bool Adult);
    record Programme(string Title, string? Desc, string? Category);
    record Channel(int Id, int Num, string Name, string Group, string Epg, int ArchiveDays, List<Programme> Programmes);
    record Movie(int Id, string Name, string Group, int Year, double Rating, string Container, string Plot,
                 string Genre, string Director, string Cast, string ReleaseDate);
    record Episode(int Id, int Season, int Num, string Title, string? Plot, string Container);
    record Series(int Id, string Name, string Group, int Year, double Rating, string Plot, string Genre,
                  string Cast, string Director, string ReleaseDate, List<Episode> Episodes);
    record XtreamLogin(string Username, string Password, string Expires, int MaxConnections);
    record StalkerLogin(string Mac, string Tariff, string Expires);
    record Catalogue(XtreamLogin Xtream, StalkerLogin Stalker, List<Group> Groups, List<Channel> Channels,
                     List<Movie> Movies, List<Series> Series);

    const int Slot = 1800;          // one programme, in seconds
    const int SampleSecs = 60;      // the length of media/sample.ts
    const int PageSize = 5;         // items per portal list page, so the catalogue spans pages as a real portal's does

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static readonly string Media = Path.Combine(AppContext.BaseDirectory, "media");

    public static void Map(WebApplication app)
    {
        var cat = JsonSerializer.Deserialize<Catalogue>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")), JsonSerializerOptions.Web)!;
        var sessions = new ConcurrentDictionary<string, bool>();   // portal token -> signed in with the MAC
        var x = cat.Xtream;
        bool LoggedIn(string? u, string? p) => u == x.Username && p == x.Password;

        // ---------------------------------------------------------------- Xtream panel

        app.MapGet("/player_api.php", (HttpRequest q) =>
        {
            if (!LoggedIn(q.Query["username"], q.Query["password"]))
                return Results.Json(new { user_info = new { auth = 0 } });
            var root = Root(q);
            string Arg(string k) => q.Query[k].ToString();
            return Results.Json<object>(Arg("action") switch
            {
                "" => new
                {
                    user_info = new
                    {
                        username = x.Username, password = x.Password, message = "", auth = 1, status = "Active",
                        exp_date = Unix(x.Expires).ToString(CI), is_trial = "0", active_cons = "0",
                        max_connections = x.MaxConnections.ToString(CI), allowed_output_formats = new[] { "ts" },
                    },
                    server_info = new
                    {
                        url = q.Host.Host, port = (q.Host.Port ?? 80).ToString(CI), server_protocol = q.Scheme,
                        timezone = "UTC", timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        time_now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CI),
                    },
                },
                "get_live_categories" => Categories(cat, "live"),
                "get_vod_categories" => Categories(cat, "movie"),
                "get_series_categories" => Categories(cat, "series"),
                "get_live_streams" => cat.Channels.Select(c => new
                {
                    num = c.Num, name = c.Name, stream_type = "live", stream_id = c.Id,
                    stream_icon = $"{root}/images/live{c.Id}.png", epg_channel_id = c.Epg, added = "0",
                    category_id = c.Group, custom_sid = "", tv_archive = c.ArchiveDays > 0 ? 1 : 0,
                    tv_archive_duration = c.ArchiveDays, direct_source = "",
                }),
                "get_vod_streams" => cat.Movies.Select((m, i) => new
                {
                    num = i + 1, name = m.Name, stream_type = "movie", stream_id = m.Id,
                    stream_icon = $"{root}/images/movie{m.Id}.png", rating = m.Rating.ToString(CI),
                    rating_5based = m.Rating / 2, added = Unix(m.ReleaseDate).ToString(CI), category_id = m.Group,
                    container_extension = m.Container, year = m.Year.ToString(CI), custom_sid = "", direct_source = "",
                }),
                "get_series" => cat.Series.Select((s, i) => new
                {
                    num = i + 1, name = s.Name, series_id = s.Id, cover = $"{root}/images/series{s.Id}.png",
                    plot = s.Plot, cast = s.Cast, director = s.Director, genre = s.Genre, releaseDate = s.ReleaseDate,
                    last_modified = Unix(s.ReleaseDate).ToString(CI), rating = s.Rating.ToString(CI),
                    rating_5based = s.Rating / 2, backdrop_path = new[] { $"{root}/images/series{s.Id}.png" },
                    youtube_trailer = "", episode_run_time = "1", category_id = s.Group, year = s.Year.ToString(CI),
                }),
                "get_vod_info" => cat.Movies.FirstOrDefault(m => m.Id.ToString(CI) == Arg("vod_id")) is { } m
                    ? new
                    {
                        info = new
                        {
                            movie_image = $"{root}/images/movie{m.Id}.png", name = m.Name, plot = m.Plot, cast = m.Cast,
                            director = m.Director, genre = m.Genre, releasedate = m.ReleaseDate,
                            duration_secs = SampleSecs, duration = TimeSpan.FromSeconds(SampleSecs).ToString(),
                            rating = m.Rating.ToString(CI), backdrop_path = new[] { $"{root}/images/movie{m.Id}.png" },
                            youtube_trailer = "",
                        },
                        movie_data = new
                        {
                            stream_id = m.Id, name = m.Name, added = Unix(m.ReleaseDate).ToString(CI),
                            category_id = m.Group, container_extension = m.Container, custom_sid = "", direct_source = "",
                        },
                    }
                    : Array.Empty<object>(),
                "get_series_info" => cat.Series.FirstOrDefault(s => s.Id.ToString(CI) == Arg("series_id")) is { } s
                    ? new
                    {
                        seasons = s.Episodes.GroupBy(e => e.Season).Select(g => new
                        {
                            season_number = g.Key, name = $"Season {g.Key}", episode_count = g.Count(),
                            air_date = s.ReleaseDate, cover = $"{root}/images/series{s.Id}.png",
                            cover_big = $"{root}/images/series{s.Id}.png",
                        }),
                        info = new
                        {
                            name = s.Name, cover = $"{root}/images/series{s.Id}.png", plot = s.Plot, cast = s.Cast,
                            director = s.Director, genre = s.Genre, releaseDate = s.ReleaseDate,
                            rating = s.Rating.ToString(CI), backdrop_path = new[] { $"{root}/images/series{s.Id}.png" },
                            youtube_trailer = "", category_id = s.Group,
                        },
                        episodes = s.Episodes.GroupBy(e => e.Season).ToDictionary(g => g.Key.ToString(CI), g => g.Select(e => new
                        {
                            id = e.Id.ToString(CI), episode_num = e.Num, title = $"{s.Name} - S{e.Season:00}E{e.Num:00} - {e.Title}",
                            container_extension = e.Container, season = e.Season, custom_sid = "",
                            added = Unix(s.ReleaseDate).ToString(CI), direct_source = "",
                            info = new
                            {
                                plot = e.Plot, duration_secs = SampleSecs, duration = TimeSpan.FromSeconds(SampleSecs).ToString(),
                                movie_image = $"{root}/images/series{s.Id}.png", releasedate = s.ReleaseDate,
                            },
                        })),
                    }
                    : Array.Empty<object>(),
                _ => Array.Empty<object>(),
            });
        });

        app.MapGet("/xmltv.php", (HttpRequest q) => LoggedIn(q.Query["username"], q.Query["password"])
            ? Results.Text(Xmltv(cat, Root(q)), "application/xml", Encoding.UTF8)
            : Results.StatusCode(401));

        // The whole catalogue as the panel's M3U list: channels, then movies, then every episode as "Show S01 E01".
        app.MapGet("/get.php", (HttpRequest q) =>
        {
            if (!LoggedIn(q.Query["username"], q.Query["password"])) return Results.StatusCode(401);
            var root = Root(q);
            var login = $"{Uri.EscapeDataString(x.Username)}/{Uri.EscapeDataString(x.Password)}";
            var ext = q.Query["output"].ToString() is { Length: > 0 } o ? o : "ts";
            string Group(string id) => cat.Groups.First(g => g.Id == id).Name;
            var sb = new StringBuilder($"#EXTM3U url-tvg=\"{root}/xmltv.php?username={x.Username}&password={x.Password}\"\n");
            foreach (var c in cat.Channels)
                sb.Append($"#EXTINF:-1 tvg-id=\"{c.Epg}\" tvg-name=\"{c.Name}\" tvg-logo=\"{root}/images/live{c.Id}.png\" ")
                  .Append($"group-title=\"{Group(c.Group)}\"")
                  .Append(c.ArchiveDays > 0 ? $" catchup=\"xc\" catchup-days=\"{c.ArchiveDays}\"" : "")
                  .Append($",{c.Name}\n{root}/live/{login}/{c.Id}.{ext}\n");
            foreach (var m in cat.Movies)
                sb.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{m.Name}\" tvg-logo=\"{root}/images/movie{m.Id}.png\" ")
                  .Append($"group-title=\"{Group(m.Group)}\",{m.Name}\n{root}/movie/{login}/{m.Id}.{m.Container}\n");
            foreach (var s in cat.Series)
            foreach (var e in s.Episodes)
                sb.Append($"#EXTINF:-1 tvg-id=\"\" tvg-name=\"{s.Name} S{e.Season:00} E{e.Num:00}\" ")
                  .Append($"tvg-logo=\"{root}/images/series{s.Id}.png\" group-title=\"{Group(s.Group)}\",")
                  .Append($"{s.Name} S{e.Season:00} E{e.Num:00}\n{root}/series/{login}/{e.Id}.{e.Container}\n");
            return Results.Text(sb.ToString(), "audio/x-mpegurl", Encoding.UTF8);
        });

        foreach (var kind in new[] { "live", "movie", "series" })
            app.MapGet($"/{kind}/{{u}}/{{p}}/{{file}}", (string u, string p, string file, HttpContext ctx) =>
                !LoggedIn(u, p) ? Results.StatusCode(401)
                : Exists(cat, kind, Stem(file)) ? Sample(kind, ctx) : Results.NotFound());

        // Catch-up: the programme start in server time (UTC), "yyyy-MM-dd:HH-mm", within the channel's archive.
        app.MapGet("/timeshift/{u}/{p}/{minutes}/{start}/{file}", (string u, string p, string start, string file) =>
        {
            if (!LoggedIn(u, p)) return Results.StatusCode(401);
            var ch = cat.Channels.FirstOrDefault(c => c.Id.ToString(CI) == Stem(file));
            return ch is { ArchiveDays: > 0 } &&
                   DateTime.TryParseExact(start, "yyyy-MM-dd:HH-mm", CI,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at) &&
                   at <= DateTime.UtcNow && at >= DateTime.UtcNow.AddDays(-ch.ArchiveDays)
                ? Sample() : Results.NotFound();
        });

        app.MapGet("/images/{file}", () => Results.File(Path.Combine(Media, "logo.png"), "image/png"));
        app.MapGet("/stalker_portal/misc/logos/320/{file}", () => Results.File(Path.Combine(Media, "logo.png"), "image/png"));

        // ---------------------------------------------------------------- Stalker portal

        // handshake hands out a token; get_profile signs it in when the cookie's MAC is the one in the catalogue.
        // Any other call with a token that is not signed in answers "Authorization failed." as portals do.
        IResult Portal(HttpRequest q)
        {
            string Arg(string k) => q.Query[k].ToString();
            IResult Js(object js) => Results.Json(new { js });
            var auth = q.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";
            var (type, action) = (Arg("type"), Arg("action"));
            if (type == "stb" && action == "handshake")
            {
                var fresh = Convert.ToHexString(Guid.NewGuid().ToByteArray());
                sessions[fresh] = false;
                return Js(new { token = fresh, random = Guid.NewGuid().ToString("N") });
            }
            if (!sessions.TryGetValue(token, out var signedIn)) return Results.Text("Authorization failed.");
            var mac = q.Cookies["mac"];
            var st = cat.Stalker;
            if (type == "stb" && action == "get_profile")
            {
                if (!string.Equals(mac, st.Mac, StringComparison.OrdinalIgnoreCase))
                    return Js(new { id = (string?)null, status = 2, msg = "This device is not registered." });
                sessions[token] = true;
                return Js(new
                {
                    id = "1", name = "demo", mac = st.Mac, status = 0, blocked = "0", tariff_plan = st.Tariff,
                    expire_billing_date = st.Expires + " 00:00:00", stb_type = "MAG250", timezone = "UTC",
                });
            }
            if (!signedIn) return Results.Text("Authorization failed.");

            var root = Root(q);
            var show = Arg("movie_id");
            object Genres(string kind) => cat.Groups.Where(g => g.Kind == kind).Select(g =>
                new { id = g.Id, title = g.Name, alias = g.Name.ToLowerInvariant(), censored = g.Adult ? 1 : 0 });
            bool In(string group, string wanted) => wanted is "" or "*" || group == wanted;
            var channels = cat.Channels.Select(c => new
            {
                id = c.Id.ToString(CI), name = c.Name, number = c.Num.ToString(CI), cmd = $"ffmpeg http://localhost/ch/{c.Id}",
                logo = $"{c.Id}.png", tv_genre_id = c.Group, xmltv_id = c.Epg,
                censored = cat.Groups.Any(g => g.Id == c.Group && g.Adult) ? 1 : 0,
            });
            return (type, action) switch
            {
                ("account_info", "get_main_info") => Js(new { mac = st.Mac, end_date = st.Expires + " 00:00:00" }),
                ("itv", "get_genres") => Js(Genres("live")),
                ("vod", "get_categories") => Js(Genres("movie")),
                ("series", "get_categories") => Js(Genres("series")),
                ("itv", "get_all_channels") => Js(Page(channels, "1", int.MaxValue)),
                ("itv", "get_ordered_list") => Js(Page(channels.Where(c => In(c.tv_genre_id, Arg("genre"))), Arg("p"))),
                ("vod" or "series", "get_ordered_list") when show.Length > 0 =>
                    Js(Page(StalkerSeasons(cat, show, Arg("season_id"), root), Arg("p"))),
                ("vod", "get_ordered_list") => Js(Page(cat.Movies.Where(m => In(m.Group, Arg("category"))).Select(m => new
                {
                    id = m.Id.ToString(CI), name = m.Name, description = m.Plot, director = m.Director, actors = m.Cast,
                    year = m.Year.ToString(CI), rating_imdb = m.Rating.ToString(CI), genres_str = m.Genre,
                    category_id = m.Group, screenshot_uri = $"/images/movie{m.Id}.png", cmd = $"/media/movie/{m.Id}.mpg",
                    time = "1", added = m.ReleaseDate + " 00:00:00", censored = 0,
                }), Arg("p"))),
                ("series", "get_ordered_list") => Js(Page(cat.Series.Where(s => In(s.Group, Arg("category"))).Select(s => new
                {
                    id = s.Id.ToString(CI), name = s.Name, description = s.Plot, director = s.Director, actors = s.Cast,
                    year = s.Year.ToString(CI), rating_imdb = s.Rating.ToString(CI), genres_str = s.Genre,
                    category_id = s.Group, screenshot_uri = $"/images/series{s.Id}.png", is_series = 1,
                    added = s.ReleaseDate + " 00:00:00", censored = 0,
                }), Arg("p"))),
                ("itv" or "vod", "create_link") => CreateLink(Arg("cmd"), root, token, Js),
                ("itv", "get_epg_info") => Js(new
                {
                    data = Guide(cat)
                        .Where(g => g.Start < DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600L * (int.TryParse(Arg("period"), out var h) ? h : 24))
                        .GroupBy(g => g.Ch.Id.ToString(CI))
                        .ToDictionary(g => g.Key, g => g.Select(p => new
                        {
                            ch_id = g.Key, name = p.P.Title, descr = p.P.Desc ?? "", category = p.P.Category ?? "",
                            time = Text(p.Start), time_to = Text(p.Start + Slot),
                            start_timestamp = p.Start, stop_timestamp = p.Start + Slot, duration = Slot,
                        })),
                }),
                _ => Js(Array.Empty<object>()),
            };
        }

        app.MapGet("/stalker_portal/server/load.php", Portal);
        app.MapGet("/stalker_portal/portal.php", Portal);

        // The addresses create_link hands out; they play while the portal session that asked for them is signed in.
        app.MapGet("/stalker_portal/play/{kind}/{file}", (string kind, string file, HttpContext ctx) =>
            !sessions.TryGetValue(ctx.Request.Query["play_token"].ToString(), out var ok) || !ok ? Results.StatusCode(403)
            : Exists(cat, kind, Stem(file)) ? Sample(kind, ctx) : Results.NotFound());

        // A channel's cmd is "ffmpeg http://localhost/ch/{id}" (a placeholder only create_link turns into an address),
        // a movie's "/media/movie/{id}.mpg", an episode's "/media/series/{id}.mpg".
        IResult CreateLink(string cmd, string root, string token, Func<object, IResult> js)
        {
            var parts = (cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "").Split('/');
            var kind = parts.Length >= 2 ? parts[^2] is "ch" ? "live" : parts[^2] : "";
            var id = Stem(parts[^1]);
            return Exists(cat, kind, id)
                ? js(new { id, cmd = $"ffmpeg {root}/stalker_portal/play/{kind}/{id}.ts?play_token={token}" })
                : js(new { id, cmd = "", error = "nothing_to_play" });
        }
    }

    /// <summary>A series' seasons, each a record without a playable cmd, or with a season id its episodes.</summary>
    static IEnumerable<object> StalkerSeasons(Catalogue cat, string show, string seasonId, string root)
    {
        if (cat.Series.FirstOrDefault(s => s.Id.ToString(CI) == show) is not { } s) return [];
        if (seasonId is "" or "0")
            return s.Episodes.Select(e => e.Season).Distinct().Select(n => new
            {
                id = $"{s.Id}:{n}", name = $"Season {n}", is_season = true, screenshot_uri = $"/images/series{s.Id}.png",
            });
        return s.Episodes.Where(e => $"{s.Id}:{e.Season}" == seasonId).Select(e => new
        {
            id = e.Id.ToString(CI), name = e.Title, series_number = e.Num, description = e.Plot ?? "",
            cmd = $"/media/series/{e.Id}.mpg", screenshot_uri = $"/images/series{s.Id}.png",
        });
    }

    static object Page<T>(IEnumerable<T> items, string p, int size = PageSize)
    {
        var all = items.ToList();
        var n = int.TryParse(p, out var v) && v > 0 ? v : 1;
        return new { total_items = all.Count, max_page_items = Math.Min(size, Math.Max(1, all.Count)), cur_page = n,
                     selected_item = 0, data = all.Skip((int)Math.Min(int.MaxValue, (n - 1L) * size)).Take(size) };
    }

    static IEnumerable<object> Categories(Catalogue cat, string kind) =>
        cat.Groups.Where(g => g.Kind == kind).Select(g => new { category_id = g.Id, category_name = g.Name, parent_id = 0 });

    /// <summary>Every channel's programmes, half an hour each, from two days before now to two days after.</summary>
    static IEnumerable<(Channel Ch, long Start, Programme P)> Guide(Catalogue cat)
    {
        var first = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Slot * Slot - 2 * 86400;
        foreach (var ch in cat.Channels)
            for (var t = first; t <= first + 4 * 86400; t += Slot)
                yield return (ch, t, ch.Programmes[(int)(t / Slot % ch.Programmes.Count)]);
    }

    static string Xmltv(Catalogue cat, string root)
    {
        static string At(long t) => DateTimeOffset.FromUnixTimeSeconds(t).ToString("yyyyMMddHHmmss", CI) + " +0000";
        var tv = new XElement("tv", new XAttribute("generator-info-name", "stand-in"),
            cat.Channels.Select(c => new XElement("channel", new XAttribute("id", c.Epg),
                new XElement("display-name", c.Name), new XElement("icon", new XAttribute("src", $"{root}/images/live{c.Id}.png")))),
            Guide(cat).Select(g => new XElement("programme",
                new XAttribute("start", At(g.Start)), new XAttribute("stop", At(g.Start + Slot)), new XAttribute("channel", g.Ch.Epg),
                new XElement("title", g.P.Title),
                g.P.Desc is null ? null : new XElement("desc", g.P.Desc),
                g.P.Category is null ? null : new XElement("category", g.P.Category))));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + tv.ToString(SaveOptions.DisableFormatting) + "\n";
    }

    static bool Exists(Catalogue cat, string kind, string id) => kind switch
    {
        "live" => cat.Channels.Any(c => c.Id.ToString(CI) == id),
        "movie" => cat.Movies.Any(m => m.Id.ToString(CI) == id),
        "series" => cat.Series.SelectMany(s => s.Episodes).Any(e => e.Id.ToString(CI) == id),
        _ => false,
    };

    static IResult Sample() => Results.File(Path.Combine(Media, "sample.ts"), "video/mp2t", enableRangeProcessing: true);

    /// <summary>A live channel never ends: the sample, then the connection stays open until the player leaves.</summary>
    static IResult Sample(string kind, HttpContext ctx) => kind != "live" ? Sample() : Results.Stream(async body =>
    {
        await using (var file = File.OpenRead(Path.Combine(Media, "sample.ts"))) await file.CopyToAsync(body);
        await body.FlushAsync();
        try { await Task.Delay(Timeout.Infinite, ctx.RequestAborted); }
        catch (OperationCanceledException) { }
    }, "video/mp2t");

    static string Root(HttpRequest q) => $"{q.Scheme}://{q.Host}";
    static string Stem(string file) => file.Split('.')[0];
    static string Text(long t) => DateTimeOffset.FromUnixTimeSeconds(t).ToString("yyyy-MM-dd HH:mm:ss", CI);
    static long Unix(string date) => new DateTimeOffset(DateTime.ParseExact(date, "yyyy-MM-dd", CI), TimeSpan.Zero).ToUnixTimeSeconds();
}
