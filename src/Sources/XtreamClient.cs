using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NorviRia.Sources;

/// <summary>
/// An Xtream Codes panel: the catalogue through player_api.php, the guide through xmltv.php, and the
/// stream addresses, which carry the login in their path.
/// </summary>
internal sealed class XtreamClient(HttpClient http, string url, string username, string password, string? userAgent)
{
    private readonly string _base = NormalizeBase(url);

    private string Login => E(username) + "/" + E(password);

    private static string E(string s) => Uri.EscapeDataString(s);

    /// <summary>The panel's root ("http://host:port"), from whatever was typed: a bare host, or a link to one of its .php files.</summary>
    public static string NormalizeBase(string url)
    {
        var text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
            throw new SourceException("The server address is not a valid http(s) URL.");
        var path = u.AbsolutePath;
        if (path.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) path = path[..path.LastIndexOf('/')];
        return u.GetLeftPart(UriPartial.Authority) + path.TrimEnd('/');
    }

    public string XmltvUrl => $"{_base}/xmltv.php?username={E(username)}&password={E(password)}";

    /// <summary>One player_api.php answer; without an action, the account.</summary>
    public async Task<JsonDocument> GetDocumentAsync(string? action, string? query, CancellationToken ct)
    {
        var address = $"{_base}/player_api.php?username={E(username)}&password={E(password)}" +
                      (action is null ? "" : "&action=" + action) + (query is null ? "" : "&" + query);
        using var req = new HttpRequestMessage(HttpMethod.Get, address);
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SourceException("The server refused that username and password.");
        if (!resp.IsSuccessStatusCode) throw new SourceException($"The server answered HTTP {(int)resp.StatusCode}.");
        try { return await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), default, ct); }
        catch (JsonException) { throw new SourceException("The server did not answer as an Xtream panel."); }
    }

    /// <summary>The items of a list action (categories, streams); an answer that is no list has none.</summary>
    public async IAsyncEnumerable<JsonElement> GetArrayAsync(string action, [EnumeratorCancellation] CancellationToken ct)
    {
        using var doc = await GetDocumentAsync(action, null, ct);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in doc.RootElement.EnumerateArray()) yield return item;
    }

    /// <summary>The account (user_info) and the server's time zone (server_info). A login the panel refuses is an error.</summary>
    public async Task<AccountInfo> AccountAsync(CancellationToken ct)
    {
        using var doc = await GetDocumentAsync(null, null, ct);
        if (doc.RootElement.Prop("user_info") is not { } user || Json.Long(user, "auth") != 1)
            throw new SourceException("The server refused that username and password.");
        var server = doc.RootElement.Prop("server_info");
        return new AccountInfo(true, Json.NonEmpty(user, "status") ?? "Active", Json.Long(user, "exp_date"),
            (int?)Json.Long(user, "max_connections"), (int?)Json.Long(user, "active_cons"), Json.Long(user, "is_trial") == 1,
            server is { } s ? Json.NonEmpty(s, "timezone") : null, Json.NonEmpty(user, "message"));
    }

    public string LiveUrl(string id, string output) => $"{_base}/live/{Login}/{id}.{output}";

    public string MovieUrl(string id, string? container) => $"{_base}/movie/{Login}/{id}.{Json.Clean(container) ?? "mp4"}";

    public string EpisodeUrl(string id, string? container) => $"{_base}/series/{Login}/{id}.{Json.Clean(container) ?? "mp4"}";

    /// <summary>A past programme: its start in the server's own time, and its length.</summary>
    public string TimeshiftUrl(string id, DateTime start, int minutes) =>
        $"{_base}/timeshift/{Login}/{minutes}/{start.ToString("yyyy-MM-dd':'HH-mm", CultureInfo.InvariantCulture)}/{id}.ts";
}
