using System.Net;
using System.Text.Json;

namespace NorviRia.Tests;

/// <summary>The start and the jobs that need nothing but its wiring: settings, the PIN, and the catalog on a refreshed playlist.</summary>
[Collection("stack")]
public sealed class ApiTests(Stack stack)
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The playlist's own groups, without the lists every screen has (favourites, recent, all).</summary>
    private static IEnumerable<string?> Own(JsonElement groups) =>
        groups.EnumerateArray().Where(g => long.TryParse(g.GetProperty("id").GetString(), out _)).Select(g => g.GetProperty("name").GetString());

    private static JsonElement Named(JsonElement list, string name) =>
        list.EnumerateArray().First(x => x.GetProperty("name").GetString() == name);

    [Fact]
    public async Task StartAnswersOnlyWithTheToken()
    {
        await using var pc = await stack.StartPcAsync();
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(pc.Url + "/api/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(pc.Url + "/api/settings?token=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(pc.Url + "/api/settings?token=" + pc.Token)).StatusCode);
        var missing = await Assert.ThrowsAsync<ApiException>(() => pc.Get("/api/movies/999"));
        Assert.Equal(404, missing.Status);
    }

    [Fact]
    public async Task SettingsAndTheAdultPin()
    {
        await using var pc = await stack.StartPcAsync();
        var s = await pc.Post("/api/settings", new { startScreen = "live", epgPastDays = 99 });
        Assert.Equal("live", s.GetProperty("startScreen").GetString());
        Assert.Equal("live", (await pc.Get("/api/settings")).GetProperty("startScreen").GetString());

        s = await pc.Post("/api/settings/pin", new { pin = "1234" });
        Assert.True(s.GetProperty("adultPin").GetBoolean());
        var e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/settings", new { showAdult = true }));
        Assert.Equal("Enter the PIN to show adult content.", e.Error);
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/settings/pin", new { pin = "12" , current = "1234" }));
        Assert.Equal("The PIN must be 4 digits.", e.Error);
        await pc.Post("/api/settings/check-pin", new { pin = "1234" });
        Assert.True((await pc.Post("/api/settings/unlock", new { pin = "1234" })).GetProperty("showAdult").GetBoolean());

        // Clearing takes the current PIN; five wrong ones in a row hold the PIN back for a while.
        for (int i = 0; i < 4; i++)
            Assert.Equal("Wrong PIN.", (await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/settings/check-pin", new { pin = "0000" }))).Error);
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/settings/check-pin", new { pin = "0000" }));
        Assert.StartsWith("Too many wrong PINs.", e.Error);
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/settings/pin", new { pin = "", current = "1234" }));
        Assert.StartsWith("Too many wrong PINs.", e.Error);
    }

    [Fact]
    public async Task LiveGroupsChannelsAndTheGuide()
    {
        await using var pc = await stack.StartPcAsync();
        await pc.AddPlaylistAsync("xtream");
        var groups = await pc.Get("/api/live/groups");
        Assert.Equal(["News", "Sports"], Own(groups)); // adult groups stay hidden until adult content is shown
        string news = Named(groups, "News").GetProperty("id").GetString()!, sports = Named(groups, "Sports").GetProperty("id").GetString()!;

        var channels = await pc.Get("/api/live/channels?group=" + sports);
        Assert.Equal(["Sport One", "Sport Two"], channels.EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal([3, 4], channels.EnumerateArray().Select(c => c.GetProperty("num").GetInt32()));

        // Hidden groups leave the list (and the numbering); the order is the user's.
        await pc.Post("/api/groups/hidden", new { id = long.Parse(news), hidden = true });
        Assert.Equal(["Sports"], Own(await pc.Get("/api/live/groups")));
        Assert.True(Named(await pc.Get("/api/live/groups?hidden=true"), "News").GetProperty("hidden").GetBoolean());
        await pc.Post("/api/settings", new { channelNumbers = "sequential" });
        Assert.Equal(1, (await pc.Get("/api/live/channels?group=" + sports))[0].GetProperty("num").GetInt32());
        await pc.Post("/api/groups/hidden", new { id = long.Parse(news), hidden = false });
        await pc.Post("/api/groups/order", new { kind = "live", ids = new[] { long.Parse(sports), long.Parse(news) } });
        Assert.Equal(["Sports", "News"], Own(await pc.Get("/api/live/groups")));

        // Shown, adult content brings its group; a PIN locks it away again.
        await pc.Post("/api/settings", new { showAdult = true });
        long adult = long.Parse(Named(await pc.Get("/api/live/groups"), "Adult").GetProperty("id").GetString()!);
        await pc.Post("/api/settings/pin", new { pin = "4321" });
        Assert.DoesNotContain("Adult", Own(await pc.Get("/api/live/groups")));
        Assert.Equal("Adult content is locked. Turn on Show adult content first.",
            (await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/groups/hidden", new { id = adult, hidden = false }))).Error);

        long one = (await pc.Get("/api/live/channels?group=" + sports))[0].GetProperty("id").GetInt64();
        var epg = await pc.Get($"/api/epg?ids={one}&from={Now - 3600}&to={Now + 3600}");
        Assert.True(epg.GetProperty(one.ToString()).GetArrayLength() >= 4);
        var nowNext = (await pc.Get($"/api/epg/now?ids={one}"))[0];
        Assert.True(nowNext.GetProperty("now").GetProperty("s").GetInt64() <= Now);
        Assert.Equal(nowNext.GetProperty("next").GetProperty("s").GetInt64(),
            (await pc.Get($"/api/epg/next?ids={one}")).GetProperty(one.ToString()).GetProperty("s").GetInt64());
        var found = await pc.Get("/api/search?q=Sport");
        Assert.Equal(2, found.GetProperty("channels").GetArrayLength());
        Assert.Contains(one, (await pc.Get($"/api/channels/{one}/versions")).EnumerateArray().Select(v => v.GetProperty("id").GetInt64()));

        var start = nowNext.GetProperty("next").GetProperty("s").GetInt64();
        var reminders = await pc.Post("/api/reminders", new { channelId = one, start, stop = start + 1800, title = "Match", on = true });
        Assert.Equal("Match", reminders[0].GetProperty("t").GetString());
        await pc.Post("/api/reminders", new { channelId = one, start, stop = start + 1800, on = false });
        Assert.Equal(0, (await pc.Get("/api/reminders")).GetArrayLength());
    }

    [Fact]
    public async Task MoviesSeriesFavouritesAndHistory()
    {
        await using var pc = await stack.StartPcAsync();
        await pc.AddPlaylistAsync("xtream");
        var movieGroups = await pc.Get("/api/vod/movie/groups");
        Assert.Equal(["Action", "Comedy"], Own(movieGroups));
        var movies = await pc.Get("/api/vod/movie?sort=name");
        Assert.Equal(3, movies.GetProperty("total").GetInt32());
        long movie = Named(movies.GetProperty("items"), "The Long Road").GetProperty("id").GetInt64();
        Assert.Equal("The Long Road", (await pc.Get($"/api/movies/{movie}")).GetProperty("name").GetString());

        var series = await pc.Get("/api/vod/series");
        long show = Named(series.GetProperty("items"), "Harbour Lights").GetProperty("id").GetInt64();
        var detail = await pc.Get($"/api/series/{show}");
        Assert.Contains("Arrival", detail.ToString());

        await pc.Post("/api/favorites", new { kind = "movie", id = movie, on = true });
        Assert.Equal(movie, (await pc.Get("/api/vod/movie?group=fav")).GetProperty("items")[0].GetProperty("id").GetInt64());
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/favorites", new { kind = "movie", id = 999999, on = true }))).Status);

        // Marking goes through the history: a cleared movie is nowhere to go on with; an episode marks its series as recent.
        await pc.Post("/api/history/mark", new { kind = "movie", id = movie, state = "watched" });
        await pc.Post("/api/history/mark", new { kind = "movie", id = movie, state = "cleared" });
        Assert.Equal(0, (await pc.Get("/api/continue")).GetArrayLength());
        Assert.Equal("Unknown state.", (await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/history/mark", new { kind = "movie", id = movie, state = "gone" }))).Error);
        await pc.Post("/api/history/mark", new { kind = "episode", id = show, episodeIds = new[] { "1001" }, state = "watched" });
        Assert.Contains("Harbour Lights", (await pc.Get("/api/vod/series?group=recent")).ToString());
    }
}
