/*
 * Carries one playback request: a kind that defaults to live, an id, optional episode, start, end
 * and position values, and a resume flag that defaults to true.
 */
using NorviRia.Api;
using NorviRia.Data;
using NorviRia.Sources;

namespace NorviRia.Player;

internal sealed class PlayRequest
{
    public string Kind { get; set; } = "live";
    public long Id { get; set; }
    public string? EpisodeId { get; set; }
    public long? Start { get; set; }
    public long? End { get; set; }
    public bool Resume { get; set; } = true;
    public double? Position { get; set; }
}
