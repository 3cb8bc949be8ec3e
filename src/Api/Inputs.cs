/*
 * Immutable record types that hold input values for the API and carry no behavior; nullable
 * members can be left unset.
 */
using System.Collections.Generic;
using NorviRia.Api;

namespace NorviRia.Api;

internal sealed record FavoriteInput(string? Kind, long Id, bool On);
internal sealed record HiddenInput(long Id, bool Hidden);
/// <summary>
/// Ids and Reset are both nullable, so neither has to be given.
/// </summary>
internal sealed record GroupOrderInput(string? Kind, List<long>? Ids, bool? Reset);
internal sealed record ActivePlaylistInput(long? Id);
internal sealed record ReminderInput(long ChannelId, long Start, long Stop, string? Title, bool On);
internal sealed record MarkInput(string? Kind, long Id, List<string>? EpisodeIds, string? State);
internal sealed record ValueInput(bool? Value);
internal sealed record SeekInput(double Seconds, string? Mode);
/// <summary>
/// Value, Delta and Mute are all nullable, so any mix of them may be null.
/// </summary>
internal sealed record VolumeInput(double? Value, double? Delta, bool? Mute);
