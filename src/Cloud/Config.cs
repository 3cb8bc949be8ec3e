// Runtime config for the cloud build, read from cloud.json. Absent for desktop installs.

using System.Text.Json;

namespace NorviRia.Cloud;

internal sealed record CloudConfig(string Url, string Key)
{
    public static CloudConfig? Load(string wwwroot)
    {
        string path = Path.Combine(wwwroot, "cloud.json");
        try
        {
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            string? url = Json.Clean(Json.Str(doc.RootElement, "url"))?.TrimEnd('/');
            string? key = Json.Clean(Json.Str(doc.RootElement, "key"));
            // Both values are required, and the URL must be an absolute http(s) address.
            if (url is null || key is null || !Uri.TryCreate(url, UriKind.Absolute, out var u)
                || (u.Scheme != "https" && u.Scheme != "http"))
                return null;
            return new CloudConfig(url, key);
        }
        catch (Exception ex) when (ex is IOException or JsonException
                                      or UnauthorizedAccessException)
        {
            Log.Warn("cloud.json could not be read: " + ex.Message);
            return null;
        }
    }
}
