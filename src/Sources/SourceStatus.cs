/*
 * Declares an immutable account summary record and a mutable class whose settable properties hold
 * the state of a refresh.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace NorviRia.Sources;

/// <summary>
/// Positional record, so equality compares all eight values; the nullable ones can hold null when a
/// value is absent.
/// </summary>
internal sealed record AccountInfo(
    bool Auth, string Status, long? ExpiresAt, int? MaxConnections,
    int? ActiveConnections, bool Trial, string? Timezone, string? Message);

internal sealed class RefreshState
{
    public bool Busy { get; set; }
    public long? SourceId { get; set; }
    public string? SourceName { get; set; }
    public string? Phase { get; set; }
    public string? Message { get; set; }
    public int Queued { get; set; }
}
