using System.Text.Json;

namespace NorviRia.Tests;

/// <summary>Recordings through the API: the stand-in's live streams copied to files, played back by the real libmpv.</summary>
[Collection("stack")]
public sealed class RecordingTests(Stack stack)
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private async Task<(Pc Pc, long Channel)> StartAsync()
    {
        var pc = await stack.StartPcAsync();
        await pc.AddPlaylistAsync("xtream");
        var channel = (await pc.Get("/api/live/channels?group=all")).EnumerateArray()
            .First(c => c.GetProperty("name").GetString() == "Demo News").GetProperty("id").GetInt64();
        return (pc, channel);
    }

    private static async Task<JsonElement> RecordingAsync(Pc pc, long id, string state)
    {
        JsonElement r = default;
        await Pc.WaitAsync(async () => (r = (await pc.Get("/api/recordings")).EnumerateArray()
            .First(x => x.GetProperty("id").GetInt64() == id)).GetProperty("state").GetString() == state, 15);
        return r;
    }

    private static async Task<JsonElement> PlayerAsync(Pc pc, Func<JsonElement, bool> condition)
    {
        JsonElement s = default;
        await Pc.WaitAsync(async () => condition(s = await pc.Get("/api/player")), 20);
        return s;
    }

    [Fact]
    public async Task LiveRecordingPlaysBackAndResumesWhereItStopped()
    {
        var (pc, channel) = await StartAsync();
        await using var _ = pc;
        var rec = await pc.Post("/api/recordings", new { channelId = channel, title = "Evening News", end = Now + 3 });
        long id = rec.GetProperty("id").GetInt64();
        Assert.Equal("recording", rec.GetProperty("state").GetString());
        Assert.Equal("Demo News", rec.GetProperty("channel").GetString());
        Assert.True((await RecordingAsync(pc, id, "done")).GetProperty("size").GetInt64() > 0);
        Assert.Single(Directory.GetFiles(Path.Combine(pc.DataDir, "Recordings")));

        var item = await pc.Post("/api/player/play", new { kind = "recording", id });
        Assert.Equal("Evening News", item.GetProperty("title").GetString());
        await PlayerAsync(pc, s => s.GetProperty("status").GetString() == "playing" && s.GetProperty("position").GetDouble() > 0);
        await pc.Post("/api/player/seek", new { seconds = 40, mode = "absolute" });
        await PlayerAsync(pc, s => s.GetProperty("position").GetDouble() >= 40);
        await pc.Post("/api/player/stop");

        // Played again, it starts near where it was stopped (a few seconds back, then the next keyframe).
        await pc.Post("/api/player/play", new { kind = "recording", id });
        var s = await PlayerAsync(pc, s => s.GetProperty("status").GetString() == "playing" && s.GetProperty("position").GetDouble() > 0);
        Assert.InRange(s.GetProperty("position").GetDouble(), 30, 45);
    }

    [Fact]
    public async Task ScheduledRecordingStartsByItselfStoppedKeepsItsFileDeletedGoesWithIt()
    {
        var (pc, channel) = await StartAsync();
        await using var _ = pc;
        var rec = await pc.Post("/api/recordings", new { channelId = channel, title = "Late News", start = Now + 2, end = Now + 120 });
        long id = rec.GetProperty("id").GetInt64();
        Assert.Equal("scheduled", rec.GetProperty("state").GetString());
        await RecordingAsync(pc, id, "recording");
        await Pc.WaitAsync(async () => (await pc.Get("/api/recordings"))[0].GetProperty("size").GetInt64() > 0);

        Assert.Equal("stopped", (await pc.Delete($"/api/recordings/{id}")).GetProperty("state").GetString());
        var file = Assert.Single(Directory.GetFiles(Path.Combine(pc.DataDir, "Recordings")));
        Assert.True(new FileInfo(file).Length > 0);

        Assert.Equal(0, (await pc.Delete($"/api/recordings/{id}")).GetArrayLength());
        Assert.False(File.Exists(file));
        var e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/player/play", new { kind = "recording", id }));
        Assert.Equal("Recording not found.", e.Error);
    }

    [Fact]
    public async Task StorageListsThisMachinesVolumes()
    {
        await using var pc = await stack.StartPcAsync();
        var st = await pc.Get("/api/recordings/storage");
        Assert.Equal(Path.Combine(pc.DataDir, "Recordings"), st.GetProperty("path").GetString());
        Assert.False(st.GetProperty("canPick").GetBoolean());
        var volumes = st.GetProperty("volumes").EnumerateArray().ToList();
        var current = Assert.Single(volumes, v => v.GetProperty("current").GetBoolean());
        Assert.Equal(current.GetProperty("total").GetInt64(), st.GetProperty("total").GetInt64());
        Assert.StartsWith(current.GetProperty("id").GetString()!, pc.DataDir);

        // The current volume keeps the data folder's Recordings; a folder can be picked only in the app window.
        var id = current.GetProperty("id").GetString();
        Assert.Equal(st.GetProperty("path").GetString(), (await pc.Post("/api/recordings/storage", new { id })).GetProperty("path").GetString());
        var e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/recordings/storage", new { pick = true }));
        Assert.Equal("A folder can only be picked in the app window.", e.Error);
    }

    [Fact]
    public async Task RecordingsThatCannotBeAnswerTheirSentences()
    {
        var (pc, channel) = await StartAsync();
        await using var _ = pc;
        var e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/recordings", new { channelId = channel, title = "", end = Now - 60 }));
        Assert.Equal("A recording has to end after it starts.", e.Error);

        await pc.Post("/api/settings", new { showAdult = true });
        long adult = (await pc.Get("/api/live/channels?group=all")).EnumerateArray()
            .First(c => c.GetProperty("name").GetString() == "After Dark").GetProperty("id").GetInt64();
        await pc.Post("/api/settings/pin", new { pin = "1234", current = "" });
        e = await Assert.ThrowsAsync<ApiException>(() => pc.Post("/api/recordings", new { channelId = adult, title = "", end = Now + 60 }));
        Assert.Equal("Adult content is locked. Turn on Show adult content in Settings.", e.Error);
        Assert.Equal(0, (await pc.Get("/api/recordings")).GetArrayLength());
    }
}
