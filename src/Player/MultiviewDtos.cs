namespace NorviRia.Player;

/// <summary>UI-facing multiview tile state, serialized to the left panel.</summary>
internal sealed record MultiviewTileDto(
    long? Id, PlayItemDto Item, string Status, string? Error,
    string? Message, int? Width, int? Height);

/// <summary>
/// Top-level multiview state; each tile's own status lives in Tiles.
/// </summary>
internal sealed record MultiviewDto(bool Active, int Focus, bool Paused, List<MultiviewTileDto> Tiles);
