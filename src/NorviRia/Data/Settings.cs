using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace NorviRia.Data;

/// Preferences round-trip to the webview as one JSON object.
///
/// Each setting is its own row keyed by its JSON name, written as per-key upserts rather than a
/// read-modify-write of one blob. Only known keys are written.
internal sealed partial class SettingsStore(Db db)
{
    private readonly Db _db = db;

    /// The hosts artwork may be loaded from when no list of its own is stored.
    private static readonly HashSet<string> BuiltInArtworkHosts =
        new(ArtworkCachePolicy.ArtworkHosts, StringComparer.OrdinalIgnoreCase);

    public AppSettings Current { get; private set; } = Load(db);

    /// Fires after every applied change so the rest of the host can follow without polling.
    public event Action<AppSettings>? Changed;

    public SettingsDto Snapshot() => Current.ToDto();

    /// False when nothing changed or a value was rejected; `Current` still describes what is in effect.
    public bool Update(JsonElement change)
    {
        if (change.ValueKind != JsonValueKind.Object) { return false; }
        var next = Current.Apply(change);
        if (next is null) { return false; }

        using var c = _db.Open();
        using var tx = new SqlTx(c);
        var artworkCacheMightChange = change.HasProp("artworkCache");
        var wasArtworkCache = Current.ArtworkCache;
        var toggleChanged = change.HasProp("artworkCache") &&
            change.GetProperty("artworkCache") is { ValueKind: JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number or JsonValueKind.String } o
                ? !Equals(Json.Bool(o), Current.ArtworkCache) : !artworkCacheMightChange;
        foreach (var prop in change.EnumerateObject())
        {
            if (KnownKeys.Contains(prop.Name))
            {
                Sql.Exec(c,
                    "INSERT INTO settings (key, value) VALUES ($k, $v) " +
                    "ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    ("$k", prop.Name),
                    ("$v", prop.Value.GetRawText()));
            }
        }
        tx.Commit();
        Current = next;

        // Clearing is synchronous, so the cache already reads empty once this returns.
        if (toggleChanged && (wasArtworkCache && !next.ArtworkCache || artworkCacheMightChange && !next.ArtworkCache))
        {
            ArtworkCacheStore.Clear();
        }
        Changed?.Invoke(next);
        return true;
    }

