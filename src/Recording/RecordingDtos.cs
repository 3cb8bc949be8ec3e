using System.Collections.Generic;

namespace NorviRia.Recording
{
    /// <summary>
    /// Start may be null, while End is always required.
    /// </summary>
    internal sealed record RecordingInput(
        long ChannelId,
        string Title,
        long? Start,
        long End);

    /// <summary>
    /// Either member may be null, so each can be left out on its own.
    /// </summary>
    internal sealed record RecordingStorageInput(string? Id, bool? Pick);

    internal sealed record RecordingVolumeDto(
        string Id,
        string Label,
        long Free,
        long Total,
        bool Current);

    /// <summary>
    /// Record equality compares Volumes by list reference, not by its contents.
    /// </summary>
    internal sealed record RecordingStorageDto(
        string Path,
        long Free,
        long Total,
        bool CanPick,
        List<RecordingVolumeDto> Volumes);
}
