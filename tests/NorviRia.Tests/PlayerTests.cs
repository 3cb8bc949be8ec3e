using System.Globalization;
using System.Text.Json;

namespace NorviRia.Tests;

/// <summary>Playback and multiview through the API: the real libmpv, headless, playing the stand-in's streams.</summary>
[Collection("stack")]
public sealed class PlayerTests(Stack stack)
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private async Task<Pc> StartAsync()
    {
        var pc = await stack.StartPcAsync();
        await pc.AddPlaylistAsync("xtream");
        return pc;
    }

    private static async Task<long> IdAsync(Pc pc, string path, string name)
    {
        var list = await pc.Get(path);
        if (list.ValueKind == JsonValueKind.Object) list = list.GetProperty("items");
        return list.EnumerateArray().First(x => x.GetProperty("name").GetString() == name).GetProperty("id").GetInt64();
    }

    private static async Task<JsonElement> PlayerAsync(Pc pc, Func<JsonElement, bool> condition, int seconds = 20)
    {
        JsonElement s = default;
        await Pc.WaitAsync(async () => condition(s = await pc.Get("/api/player")), seconds);
        return s;
    }

    /// <summary>Waits for `playing` with a position that moves and the stand-in's two audio tracks listed.</summary>
    private static async Task<JsonElement> PlayingAsync(Pc pc)
    {
        double first = -1;
        return await PlayerAsync(pc, s =>
        {
            if (s.GetProperty("status").GetString() != "playing" || s.GetProperty("audio").GetArrayLength() != 2) return false;
            var pos = s.GetProperty("position").GetDouble();
            if (first < 0) first = pos;
            return pos > first;
        });
    }

    private static string[] Titles(JsonElement s) =>
        s.GetProperty("audio").EnumerateArray().Select(t => t.GetProperty("title").GetString()!).ToArray();

    [Fact]
    public async Task LivePlaysAndTakesPauseVolumeAspectAndDelay()
    {
        await using var pc = await StartAsync();
        long news = await IdAsync(pc, "/api/live/channels?group=all", "Demo News");
        var item = await pc.Post("/api/player/play", new { kind = "live", id = news });
        Assert.Equal("Demo News", item.GetProperty("title").GetString());
        Assert.Equal(["English", "German"], Titles(await PlayingAsync(pc)));

        await pc.Post("/api/player/pause", new { value = true });
        await pc.Post("/api/player/volume", new { value = 40 });
        Assert.Equal("4:3", (await pc.Post("/api/player/aspect", new { mode = "4:3" })).GetProperty("aspect").GetString());
        Assert.Equal(0.25, (await pc.Post("/api/player/audio-delay", new { value = 0.25 })).GetProperty("delay").GetDouble());
        var s = await PlayerAsync(pc, s => s.GetProperty("paused").GetBoolean() && s.GetProperty("volume").GetDouble() == 40, 5);
        Assert.Equal("4:3", s.GetProperty("aspect").GetString());
        Assert.Equal(0.25, s.GetProperty("audioDelay").GetDouble());
        Assert.Equal(40, (await pc.Get("/api/settings")).GetProperty("volume").GetDouble());

        // The delay is kept for the channel: stopped and played again, it comes back.
        Assert.Equal("idle", (await pc.Post("/api/player/stop")).GetProperty("status").GetString());
        await pc.Post("/api/player/play", new { kind = "live", id = news });
        Assert.Equal(0.25, (await pc.Get("/api/player")).GetProperty("audioDelay").GetDouble());
    }

    [Fact]
    public async Task CatchupProgrammePlays()
    {
        await using var pc = await StartAsync();
        long news = await IdAsync(pc, "/api/live/channels?group=all", "Demo News");
        long now = Now;
        var past = (await pc.Get($"/api/epg?ids={news}&from={now - 7200}&to={now}"))
            .GetProperty(news.ToString(CultureInfo.InvariantCulture)).EnumerateArray().First(p => p.GetProperty("e").GetInt64() < now);
        var item = await pc.Post("/api/player/play",
            new { kind = "catchup", id = news, start = past.GetProperty("s").GetInt64(), end = past.GetProperty("e").GetInt64() });
        Assert.Equal(past.GetProperty("t").GetString(), item.GetProperty("title").GetString());
        Assert.Equal("Demo News", item.GetProperty("sub_title").GetString());
        await PlayingAsync(pc);
    }

    [Fact]
    public async Task EpisodePlays()
    {
        await using var pc = await StartAsync();
        long series = await IdAsync(pc, "/api/vod/series", "Harbour Lights");
        var episode = (await pc.Get($"/api/series/{series}")).GetProperty("seasons")[0].GetProperty("episodes")[0];
        var item = await pc.Post("/api/player/play", new { kind = "episode", id = series, episodeId = episode.GetProperty("id").GetString() });
        Assert.Equal(episode.GetProperty("title").GetString(), item.GetProperty("title").GetString());
        await PlayingAsync(pc);
    }

    [Fact]
    public async Task MovieSeeksAndResumesWhereItStopped()
    {
        await using var pc = await StartAsync();
        long movie = await IdAsync(pc, "/api/vod/movie", "The Long Road");
        await pc.Post("/api/player/play", new { kind = "movie", id = movie });
        await PlayingAsync(pc);
        await pc.Post("/api/player/seek", new { seconds = 40, mode = "absolute" });
        await PlayerAsync(pc, s => s.GetProperty("position").GetDouble() >= 40, 10);
        await pc.Post("/api/player/stop");

        // Played again, it starts near where it was stopped (a few seconds back, then the next keyframe).
        await pc.Post("/api/player/play", new { kind = "movie", id = movie });
        var s = await PlayerAsync(pc, s => s.GetProperty("status").GetString() == "playing" && s.GetProperty("position").GetDouble() > 0);
        Assert.InRange(s.GetProperty("position").GetDouble(), 30, 45);
    }

    [Fact]
    public async Task LockedAdultAndMissingCatchupAnswerTheirSentences()
    {
        await using var pc = await StartAsync();
        long world = await IdAsync(pc, "/api/live/channels?group=all", "World News");
        var e = await Assert.ThrowsAsync<ApiException>(() =>
            pc.Post("/api/player/play", new { kind = "catchup", id = world, start = Now - 3600, end = Now - 1800 }));
        Assert.Equal("This channel has no catch-up.", e.Error);

        await pc.Post("/api/settings", new { showAdult = true });
        long adult = await IdAsync(pc, "/api/live/channels?group=all", "After Dark");
        await pc.Post("/api/settings/pin", new { pin = "1234", current = "" });
        const string locked = "Adult content is locked. Turn on Show adult content in Settings.";
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/player/play", new { kind = "live", id = adult }));
        Assert.Equal(locked, e.Error);
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/multiview", new { channels = new[] { world, adult }, focus = 0 }));
        Assert.Equal(locked, e.Error);
        Assert.False((await pc.Get("/api/multiview")).GetProperty("active").GetBoolean());
    }

    [Fact]
    public async Task MultiviewPlaysThreeChannels()
    {
        await using var pc = await StartAsync();
        var ids = (await pc.Get("/api/live/channels?group=all")).EnumerateArray().Take(3).Select(c => (long?)c.GetProperty("id").GetInt64()).ToList();
        await pc.Post("/api/player/play", new { kind = "live", id = ids[0] });

        // Three channels and an empty fourth tile; the main player stops meanwhile.
        var mv = await pc.Post("/api/multiview", new { channels = ids.Append(null), focus = 1 });
        Assert.Equal(1, mv.GetProperty("focus").GetInt32());
        Assert.Equal("idle", (await pc.Get("/api/player")).GetProperty("status").GetString());
        Task Tiles(Func<JsonElement[], bool> condition) =>
            Pc.WaitAsync(async () => condition((await pc.Get("/api/multiview")).GetProperty("tiles").EnumerateArray().ToArray()), 20);
        await Tiles(t => t.Length == 4 && t.Take(3).All(x => x.GetProperty("status").GetString() == "playing")
                         && t.Take(3).Select(x => (long?)x.GetProperty("id").GetInt64()).SequenceEqual(ids)
                         && t[3].GetProperty("status").GetString() == "idle" && t[3].GetProperty("id").ValueKind == JsonValueKind.Null);

        Assert.Equal(2, (await pc.Post("/api/multiview/focus", new { index = 2 })).GetProperty("focus").GetInt32());
        Assert.True((await pc.Post("/api/multiview/pause", new { value = true })).GetProperty("paused").GetBoolean());
        await pc.Post("/api/multiview/retry", new { index = 1 });
        await Tiles(t => t.Take(3).All(x => x.GetProperty("status").GetString() == "paused"));
        var rects = new[] { new[] { 0.0, 0, 640, 360 }, [640, 0, 640, 360], [0, 360, 640, 360], [640, 360, 640, 360] };
        Assert.True((await pc.Post("/api/multiview/viewports", new { rects, vw = 1280, vh = 720 })).GetProperty("active").GetBoolean());

        var stopped = await pc.Post("/api/multiview/stop");
        Assert.False(stopped.GetProperty("active").GetBoolean());
        Assert.Equal(0, stopped.GetProperty("tiles").GetArrayLength());
    }
}
