using System.Text.Json;

namespace NorviRia.Tests;

/// <summary>The People screen (issue 7): an admin manages another person's account through the stand-in's tvpal-admin function.</summary>
[Collection("stack")]
public sealed class PeopleTests(Stack stack)
{
    static List<JsonElement> Items(JsonElement list) => list.EnumerateArray().ToList();

    static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    static async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Error!;

    // A live group of the playlist on this PC, hidden ones included.
    static async Task<JsonElement> Group(Pc pc, string name) =>
        Items(await pc.Get("/api/live/groups?hidden=true")).First(g => S(g, "name") == name);

    [Fact]
    public async Task AdminSetsUpAPersonWhoFindsItOnTheirOwnPc()
    {
        await using var admin = await stack.StartPcAsync();
        await admin.Post("/api/cloud/signin", new { email = "admin@example.com", password = "admin password", create = true });
        long source = await admin.AddPlaylistAsync("xtream");
        var overview = await admin.Get("/api/people");
        Assert.False(overview.GetProperty("setUp").GetBoolean());
        Assert.Equal(source, Assert.Single(Items(overview.GetProperty("playlists"))).GetProperty("id").GetInt64());

        // The admin key, its recovery code shown once, and recovering with it.
        var code = S(await admin.Post("/api/people/setup"), "code");
        Assert.Equal("That recovery code doesn't open your admin key.",
            await Refused(() => admin.Post("/api/people/recover", new { code = "ABCD-EFGH-IJKL-MNOP-QRST-UVWX-YZ23-4567" })));
        Assert.True((await admin.Post("/api/people/recover", new { code })).GetProperty("ok").GetBoolean());
        overview = await admin.Get("/api/people");
        Assert.True(overview.GetProperty("setUp").GetBoolean());
        Assert.False(overview.GetProperty("locked").GetBoolean());

        // A preset from this PC's Xtream playlist: News hidden, Sport One a favourite. A second one, deleted.
        await admin.Post("/api/groups/hidden", new { id = long.Parse(S(await Group(admin, "News"), "id")), hidden = true });
        var sportOne = Items(await admin.Get("/api/live/channels?group=" + S(await Group(admin, "Sports"), "id")))
            .First(c => S(c, "name") == "Sport One");
        await admin.Post("/api/favorites", new { kind = "live", id = sportOne.GetProperty("id").GetInt64(), on = true });
        var preset = await admin.Post("/api/people/presets", new { name = "Family", playlist = source });
        Assert.Equal(1, preset.GetProperty("hidden").GetProperty("live").GetInt32());
        Assert.Equal(["Sport One"], Items(preset.GetProperty("favouriteNames")).Select(n => n.GetString()));
        var spare = S(await admin.Post("/api/people/presets", new { name = "Spare", playlist = source }), "id");
        await admin.Delete("/api/people/presets/" + spare);
        Assert.Equal("That preset is gone already.", await Refused(() => admin.Delete("/api/people/presets/" + spare)));
        Assert.Equal(["Family"], Items((await admin.Get("/api/people")).GetProperty("presets")).Select(p => S(p, "name")));

        // A login checked before it goes into their account.
        var login = new { url = stack.StandIn, username = "demo", password = "secret", name = "Pat's TV" };
        Assert.True((await admin.Post("/api/people/check", login)).GetProperty("auth").GetBoolean());

        // A person created with that Xtream playlist and the preset.
        var email = "pat" + Guid.NewGuid().ToString("N")[..8] + "@example.com";
        var id = S(await admin.Post("/api/people", new { name = "Pat", email, password = "pat password", playlist = login, preset = S(preset, "id") }), "id");
        Assert.Contains(Items((await admin.Get("/api/people")).GetProperty("people")), p => S(p, "email") == email);

        // They sign in on their own PC and find the playlist, the preset's hidden group and favourite.
        await using var pat = await stack.StartPcAsync();
        await pat.Post("/api/cloud/signin", new { email, password = "pat password" });
        Assert.Equal("Pat's TV", S(Assert.Single(Items(await pat.Get("/api/sources"))), "name"));
        await Pc.WaitAsync(async () => Items(await pat.Get("/api/live/groups?hidden=true")).Count > 3
            && !(await pat.Get("/api/sources/refresh")).GetProperty("busy").GetBoolean());
        Assert.True((await Group(pat, "News")).GetProperty("hidden").GetBoolean());
        Assert.Equal(["Sport One"], Items(await pat.Get("/api/live/channels?group=fav")).Select(c => S(c, "name")));

        // The admin lists their groups from their server and hides Sports; their next sync shows it hidden.
        var key = Uri.EscapeDataString(S(Assert.Single(Items((await admin.Get("/api/people/" + id)).GetProperty("playlists"))), "key"));
        var groups = Items(await admin.Get($"/api/people/{id}/playlists/{key}/groups/live"));
        Assert.True(groups.First(g => S(g, "name") == "News").GetProperty("hidden").GetBoolean());
        var sports = groups.First(g => S(g, "name") == "Sports");
        Assert.False(sports.GetProperty("hidden").GetBoolean());
        var detail = await admin.Post($"/api/people/{id}/playlists/{key}/groups", new { kind = "live", hide = new[] { S(sports, "id") }, show = Array.Empty<string>() });
        Assert.Equal(2, Items(detail.GetProperty("playlists"))[0].GetProperty("hidden").GetProperty("live").GetInt32());
        await pat.Post("/api/cloud/sync");
        Assert.True((await Group(pat, "Sports")).GetProperty("hidden").GetBoolean());
        Assert.Equal("idle", S(await pat.Get("/api/cloud"), "status"));

        // Their detail, settings and name changed (with and without settings), the preset applied again.
        detail = await admin.Get("/api/people/" + id);
        Assert.Equal((email, "Pat", "Family"), (S(detail, "email"), S(detail, "name"), S(detail, "preset")));
        detail = await admin.Patch("/api/people/" + id, new { name = "Pat B", settings = new { epgPastDays = 5 } });
        Assert.Equal((5, "Pat B"), (detail.GetProperty("settings").GetProperty("epgPastDays").GetInt32(), S(detail, "name")));
        Assert.Equal("Pat C", S(await admin.Patch("/api/people/" + id, new { name = "Pat C" }), "name"));
        Assert.Equal("volume can't be changed here.", await Refused(() => admin.Patch("/api/people/" + id, new { settings = new { volume = 5 } })));
        detail = await admin.Post($"/api/people/{id}/preset", new { preset = S(preset, "id") });
        Assert.Equal(1, Items(detail.GetProperty("playlists"))[0].GetProperty("hidden").GetProperty("live").GetInt32());

        // Playlists added, changed, checked and removed.
        var second = new { url = stack.StandIn, username = "other", password = "wrong", name = "Second" };
        Assert.Equal(2, Items((await admin.Post($"/api/people/{id}/playlists", second)).GetProperty("playlists")).Count);
        Assert.Equal("They have that login already.", await Refused(() => admin.Post($"/api/people/{id}/playlists", second)));
        var key2 = Uri.EscapeDataString(S(Items((await admin.Get("/api/people/" + id)).GetProperty("playlists"))[1], "key"));
        detail = await admin.Put($"/api/people/{id}/playlists/{key2}", new { name = "Renamed" });
        Assert.Equal("Renamed", S(Items(detail.GetProperty("playlists"))[1], "name"));
        Assert.True((await admin.Post($"/api/people/{id}/playlists/{key}/check")).GetProperty("auth").GetBoolean());
        Assert.Single(Items((await admin.Delete($"/api/people/{id}/playlists/{key2}")).GetProperty("playlists")));
        Assert.Equal("That playlist is gone from their account already.", await Refused(() => admin.Delete($"/api/people/{id}/playlists/{key2}")));

        // A new password: it opens their data on their PC after signing out and in again.
        await admin.Post($"/api/people/{id}/password", new { password = "new password" });
        await pat.Post("/api/cloud/signout");
        var state = await pat.Post("/api/cloud/signin", new { email, password = "new password" });
        Assert.Equal("idle", S(state, "status"));
        Assert.Single(Items(await pat.Get("/api/sources")));

        // A reset starts their account over empty, with a new password; a deletion removes it.
        await admin.Post($"/api/people/{id}/reset", new { password = "reset password" });
        detail = await admin.Get("/api/people/" + id);
        Assert.True(detail.GetProperty("hasData").GetBoolean());
        Assert.Empty(Items(detail.GetProperty("playlists")));
        await pat.Post("/api/cloud/signout");
        Assert.Equal("idle", S(await pat.Post("/api/cloud/signin", new { email, password = "reset password" }), "status"));
        Assert.Empty(Items(await pat.Get("/api/sources")));
        await admin.Delete("/api/people/" + id);
        Assert.Equal("That account is gone.", await Refused(() => admin.Get("/api/people/" + id)));
        Assert.DoesNotContain(Items((await admin.Get("/api/people")).GetProperty("people")), p => S(p, "email") == email);
    }

    [Fact]
    public async Task OnlyAdminsReachPeople()
    {
        await using var pc = await stack.StartPcAsync();
        Assert.Equal("Sign in to your TvPal account first (Settings → TvPal account).", await Refused(() => pc.Get("/api/people")));
        var email = "user" + Guid.NewGuid().ToString("N")[..8] + "@example.com";
        await pc.Post("/api/cloud/signin", new { email, password = "user password", create = true });
        Assert.Equal("This account isn't a TvPal admin.", await Refused(() => pc.Get("/api/people")));
        Assert.False((await pc.Get("/api/cloud")).GetProperty("admin").GetBoolean());
    }
}
