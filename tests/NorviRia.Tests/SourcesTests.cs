using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorviRia.Sources;

namespace NorviRia.Tests;

/// <summary>Playlists (issue 3): adding, testing, refreshing, browsing, editing and deleting M3U lists, Xtream logins and Stalker portals.</summary>
[Collection("stack")]
public sealed class SourcesTests(Stack stack)
{
    static List<JsonElement> Items(JsonElement list) => list.EnumerateArray().ToList();
    static string Name(JsonElement e) => e.GetProperty("name").GetString()!;
    static long Id(JsonElement e) => e.GetProperty("id").GetInt64();
    static long At(JsonElement e, string name) => e.GetProperty(name).GetInt64();

    static async Task<JsonElement> Source(Pc pc, long id) => Items(await pc.Get("/api/sources")).Single(s => Id(s) == id);

    static Task Idle(Pc pc) => Pc.WaitAsync(async () => await pc.Get("/api/sources/refresh") is var s
        && !s.GetProperty("busy").GetBoolean() && s.GetProperty("queued").GetInt32() == 0);

    static async Task<List<JsonElement>> Channels(Pc pc) => Items(await pc.Get("/api/live/channels?group=all"));

    static SqliteConnection Open(string dataDir)
    {
        var db = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "tvpal.db") + ";Pooling=False");
        db.Open();
        return db;
    }

    [Theory]
    [InlineData("m3u")]
    [InlineData("xtream")]
    [InlineData("stalker")]
    public async Task PlaylistFillsLiveVodAndGuide(string kind)
    {
        await using var pc = await stack.StartPcAsync();
        await pc.AddPlaylistAsync(kind);
        var src = Items(await pc.Get("/api/sources")).Single();
        Assert.Equal("ok", src.GetProperty("status").GetString());
        Assert.Equal(6, src.GetProperty("counts").GetProperty("live").GetInt32());

        // The provider's groups in its order; its adult group starts hidden.
        var groups = Items(await pc.Get("/api/live/groups?hidden=true")).Where(g => long.TryParse(g.GetProperty("id").GetString(), out _)).ToList();
        Assert.Equal(["News", "Sports", "Adult"], groups.Select(Name));
        Assert.Equal([false, false, true], groups.Select(g => g.GetProperty("hidden").GetBoolean()));
        var news = Items(await pc.Get("/api/live/channels?group=" + groups[0].GetProperty("id").GetString()));
        Assert.Equal(["Demo News", "World News"], news.Select(Name));
        Assert.Equal([1, 2], news.Select(c => c.GetProperty("num").GetInt32()));

        var now = Items(await pc.Get("/api/epg/now?ids=" + string.Join(",", news.Select(Id))));
        Assert.Equal(2, now.Count(n => n.GetProperty("now").ValueKind == JsonValueKind.Object));

        var movies = (await pc.Get("/api/vod/movie?group=all&sort=name")).GetProperty("items");
        Assert.Equal(["Fast Lane", "Laugh Track", "The Long Road"], Items(movies).Select(Name));
        var series = Items((await pc.Get("/api/vod/series?group=all&sort=name")).GetProperty("items"));
        Assert.Equal(["Harbour Lights", "Small Planet"], series.Select(Name));
        var seasons = (await pc.Get("/api/series/" + Id(series[0]))).GetProperty("seasons");
        Assert.Equal([2, 1], Items(seasons).Select(s => s.GetProperty("episodes").GetArrayLength()));
    }

    [Fact]
    public async Task TestAnswersTheAccountAndWrongLoginsAnswerASentence()
    {
        await using var pc = await stack.StartPcAsync();
        var account = await pc.Post("/api/sources/test", new { kind = "xtream", url = stack.StandIn, username = "demo", password = "secret" });
        Assert.Equal("Active", account.GetProperty("status").GetString());
        account = await pc.Post("/api/sources/test", new { kind = "stalker", url = stack.StandIn + "/stalker_portal/c/", mac = "00-1a-79-00-00-01" });
        Assert.Equal("Demo Plan", account.GetProperty("message").GetString());
        var list = await pc.Post("/api/sources/test", new { kind = "m3u", url = stack.StandIn + "/get.php?username=demo&password=secret&type=m3u_plus" });
        Assert.True(list.GetProperty("ok").GetBoolean());

        foreach (var (input, error) in new (object, string)[]
        {
            (new { kind = "xtream", url = stack.StandIn, username = "demo", password = "wrong" }, "The server refused that username and password."),
            (new { kind = "stalker", url = stack.StandIn + "/stalker_portal/c/", mac = "00:1A:79:00:00:02" }, "The portal does not accept this MAC address: This device is not registered."),
            (new { kind = "m3u", url = stack.StandIn + "/get.php?username=demo&password=wrong&type=m3u_plus" }, "The server answered HTTP 401."),
        })
        {
            var e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/sources", input));
            Assert.Equal((400, error), (e.Status, e.Error));
        }
        Assert.Empty(Items(await pc.Get("/api/sources")));
    }

    [Fact]
    public async Task PlaylistIsEditedMadeActiveAndDeletedWithItsRows()
    {
        await using var pc = await stack.StartPcAsync();
        var xtream = await pc.AddPlaylistAsync("xtream");
        var m3u = await pc.AddPlaylistAsync("m3u");
        await pc.Post("/api/favorites", new { kind = "live", id = Id((await Channels(pc))[0]), on = true });

        // Edited without a password: the stored one is kept and the refresh still signs in.
        await pc.Put($"/api/sources/{xtream}", new { name = "Panel", kind = "xtream", url = stack.StandIn + "/player_api.php", username = "demo" });
        await Idle(pc);
        var edited = await Source(pc, xtream);
        Assert.Equal(("Panel", stack.StandIn, "ok"), (Name(edited), edited.GetProperty("url").GetString(), edited.GetProperty("status").GetString()));

        // The active playlist is the only one listed.
        Assert.Equal(8, (await Channels(pc)).Count);
        var list = Items(await pc.Post("/api/sources/active", new { id = m3u }));
        Assert.Equal([false, true], list.Select(s => s.GetProperty("active").GetBoolean()));
        Assert.Equal(4, (await Channels(pc)).Count);

        list = Items(await pc.Delete($"/api/sources/{xtream}"));
        Assert.Equal([m3u], list.Select(Id));
        using var db = Open(pc.DataDir);
        foreach (var table in new[] { "categories", "channels", "movies", "series", "favorites", "hidden_categories", "info_cache" })
        {
            using var count = db.CreateCommand();
            count.CommandText = $"SELECT COUNT(*) FROM {table} WHERE source_id = {xtream}";
            Assert.Equal(0L, (long)count.ExecuteScalar()!);
        }
        Assert.Equal(4, (await Channels(pc)).Count);
    }

    static string M3u(params string[] names) => "#EXTM3U\n" + string.Concat(names.Select(n =>
        $"#EXTINF:-1 group-title=\"Group\",{n}\nhttp://127.0.0.1:9/{n.Replace(' ', '_')}{(n.Contains("S01") ? ".mp4" : ".ts")}\n"));

    [Fact]
    public async Task RefreshKeepsRowIdsAndDropsWhatTheListNoLongerHas()
    {
        await using var pc = await stack.StartPcAsync();
        var file = Path.Combine(pc.DataDir, "list.m3u");
        File.WriteAllText(file, M3u("One", "Two", "Show S01E01"));
        var id = At(await pc.Post("/api/sources", new { kind = "m3u", url = file }), "id");
        await Idle(pc);
        Assert.Equal("list", Name(await Source(pc, id)));
        var before = (await Channels(pc)).ToDictionary(Name, Id);
        var show = Id(Items((await pc.Get("/api/vod/series?group=all")).GetProperty("items")).Single());

        File.WriteAllText(file, M3u("Two", "Three", "Show S01E01", "Show S01E02"));
        await pc.Post($"/api/sources/{id}/refresh");
        await Idle(pc);
        var after = (await Channels(pc)).ToDictionary(Name, Id);
        Assert.Equal(["Two", "Three"], after.Keys);
        Assert.Equal(before["Two"], after["Two"]);
        var episodes = (await pc.Get("/api/series/" + show)).GetProperty("seasons")[0].GetProperty("episodes");
        Assert.Equal(2, episodes.GetArrayLength());
    }

    [Fact]
    public async Task StalePlaylistsAndGuidesRefreshByThemselves()
    {
        string dir;
        long xtream, m3u;
        await using (var pc = await stack.StartPcAsync())
        {
            (xtream, m3u, dir) = (await pc.AddPlaylistAsync("xtream"), await pc.AddPlaylistAsync("m3u"), pc.DataDir);
        }
        using (var db = Open(dir))
        using (var age = db.CreateCommand())
        {
            age.CommandText = $"UPDATE sources SET refreshed_at = 1 WHERE id = {xtream}; UPDATE sources SET epg_refreshed_at = 1 WHERE id = {m3u}";
            age.ExecuteNonQuery();
        }
        await using var again = await stack.StartPcAsync(dir);
        var m3uBefore = At(await Source(again, m3u), "refreshedAt");
        await Pc.WaitAsync(async () => At(await Source(again, xtream), "refreshedAt") > 1 && At(await Source(again, m3u), "epgRefreshedAt") > 1);
        await Idle(again);
        Assert.Equal(m3uBefore, At(await Source(again, m3u), "refreshedAt"));
    }

    [Fact]
    public void AccountKeyIsOnePerLoginAndShort()
    {
        var key = SourceManager.AccountKey("xtream", "http://Panel.example:8080/", "demo");
        Assert.Equal(key, SourceManager.AccountKey("xtream", "http://panel.example:8080", "demo"));
        Assert.NotEqual(key, SourceManager.AccountKey("xtream", "http://panel.example:8080", "other"));
        var url = "http://panel.example/get.php?" + new string('x', 100);
        var longKey = SourceManager.AccountKey("m3u", url + "&a", null);
        Assert.True(longKey.Length <= 80);
        Assert.Equal(longKey, SourceManager.AccountKey("m3u", url + "&a", null));
        Assert.NotEqual(longKey, SourceManager.AccountKey("m3u", url + "&b", null));
    }
}
