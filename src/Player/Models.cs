/*
 * Holds the player's data: a playable item and its audio or subtitle tracks as immutable records,
 * and a mutable snapshot of the whole player state. JSON attributes map snake_case keys such as
 * episode_id onto the records. Copy gives a snapshot whose track lists are separate from the
 * original's.
 */
using System.Text.Json.Serialization;

namespace NorviRia.Player;

// A playable item: a film or series entry, or one episode
internal sealed record PlayItemDto(
    string Kind,
    long Id,
    [property: JsonPropertyName("episode_id")] string? EpisodeId,
    string Title,       // series or film title
    [property: JsonPropertyName("sub_title")] string? Subtitle,    // episode title
    string? Image,
    long? Start = null,
    long? End = null,
    int? Num = null
);

// An audio or subtitle track
internal sealed record TrackDto(
    long Id,
    string Title,
    string? Lang,
    string? Codec,
    bool Selected,
    int? Channels
);

// The player's state
internal sealed class PlayerSnapshot
{
    public PlayItemDto? Item { get; set; }
    public string Status { get; set; } = "idle";
    public double Position { get; set; }
    public double Duration { get; set; }
    public bool Seekable { get; set; }
    public double Volume { get; set; } = 100;
    public bool Paused { get; set; }
    public double Cache { get; set; }
    public int Buffering { get; set; }
    public bool Muted { get; set; }
    /// <summary>
    /// Audio and Subs start as empty lists rather than null, which Copy relies on when it calls
    /// ToList.
    /// </summary>
    public List<TrackDto> Audio { get; set; } = new();
    public List<TrackDto> Subs { get; set; } = new();
    public string Aspect { get; set; } = "auto";
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public string? Hwdec { get; set; }
    public double? Fps { get; set; }
    public int? Channels { get; set; }
    public double AudioDelay { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool Available { get; set; }

    public PlayerSnapshot Copy()
    {
        // Item is shared by reference between both snapshots, but as a positional record its
        // properties are init-only, so neither snapshot can change it.
        var s = (PlayerSnapshot)MemberwiseClone();
        // MemberwiseClone copies fields only, not the lists inside
        s.Audio = Audio.ToList();
        s.Subs = Subs.ToList();
        return s;
    }
}
