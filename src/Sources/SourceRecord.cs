namespace NorviRia.Sources;
/// <summary>A configured source/login.</summary>
internal sealed class SourceRecord
{
    public long Id;
    public string Name = "";
    public string Kind = "";        // "m3u" | "xtream" | "stalker"
    public string Url = "";         // server base URL, or the M3U playlist URL
    public string? Username;
    public string? Password;
    public string? EpgUrl;
    public List<string> EpgUrlsAuto = new();   // url-tvg attributes found in playlists
    public int EpgShift;            // minutes to add to guide times from this source
    public string? UserAgent;
    public string Output = "ts";    // xtream container preference
    public bool Active;             // exactly one login is the watched TV source
    public bool Enabled = true;     // include this source in the unified catalog
    public long CreatedAt;
    public long? RefreshedAt;
    public long? EpgRefreshedAt;
    public string? Status;          // empty | ok | error
    public string? StatusMessage;
    public string? AccountJson;     // xtream /info subscription blob
    public string? CountsJson;      // {"live":n,"vod":n,"series":n}
}

/// <summary>The settings of a login, without its runtime state.</summary>
internal sealed record CloudLogin(string Kind, string Name, string Url, string? Username, string? Password,
                                  string? EpgUrl, int EpgShift, string? UserAgent, string? Output, bool Enabled, int Sort);

/// <summary>A login as entered in the dialog, before it is saved.</summary>
internal sealed class SourceInput
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "xtream";
    public string Url { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Mac { get; set; }             // Stalker portals
    public string? EpgUrl { get; set; }
    public string? UserAgent { get; set; }
    public int? EpgShift { get; set; }
    public string? Output { get; set; }
    public bool? Enabled { get; set; }
}
