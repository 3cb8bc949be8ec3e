using System.Net.Http.Json;
using System.Text.Json;

namespace NorviRia.Tests;

/// <summary>The cloud account (issue 6): two data folders as two PCs, against the stand-in's cloud project.</summary>
[Collection("stack")]
public sealed class CloudTests(Stack stack)
{
    static string NewEmail() => "pc" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

    static List<JsonElement> Items(JsonElement list) => list.EnumerateArray().ToList();

    static async Task<JsonElement> Group(Pc pc, string name, bool hidden = false) =>
        Items(await pc.Get("/api/live/groups" + (hidden ? "?hidden=true" : ""))).First(g => g.GetProperty("name").GetString() == name);

    static async Task<List<string>> Names(Pc pc, string group) =>
        Items(await pc.Get("/api/live/channels?group=" + group)).Select(c => c.GetProperty("name").GetString()!).ToList();

    [Fact]
    public async Task AccountCarriesTheProfileBetweenPcs()
    {
        var email = NewEmail();
        var pc1 = await stack.StartPcAsync();
        await pc1.AddPlaylistAsync("xtream");

        // A hidden group, a pinned group, a favourite and a reminder on the first PC.
        var groups = Items(await pc1.Get("/api/live/groups")).Where(g => long.TryParse(g.GetProperty("id").GetString(), out _)).ToList();
        Assert.True(groups.Count >= 2);
        string hide = groups[0].GetProperty("name").GetString()!, pin = groups[1].GetProperty("name").GetString()!;
        await pc1.Post("/api/groups/hidden", new { id = long.Parse(groups[0].GetProperty("id").GetString()!), hidden = true });
        await pc1.Post("/api/settings", new { pinnedGroups = new[] { groups[1].GetProperty("id").GetString() } });
        var channels = Items(await pc1.Get("/api/live/channels?group=" + groups[1].GetProperty("id").GetString()));
        var fav = channels[0];
        await pc1.Post("/api/favorites", new { kind = "live", id = fav.GetProperty("id").GetInt64(), on = true });
        var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        await pc1.Post("/api/reminders", new { channelId = fav.GetProperty("id").GetInt64(), start, stop = start + 1800, title = "Later", on = true });

        var state = await pc1.Post("/api/cloud/signin", new { email, password = "correct horse", create = true });
        Assert.True(state.GetProperty("signedIn").GetBoolean());
        Assert.Equal("idle", state.GetProperty("status").GetString());
        Assert.Equal(email, state.GetProperty("email").GetString());

        // Signing in on the second brings all of it, and its refresh fills the catalog.
        var pc2 = await stack.StartPcAsync();
        state = await pc2.Post("/api/cloud/signin", new { email, password = "correct horse" });
        Assert.Equal("idle", state.GetProperty("status").GetString());
        Assert.Single(Items(await pc2.Get("/api/sources")));
        await Pc.WaitAsync(async () => Items(await pc2.Get("/api/live/groups")).Count > 3
            && !(await pc2.Get("/api/sources/refresh")).GetProperty("busy").GetBoolean());
        Assert.True((await Group(pc2, hide, hidden: true)).GetProperty("hidden").GetBoolean());
        Assert.Equal([fav.GetProperty("name").GetString()!], await Names(pc2, "fav"));
        Assert.Equal("Later", Assert.Single(Items(await pc2.Get("/api/reminders"))).GetProperty("t").GetString());
        var pinned = (await Group(pc2, pin)).GetProperty("id").GetString();
        await Pc.WaitAsync(async () => Items((await pc2.Get("/api/settings")).GetProperty("pinnedGroups")).Select(p => p.GetString()).SequenceEqual([pinned]));

        // A change on the second (synced on its own after the change) reaches the first, started
        // again from its data folder, on its next sync.
        await pc1.DisposeAsync();
        pc1 = await stack.StartPcAsync(pc1.DataDir);
        await pc2.Post("/api/favorites", new { kind = "live", id = fav.GetProperty("id").GetInt64(), on = false });
        await Pc.WaitAsync(async () =>
        {
            await pc1.Post("/api/cloud/sync");
            return (await Names(pc1, "fav")).Count == 0;
        });
        Assert.Equal("idle", (await pc1.Get("/api/cloud")).GetProperty("status").GetString());

        // Signing out takes the account's playlists off the PC.
        state = await pc1.Post("/api/cloud/signout");
        Assert.False(state.GetProperty("signedIn").GetBoolean());
        Assert.Empty(Items(await pc1.Get("/api/sources")));
        await pc1.DisposeAsync();
        await pc2.DisposeAsync();
    }

