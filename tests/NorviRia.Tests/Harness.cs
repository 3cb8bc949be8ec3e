using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviRia.Tests;

[CollectionDefinition("stack")]
public sealed class StackCollection : ICollectionFixture<Stack>;

/// <summary>The stand-in (provider and cloud) once for every test, and the program started in-process as often as a test needs it.</summary>
public sealed class Stack : IAsyncLifetime
{
    private WebApplication? _standIn;

    public string StandIn { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _standIn = global::StandIn.Host.Build(["--port", "0", "--admins", "admin@example.com"]);
        await _standIn.StartAsync();
        StandIn = _standIn.Urls.First();
        var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        Directory.CreateDirectory(wwwroot);
        File.WriteAllText(Path.Combine(wwwroot, "cloud.json"),
            JsonSerializer.Serialize(new { url = StandIn, key = global::StandIn.CloudState.Key }));
    }

    public async Task DisposeAsync()
    {
        if (_standIn != null) await _standIn.DisposeAsync();
    }

    internal async Task<Pc> StartPcAsync(string? dataDir = null)
    {
        dataDir ??= Directory.CreateTempSubdirectory("norviria-test-").FullName;
        var started = await Program.StartAsync(["--port", "0", "--token", "test-token", "--data", dataDir]);
        return new Pc(this, started, dataDir);
    }
}

/// <summary>An answer of the API other than 2xx.</summary>
public sealed class ApiException(int status, string? error) : Exception($"{status}: {error}")
{
    public int Status { get; } = status;
    public string? Error { get; } = error;
}

/// <summary>One running program (one PC), called through its HTTP API with its token.</summary>
internal sealed class Pc(Stack stack, Program.Started started, string dataDir) : IAsyncDisposable
{
    public string Url => started.Url;
    public string Token => started.Token;
    public string DataDir => dataDir;

    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(started.Url),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", started.Token) },
    };

    public Task<HttpResponseMessage> Raw(HttpMethod method, string path, object? body = null) =>
        _http.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });

    private async Task<JsonElement> Send(HttpMethod method, string path, object? body)
    {
        using var res = await Raw(method, path, body);
        var text = await res.Content.ReadAsStringAsync();
        var json = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
        if (!res.IsSuccessStatusCode)
            throw new ApiException((int)res.StatusCode, json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e) ? e.GetString() : text);
        return json;
    }

    public Task<JsonElement> Get(string path) => Send(HttpMethod.Get, path, null);
    public Task<JsonElement> Post(string path, object? body = null) => Send(HttpMethod.Post, path, body ?? new { });
    public Task<JsonElement> Put(string path, object? body) => Send(HttpMethod.Put, path, body);
    public Task<JsonElement> Patch(string path, object? body) => Send(HttpMethod.Patch, path, body);
    public Task<JsonElement> Delete(string path) => Send(HttpMethod.Delete, path, null);

    /// <summary>Adds the stand-in's "m3u", "xtream" or "stalker" playlist and waits until its catalog and guide are in.</summary>
    public async Task<long> AddPlaylistAsync(string kind)
    {
        object input = kind switch
        {
            "m3u" => new { name = "Demo M3U", kind, url = stack.StandIn + "/get.php?username=demo&password=secret&type=m3u_plus" },
            "xtream" => new { name = "Demo Xtream", kind, url = stack.StandIn, username = "demo", password = "secret" },
            _ => new { name = "Demo Portal", kind, url = stack.StandIn + "/stalker_portal/c/", mac = "00:1A:79:00:00:01" },
        };
        long id = (await Post("/api/sources", input)).GetProperty("id").GetInt64();
        await WaitAsync(async () =>
        {
            var src = (await Get("/api/sources")).EnumerateArray().First(s => s.GetProperty("id").GetInt64() == id);
            return !(await Get("/api/sources/refresh")).GetProperty("busy").GetBoolean()
                   && src.TryGetProperty("epgRefreshedAt", out var at) && at.ValueKind == JsonValueKind.Number;
        });
        return id;
    }

    /// <summary>Polls until the condition holds, for at most 30 seconds.</summary>
    public static async Task WaitAsync(Func<Task<bool>> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(200);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await started.DisposeAsync();
    }
}
