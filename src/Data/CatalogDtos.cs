/*
 * Declares immutable positional records for groups, channels, reminders and programmes, and
 * NowNextDto holds an Id beside two ProgramDto values, either of which may be null.
 */
#nullable enable
namespace NorviRia.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorviRia.Data;

/// <summary>
/// Callers may omit Hidden and Source, which default to false and null.
/// </summary>
internal sealed record GroupDto(string Id, string Name, int Count, bool Hidden = false, string? Source = null);

internal sealed record ChannelDto(long Id, int Num, string Name, string? Logo, int Catchup, bool Fav, bool Epg, long? Cat);

internal sealed record ReminderDto(long Ch, long S, long E, string T, string? Name, string? Logo);

/// <summary>
/// Only S, E and T are required, and the four trailing strings default to null.
/// </summary>
internal sealed record ProgramDto(long S, long E, string T, string? Sub = null, string? D = null, string? Cat = null, string? Ep = null);

internal sealed record NowNextDto(long Id, ProgramDto? Now, ProgramDto? Next);
