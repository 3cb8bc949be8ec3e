using System.Text.Json;

namespace NorviRia.Sources;

// SKELETON - being written (issue 3).
internal sealed class XtreamClient(HttpClient http, string url, string username, string password, string? userAgent)
{
    public static string NormalizeBase(string url) => throw new NotImplementedException();
    public Task<JsonDocument> GetDocumentAsync(string action, string? query, CancellationToken ct) => throw new NotImplementedException();
    public IAsyncEnumerable<JsonElement> GetArrayAsync(string action, CancellationToken ct) => throw new NotImplementedException();
    public string LiveUrl(string id, string output) => throw new NotImplementedException();
    public string MovieUrl(string id, string? container) => throw new NotImplementedException();
    public string EpisodeUrl(string id, string? container) => throw new NotImplementedException();
    public string TimeshiftUrl(string id, DateTime start, int minutes) => throw new NotImplementedException();
}