    [Fact]
    public async Task PinsPastTheGroupsShownStayOnTheAccount()
    {
        // Nine lists of three live groups: more groups than the guide pins (24).
        await using var pc = await stack.StartPcAsync();
        for (var n = 0; n < 9; n++)
            await pc.Post("/api/sources", new { name = "List " + n, kind = "m3u", url = stack.StandIn + "/get.php?username=demo&password=secret&type=m3u_plus&n=" + n });
        List<string> ids = [];
        await Pc.WaitAsync(async () =>
        {
            ids = Items(await pc.Get("/api/live/groups?hidden=true")).Select(g => g.GetProperty("id").GetString()!).Where(id => long.TryParse(id, out _)).ToList();
            return ids.Count == 27 && !(await pc.Get("/api/sources/refresh")).GetProperty("busy").GetBoolean();
        });
        async Task<List<string>> Pin(string name, IEnumerable<string> value)
        {
            await pc.Post("/api/settings", new Dictionary<string, object> { [name] = value });
            return Items((await pc.Get("/api/settings")).GetProperty("pinnedKeys")).Select(k => k.GetString()!).ToList();
        }
        var first = await Pin("pinnedGroups", ids[..24]);
        var rest = await Pin("pinnedGroups", ids[24..]);
        Assert.Equal([24, 3], new[] { first.Count, rest.Count });

        // The account's 27 keys (pinned on two PCs, say): the guide shows the first 24, the account keeps all.
        Assert.Equal(first.Concat(rest), await Pin("pinnedKeys", first.Concat(rest)));
        Assert.Equal(ids[..24], Items((await pc.Get("/api/settings")).GetProperty("pinnedGroups")).Select(g => g.GetString()!));
    }

    [Fact]
    public async Task SignInErrorsAreSentences()
    {
        var email = NewEmail();
        await using var pc = await stack.StartPcAsync();
        await pc.Post("/api/cloud/signin", new { email, password = "correct horse", create = true });
        await pc.Post("/api/cloud/signout");

        var taken = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/cloud/signin", new { email, password = "another one", create = true }));
        Assert.Equal("There's already an account with that email. Sign in instead.", taken.Error);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/cloud/signin", new { email, password = "wrong horse" }));
        Assert.Equal("Wrong email or password.", wrong.Error);
        Assert.False((await pc.Get("/api/cloud")).GetProperty("signedIn").GetBoolean());

        // A cloud copy this password can't open (its key sealed with another one): a sentence,
        // unless the sign-in starts it over from this PC.
        using var cloud = new HttpClient { BaseAddress = new Uri(stack.StandIn), DefaultRequestHeaders = { { "apikey", global::StandIn.CloudState.Key } } };
        var other = NewEmail();
        var session = await (await cloud.PostAsJsonAsync("/auth/v1/signup", new { email = other, password = "correct horse" })).Content.ReadFromJsonAsync<JsonElement>();
        cloud.DefaultRequestHeaders.Authorization = new("Bearer", session.GetProperty("access_token").GetString());
        var junk = Convert.ToBase64String(new byte[60]);
        await cloud.PostAsJsonAsync("/rest/v1/rpc/playpal_save", new { expected_rev = 0, new_kdf = new { v = 1, iter = 210000, salt = junk, key = junk }, new_data = junk });
        var locked = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/cloud/signin", new { email = other, password = "correct horse" }));
        Assert.StartsWith("This password doesn't open your TvPal data", locked.Error);
        var state = await pc.Post("/api/cloud/signin", new { email = other, password = "correct horse", fresh = true });
        Assert.Equal("idle", state.GetProperty("status").GetString());
        var row = await cloud.GetFromJsonAsync<JsonElement>("/rest/v1/playpal_sync?select=rev,kdf");
        Assert.Equal(2, row[0].GetProperty("rev").GetInt64());
        Assert.NotEqual(junk, row[0].GetProperty("kdf").GetProperty("salt").GetString());
    }
}
