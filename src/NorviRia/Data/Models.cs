namespace NorviRia.Data;

internal record struct PageDto<T>(int Total, List<T> Items);
internal record struct GroupDto(string Id, string Name, int Count, bool Hidden = false, string? Extra = null);
internal record struct ChannelDto(long Id, int Num, string Name, string? Logo, int Catchup, bool Fav, bool Epg, long? Group);
internal record ProgramDto(long S, long T, string Title, string? Sub, string? D = null, string? Cat = null, string? Ep = null);
internal record struct NowNextDto(long Id, ProgramDto? Now, ProgramDto? Next);

/// <summary>A programme found by name across the whole guide, not just one channel's.</summary>
internal record struct ProgramHitDto(long Id, string Name, string? Logo, int Catchup, long S, long T, string Title, string? Sub);

internal record struct PosterDto(long Id, string Name, string? Poster, double? Rating, int? Year, bool Fav, double Progress, long? Added);

internal record struct ContinueDto(string Kind, long Id, string? Episode, string Name, string? Ep, string? Image, double Position, double Duration, long WatchedAt);

/// <summary>A reminder for one programme on one channel.</summary>
internal record struct ReminderDto(long Id, long S, long T, string Title, string Name, string? Logo);

internal sealed record SettingsDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("hiddenGroups")] List<sbyte> HiddenGroups,
    [property: System.Text.Json.Serialization.JsonPropertyName("hiddenTypes")] List<sbyte> HiddenTypes,
    [property: System.Text.Json.Serialization.JsonPropertyName("hiddenCategories")] Dictionary<string, List<string>> HiddenCategories,
    [property: System.Text.Json.Serialization.JsonPropertyName("sidebarVisible")] bool SidebarVisible,
    [property: System.Text.Json.Serialization.JsonPropertyName("guideOnHover")] bool GuideOnHover,
    [property: System.Text.Json.Serialization.JsonPropertyName("guideHours")] long GuideHours,
    [property: System.Text.Json.Serialization.JsonPropertyName("subtitles")] SubtitleSettingsDto? Subtitles,
    [property: System.Text.Json.Serialization.JsonPropertyName("hideMovieLogos")] bool HideMovieLogos,
    [property: System.Text.Json.Serialization.JsonPropertyName("artworkCache")] bool ArtworkCache,
    [property: System.Text.Json.Serialization.JsonPropertyName("autoPlayHome")] bool AutoPlayHome,
    [property: System.Text.Json.Serialization.JsonPropertyName("hideEpgTimes")] bool HideEpgTimes,
    [property: System.Text.Json.Serialization.JsonPropertyName("persistPosters")] bool PersistPosters,
    [property: System.Text.Json.Serialization.JsonPropertyName("useSeasons")] bool UseSeasons,
    [property: System.Text.Json.Serialization.JsonPropertyName("sequentialSeasons")] bool SequentialSeasons,
    [property: System.Text.Json.Serialization.JsonPropertyName("sortPanes")] bool SortPanes,
    [property: System.Text.Json.Serialization.JsonPropertyName("titleBarClock")] bool TitleBarClock,
    [property: System.Text.Json.Serialization.JsonPropertyName("groupOrder")] Dictionary<string, Dictionary<string, List<string>>> GroupOrder,
    [property: System.Text.Json.Serialization.JsonPropertyName("omdbOptedIn")] bool OmdbOptedIn,
    [property: System.Text.Json.Serialization.JsonPropertyName("channelNumbers")] string ChannelNumbers,
    [property: System.Text.Json.Serialization.JsonPropertyName("hideEmptySlots")] bool HideEmptySlots,
    [property: System.Text.Json.Serialization.JsonPropertyName("adultLocked")] bool AdultLocked,
    [property: System.Text.Json.Serialization.JsonPropertyName("artworkHosts")] List<string>? ArtworkHosts);

internal sealed record SubtitleSettingsDto(
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] double? Size,
    [property: System.Text.Json.Serialization.JsonPropertyName("weight")] string? Weight,
    [property: System.Text.Json.Serialization.JsonPropertyName("color")] string? Color,
    [property: System.Text.Json.Serialization.JsonPropertyName("border")] long? Border,
    [property: System.Text.Json.Serialization.JsonPropertyName("shadowColor")] string? ShadowColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("shadowOffsetX")] double? ShadowOffsetX,
    [property: System.Text.Json.Serialization.JsonPropertyName("shadowOffsetY")] double? ShadowOffsetY,
    [property: System.Text.Json.Serialization.JsonPropertyName("shadowSize")] long? ShadowSize,
    [property: System.Text.Json.Serialization.JsonPropertyName("shadowBlur")] long? ShadowBlur,
    [property: System.Text.Json.Serialization.JsonPropertyName("bgColor")] string? BgColor,
    [property: System.Text.Json.Serialization.JsonPropertyName("bgPadding")] long? BgPadding,
    [property: System.Text.Json.Serialization.JsonPropertyName("bgOpacity")] double? BgOpacity,
    [property: System.Text.Json.Serialization.JsonPropertyName("bgRadius")] long? BgRadius,
    [property: System.Text.Json.Serialization.JsonPropertyName("lang")] string? Lang);
