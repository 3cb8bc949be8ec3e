using System.Text.RegularExpressions;

namespace NorviRia.Data;

/// <summary>
/// Whole-file and whole-channel state. A row can be marked watched (as if played to the end),
/// unwatched or cleared, and every same-titled copy of a channel across sources is listed by
/// `versions`.
/// </summary>
internal sealed partial class Library(Db db)
{
    // The history threshold at which a file counts as finished.
    private const string Finished = "duration > 0 AND position >= duration * 0.92";

    private readonly Db _db = db;

    // watched_at is stored as unix seconds.
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Whole-file and whole-series state. A movie is marked as a single row. Episodes listed in
    /// `episodeIds` are marked one by one, each stamped a second apart. A series can only be
    /// removed from the history, which forgets all of its episodes.
    /// </summary>
    public bool Mark(string kind, long id, IReadOnlyList<string> episodeIds, string state)
    {
        if (state is not ("watched" or "unwatched" or "cleared"))
        {
            throw new ArgumentException("Unknown state.");
        }

        using var c = _db.Open();
        if (kind == "series")
        {
            // A series is only ever removed from the history.
            if (state != "unwatched")
            {
                throw new ArgumentException("A series can only be removed from the history.");
            }

            var rows = Sql.Query(c, "SELECT source_id, ext_id FROM series WHERE id = $id", r => (r.GetInt64(0), r.GetString(1)), ("$id", id));
            if (rows.Count == 0)
            {
                return false;
            }

            Sql.Exec(c, "DELETE FROM history WHERE kind = 'episode' AND source_id = $s AND parent_ext_id = $p", ("$s", rows[0].Item1), ("$p", rows[0].Item2));
            return true;
        }

        if (kind == "movie")
        {
            var rows = Sql.Query(c, "SELECT source_id, ext_id, name, poster FROM movies WHERE id = $id", r => (r.GetInt64(0), r.GetString(1), r.GetString(2), Sql.S(r, 3)), ("$id", id));
            if (rows.Count == 0)
            {
                return false;
            }

            Apply(c, "movie", rows[0].Item1, rows[0].Item2, null, rows[0].Item3, rows[0].Item4, state, Now);
            return true;
        }

        if (kind == "episode")
        {
            var rows = Sql.Query(c, "SELECT source_id, ext_id, poster FROM series WHERE id = $id", r => (r.GetInt64(0), r.GetString(1), Sql.S(r, 2)), ("$id", id));
            if (rows.Count == 0)
            {
                return false;
            }

            // In list order, each stamped a second later than the last.
            var ids = (episodeIds ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
            using var t = c.BeginTransaction();
            for (var i = 0; i < ids.Count; i++)
            {
                Apply(c, "episode", rows[0].Item1, ids[i], rows[0].Item2, null, rows[0].Item3, state, Now - ids.Count + 1 + i);
            }

            t.Commit();
            return true;
        }

        throw new ArgumentException("Unknown kind.");
    }

    private static void Apply(Microsoft.Data.Sqlite.SqliteConnection c, string kind, long src, string ext, string? parent, string? title, string? image, string state, long at)
    {
        (string, object?)[] key = [("$k", kind), ("$s", src), ("$e", ext)];
        if (state == "watched")
        {
            Sql.Exec(c, "INSERT INTO history (kind, source_id, ext_id, title, image, parent_ext_id, position, duration, watched_at) VALUES ($k, $s, $e, $t, $i, $p, 1, 1, $at) ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET position = CASE WHEN duration > 0 THEN duration ELSE 1 END, duration = CASE WHEN duration > 0 THEN duration ELSE 1 END, watched_at = $at", [.. key, ("$t", title), ("$i", image), ("$p", parent), ("$at", at)]);
        }
        else if (state == "unwatched")
        {
            Sql.Exec(c, "DELETE FROM history WHERE kind = $k AND source_id = $s AND ext_id = $e", key);
        }
        else if (state == "cleared")
        {
            // A finished row keeps its position but is backdated by 31 days; any other row
            // starts again from the beginning.
            Sql.Exec(c, "UPDATE history SET position = CASE WHEN " + Finished + " THEN position ELSE 0 END, watched_at = CASE WHEN " + Finished + " THEN watched_at - 2678400 ELSE watched_at END WHERE kind = $k AND source_id = $s AND ext_id = $e", key);
        }
    }

    /// <summary>
    /// Country prefixes a provider prepends that don't change which channel this is —
    /// `US:`, `EN|`, `[NL]`.
    /// </summary>
    [GeneratedRegex(@"^\s*[\[(|]?\s*[a-z]{2,3}\s*[\])|:]+\s*")]
    private static partial Regex CountryPrefix();

    [GeneratedRegex(@"[\[(][^\])]*[\])]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"\b(uhd|fhd|hd|sd|4k|8k|hevc|h\.?26[45]|\d{3,4}p|50 ?fps|60 ?fps|raw|backup|alt|vip|multi|hdr)\b")]
    private static partial Regex QualityWords();

    [GeneratedRegex(@"[^\p{L}\p{N}+]+")]
    private static partial Regex NonWord();

    /// <summary>
    /// The name with its country prefix, bracketed text and quality and codec words removed, so
    /// two sources' rendering of one channel compare equal.
    /// </summary>
    internal static string VersionKey(string name)
    {
        var key = name.ToLowerInvariant();
        key = CountryPrefix().Replace(key, "", count: 1);
        key = Bracketed().Replace(key, " ");
        key = QualityWords().Replace(key, " ");
        return NonWord().Replace(key, " ").Trim();
    }

    /// <summary>Resolution as a word the name carries.</summary>
    internal static string? QualityOf(string name)
    {
        var n = name.ToLowerInvariant();
        bool Has(string w) => Regex.IsMatch(n, @"\b" + w + @"\b");
        if (Has("4k") || Has("uhd") || Has("2160p") || Has("8k")) return "4K";
        if (Has("fhd") || Has(@"1080p?")) return "FHD";
        if (Has("hd") || Has(@"720p?")) return "HD";
        if (Has("sd") || Has(@"576p?") || Has(@"480p?")) return "SD";
        return null;
    }

    private static int Rank(string? quality) => quality switch { "4K" => 4, "FHD" => 3, "HD" => 2, "SD" => 0, _ => 1 };

    /// <summary>
    /// Every copy of this channel that a shown source carries, best picture first.
    /// Names are compared by `<see cref="VersionKey"/>`, so "NL: Sport 4K" offers the plain
    /// HD row as an alternative too.
    /// </summary>
    public List<VersionDto> Versions(long channelId)
    {
        using var c = _db.Open();
        var name = Sql.Scalar<string>(c, "SELECT name FROM channels WHERE id = $id", ("$id", channelId));
        if (name is null)
        {
            return [];
        }

        var key = VersionKey(name);
        var like = Sql.LikePattern(key.Split(' ').OrderByDescending(w => w.Length).FirstOrDefault() ?? "");
        return Sql.Query(c, "SELECT ch.id, ch.num, ch.name, ch.logo, ch.catchup_days, f.ext_id IS NOT NULL, EXISTS (SELECT 1 FROM epg_channels ge JOIN programs gp ON gp.epg_channel = ge.id WHERE ge.epg_key = ch.epg_key), ch.category_id, cat.name FROM channels ch JOIN sources s ON s.id = ch.source_id AND " + Sql.Shown("s") + " JOIN categories cat ON cat.id = ch.category_id LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id LEFT JOIN favorites f ON f.kind = 'live' AND f.source_id = ch.source_id AND f.ext_id = ch.ext_id WHERE (hc.ext_id IS NULL OR ch.id = $id) AND (ch.id = $id OR ch.name LIKE $like ESCAPE '\\') LIMIT 2000", r => new VersionDto(r.GetInt64(0), Sql.I(r, 1), r.GetString(2), Sql.S(r, 3), Sql.I(r, 4), Sql.B(r, 5), Sql.B(r, 6), r.IsDBNull(7) ? null : r.GetInt64(7), QualityOf(r.GetString(2)), Sql.S(r, 8)), ("$id", channelId), ("$like", like)).Where(v => v.Id == channelId || (key.Length > 0 && VersionKey(v.Name) == key)).OrderByDescending(v => Rank(v.Quality)).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
