/*
 * Immutable positional records holding input values for logins, people, presets, passwords, codes
 * and group visibility edits, each with value equality and no logic of its own.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.StaticFiles;
using NorviRia;

namespace NorviRia.Cloud;

internal sealed record LoginInput(string Url, string Username, string Password, string Name);
internal sealed record PersonInput(string Name, string Email, string Password, LoginInput? Playlist, string? Preset);
/// <summary>
/// Settings stays an unparsed, nullable JsonElement, so any JSON shape passes through without a
/// fixed type.
/// </summary>
internal sealed record PersonEdit(string Name, JsonElement? Settings);
internal sealed record PresetInput(string Name, long? Playlist);
internal sealed record ApplyPresetInput(string Preset, string? Playlist);
internal sealed record PasswordInput(string Password);
internal sealed record CodeInput(string Code);
internal sealed record GroupsEdit(string Kind, List<string> Hide, List<string> Show);
