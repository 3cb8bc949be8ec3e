/*
 * Answers browsing, search and detail requests for a catalog of live channels, movies and series
 * stored in SQLite, and keeps the small per-user state that goes with it: favourites, reminders,
 * watch history, hidden groups and audio delays. Each public method opens its own connection,
 * builds its SQL from shared visibility fragments (shown sources, hidden groups, the adult lock,
 * the slot filter) and maps rows to DTOs. Queries that order by group call EnsureOrder first, so
 * the user's arrangement from settings has been copied into category_order. The sequential channel
 * numbering is cached in _sequential and cleared by catalog and settings change events and by
 * hiding groups. Movie and series details merge stored rows with provider documents cached in
 * info_cache through CachedInfoAsync.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorviRia.Sources;

namespace NorviRia.Data;

/// Browsing reads over the catalog tables. One connection per call - SQLite is opened to be hammered
/// from many threads, and a connection per request is what makes WAL readers truly parallel.
internal sealed class Catalog
{
    private readonly Db _db;
    private readonly SettingsStore _settings;
    private readonly SourceManager _sources;

    /// Per-source one-based numbering for sequential mode. Built lazily so a 20 000-channel catalog is
    /// not ranked on its way in; dropped whenever the catalog or the settings change.
    private Dictionary<long, int>? _sequential;
    /// <summary>
    /// Callers put this after ChannelSelect, which defines the ch alias, and pair it with "WHERE
    /// hc.ext_id IS NULL", so channels in hidden groups drop out while the rest keep their category
    /// row for ordering.
    /// </summary>
    private const string VisibleCategory = "JOIN categories cat ON cat.id = ch.category_id " +
                                           "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id ";

    /// Orders a group list by the user's arrangement and then by the source's own.
    private const string OrderJoin = "LEFT JOIN category_order co ON co.source_id = cat.source_id AND co.kind = cat.kind AND co.ext_id = cat.ext_id ";
    /// <summary>
    /// Arranged groups rank by their stored zero-based position; every other group ranks at 1000000
    /// plus its playlist sort, so it follows all arranged ones in the source's own order. Example:
    /// arrangement [B, A] gives B 0 and A 1, and an unarranged C with sort 3 ranks 1000003. Any
    /// query using this needs OrderJoin for the co alias.
    /// </summary>
    private const string GroupRank = "COALESCE(co.pos, 1000000 + cat.sort)";
    /// <summary>
    /// Signature of the arrangement and source list last written to category_order, read and
    /// written under _orderGate. It starts empty, and a built signature always contains "|", so the
    /// first EnsureOrder always writes.
    /// </summary>
    private string _orderSig = "";
    /// <summary>
    /// True only when the channel's epg_key matches a guide channel that has at least one
    /// programme, so a key with no programmes counts as no guide. It refers to the ch alias and is
    /// spliced into several queries.
    /// </summary>
    private const string HasGuide = "EXISTS (SELECT 1 FROM epg_channels ge JOIN programs gp ON gp.epg_channel = ge.id WHERE ge.epg_key = ch.epg_key)";
    public Catalog(Db db, SettingsStore settings, SourceManager sources)
    {
        _db = db;
        _settings = settings;
        _sources = sources;
        // Both handlers drop the sequential numbering so the next request in sequential mode
        // re-ranks against the new catalog or settings.
        _sources.CatalogChanged += () => _sequential = null;
        _settings.Changed += _ => _sequential = null;
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Culture-independent digits, used for group ids and for dictionary keys returned to callers.
    /// </summary>
    private static string Inv(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The ids go in as one JSON array parameter that SQL unpacks with json_each, so any number of
    /// ids needs a single placeholder.
    /// </summary>
    private static string IdsJson(IEnumerable<long> ids) => JsonSerializer.Serialize(ids);

    /// Writes the arrangement into the table SQL orders by, if it or the sources have changed since we
    /// last wrote it.
    private void EnsureOrder(SqliteConnection c)
    {
        // The signature covers the arrangement and each source's id, kind, URL and username,
        // because a source change can alter which source id an account key maps to even when the
        // arrangement is unchanged.
        var order = _settings.Current.GroupOrder;
        var sources = _sources.List();
        var sigParts = string.Join(";", sources.Select(s => $"{s.Id}:{s.Kind}:{s.Url}:{s.Username}"));
        var sig = JsonSerializer.Serialize(order) + "|" + sigParts;
        // The check and the rewrite sit in one lock, so concurrent readers never rebuild the same
        // signature twice or interleave their deletes and inserts.
        lock (_orderGate)
        {
            if (sig == _orderSig) { return; }
            // Created on demand, so the first read on a database that lacks the table still works.
            Sql.Exec(c, "CREATE TABLE IF NOT EXISTS category_order (source_id INTEGER NOT NULL, kind TEXT NOT NULL, ext_id TEXT NOT NULL, pos INTEGER NOT NULL, PRIMARY KEY (source_id, kind, ext_id)) WITHOUT ROWID");
            // Delete and inserts run in one transaction, so other connections see the old
            // arrangement or the new one, never an empty table in between.
            using var tx = new SqlTx(c);
            Sql.Exec(c, "DELETE FROM category_order");
            foreach (var s in sources)
            {
                // The account key includes the username only for xtream and stalker sources;
                // SetGroupOrder builds the same key, and the two must stay in step or stored
                // arrangements stop matching. Sources that share a key share an arrangement.
                var key = SourceManager.AccountKey(s.Kind, s.Url, s.Kind is "xtream" or "stalker" ? s.Username : null);
                // A source with nothing stored writes no rows, so its groups fall back to the
                // 1000000 plus sort rank.
                if (!order.TryGetValue(key, out var perKind)) { continue; }
                foreach (var (kind, ids) in perKind)
                {
                    for (var i = 0; i < ids.Count; i++)
                    {
                        // The position is the index in the stored list; INSERT OR IGNORE keeps the
                        // first position if an ext id appears twice for the same source and kind.
                        Sql.Exec(c,
                            "INSERT OR IGNORE INTO category_order (source_id, kind, ext_id, pos) VALUES ($s, $k, $e, $p)",
                            ("$s", s.Id), ("$k", kind), ("$e", ids[i]), ("$p", i));
                    }
                }
            }
            tx.Commit();
            // Recorded only after the commit, so if anything throws earlier the old signature
            // stays and the next read tries again.
            _orderSig = sig;
        }
    }

    /// Stores the given groups as the user's arrangement of one kind on one playlist account.
    ///
    /// `reset` drops that arrangement, so the playlist's own order applies again.
    ///
    /// This rewrites the stored arrangement rather than anything about the catalog; the table
    /// `EnsureOrder` copies it into is rebuilt on the next read.
    public bool SetGroupOrder(string kind, IReadOnlyList<long> categoryIds, bool reset)
    {
        // Only these three kinds have group arrangements; anything else is refused before touching
        // the database.
        if (kind is not ("live" or "movie" or "series")) { throw new SourceException("Say live, movie or series."); }
        // Even a reset needs one id, because the first id decides which playlist's arrangement is
        // changed.
        if (categoryIds.Count == 0) { throw new SourceException("Say which groups."); }

        // Scope the change to the playlist the first group belongs to; mixing sources in one arrangement is refused.
        long owner;
        var ids = new List<string>();
        using (var c = _db.Open())
        {
            // Looked up by id and kind together, so an id of another kind is treated as gone.
            owner = Sql.Scalar<long?>(c, "SELECT source_id FROM categories WHERE id = $id AND kind = $k", ("$id", categoryIds[0]), ("$k", kind))
                ?? throw new KeyNotFoundException("That group is gone.");
            // Every group of the owning source and kind, id to ext id, used both to check
            // membership and to store provider ids rather than local row ids.
            var rows = Sql.Query(c, "SELECT id, ext_id FROM categories WHERE source_id = $s AND kind = $k",
                r => (r.GetInt64(0), r.GetString(1)), ("$s", owner), ("$k", kind)).ToDictionary(x => x.Item1, x => x.Item2);
            // On reset the list stays empty, which below removes the stored arrangement for this
            // kind.
            if (!reset)
            {
                foreach (var id in categoryIds)
                {
                    // One foreign id aborts the whole request before any setting is written.
                    if (!rows.TryGetValue(id, out var ext)) { throw new SourceException("Those groups aren't all from one playlist."); }
                    ids.Add(ext);
                }
            }
        }

        var src = _sources.Get(owner) ?? throw new KeyNotFoundException("Playlist not found.");
        var accountKey = SourceManager.AccountKey(src.Kind, src.Url, src.Kind is "xtream" or "stalker" ? src.Username : null);

        // The outer map and each inner map are copied so editing here never changes the settings
        // object still in use; the lists themselves are only replaced, never edited.
        var whole = _settings.Current.GroupOrder
            .ToDictionary(p => p.Key, p => new Dictionary<string, List<string>>(p.Value));
        if (!whole.TryGetValue(accountKey, out var stored))
        {
            whole[accountKey] = stored = new Dictionary<string, List<string>>();
        }
        // Distinct keeps first occurrences, so groups picked as 5, 3, 5 are stored in the order of
        // 5 then 3.
        if (ids.Count > 0) { stored[kind] = [.. ids.Distinct()]; } else { stored.Remove(kind); }
        // An account with no kinds left is removed entirely rather than kept as an empty entry.
        if (stored.Count == 0) { whole.Remove(accountKey); }

        // The change goes through the settings store as a JSON patch holding only groupOrder; once
        // the settings hold the new arrangement, the next EnsureOrder sees a different signature
        // and rebuilds category_order.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new { groupOrder = whole }, Json.Web));
        _settings.Update(doc.RootElement);
        return true;
    }

    /// Hides channels whose names carry a date-stamped slot when the setting asks for it.
    private string SlotFilter => !_settings.Current.HideEmptySlots ? "" : "AND ch.name NOT LIKE '%(209_-__-__ %' ";

    /// Leaves out everything in an adult group while adult content is locked.
    private string NotAdult(string categoryColumn) => !_settings.Current.AdultLocked ? "" :
        $"AND NOT EXISTS (SELECT 1 FROM categories ac WHERE ac.id = {categoryColumn} AND ac.adult = 1) ";

    /// <summary>
    /// Both filters below return either nothing or a fragment that starts with AND and ends with a
    /// space, so they can be appended directly. NotAdult interpolates its argument into SQL, so
    /// callers pass only column names.
    /// </summary>
    public List<GroupDto> LiveGroups(bool includeHidden)
    {
        using var c = _db.Open();
        EnsureOrder(c);
        var slots = SlotFilter;
        var notAdult = NotAdult("ch.category_id");
        // Source names are attached to groups only when more than one source is shown, so a single
        // playlist's group list stays uncluttered.
        var multi = Sql.Scalar<long>(c, $"SELECT COUNT(*) FROM sources s WHERE {Shown}") > 1;
        // The slot filter lands inside the channels join condition, so filtered channels are not
        // counted, and HAVING then drops groups left with no channels. Adult groups are removed
        // outright while the lock is on, and hidden ones are kept with their hidden flag for the
        // includeHidden case.
        var groups = Sql.Query(c,
            "SELECT cat.id, cat.name, s.name, COUNT(ch.id), hc.ext_id IS NOT NULL " +
            "FROM categories cat JOIN sources s ON s.id = cat.source_id AND " + Shown + " " +
            "LEFT JOIN channels ch ON ch.category_id = cat.id " + slots +
            "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            OrderJoin +
            "WHERE cat.kind = 'live' " + NotAdult("cat.id") +
            $"GROUP BY cat.id HAVING COUNT(ch.id) > 0 ORDER BY s.sort, s.id, {GroupRank}", r => new GroupDto(
            Inv(r.GetInt64(0)), r.GetString(1), Sql.I(r, 3), Sql.B(r, 4), multi ? Sql.S(r, 2) : null));

        // Counts only channels in visible groups of shown sources, under the same slot and adult
        // filters as the list behind the guide row.
        var withGuide = Sql.Scalar<int>(c, "SELECT COUNT(*) FROM channels ch JOIN sources s ON s.id = ch.source_id AND " + Shown + " " +
            "JOIN categories cat ON cat.id = ch.category_id " +
            "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            "WHERE hc.ext_id IS NULL AND " + HasGuide + " " + slots + notAdult);
        // A favourite counts only while its channel still exists in a shown source.
        var favourites = Sql.Scalar<int>(c,
            "SELECT COUNT(*) FROM favorites f JOIN channels ch ON ch.source_id = f.source_id AND ch.ext_id = f.ext_id " +
            "JOIN sources s ON s.id = ch.source_id AND " + Shown + " WHERE f.kind = 'live' " + notAdult);
        // Capped at 50 inside the subquery to match the 50-row recent list that Channels returns.
        var recent = Sql.Scalar<int>(c,
            "SELECT COUNT(*) FROM (SELECT 1 FROM history h JOIN channels ch ON ch.source_id = h.source_id AND ch.ext_id = h.ext_id " +
            "JOIN sources s ON s.id = ch.source_id AND " + Shown + " WHERE h.kind = 'live' " + notAdult + " LIMIT 50)");
        // Sums the already filtered visible groups, so it equals the number of rows the "all" list
        // returns.
        var liveTotal = groups.Where(g => !g.Hidden).Sum(g => g.Count);

        // The synthetic entries always come first, in this fixed order, ahead of the real groups.
        var synthetic = new List<GroupDto>
        {
            new("fav", "Favorites", favourites),
            new("recent", "Recently watched", recent),
            new("all", "All channels", liveTotal),
        };
        if (withGuide > 0 && withGuide < liveTotal)
        {
            // Only worth a row of its own when it would actually narrow the list - a playlist with no
            // guide at all simply doesn't get one.
            synthetic.Add(new GroupDto("epg", "With guide", withGuide));
        }
        // Hidden groups are only included when asked for; they keep their flag so the caller can
        // tell them apart.
        synthetic.AddRange(includeHidden ? groups : groups.Where(g => !g.Hidden));
        return synthetic;
    }

    public List<ChannelDto> Channels(string group)
    {
        using var c = _db.Open();
        EnsureOrder(c);
        var slots = SlotFilter;
        // Every query below starts from ChannelSelect, because it defines the ch, s and f aliases
        // and the column order read here. VisibleCategory and OrderJoin follow it in that order,
        // since OrderJoin needs cat. The favourites list turns the left join into a filter with
        // f.ext_id IS NOT NULL, and the merged lists sort like the group list and then by each
        // channel's own sort.
        var notAdult = NotAdult("ch.category_id");
        // The merged lists follow the same group order as the group list.
        var sql = group switch
        {
            "fav" => ChannelSelect + "WHERE f.ext_id IS NOT NULL " + notAdult + "ORDER BY f.sort, f.added_at",
            "recent" => ChannelSelect + "JOIN history h ON h.kind = 'live' AND h.source_id = ch.source_id AND h.ext_id = ch.ext_id " +
                        "WHERE h.kind = 'live' " + notAdult + "ORDER BY h.watched_at DESC LIMIT 50",
            // Everything visible, across every group.
            "all" => ChannelSelect + VisibleCategory + OrderJoin + "WHERE hc.ext_id IS NULL " + slots + notAdult + "ORDER BY s.sort, s.id, " + GroupRank + ", ch.sort",
            "epg" => ChannelSelect + VisibleCategory + OrderJoin + "WHERE hc.ext_id IS NULL AND " + HasGuide + " " + slots + notAdult + "ORDER BY s.sort, s.id, " + GroupRank + ", ch.sort",
            _ => ChannelSelect + "WHERE ch.category_id = $cat " + slots + notAdult + "ORDER BY ch.sort",
        };
        // A synthetic name fails to parse and binds 0; that parameter is only used by the
        // numeric-group query.
        long.TryParse(group, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var catId);
        // Sequential mode replaces the playlist's numbers with positions across the whole visible
        // list; otherwise the num column is used.
        var seq = _settings.Current.ChannelNumbers == "sequential" ? Sequential(c) : null;
        return Sql.Query(c, sql, r =>
        {
            var id = r.GetInt64(0);
            // A channel missing from the ranking, such as a favourite in a hidden group, keeps its
            // playlist number.
            int num = seq != null && seq.TryGetValue(id, out var s) ? s : Sql.I(r, 1);
            return new ChannelDto(id, num, r.GetString(2), Sql.S(r, 3), Sql.I(r, 4), Sql.B(r, 5), Sql.B(r, 6), Sql.LN(r, 7));
        }, ("$cat", catId));
    }

    /// One-based numbers in playlist order across every visible channel. Recomputed when the catalog
    /// changes, not per request, so browsing a list does not re-rank 20 000 rows.
    private Dictionary<long, int> Sequential(SqliteConnection c)
    {
        // A cached map is returned as the same instance until an event or a visibility change
        // clears it.
        if (_sequential is { } s) { return s; }
        // The ranking orders by GroupRank, so category_order has to be current before it is read.
        EnsureOrder(c);
        // Same joins, filters and order as the "all" list, so a channel's number equals its
        // position in All channels.
        var sql = $"SELECT ch.id FROM channels ch JOIN sources s ON s.id = ch.source_id AND {Shown} " +
                  "JOIN categories cat ON cat.id = ch.category_id " +
                  "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
                  OrderJoin +
                  "WHERE hc.ext_id IS NULL " + SlotFilter + NotAdult("ch.category_id") +
                  "ORDER BY s.sort, s.id, " + GroupRank + ", ch.sort";
        var ids = Sql.Query(c, sql, r => r.GetInt64(0));
        var dict = new Dictionary<long, int>(ids.Count);
        // Example: ids 42, 7, 19 in that order number 42 as 1, 7 as 2 and 19 as 3.
        for (var i = 0; i < ids.Count; i++) { dict[ids[i]] = i + 1; }
        _sequential = dict;
        return dict;
    }

    /// <summary>
    /// Static fields initialize in textual order, and ChannelSelect further down is built from
    /// this, so this field has to stay declared above ChannelSelect.
    /// </summary>
    private static readonly string Shown = Sql.Shown("s");

    /// The programmes of the given channels overlapping `from`..`to`, keyed by channel id.
    public Dictionary<string, List<ProgramDto>> Epg(long[] ids, long from, long to)
    {
        using var c = _db.Open();
        var result = new Dictionary<string, List<ProgramDto>>();
        // A programme qualifies when it starts between a day before from and to, and ends after
        // from. Example with from 1000000: starts from 913600 up to to, ending after 1000000. A
        // programme that began more than a day before from is left out even if still running.
        using var cmd = Sql.Cmd(c,
            "SELECT ch.id, p.start, p.stop, p.title, p.subtitle, p.descr, p.category, p.episode " +
            "FROM channels ch JOIN epg_channels e ON e.epg_key = ch.epg_key " +
            "JOIN programs p ON p.epg_channel = e.id " +
            "WHERE ch.id IN (SELECT value FROM json_each($ids)) " +
            "AND p.start >= $from0 AND p.start < $to AND p.stop > $from ORDER BY ch.id, p.start",
            ("$ids", IdsJson(ids)), ("$from0", from - 86400), ("$from", from), ("$to", to));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = Inv(r.GetInt64(0));
            // Rows arrive ordered by channel and start, so each channel's list is built in start
            // order. Channels with no rows are absent from the result.
            if (!result.TryGetValue(id, out var list)) { result[id] = list = []; }
            list.Add(new ProgramDto(r.GetInt64(1), r.GetInt64(2), r.GetString(3), Sql.S(r, 4), Sql.S(r, 5), Sql.S(r, 6), Sql.S(r, 7)));
        }
        return result;
    }

    /// Current and next programme per channel, for the badge under each name and the remaining bar over
    /// a playing channel. Channels no guide knows about are left out.
    public List<NowNextDto> NowNext(long[] ids, long at)
    {
        using var c = _db.Open();
        // The window runs from a day before at to twelve hours after it and keeps only programmes
        // still running or yet to start, ordered by start per channel.
        var rows = Sql.Query(c,
            "SELECT ch.id, p.start, p.stop, p.title, p.subtitle, p.descr, p.category, p.episode " +
            "FROM channels ch JOIN epg_channels e ON e.epg_key = ch.epg_key " +
            "JOIN programs p ON p.epg_channel = e.id " +
            "WHERE ch.id IN (SELECT value FROM json_each($ids)) " +
            "AND p.start >= $from0 AND p.start < $to AND p.stop > $at ORDER BY ch.id, p.start",
            r => (r.GetInt64(0), new ProgramDto(r.GetInt64(1), r.GetInt64(2), r.GetString(3), Sql.S(r, 4), Sql.S(r, 5), Sql.S(r, 6), Sql.S(r, 7))),
            ("$ids", IdsJson(ids)), ("$from0", at - 86400), ("$to", at + 43200), ("$at", at));

        var result = new List<NowNextDto>();
        // Grouping keeps the start order, so the first row of each channel is the earliest
        // programme not yet ended.
        foreach (var group in rows.GroupBy(row => row.Item1))
        {
            var programs = group.Select(x => x.Item2).ToList();
            // The earliest row is current when its S is at or before at. Example with at 1000:
            // rows 900 to 1100 and 1100 to 1200 give that first row as now and the second as next.
            // A lone row 1100 to 1200 gives no current and makes it next.
            var now = programs[0].S <= at ? programs[0] : null;
            var next = now == null ? programs[0] : programs.ElementAtOrDefault(1);
            // The next programme goes out without its description.
            result.Add(new NowNextDto(group.Key, now, next is null ? null : next with { D = null }));
        }
        return result;
    }

    /// The first programme starting at or after `after`, per channel. The change-channel overlay needs
    /// the next one even for a channel whose current programme has not ended.
    public Dictionary<string, ProgramDto> NextUp(long[] ids, long after)
    {
        using var c = _db.Open();
        var result = new Dictionary<string, ProgramDto>();
        // The subquery picks the earliest start at or after `after` per guide channel, and the
        // join keeps programmes with exactly that start. Channels with no later programme return
        // nothing.
        using var cmd = Sql.Cmd(c,
            "SELECT ch.id, p.start, p.stop, p.title, p.subtitle FROM channels ch " +
            "JOIN epg_channels e ON e.epg_key = ch.epg_key " +
            "JOIN programs p ON p.epg_channel = e.id AND p.start = (SELECT MIN(x.start) FROM programs x WHERE x.epg_channel = e.id AND x.start >= $after) " +
            "WHERE ch.id IN (SELECT value FROM json_each($ids))",
            ("$ids", IdsJson(ids)), ("$after", after));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Only start, stop, title and subtitle are read; if two programmes share the earliest
            // start, the last one read replaces the other.
            result[Inv(r.GetInt64(0))] = new ProgramDto(r.GetInt64(1), r.GetInt64(2), r.GetString(3), Sql.S(r, 4), null, null, null);
        }
        return result;
    }

    /// Channels, programmes, movies and series matching the typed text, all under the same visibility rules.
    public object Search(string q)
    {
        // Leading and trailing spaces are ignored, and text shorter than two characters returns
        // the same four empty lists without opening a connection.
        q = q.Trim();
        if (q.Length < 2) { return new { channels = Array.Empty<object>(), programmes = Array.Empty<object>(), movies = Array.Empty<object>(), series = Array.Empty<object>() }; }
        // The same escaped pattern serves every query below, all with a backslash ESCAPE clause.
        var like = Sql.LikePattern(q);
        var now = Now;
        using var c = _db.Open();
        var notAdult = NotAdult("ch.category_id");
        // Matches in visible groups of shown sources, shortest names first so the closest matches
        // lead, up to 40.
        var channels = Sql.Query(c, ChannelSelect + "JOIN categories cat ON cat.id = ch.category_id " +
            "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            "WHERE hc.ext_id IS NULL AND ch.name LIKE $q ESCAPE '\\' " + notAdult +
            "ORDER BY length(ch.name), ch.sort LIMIT 40", r => new ChannelDto(r.GetInt64(0), Sql.I(r, 1), r.GetString(2),
            Sql.S(r, 3), Sql.I(r, 4), Sql.B(r, 5), Sql.B(r, 6), Sql.LN(r, 7)), ("$q", like));

        // A programme match needs its channel to exist at all and the guide to know its name - plenty
        // of channels have neither and still show up under their own name above.
        // Prefix-first over the titles on their own, so the guide JOIN below only walks the rows that
        // will actually be shown rather than matching a common word the whole way down the table first.
        var guide = Sql.Scalar<long>(c, "SELECT EXISTS (SELECT 1 FROM epg_titles)") == 1
            ? "FROM (SELECT title FROM epg_titles WHERE title LIKE $q ESCAPE '\\' " +
              "ORDER BY title LIKE $prefix ESCAPE '\\' DESC, length(title) LIMIT 300) hit JOIN programs p ON p.title = hit.title "
            : "FROM programs p ";
        // Ordering puts programmes airing now first, then those not yet ended, then the nearest
        // start. Example with now 1000: 900 to 1100 comes first, then 1200 to 1300, and 800 to 950
        // last. Programmes that ended more than seven days ago are excluded, and the cap is 60.
        var programmes = Sql.Query(c,
            "SELECT ch.id, ch.name, ch.logo, ch.catchup_days, p.start, p.stop, p.title, p.subtitle " + guide +
            "JOIN epg_channels e ON e.id = p.epg_channel JOIN channels ch ON ch.epg_key = e.epg_key " +
            "JOIN sources s ON s.id = ch.source_id AND " + Shown + " " +
            "JOIN categories cat ON cat.id = ch.category_id " +
            "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            "WHERE hc.ext_id IS NULL AND p.title LIKE $q ESCAPE '\\' AND p.stop > $past " + notAdult +
            "ORDER BY (p.start <= $now AND p.stop > $now) DESC, p.stop < $now, abs(p.start - $now) LIMIT 60",
            r => new ProgramHitDto(r.GetInt64(0), r.GetString(1), Sql.S(r, 2), Sql.I(r, 3), r.GetInt64(4), r.GetInt64(5), r.GetString(6), Sql.S(r, 7)),
            ("$q", like), ("$prefix", like[1..]), ("$now", now), ("$past", now - 7 * 86400));

        // Poster queries run on this connection rather than opening their own.
        var where = "hc.ext_id IS NULL AND m.name LIKE $q ESCAPE '\\' " + NotAdult("m.category_id");
        // Both poster searches use the same name filter and shortest-name order, with offset 0 and
        // at most 40 each.
        var movies = Posters(c, "movies", "movie", where, "length(m.name)", 0, 40, ("$q", like)).Items;
        var series = Posters(c, "series", "series", where, "length(m.name)", 0, 40, ("$q", like)).Items;
        return new { channels, programmes, movies, series };
    }

    /// The same source filtering as the channel screen, because two filters that disagree about which
    /// categories a source contributes leave movies visible under a source that has been turned off.
    public List<GroupDto> VodGroups(string kind, bool includeHidden)
    {
        // Any kind other than "movie" reads the series table.
        var table = kind == "movie" ? "movies" : "series";
        using var c = _db.Open();
        EnsureOrder(c);
        // Source names go on groups only when more than one source is shown, as in LiveGroups.
        var multi = Sql.Scalar<long>(c, $"SELECT COUNT(*) FROM sources s WHERE {Shown}") > 1;
        // Counts titles per group and drops empty groups; adult groups are removed while the lock
        // is on, and the order follows source sort, then source id, then GroupRank.
        var groups = Sql.Query(c,
            "SELECT cat.id, cat.name, s.name, COUNT(m.id), hc.ext_id IS NOT NULL " +
            "FROM categories cat JOIN sources s ON s.id = cat.source_id AND " + Shown + " " +
            $"LEFT JOIN {table} m ON m.category_id = cat.id " +
            "LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            OrderJoin +
            "WHERE cat.kind = $k " + NotAdult("cat.id") +
            $"GROUP BY cat.id HAVING COUNT(m.id) > 0 ORDER BY s.sort, s.id, {GroupRank}",
            r => new GroupDto(Inv(r.GetInt64(0)), r.GetString(1), Sql.I(r, 3), Sql.B(r, 4), multi ? Sql.S(r, 2) : null), ("$k", kind));
        var notAdult = NotAdult("m.category_id");
        var shownSources = "JOIN sources s ON s.id = m.source_id AND " + Shown + " ";
        // A favourite counts only while its title still exists in a shown source.
        var favourites = Sql.Scalar<int>(c, "SELECT COUNT(*) FROM favorites f JOIN " + table + " m ON m.source_id = f.source_id AND m.ext_id = f.ext_id " + shownSources + "WHERE f.kind = $k " + notAdult, ("$k", kind));
        // A movie is in progress past 30 seconds and before 95 percent, or at any point when the
        // duration is unknown; with 3600 seconds that is positions from 31 up to below 3420. The
        // same test filters VodList and ContinueWatching. Series count once per source and parent,
        // so the same parent ext id in two sources counts twice.
        var recent = kind == "movie"
            ? Sql.Scalar<int>(c, "SELECT COUNT(*) FROM history h JOIN movies m ON m.source_id = h.source_id AND m.ext_id = h.ext_id " + shownSources +
                "WHERE h.kind = 'movie' AND h.position > 30 AND (h.duration <= 0 OR h.position < h.duration * 0.95) " + notAdult)
            : Sql.Scalar<int>(c, "SELECT COUNT(DISTINCT h.source_id || ':' || h.parent_ext_id) FROM history h JOIN series m ON m.source_id = h.source_id AND m.ext_id = h.parent_ext_id " + shownSources + "WHERE h.kind = 'episode' " + notAdult);

        // Unlike the live list, the in-progress entry comes first here, then favourites, then the
        // total of visible groups.
        var synthetic = new List<GroupDto>
        {
            new("recent", kind == "movie" ? "Continue watching" : "Recently watched", recent),
            new("fav", "Favorites", favourites),
        };
        synthetic.Add(new GroupDto("all", kind == "movie" ? "All movies" : "All series",
            groups.Where(g => !g.Hidden).Sum(g => g.Count)));
        synthetic.AddRange(includeHidden ? groups : groups.Where(g => !g.Hidden));
        return synthetic;
    }

    public PageDto<PosterDto> VodList(string kind, string group, string sort, int offset, int limit)
    {
        var table = kind == "movie" ? "movies" : "series";
        using var c = _db.Open();
        // Synthetic group names fail to parse and bind 0, which only the numeric-group filter
        // reads.
        long.TryParse(group, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cat);
        // Each filter uses an alias Posters provides: hc for hidden groups, f for favourites, and
        // h for movie history. The series "recent" filter checks episode history by parent id
        // within the same source.
        var filter = group switch
        {
            "all" => "hc.ext_id IS NULL",
            "fav" => "f.ext_id IS NOT NULL",
            "recent" when kind == "movie" =>
                "h.position > 30 AND (h.duration <= 0 OR h.position < h.duration * 0.95)",
            // A series in progress is one whose parent has an episode history row.
            "recent" => "m.ext_id IN (SELECT parent_ext_id FROM history WHERE kind = 'episode' AND source_id = m.source_id)",
            _ => "m.category_id = $cat",
        };
        // Explicit sorts push missing values last, since "IS NULL" sorts false before true.
        // Without one, the group decides: latest watched for recent, newest favourite, newest
        // added for all, and playlist order for a real group.
        var order = sort switch
        {
            "name" => "m.name COLLATE NOCASE",
            "rating" => "m.rating IS NULL, m.rating DESC",
            "added" => "m.added IS NULL, m.added DESC",
            "year" => "m.year IS NULL, m.year DESC, m.name COLLATE NOCASE",
            _ => group switch
            {
                "recent" => kind == "movie" ? "h.watched_at DESC" : "(SELECT MAX(watched_at) FROM history WHERE kind = 'episode' AND source_id = m.source_id AND parent_ext_id = m.ext_id) DESC",
                "fav" => "f.added_at DESC",
                "all" => "m.added IS NULL, m.added DESC",
                _ => "m.sort",
            },
        };
        // The adult filter is appended to every group's filter, the synthetic ones included.
        return Posters(c, table, kind, filter + " " + NotAdult("m.category_id"), order, offset, limit, ("$cat", cat));
    }

    /// <summary>
    /// Runs one paged poster query. Movies left-join their own history row; series join a single
    /// row of NULLs instead, so both read the same columns. The where and order texts are spliced
    /// into the SQL, so callers pass only fixed fragments and bind values through ps.
    /// </summary>
    private static PageDto<PosterDto> Posters(SqliteConnection c, string table, string kind, string where, string order, int offset, int limit, params (string, object)[] ps)
    {
        // Movies join their history; series have none. The placeholder columns keep one reader for both.
        var history = kind == "movie"
            ? "LEFT JOIN history h ON h.kind = 'movie' AND h.source_id = m.source_id AND h.ext_id = m.ext_id "
            : "LEFT JOIN (SELECT NULL AS position, NULL AS duration, NULL AS watched_at) h ON 1 = 1 ";
        // COUNT(*) OVER () is evaluated before LIMIT and OFFSET, so every row carries the total
        // number of matches. An empty page leaves total at 0.
        var sql = $"SELECT m.id, m.name, m.poster, m.rating, m.year, f.ext_id IS NOT NULL, h.position, h.duration, " +
            $"COUNT(*) OVER (), m.added " +
            $"FROM {table} m JOIN sources s ON s.id = m.source_id AND {Shown} " +
            $"JOIN categories cat ON cat.id = m.category_id " +
            $"LEFT JOIN hidden_categories hc ON hc.source_id = cat.source_id AND hc.kind = cat.kind AND hc.ext_id = cat.ext_id " +
            $"LEFT JOIN favorites f ON f.kind = $kind AND f.source_id = m.source_id AND f.ext_id = m.ext_id " +
            history + $"WHERE {where} ORDER BY {order} LIMIT $limit OFFSET $offset";
        // Limit is held between 1 and 5000 and offset at 0 or more; a limit of 0 becomes 1 and an
        // offset of -5 becomes 0.
        var all = ps.Concat([("$kind", kind), ("$limit", Math.Clamp(limit, 1, 5000)), ("$offset", Math.Max(0, offset))]).ToArray();
        var total = 0;
        var items = Sql.Query(c, sql, r =>
        {
            total = Sql.I(r, 8);
            var position = Sql.D(r, 6);
            var duration = Sql.D(r, 7);
            // Progress is position over duration held between 0 and 1, and 0 without a known
            // duration; 1800 of 3600 gives 0.5.
            return new PosterDto(r.GetInt64(0), r.GetString(1), Sql.S(r, 2), Sql.DN(r, 3), Sql.LN(r, 4) is { } y ? (int)y : (int?)null,
                Sql.B(r, 5), duration > 0 ? Math.Clamp(position / duration, 0, 1) : 0, Sql.LN(r, 9));
        }, all);
        return new PageDto<PosterDto>(total, items);
    }

    /// <summary>
    /// Column order is fixed: id, num, name, logo, catchup days, favourite flag, guide flag,
    /// category id; every reader of these queries indexes on it. Only live favourites are joined,
    /// and callers add joins after the last line.
    /// </summary>
    private static readonly string ChannelSelect =
        "SELECT ch.id, ch.num, ch.name, ch.logo, ch.catchup_days, f.ext_id IS NOT NULL, " +
        HasGuide + ", " +
        "ch.category_id " +
        "FROM channels ch JOIN sources s ON s.id = ch.source_id AND " + Shown + " " +
        "LEFT JOIN favorites f ON f.kind = 'live' AND f.source_id = ch.source_id AND f.ext_id = ch.ext_id ";

    /// Detail from the provider, which already has it - most Xtream servers answer `get_vod_info` with
    /// the plot, cast, crew, trailer and runtime.
    public async Task<object?> MovieDetailsAsync(long id, CancellationToken ct)
    {
        (long SourceId, string ExtId, string Name, string? Poster, double? Rating, int? Year, string? Container, string? Category, long? CategoryId) row;
        // The row is read and the connection closed before any network wait.
        using (var c = _db.Open())
        {
            var rows = Sql.Query(c, "SELECT m.source_id, m.ext_id, m.name, m.poster, m.rating, m.year, m.container, cat.name, m.category_id " +
                "FROM movies m LEFT JOIN categories cat ON cat.id = m.category_id WHERE m.id = $id",
                r => (
                    SourceId: r.GetInt64(0),
                    ExtId: r.GetString(1),
                    Name: r.GetString(2),
                    Poster: Sql.S(r, 3),
                    Rating: Sql.DN(r, 4),
                    Year: Sql.LN(r, 5) is { } y ? (int)y : (int?)null,
                    Container: Sql.S(r, 6),
                    Category: Sql.S(r, 7),
                    CategoryId: Sql.LN(r, 8)
                ), ("$id", id));
            // An unknown id returns null rather than an empty detail.
            if (rows.Count == 0) { return null; }
            row = rows[0];
        }

        // Resume data and the favourite flag do not need the network, so they are here even when the
        // provider errors.
        var (position, duration) = GetResume("movie", row.SourceId, row.ExtId) ?? (0, 0);
        var fav = IsFavorite("movie", row.SourceId, row.ExtId);

        // None of the provider calls can fail the screen - the title, poster and category are already
        // here, so a slow or dead provider only loses the enrichment around them.
        JsonElement? doc = null;
        // Xtream items come from the cache or the provider, refreshed after seven days. Stalker
        // items use only what is stored, with no network call, and other kinds get no provider
        // data.
        var src = _sources.Get(row.SourceId);
        if (src?.Kind == "xtream")
        {
            doc = await CachedInfoAsync("movie", src, row.ExtId, TimeSpan.FromDays(7),
                () => _sources.Client(src).GetDocumentAsync("get_vod_info", "vod_id=" + Uri.EscapeDataString(row.ExtId), ct), ct);
        }
        else if (src?.Kind == "stalker")
        {
            doc = StoredInfo("movie", src.Id, row.ExtId);
        }
        var info = doc is { } d ? d.Prop("info") : null;
        // Stored values win where they exist: poster and rating come from the row, falling back to
        // the provider's fields. Text fields try one provider key, then an alternative, and stay
        // null when both are empty.
        return new
        {
            Id = id,
            row.Name,
            Poster = row.Poster ?? (info is { } p ? (Json.NonEmpty(p, "movie_image") ?? Json.NonEmpty(p, "cover_big")) : null),
            Backdrop = info is { } b1 ? b1.FirstString("backdrop_path") : null,
            Plot = (info is { } p1 ? Json.NonEmpty(p1, "plot") : null) ?? (info is { } p2d ? Json.NonEmpty(p2d, "description") : null),
            Cast = (info is { } p1c ? Json.NonEmpty(p1c, "cast") : null) ?? (info is { } p2c ? Json.NonEmpty(p2c, "actors") : null),
            Director = info is { } d1 ? Json.NonEmpty(d1, "director") : null,
            Genre = info is { } d2 ? Json.NonEmpty(d2, "genre") : null,
            ReleaseDate = (info is { } p3 ? Json.NonEmpty(p3, "releasedate") : null) ?? (info is { } p4 ? Json.NonEmpty(p4, "release_date") : null),
            Year = row.Year,
            Rating = row.Rating ?? (info is { } i1 ? Json.Dbl(i1, "rating") : null),
            DurationSecs = info is { } i2 ? Json.Long(i2, "duration_secs") : null,
            YoutubeTrailer = info is { } i3 ? Json.NonEmpty(i3, "youtube_trailer") : null,
            row.Category,
            row.CategoryId,
            Fav = fav,
            Position = position,
            Duration = duration,
        };
    }

    /// Episodes sit in `info.episodes` either keyed by season number or as one flat array, depending on
    /// the panel; nested arrays inside the flat form are flattened too.
    internal static System.Collections.Generic.IEnumerable<JsonElement> EnumerateEpisodes(JsonElement? doc)
    {
        // A missing document or episodes member yields nothing.
        if (doc?.Prop("episodes") is not { } root) { yield break; }
        // Keyed form: each member whose value is an array contributes its items in member order,
        // and other members are skipped. Example {"1":[a,b],"2":[c]} yields a, b, c.
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var bucket in root.EnumerateObject())
            {
                if (bucket.Value.ValueKind != JsonValueKind.Array) { continue; }
                foreach (var ep in bucket.Value.EnumerateArray()) { yield return ep; }
            }
            yield break;
        }
        // Flat form: nested arrays are flattened one level and objects pass through, so [[a,b],c]
        // yields a, b, c; numbers and strings are skipped.
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.Array) { foreach (var ep in el.EnumerateArray()) { yield return ep; } continue; }
                if (el.ValueKind == JsonValueKind.Object) { yield return el; }
            }
        }
    }

    /// The provider's own `get_series_info`, with the synopsis, the per-episode runtimes and the cast.
    public Task<JsonElement?> SeriesInfoAsync(SourceRecord src, string seriesExtId, CancellationToken ct) =>
        CachedInfoAsync("series", src, seriesExtId, TimeSpan.FromHours(6),
            () => _sources.Client(src).GetDocumentAsync("get_series_info", "series_id=" + Uri.EscapeDataString(seriesExtId), ct), ct);

    /// The same document for a portal, derived from the stored listing of the series.
    public Task<JsonElement?> StalkerSeriesInfoAsync(SourceRecord src, string seriesExtId, CancellationToken ct) =>
        CachedInfoAsync("series", src, seriesExtId, TimeSpan.FromHours(6),
            () => _sources.Stalker(src).SeriesDocumentAsync(seriesExtId, StoredInfo("series", src.Id, seriesExtId) is { } d ? d.Prop("info") : null, ct), ct);

    /// Whatever is stored for an item, however old; `null` when nothing usable is there.
    private JsonElement? StoredInfo(string kind, long sourceId, string extId)
    {
        string? json;
        // Stored documents are returned regardless of age.
        using (var c = _db.Open())
        {
            json = Sql.Query(c, "SELECT json FROM info_cache WHERE kind = $k AND source_id = $s AND ext_id = $e",
                r => r.GetString(0), ("$k", kind), ("$s", sourceId), ("$e", extId)).FirstOrDefault();
        }
        if (json is null) { return null; }
        // A malformed stored document is treated as absent.
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch (JsonException) { return null; }
    }

    /// Cached responses that are young enough are used as they are; otherwise the provider is asked and
    /// the answer stored. A failed fetch falls back to whatever is cached, or `null`.
    private async Task<JsonElement?> CachedInfoAsync(string kind, SourceRecord src, string extId, TimeSpan maxAge, Func<Task<JsonDocument>> fetch, CancellationToken ct)
    {
        string? cached;
        long fetchedAt;
        // With no row, FirstOrDefault gives a null document and time 0, which later means there is
        // nothing to fall back on.
        using (var c = _db.Open())
        {
            (cached, fetchedAt) = Sql.Query(c, "SELECT json, fetched_at FROM info_cache WHERE kind = $k AND source_id = $s AND ext_id = $e",
                r => (r.GetString(0), r.GetInt64(1)), ("$k", kind), ("$s", src.Id), ("$e", extId)).FirstOrDefault();
        }
        // Fresh means younger than maxAge in seconds; with six hours (21600), a copy fetched at
        // 1000 is still used at 22000.
        if (cached != null && Now - fetchedAt < maxAge.TotalSeconds)
        {
            return JsonSerializer.Deserialize<JsonElement>(cached);
        }
        try
        {
            // The fetch delegate runs only here, after the cache check, so a fresh cache costs no
            // provider call.
            using var doc = await fetch();
            var json = doc.RootElement.GetRawText();
            using (var c = _db.Open())
            {
                // Upsert on kind, source and ext id, so a refetch replaces the document and its
                // time in place.
                Sql.Exec(c,
                    "INSERT INTO info_cache (kind, source_id, ext_id, fetched_at, json) VALUES ($k, $s, $e, $t, $j) " +
                    "ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET fetched_at = excluded.fetched_at, json = excluded.json",
                    ("$k", kind), ("$s", src.Id), ("$e", extId), ("$t", Now), ("$j", json));
            }
            // Cloned because the fetched document is disposed when this method returns.
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is SourceException or HttpRequestException or TaskCanceledException)
        {
            Log.Warn($"{kind} info for {extId} failed: {e.Message}");
            // Only provider, HTTP and cancellation errors fall back to the stale copy or null;
            // other exceptions reach the caller.
            return cached != null ? JsonSerializer.Deserialize<JsonElement>(cached) : (JsonElement?)null;
        }
    }

    public async Task<object?> SeriesDetailsAsync(long id, CancellationToken ct)
    {
        // The parent's own artwork and plot for when the provider's summaries are thin.
        (long SourceId, string ExtId, string Name, string? Poster, double? Rating, int? Year, string? Plot, string? Genre, string? Category, long? CategoryId) row;
        // The connection is closed before any provider call.
        using (var c = _db.Open())
        {
            var rows = Sql.Query(c, "SELECT m.source_id, m.ext_id, m.name, m.poster, m.rating, m.year, m.plot, m.genre, cat.name, m.category_id " +
                "FROM series m LEFT JOIN categories cat ON cat.id = m.category_id WHERE m.id = $id",
                r => (SourceId: r.GetInt64(0), ExtId: r.GetString(1), Name: r.GetString(2), Poster: Sql.S(r, 3),
                    Rating: Sql.DN(r, 4), Year: Sql.LN(r, 5) is { } y ? (int)y : (int?)null, Plot: Sql.S(r, 6), Genre: Sql.S(r, 7),
                    Category: Sql.S(r, 8), CategoryId: Sql.LN(r, 9)), ("$id", id));
            if (rows.Count == 0) { return null; }
            row = rows[0];
        }

        var src = _sources.Get(row.SourceId);
        // Progress per episode ext id for this series; history is unique per kind, source and ext
        // id, so the keys cannot clash.
        var watched = WatchedEpisodes(row.SourceId, row.ExtId);
        // Sorted by season number, so the output lists seasons in ascending order whatever order
        // the episodes arrive in.
        var seasons = new SortedDictionary<int, List<object>>();
        var seasonMeta = new Dictionary<int, (string? Name, string? Cover)>();
        JsonElement? doc = null;
        // Both provider kinds give a document of the same shape; every other source reads the
        // episodes table.
        var hasProviderInfo = src?.Kind is "xtream" or "stalker";
        if (hasProviderInfo)
        {
            // Stalker has no get_series_info - the panel's own derivation supplies the same JSON shape,
            // which is what lets the one loop below serve both.
            doc = src!.Kind == "stalker" ? await StalkerSeriesInfoAsync(src, row.ExtId, ct) : await SeriesInfoAsync(src, row.ExtId, ct);
            // Season names and covers are optional; seasons without metadata get a generated name
            // below.
            if (doc?.Prop("seasons") is { } ss && ss.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in ss.EnumerateArray())
                {
                    if (Json.Long(s, "season_number") is { } sn)
                    {
                        seasonMeta[(int)sn] = (Json.NonEmpty(s, "name"), Json.NonEmpty(s, "cover_big") ?? Json.NonEmpty(s, "cover"));
                    }
                }
            }
            foreach (var ep in EnumerateEpisodes(doc))
            {
                // Episodes without an id are skipped, since progress and playback are keyed on it.
                var extId = Json.Str(ep, "id");
                if (extId is null) { continue; }
                // A missing season puts the episode in season 1.
                var sNum = (int)(Json.Long(ep, "season") ?? 1);
                var einfo = ep.Prop("info");
                var (pos, dur, last) = watched.TryGetValue(extId, out var w) ? w : (0.0, 0.0, 0L);
                if (!seasons.TryGetValue(sNum, out var eps)) { seasons[sNum] = eps = []; }
                // Without an episode number, the episode takes its one-based place so far in its
                // season, and the generated title uses the same count; the third episode seen in a
                // season becomes 3 and "Episode 3".
                eps.Add(new
                {
                    id = extId,
                    n = Json.Long(ep, "episode_num") ?? eps.Count + 1,
                    title = Json.NonEmpty(ep, "title") ?? $"Episode {eps.Count + 1}",
                    plot = einfo is { } e1 ? Json.NonEmpty(e1, "plot") : null,
                    image = einfo is { } e2 ? (Json.NonEmpty(e2, "movie_image") ?? Json.NonEmpty(e2, "cover_big")) : null,
                    runtime = einfo is { } e3 ? Json.Long(e3, "duration_secs") : null,
                    air = einfo is { } e4 ? (Json.NonEmpty(e4, "releasedate") ?? Json.NonEmpty(e4, "air_date")) : null,
                    position = pos,
                    duration = dur,
                    watchedAt = last,
                });
            }
        }
        else
        {
            using var c = _db.Open();
            // Stored episodes arrive sorted by season, episode and sort, and their number and
            // title come straight from the row.
            using var cmd = Sql.Cmd(c, "SELECT ext_id, season, episode, title FROM episodes WHERE series_id = $id ORDER BY season, episode, sort", ("$id", id));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var eid = r.GetString(0);
                var sn = Sql.I(r, 1);
                var (pos, dur, last) = watched.TryGetValue(eid, out var w) ? w : (0.0, 0.0, 0L);
                if (!seasons.TryGetValue(sn, out var eps)) { seasons[sn] = eps = []; }
                eps.Add(new { id = eid, n = Sql.I(r, 2), title = Sql.S(r, 3) ?? $"Episode {Sql.I(r, 2)}", position = pos, duration = dur, watchedAt = last });
            }
        }
        // Resumes at the episode watched most recently; null when nothing in the series has been
        // watched.
        var resumeExt = watched.OrderByDescending(kv => kv.Value.Item3).Select(kv => kv.Key).FirstOrDefault();
        var info = doc?.Prop("info");
        // Provider fields are used only for provider sources, and the stored plot and genre fill
        // in when the provider leaves them empty.
        return new
        {
            Id = id,
            row.Name,
            Poster = row.Poster ?? (info is { } i2 && hasProviderInfo ? Json.NonEmpty(i2, "cover") : null),
            Backdrop = info is { } bk && hasProviderInfo ? bk.FirstString("backdrop_path") : null,
            Plot = (info is { } pl && hasProviderInfo ? Json.NonEmpty(pl, "plot") : null) ?? row.Plot,
            Cast = info is { } ca && hasProviderInfo ? Json.NonEmpty(ca, "cast") : null,
            Director = info is { } di && hasProviderInfo ? Json.NonEmpty(di, "director") : null,
            Genre = (info is { } ge && hasProviderInfo ? Json.NonEmpty(ge, "genre") : null) ?? row.Genre,
            ReleaseDate = info is { } rd && hasProviderInfo ? (Json.NonEmpty(rd, "releaseDate") ?? Json.NonEmpty(rd, "release_date")) : null,
            row.Year,
            Rating = row.Rating,
            YoutubeTrailer = info is { } yt && hasProviderInfo ? Json.NonEmpty(yt, "youtube_trailer") : null,
            row.Category,
            row.CategoryId,
            Fav = IsFavorite("series", row.SourceId, row.ExtId),
            ResumeExtId = resumeExt,
            Seasons = seasons.Select(kv => new { n = kv.Key,
                name = seasonMeta.TryGetValue(kv.Key, out var m) && m.Name is { } nm ? nm : $"Season {kv.Key}",
                cover = seasonMeta.TryGetValue(kv.Key, out var m2) ? m2.Cover : null,
                episodes = kv.Value }).ToList(),
        };
    }

    /// <summary>
    /// Fixed table names for the kinds; anything else throws, so callers that splice the result
    /// into SQL only ever get one of these three.
    /// </summary>
    private static string TableFor(string kind) => kind switch
    {
        "live" => "channels",
        "movie" => "movies",
        "series" => "series",
        _ => throw new ArgumentException("Unknown kind " + kind),
    };

    /// The source and provider id of one catalog row.
    public (long SourceId, string ExtId)? Key(string kind, long id)
    {
        using var c = _db.Open();
        // The cast to a nullable tuple makes a missing row come back as null rather than a default
        // tuple.
        return Sql.Query(c, "SELECT source_id, ext_id FROM " + TableFor(kind) + " WHERE id = $id",
            r => (r.GetInt64(0), r.GetString(1)), ("$id", id)).Cast<(long, string)?>().FirstOrDefault();
    }

    public bool SetFavorite(string kind, long id, bool on)
    {
        // False only when the row does not exist; turning a favourite off that was never on still
        // returns true.
        if (Key(kind, id) is not { } key) { return false; }
        using var c = _db.Open();
        if (on)
        {
            // New favourites go to the end of their kind: with a highest sort of 4 the next gets
            // 5, and the first gets 1. Adding again is ignored, keeping the original sort and
            // time.
            Sql.Exec(c,
                "INSERT OR IGNORE INTO favorites (kind, source_id, ext_id, sort, added_at) " +
                "VALUES ($k, $s, $e, (SELECT COALESCE(MAX(sort), 0) + 1 FROM favorites WHERE kind = $k), $now)",
                ("$k", kind), ("$s", key.SourceId), ("$e", key.ExtId), ("$now", Now));
        }
        else
        {
            Sql.Exec(c, "DELETE FROM favorites WHERE kind = $k AND source_id = $s AND ext_id = $e",
                ("$k", kind), ("$s", key.SourceId), ("$e", key.ExtId));
        }
        return true;
    }

    private bool IsFavorite(string kind, long sourceId, string extId)
    {
        using var c = _db.Open();
        return Sql.Scalar<long>(c, "SELECT COUNT(*) FROM favorites WHERE kind = $k AND source_id = $s AND ext_id = $e",
            ("$k", kind), ("$s", sourceId), ("$e", extId)) > 0;
    }

    /// Upcoming reminders; those that ended more than a day ago are dropped first.
    public List<ReminderDto> Reminders()
    {
        using var c = _db.Open();
        // Reminders that ended more than a day ago are deleted on every read, not just hidden.
        Sql.Exec(c, "DELETE FROM reminders WHERE stop <= $old", ("$old", Now - 86400));
        // Reminders whose channel no longer exists are left out by the join, along with locked
        // adult channels, and the rest are sorted by start.
        return Sql.Query(c,
            "SELECT ch.id, r.start, r.stop, r.title, ch.name, ch.logo FROM reminders r " +
            "JOIN channels ch ON ch.source_id = r.source_id AND ch.ext_id = r.channel_ext " +
            "WHERE r.stop > $now " + NotAdult("ch.category_id") + "ORDER BY r.start",
            r => new ReminderDto(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3), r.GetString(4), Sql.S(r, 5)),
            ("$now", Now));
    }

    public List<ReminderDto> SetReminder(long channelId, long start, long stop, string? title, bool on)
    {
        using (var c = _db.Open())
        {
            if (on)
            {
                // The insert copies the source and ext id from the channel row, so an unknown
                // channel id inserts nothing. The stop is raised to at least the start, and a null
                // title is stored as empty.
                Sql.Exec(c,
                    "INSERT INTO reminders (source_id, channel_ext, start, stop, title, created_at) " +
                    "SELECT source_id, ext_id, $s, $e, $t, $now FROM channels WHERE id = $id " +
                    "ON CONFLICT(source_id, channel_ext, start) DO UPDATE SET stop = excluded.stop, title = excluded.title",
                    ("$id", channelId), ("$s", start), ("$e", Math.Max(stop, start)), ("$t", title ?? ""), ("$now", Now));
            }
            else
            {
                // Removes the reminder starting at that time on that channel, matched through the
                // channel's source and ext id.
                Sql.Exec(c,
                    "DELETE FROM reminders WHERE start = $s AND EXISTS (SELECT 1 FROM channels ch WHERE ch.id = $id " +
                    "AND ch.source_id = reminders.source_id AND ch.ext_id = reminders.channel_ext)",
                    ("$id", channelId), ("$s", start));
            }
        }
        // Returns the refreshed list, which also runs the purge.
        return Reminders();
    }

    /// Progress per episode of one series, keyed by episode id.
    private Dictionary<string, (double Position, double Duration, long WatchedAt)> WatchedEpisodes(long sourceId, string seriesExtId)
    {
        using var c = _db.Open();
        return Sql.Query(c,
            "SELECT ext_id, position, duration, watched_at FROM history WHERE kind = 'episode' AND source_id = $s AND parent_ext_id = $p",
            r => (r.GetString(0), Sql.D(r, 1), Sql.D(r, 2), r.GetInt64(3)),
            ("$s", sourceId), ("$p", seriesExtId)).ToDictionary(t => t.Item1, t => (t.Item2, t.Item3, t.Item4));
    }

    public List<ContinueDto> ContinueWatching(int limit)
    {
        using var c = _db.Open();
        // Same in-progress test as the movie counts, newest first, with a history image preferred
        // over the poster.
        var movies = Sql.Query(c,
            "SELECT m.id, m.name, COALESCE(h.image, m.poster), h.position, h.duration, h.watched_at " +
            "FROM history h JOIN movies m ON m.source_id = h.source_id AND m.ext_id = h.ext_id " +
            "JOIN sources src ON src.id = m.source_id AND " + Sql.Shown("src") + " " +
            "WHERE h.kind = 'movie' AND h.position > 30 AND (h.duration <= 0 OR h.position < h.duration * 0.95) " + NotAdult("m.category_id") +
            "ORDER BY h.watched_at DESC LIMIT $n", r => new ContinueDto("movie", r.GetInt64(0), null, r.GetString(1), null,
                Sql.S(r, 2), Sql.D(r, 3), Sql.D(r, 4), r.GetInt64(5)), ("$n", limit));

        // Series, one place: a series' last-touched *episode* picks what to show for it - its name comes
        // from `series` by ext_id, so a series the playlist has since removed is simply skipped.
        var series = Sql.Query(c,
            "SELECT s.id, h.ext_id, s.name, h.title, COALESCE(s.poster, h.image), h.position, h.duration, h.watched_at " +
            "FROM history h JOIN series s ON s.source_id = h.source_id AND s.ext_id = h.parent_ext_id " +
            "JOIN sources src ON src.id = s.source_id AND " + Sql.Shown("src") + " " +
            "WHERE h.kind = 'episode' AND h.watched_at = (SELECT MAX(x.watched_at) FROM history x " +
            "WHERE x.kind = 'episode' AND x.source_id = h.source_id AND x.parent_ext_id = h.parent_ext_id) " + NotAdult("s.category_id") +
            "ORDER BY h.watched_at DESC LIMIT $n",
            r => (Series: r.GetInt64(0), Episode: r.GetString(1), Name: r.GetString(2), Ep: Sql.S(r, 3), Image: Sql.S(r, 4),
                Position: Sql.D(r, 5), Duration: Sql.D(r, 6), WatchedAt: r.GetInt64(7)), ("$n", limit));
        // Finished series are offered for their next episode only when watched within the last 30
        // days.
        var cutoff = Now - 30 * 86400;
        var items = new List<ContinueDto>();
        foreach (var s in series)
        {
            // Finished means at least 92 percent of a known duration; with 2400 seconds, a
            // position of 2208 or more.
            var finished = s.Duration > 0 && s.Position >= s.Duration * 0.92;
            // A finished episode becomes a "Next episode" entry with no progress; an unfinished
            // one past 30 seconds resumes where it stopped, and anything else is dropped.
            if (finished && s.WatchedAt >= cutoff)
            {
                items.Add(new ContinueDto("series", s.Series, s.Episode, s.Name, "Next episode", s.Image, 0, 0, s.WatchedAt));
            }
            else if (!finished && s.Position > 30)
            {
                items.Add(new ContinueDto("episode", s.Series, s.Episode, s.Name, s.Ep, s.Image, s.Position, s.Duration, s.WatchedAt));
            }
        }
        // Each query is capped at limit, so up to twice that are merged, sorted by last watched,
        // and cut back to limit.
        return movies.Concat(items).OrderByDescending(x => x.WatchedAt).Take(limit).ToList();
    }

    /// <summary>
    /// The delay map is loaded once and then held in memory; AudioDelay, SetAudioDelay and the
    /// per-playlist methods all read and change it under _delayGate.
    /// </summary>
    private Dictionary<string, double>? _delays;
    private readonly object _delayGate = new();
    private readonly object _orderGate = new();
    private Dictionary<string, double> Delays()
    {
        // Every later call returns the same instance, so changes to it are seen by every caller.
        if (_delays is not null) { return _delays; }
        string? raw;
        using (var c = _db.Open()) { raw = Sql.Scalar<string>(c, "SELECT value FROM settings WHERE key = 'audioDelays'"); }
        try
        {
            // A missing value, an empty value and malformed JSON all start an empty map.
            _delays = !string.IsNullOrEmpty(raw) ? JsonSerializer.Deserialize<Dictionary<string, double>>(raw) ?? [] : [];
        }
        catch (JsonException) { _delays = []; }
        return _delays;
    }

    public double AudioDelay(string key)
    {
        lock (_delayGate) { return Delays().GetValueOrDefault(key); }
    }

    /// The whole map as JSON after the change, for the caller to store.
    public string SetAudioDelay(string key, double seconds)
    {
        lock (_delayGate)
        {
            var d = Delays();
            // Offsets smaller than half a millisecond either way remove the entry, so 0.0003
            // clears it. The map changes here, and the returned JSON still has to go through
            // StoreAudioDelays to be saved.
            if (Math.Abs(seconds) < 0.0005) { d.Remove(key); } else { d[key] = seconds; }
            return JsonSerializer.Serialize(d);
        }
    }

    /// Writes the serialized delay map to the settings table.
    public void StoreAudioDelays(string json)
    {
        using var c = _db.Open();
        Sql.Exec(c, "INSERT INTO settings (key, value) VALUES ('audioDelays', $v) " +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", json));
    }

    /// The audio timing offsets for one playlist, keyed by the stored key without the playlist part.
    public Dictionary<string, double> AudioDelaysOf(long sourceId)
    {
        var sid = Inv(sourceId);
        lock (_delayGate)
        {
            // Keys split into at most three parts at colons, and only those whose middle part is
            // this source id are kept, without that part. Example for source 12: "ch:12:abc"
            // becomes "ch:abc", and "a:12:b:c" becomes "a:b:c".
            return Delays()
                .Select(kv => (kv.Key.Split(':', 3), kv.Value))
                .Where(x => x.Item1.Length == 3 && x.Item1[1] == sid)
                .ToDictionary(x => x.Item1[0] + ":" + x.Item1[2], x => x.Item2);
        }
    }

    /// Replaces one playlist's offsets wholesale, leaving every other playlist's alone.
    public void SetAudioDelaysOf(long sourceId, IReadOnlyDictionary<string, double> delays)
    {
        // Replacement works in two steps: every key of this source is removed, then each incoming
        // key is written back with the source id inserted.
        var sid = Inv(sourceId);
        string json;
        lock (_delayGate)
        {
            var d = Delays();
            // Matched on the split key rather than by prefix, which would also sweep up any other
            // playlist whose id merely begins with the same digits.
            foreach (var k in d.Keys.Where(k => k.Split(':', 3) is var p && p.Length == 3 && p[1] == sid).ToList())
            {
                d.Remove(k);
            }
            // Split at the first colon: "ch:abc" for source 12 becomes "ch:12:abc". Keys with no
            // colon or one at either end are skipped, as are offsets below half a millisecond.
            foreach (var (key, seconds) in delays)
            {
                var i = key.IndexOf(':');
                if (i > 0 && i < key.Length - 1 && Math.Abs(seconds) >= 0.0005)
                {
                    d[key[..i] + ":" + sid + ":" + key[(i + 1)..]] = seconds;
                }
            }
            // Serialized inside the lock so the JSON matches the map as just changed; the write to
            // the database happens after the lock is released.
            json = JsonSerializer.Serialize(d);
        }
        StoreAudioDelays(json);
    }

    /// Everything needed to play one channel.
    public ChannelRow? Channel(long id)
    {
        using var c = _db.Open();
        // Returns null when the channel does not exist.
        return Sql.Query(c,
            "SELECT id, source_id, ext_id, name, logo, url, catchup, catchup_days, catchup_source, headers, num FROM channels WHERE id = $id",
            r => new ChannelRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), Sql.S(r, 4), Sql.S(r, 5),
                Sql.S(r, 6), Sql.I(r, 7), Sql.S(r, 8), Sql.S(r, 9), Sql.I(r, 10)), ("$id", id)).FirstOrDefault();
    }

    public ProgramDto? ProgramAt(long channelId, long at)
    {
        using var c = _db.Open();
        // The programme running at that moment, searched among those starting at most a day
        // earlier; when programmes overlap, the one that started latest wins.
        return Sql.Query(c,
            "SELECT p.start, p.stop, p.title, p.subtitle FROM channels ch JOIN epg_channels e ON e.epg_key = ch.epg_key " +
            "JOIN programs p ON p.epg_channel = e.id WHERE ch.id = $id AND p.start >= $from0 AND p.start <= $at AND p.stop > $at ORDER BY p.start DESC LIMIT 1",
            r => new ProgramDto(r.GetInt64(0), r.GetInt64(1), r.GetString(2), Sql.S(r, 3)),
            ("$id", channelId), ("$from0", at - 86400), ("$at", at)).FirstOrDefault();
    }

    /// <summary>
    /// The positions match the column order of the query in Channel.
    /// </summary>
    internal sealed record ChannelRow(long Id, long SourceId, string ExtId, string Name, string? Logo, string? Url, string? Catchup, int CatchupDays, string? CatchupSource, string? Headers, int Num);

    internal sealed record VodRow(long Id, long SourceId, string ExtId, string Name, string? Poster, string? Container, string? Url);

    /// A movie needs the container and id to build its stream URL; everything else stays in SQL.
    public VodRow? Movie(long id)
    {
        using var c = _db.Open();
        return Sql.Query(c, "SELECT id, source_id, ext_id, name, poster, container, url FROM movies WHERE id = $id",
            r => new VodRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), Sql.S(r, 4), Sql.S(r, 5), Sql.S(r, 6)), ("$id", id)).FirstOrDefault();
    }

    /// A series has no container or URL of its own.
    public VodRow? Series(long id)
    {
        using var c = _db.Open();
        // The two NULL columns keep the row shape shared with movies.
        return Sql.Query(c, "SELECT id, source_id, ext_id, name, poster, NULL, NULL FROM series WHERE id = $id",
            r => new VodRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), Sql.S(r, 4), null, null), ("$id", id)).FirstOrDefault();
    }

    /// M3U episodes carry the URL on the row rather than composing it.
    public (string Url, string Title, int Season, int Episode)? M3uEpisode(long seriesId, string episodeExtId)
    {
        using var c = _db.Open();
        // Url and title are read as non-null; a row with neither would still come back, holding
        // nulls.
        return Sql.Query(c, "SELECT url, title, season, episode FROM episodes WHERE series_id = $s AND ext_id = $e",
            r => (Sql.S(r, 0)!, Sql.S(r, 1)!, Sql.I(r, 2), Sql.I(r, 3)), ("$s", seriesId), ("$e", episodeExtId))
            .Cast<(string, string, int, int)?>().FirstOrDefault();
    }

    public bool SetGroupHidden(long categoryId, bool hidden)
    {
        using var c = _db.Open();
        // An unknown group returns false without writing anything.
        var found = Sql.Query(c, "SELECT source_id, kind, ext_id, adult FROM categories WHERE id = $id",
            r => (r.GetInt64(0), r.GetString(1), r.GetString(2), Sql.B(r, 3)), ("$id", categoryId))
            .Cast<(long, string, string, bool)?>().FirstOrDefault();
        if (found is not { } cat) { return false; }
        // Hiding is always allowed - the lock is there so that an adult group cannot be shown again
        // while adult content is locked.
        if (!hidden && cat.Item4 && _settings.Current.AdultLocked) { throw new SourceException("Adult content is locked. Turn on Show adult content first."); }
        // Both directions are idempotent: hiding twice is ignored, and showing a group that is not
        // hidden deletes nothing.
        if (hidden)
        {
            Sql.Exec(c, "INSERT OR IGNORE INTO hidden_categories (source_id, kind, ext_id) VALUES ($s, $k, $e)",
                ("$s", cat.Item1), ("$k", cat.Item2), ("$e", cat.Item3));
        }
        else
        {
            Sql.Exec(c, "DELETE FROM hidden_categories WHERE source_id = $s AND kind = $k AND ext_id = $e",
                ("$s", cat.Item1), ("$k", cat.Item2), ("$e", cat.Item3));
        }
        // The sequential numbering excludes hidden groups, so it has to be rebuilt.
        _sequential = null;
        return true;
    }

    /// Hides or shows every adult group at once.
    public void ApplyAdultVisibility(bool show)
    {
        using var c = _db.Open();
        if (show)
        {
            // Showing removes every hidden row that belongs to an adult group, including adult
            // groups hidden one by one before.
            Sql.Exec(c, "DELETE FROM hidden_categories WHERE EXISTS (SELECT 1 FROM categories cat WHERE cat.adult = 1 " +
                "AND cat.source_id = hidden_categories.source_id AND cat.kind = hidden_categories.kind AND cat.ext_id = hidden_categories.ext_id)");
        }
        else
        {
            // Hiding covers every adult group of every source and kind.
            Sql.Exec(c, "INSERT OR IGNORE INTO hidden_categories (source_id, kind, ext_id) " +
                "SELECT source_id, kind, ext_id FROM categories WHERE adult = 1");
        }
        // Adult groups enter or leave the numbered set, so the numbering is rebuilt.
        _sequential = null;
    }

    /// True for a channel or title that sits in an adult group while adult content is locked.
    public bool IsLockedAdult(string kind, long id)
    {
        // Nothing is locked while the lock is off, and recordings are never locked.
        if (!_settings.Current.AdultLocked || kind == "recording") { return false; }
        // Live and catchup read channels, movie reads movies, and any other kind reads series.
        var table = kind is "live" or "catchup" ? "channels" : kind == "movie" ? "movies" : "series";
        using var c = _db.Open();
        // An id that does not exist, or whose category is not adult, is not locked.
        return Sql.Scalar<long>(c, $"SELECT EXISTS (SELECT 1 FROM {table} t JOIN categories ac ON ac.id = t.category_id WHERE t.id = $id AND ac.adult = 1)",
            ("$id", id)) == 1;
    }

    /// Channel history has to behave like a recents list - only the latest hundred live rows are kept.
    public void TouchHistory(string kind, long sourceId, string extId, string title, string? image, string? parentExtId,
        double? position = null, double? duration = null)
    {
        using var c = _db.Open();
        // On repeat plays, a null title, image or parent keeps the stored value. A position is
        // overwritten only when given, and a duration only when above zero, while the watched time
        // always moves to now. So a call without a position keeps the saved resume point.
        Sql.Exec(c,
            "INSERT INTO history (kind, source_id, ext_id, title, image, parent_ext_id, position, duration, watched_at) " +
            "VALUES ($k, $s, $e, $t, $i, $p, COALESCE($pos, 0), COALESCE($dur, 0), $now) " +
            "ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET title = COALESCE(excluded.title, title), " +
            "image = COALESCE(excluded.image, image), parent_ext_id = COALESCE(excluded.parent_ext_id, parent_ext_id), " +
            "position = COALESCE($pos, position), duration = CASE WHEN $dur > 0 THEN $dur ELSE duration END, watched_at = excluded.watched_at",
            ("$k", kind), ("$s", sourceId), ("$e", extId), ("$t", title), ("$i", image), ("$p", parentExtId),
            ("$pos", position), ("$dur", duration), ("$now", Now));
        if (kind == "live")
        {
            // Live history keeps only the hundred most recently watched rows; other kinds are
            // never trimmed here.
            Sql.Exec(c, "DELETE FROM history WHERE kind = 'live' AND rowid NOT IN (SELECT rowid FROM history WHERE kind = 'live' ORDER BY watched_at DESC LIMIT 100)");
        }
    }

    public (double Position, double Duration)? GetResume(string kind, long sourceId, string extId)
    {
        using var c = _db.Open();
        // Null when the item has no history row; the cast makes a missing row come back as null
        // rather than a zero tuple.
        return Sql.Query(c, "SELECT position, duration FROM history WHERE kind = $k AND source_id = $s AND ext_id = $e",
            r => (Sql.D(r, 0), Sql.D(r, 1)), ("$k", kind), ("$s", sourceId), ("$e", extId)).Cast<(double, double)?>().FirstOrDefault();
    }
}