    internal static AppSettings Load(Db db)
    {
        using var c = db.Open();
        var props = Sql.Query(c, "SELECT key, value FROM settings WHERE key IN ($a,$b,$c,$d,$e,$f,$g,$h,$i,$j,$k,$m,$n,$o,$p,$q,$r,$s,$t,$u,$v,$w)",
            r => (r.GetString(0), r.GetString(1)),
            ("$a", "hiddenGroups"), ("$b", "hiddenTypes"), ("$c", "hiddenCategories"), ("$d", "sidebarVisible"),
            ("$e", "guideOnHover"), ("$f", "guideHours"), ("$g", "subtitles"), ("$h", "hideMovieLogos"),
            ("$i", "artworkCache"), ("$j", "autoPlayHome"), ("$k", "hideEpgTimes"), ("$m", "persistPosters"),
            ("$n", "useSeasons"), ("$o", "sequentialSeasons"), ("$p", "sortPanes"), ("$q", "titleBarClock"),
            ("$r", "groupOrder"), ("$s", "omdbOptedIn"), ("$t", "channelNumbers"), ("$u", "hideEmptySlots"),
            ("$v", "adultLocked"), ("$w", "artworkHosts"));

        var map = props.ToDictionary(
            p => p.Item1,
            p => JsonDocument.Parse(p.Item2).RootElement.Clone(),
            StringComparer.Ordinal);

        // A missing row takes its default.
        var active = map.TryGetValue("artworkHosts", out var artworkHosts) && artworkHosts.ValueKind == JsonValueKind.Array
            ? artworkHosts.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null)
                .Where(s => s != null && s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet() : [];
        var hosts = active.Count == 0 ? [.. BuiltInArtworkHosts] : active;

        return new AppSettings
        {
            HiddenGroups = map.TryGetValue("hiddenGroups", out var hg) ? Ints(hg).Where(i => i is >= 0 and <= 7).ToHashSet() : [],
            HiddenTypes = map.TryGetValue("hiddenTypes", out var ht) ? Ints(ht).Where(i => i is 2 or 4 or 6).ToHashSet() : [],
            HiddenCategories = map.TryGetValue("hiddenCategories", out var hc) && hc.ValueKind == JsonValueKind.Object
                ? hc.EnumerateObject().ToDictionary(
                    p => (string)p.Name,
                    p => p.Value.ValueKind == JsonValueKind.Array ? p.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).Where(s => s is not null).Cast<string>().ToList() : [],
                    StringComparer.Ordinal)
                : [],
            SidebarVisible = !map.TryGetValue("sidebarVisible", out var sv) || Json.Bool(sv) != false,
            GuideOnHover = map.TryGetValue("guideOnHover", out var goh) && Json.Bool(goh) == true,
            GuideHours = map.TryGetValue("guideHours", out var gh) && Json.Num(gh) is var n and >= 1 and <= 168 ? (long)n : 8,
            Subtitles = map.TryGetValue("subtitles", out var st) && st.ValueKind == JsonValueKind.Object ? st.Deserialize<SubtitleSettingsDto>() ?? PlayerSettings.DefaultSubtitles : PlayerSettings.DefaultSubtitles,
            HideMovieLogos = map.TryGetValue("hideMovieLogos", out var hml) && Json.Bool(hml) == true,
            ArtworkCache = !map.TryGetValue("artworkCache", out var ac) || Json.Bool(ac) != false,
            AutoPlayHome = map.TryGetValue("autoPlayHome", out var ap) && Json.Bool(ap) == true,
            HideEpgTimes = map.TryGetValue("hideEpgTimes", out var het) && Json.Bool(het) == true,
            PersistPosters = map.TryGetValue("persistPosters", out var pp) && Json.Bool(pp) == true,
            UseSeasons = !map.TryGetValue("useSeasons", out var us) || Json.Bool(us) != false,
            SequentialSeasons = map.TryGetValue("sequentialSeasons", out var ss) && Json.Bool(ss) == true,
            SortPanes = map.TryGetValue("sortPanes", out var sp) && Json.Bool(sp) == true,
            TitleBarClock = map.TryGetValue("titleBarClock", out var tbc) && Json.Bool(tbc) == true,
            GroupOrder = map.TryGetValue("groupOrder", out var go) && go.ValueKind == JsonValueKind.Object
                ? go.EnumerateObject().ToDictionary(p => p.Name,
                    p => p.Value.EnumerateObject().ToDictionary(
                            q => q.Name, q => q.Value.ValueKind == JsonValueKind.Array ? q.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).Where(s => s != null).Cast<string>().ToList() : [], StringComparer.Ordinal),
                    StringComparer.Ordinal)
                : [],
            OmdbOptedIn = map.TryGetValue("omdbOptedIn", out var oo) && Json.Bool(oo) == true,
            ChannelNumbers = map.TryGetValue("channelNumbers", out var cn) && cn.ValueKind == JsonValueKind.String && cn.GetString() == "sequential" ? "sequential" : "source",
            HideEmptySlots = map.TryGetValue("hideEmptySlots", out var hes) && Json.Bool(hes) == true,
            AdultLocked = !map.TryGetValue("adultLocked", out var al) || Json.Bool(al) != false,
            ArtworkHosts = hosts,
        };
    }

    private static IEnumerable<int> Ints(JsonElement arr) =>
        arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().Select(Json.Num).Where(d => d == Math.Truncate(d)).Select(d => (int)d) : [];
}
