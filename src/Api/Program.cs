using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
#if WINDOWS
using System.Windows.Forms;
#endif
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using NorviRia.Cloud;
using NorviRia.Data;
using NorviRia.Player;
using NorviRia.Recording;
using NorviRia.Sources;
#if WINDOWS
using SystemBrush = System.Drawing.Brush;
using SystemBitmap = System.Drawing.Bitmap;
using SystemColor = System.Drawing.Color;
using SystemGraphics = System.Drawing.Graphics;
using SystemImage = System.Drawing.Image;
using SystemPen = System.Drawing.Pen;
using SystemRectangle = System.Drawing.Rectangle;
using SystemSize = System.Drawing.Size;
#endif

namespace NorviRia.Api;

internal sealed record MultiviewViewportsInput(List<double[]> Rects, double Vw, double Vh);

/// <summary>The start: the data folder, the services, the local web server and its API, then the browser or the app window.</summary>
internal static class Program
{
    /// <summary>What a start leaves running: the server (its address and token) and the services, which it stops in reverse.</summary>
    internal sealed record Started(WebApplication App, CliOptions Options, string Url, string Token,
                                   PlayerService Player, SettingsStore Settings, Recorder Recorder, Action<IWindowHost> UseWindow) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }

    public static async Task Main(string[] args)
    {
        await using var started = await StartAsync(args);
        string ui = started.Url + "/?token=" + Uri.EscapeDataString(started.Token) + (started.Options.Video ? "&video=1" : "");
        Console.WriteLine("TvPal is at " + started.Url + " (token " + started.Token + ")");
#if WINDOWS
        if (!started.Options.Server)
        {
            AppWindow.Run(started, ui);
            return;
        }
#endif
        if (started.Options.Server)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ui) { UseShellExecute = true }); }
            catch (Exception e) { Log.Warn("Could not open the browser: " + e.Message); }
        }
        await started.App.WaitForShutdownAsync();
    }

    internal static async Task<Started> StartAsync(string[] args)
    {
        var o = CliOptions.Parse(args);
        string dataDir = o.DataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                                             Environment.SpecialFolderOption.Create), "NorviRia");
        Directory.CreateDirectory(dataDir);
        string token = o.Token ?? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        string wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
#if WINDOWS
        bool headless = o.Server;
#else
        bool headless = true;
