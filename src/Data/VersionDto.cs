namespace NorviRia.Data;

/// <summary>Channel version row.</summary>
internal sealed record VersionDto(long Id, int Num, string Name, string? Logo, int Catchup, bool Fav, bool Epg, long? Cat, string Quality, string Group);
