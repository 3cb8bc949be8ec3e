/*
 * Immutable positional records for poster lists, paged results, program search hits and
 * continue-watching entries; they only hold data, and being records they compare by value.
 */
using System.Collections.Generic;

namespace NorviRia.Data;

internal sealed record PosterDto(long Id, string Name, string Img, double? Rating, int? Year, bool Fav, double Progress, long? Added);

internal sealed record PageDto<T>(int Total, List<T> Items);

internal sealed record ProgramHitDto(long ChannelId, string Channel, string Logo, int Catchup, long S, long E, string T, string Sub);

internal sealed record ContinueDto(string Kind, long Id, string? EpisodeId, string Title, string? Subtitle, string Img, double Position, double Duration, long WatchedAt);