#endif

        var http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });
        var db = new Db(Path.Combine(dataDir, "tvpal.db"));
        var settings = new SettingsStore(db);
        var hub = new EventHub();
        var sources = new SourceManager(db, settings, http, hub);
        var catalog = new Catalog(db, settings, sources);
        var library = new Library(db);
        var pins = new Pins(db, settings, sources);
        var player = new PlayerService(catalog, sources, settings, hub);
        IWindowHost? window = null;
        var multiview = new MultiviewService(player, catalog, settings, hub, () => window, headless);
        var cloud = new CloudSync(CloudConfig.Load(wwwroot), db, settings, sources, catalog, hub, http);
        var people = new People(cloud, db, settings, sources, http);
        var recorder = new Recorder(db, catalog, player, sources, settings, http, dataDir);
        if (headless) AttachPlayer(player, settings, 0, true);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, WebRootPath = wwwroot });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls("http://127.0.0.1:" + (o.Port ?? 0));
        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            recorder.Dispose();
            people.Dispose();
            cloud.Dispose();
            multiview.Dispose();
            player.Dispose();
            sources.Dispose();
        });

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) { await next(); return; }
            string? given = ctx.Request.Query["token"];
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.Ordinal)) given = auth[7..];
            if (given != token) { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsJsonAsync(new { error = "Wrong or missing token." }); return; }
            try
            {
                await next();
                if (ctx.Request.Method != "GET" && ctx.Response.StatusCode < 300 && CloudSync.Affects(path)) cloud.Touch();
            }
            catch (Exception e) when (e is SourceException or ArgumentException or KeyNotFoundException && !ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = e is KeyNotFoundException ? 404 : 400;
                await ctx.Response.WriteAsJsonAsync(new { error = e.Message });
            }
        });
        app.UseDefaultFiles();
        app.UseStaticFiles();

        // Every change of the adult switch hides or shows the adult groups.
        AppSettings Adult(Func<AppSettings> change)
        {
            bool before = settings.Current.ShowAdult;
            var next = change();
            if (next.ShowAdult != before) catalog.ApplyAdultVisibility(next.ShowAdult);
            return next;
        }
        IResult Found(object? v) => v is null or false ? Results.Json(new { error = "Not found." }, statusCode: 404) : Results.Ok(v);
        long[] Ids(string? ids) => (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var api = app.MapGroup("/api");
        api.MapGet("/events", (HttpContext ctx) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            return hub.StreamAsync(ctx.Response.Body, ctx.RequestAborted);
        });

        api.MapGet("/settings", () => settings.Current);
        api.MapPost("/settings", (JsonElement patch) => Adult(() => settings.Update(patch)));
        api.MapPost("/settings/pin", (PinInput i) => Adult(() => settings.SetPin(i.Current, string.IsNullOrEmpty(i.Pin) ? null : i.Pin)));
        api.MapPost("/settings/unlock", (PinInput i) => Adult(() => settings.Unlock(i.Pin)));
        api.MapPost("/settings/check-pin", (PinInput i) => { settings.CheckPin(i.Pin); return new { ok = true }; });

        api.MapGet("/sources", () => sources.Playlists());
        api.MapPost("/sources", async (SourceInput i, CancellationToken ct) => new { id = await sources.AddAsync(i, ct) });
        api.MapPost("/sources/test", async (SourceInput i, CancellationToken ct) => (object?)(await sources.TestAsync(i, ct)).Account ?? new { ok = true });
        api.MapPut("/sources/{id:long}", async (long id, SourceInput i, CancellationToken ct) => { await sources.UpdateAsync(id, i, ct); return sources.Playlists(); });
        api.MapDelete("/sources/{id:long}", (long id) => { sources.Delete(id, true); return sources.Playlists(); });
        api.MapPost("/sources/{id:long}/refresh", (long id) => { sources.Refresh(id); return sources.RefreshState; });
        api.MapGet("/sources/refresh", () => sources.RefreshState);
        api.MapPost("/sources/active", (ActivePlaylistInput i) => { sources.SetActive(i.Id); return sources.Playlists(); });

        api.MapGet("/live/groups", (bool? hidden) => catalog.LiveGroups(hidden == true));
        api.MapGet("/live/channels", (string? group) => catalog.Channels(group ?? "all"));
        api.MapGet("/channels/{id:long}/versions", (long id) => library.Versions(id));
        api.MapGet("/epg", (string? ids, long from, long to) => catalog.Epg(Ids(ids), from, to));
        api.MapGet("/epg/now", (string? ids, long? at) => catalog.NowNext(Ids(ids), at ?? Now()));
        api.MapGet("/epg/next", (string? ids, long? after) => catalog.NextUp(Ids(ids), after ?? Now()));
        api.MapGet("/search", (string? q) => catalog.Search(q ?? ""));
        api.MapPost("/groups/hidden", (HiddenInput i) => Found(catalog.SetGroupHidden(i.Id, i.Hidden)));
        api.MapPost("/groups/order", (GroupOrderInput i) => Found(catalog.SetGroupOrder(i.Kind ?? "", i.Ids ?? [], i.Reset == true)));
        api.MapPost("/favorites", (FavoriteInput i) => Found(catalog.SetFavorite(i.Kind ?? "", i.Id, i.On)));
        api.MapGet("/vod/{kind}/groups", (string kind, bool? hidden) => catalog.VodGroups(kind, hidden == true));
        api.MapGet("/vod/{kind}", (string kind, string? group, string? sort, int? offset, int? limit) =>
            catalog.VodList(kind, group ?? "all", sort ?? "", offset ?? 0, limit ?? 60));
        api.MapGet("/movies/{id:long}", async (long id, CancellationToken ct) => Found(await catalog.MovieDetailsAsync(id, ct)));
        api.MapGet("/series/{id:long}", async (long id, CancellationToken ct) => Found(await catalog.SeriesDetailsAsync(id, ct)));
        api.MapGet("/continue", (int? limit) => catalog.ContinueWatching(limit ?? 20));
        api.MapPost("/history/mark", (MarkInput i) => Found(library.Mark(i.Kind ?? "", i.Id, i.EpisodeIds ?? [], i.State ?? "")));
        api.MapGet("/reminders", () => catalog.Reminders());
        api.MapPost("/reminders", (ReminderInput i) => catalog.SetReminder(i.ChannelId, i.Start, i.Stop, i.Title, i.On));

        api.MapGet("/player", () => player.Snapshot());
        api.MapPost("/player/play", (PlayRequest r, CancellationToken ct) => player.PlayAsync(r, ct));
        api.MapPost("/player/stop", () => { player.Stop(); return player.Snapshot(); });
        api.MapPost("/player/pause", (ValueInput i) => { player.Pause(i.Value); return player.Snapshot(); });
        api.MapPost("/player/seek", (SeekInput i) => { player.Seek(i.Seconds, i.Mode ?? "absolute"); return player.Snapshot(); });
        api.MapPost("/player/volume", (VolumeInput i) => { player.Volume(i.Value, i.Delta, i.Mute); return player.Snapshot(); });
        api.MapPost("/player/track", (TrackInput i) => { player.SetTrack(i.Type, i.Id); return player.Snapshot(); });
        api.MapPost("/player/aspect", (AspectInput i) => new { aspect = player.SetAspect(i.Mode) });
        api.MapPost("/player/audio-delay", (DelayInput i) => new { delay = player.SetAudioDelay(i.Value) });
        api.MapPost("/player/viewport", (ViewportInput i) => { player.SetViewport(i.X, i.Y, i.W, i.H, i.Vw, i.Vh, i.Animate ?? 0); return new { ok = true }; });

        api.MapGet("/multiview", () => multiview.Snapshot());
        api.MapPost("/multiview", (MultiviewSetInput i, CancellationToken ct) => multiview.SetAsync(i, ct));
        api.MapPost("/multiview/focus", (MultiviewIndexInput i) => multiview.Focus(i.Index));
        api.MapPost("/multiview/retry", (MultiviewIndexInput i) => multiview.RetryAsync(i.Index));
        api.MapPost("/multiview/pause", (ValueInput i) => multiview.Pause(i.Value));
        api.MapPost("/multiview/stop", async () => { await multiview.StopAsync(); return multiview.Snapshot(); });
        api.MapPost("/multiview/viewports", (MultiviewViewportsInput i) => { multiview.SetViewports(i.Rects ?? [], i.Vw, i.Vh); return multiview.Snapshot(); });

        api.MapGet("/recordings", () => recorder.List());
        api.MapPost("/recordings", (RecordingInput i, CancellationToken ct) => recorder.AddAsync(i, ct));
        api.MapDelete("/recordings/{id:long}", (long id) => recorder.Delete(id));
        api.MapGet("/recordings/storage", () => recorder.Storage());
        api.MapPost("/recordings/storage", (RecordingStorageInput i) => recorder.SetStorage(i));

        api.MapGet("/cloud", () => cloud.State());
        api.MapPost("/cloud/signin", async (CloudInput i, CancellationToken ct) => { await cloud.SignInAsync(i, ct); return cloud.State(); });
        api.MapPost("/cloud/signout", async () => { await cloud.SignOutAsync(); return cloud.State(); });
        api.MapPost("/cloud/sync", async (CancellationToken ct) => { await cloud.SyncNowAsync(ct); return cloud.State(); });

        api.MapGet("/people", (CancellationToken ct) => people.OverviewAsync(ct));
        api.MapPost("/people/recheck", () => people.RecheckAsync());
        api.MapPost("/people/setup", (CancellationToken ct) => people.SetUpAsync(ct));
        api.MapPost("/people/recover", (CodeInput i, CancellationToken ct) => people.RecoverAsync(i.Code, ct));
        api.MapPost("/people/presets", (PresetInput i, CancellationToken ct) => people.SavePresetAsync(i.Name, i.Playlist, ct));
        api.MapDelete("/people/presets/{id}", (string id, CancellationToken ct) => people.DeletePresetAsync(id, ct));
        api.MapPost("/people/check", (LoginInput i, CancellationToken ct) => people.CheckAsync(i, ct));
        api.MapPost("/people", (PersonInput i, CancellationToken ct) => people.CreateAsync(i, ct));
        api.MapGet("/people/{id}", (string id, CancellationToken ct) => people.DetailAsync(id, ct));
        api.MapPatch("/people/{id}", (string id, PersonEdit e, CancellationToken ct) => people.UpdateAsync(id, e, ct));
        api.MapDelete("/people/{id}", (string id, CancellationToken ct) => people.DeleteAsync(id, ct));
        api.MapPost("/people/{id}/preset", (string id, ApplyPresetInput i, CancellationToken ct) => people.ApplyPresetAsync(id, i, ct));
        api.MapPost("/people/{id}/playlists", (string id, LoginInput i, CancellationToken ct) => people.AddPlaylistAsync(id, i, ct));
        api.MapPut("/people/{id}/playlists/{key}", (string id, string key, LoginInput i, CancellationToken ct) => people.UpdatePlaylistAsync(id, key, i, ct));
        api.MapDelete("/people/{id}/playlists/{key}", (string id, string key, CancellationToken ct) => people.RemovePlaylistAsync(id, key, ct));
        api.MapPost("/people/{id}/playlists/{key}/check", (string id, string key, CancellationToken ct) => people.CheckPlaylistAsync(id, key, ct));
        api.MapGet("/people/{id}/playlists/{key}/groups/{kind}", (string id, string key, string kind, CancellationToken ct) => people.GroupsAsync(id, key, kind, ct));
        api.MapPost("/people/{id}/playlists/{key}/groups", (string id, string key, GroupsEdit g, CancellationToken ct) => people.SetGroupsAsync(id, key, g, ct));
        api.MapPost("/people/{id}/password", (string id, PasswordInput i, CancellationToken ct) => people.SetPasswordAsync(id, i.Password, ct));
        api.MapPost("/people/{id}/reset", (string id, PersonInput i, CancellationToken ct) => people.ResetAsync(id, i, ct));

        await app.StartAsync();
        pins.Start();
        sources.Start();
        cloud.Start();
        people.Start();
        recorder.Start();
        string url = app.Urls.First();
        return new Started(app, o, url, token, player, settings, recorder, w => window = w);
    }

    /// <summary>The main player: mpv on a window's panel, or headless with no picture or sound. Without libmpv, playback says it is not available.</summary>
    internal static void AttachPlayer(PlayerService player, SettingsStore settings, nint panel, bool headless)
    {
        try
        {
            var options = PlayerService.InitialOptions(settings.Current);
            if (headless) { options["vo"] = "null"; options["ao"] = "null"; options["force-window"] = "no"; }
            player.Attach(new MpvPlayer(panel, options));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            Log.Error("libmpv could not be started, so playback is off", e);
        }
    }
}
