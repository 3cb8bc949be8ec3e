using System.Text.Json;
using System.Text.Json.Nodes;
using NorviRia.Sources;

namespace NorviRia.Data;

/// <summary>
/// Cross-device guide pins. PinnedGroups holds local category ids, which mean nothing to another
/// machine, so the account syncs stable keys instead (PinnedKeys: account plus the provider's
/// group id), and this service keeps the two lists in step.
/// </summary>
internal sealed class Pins
{
    internal const int MaxKeys = 48, MaxGroups = 24;

    private readonly Db _db;
    private readonly SettingsStore _settings;
    private readonly SourceManager _sources;
    private readonly object _gate = new();

    // The two lists last seen: _groups is displayed order (positions), _keys is synced account
    // order. Changes are detected against these, not against Current.
    private List<string> _groups = [];
    private List<string> _keys = [];

    public Pins(Db db, SettingsStore settings, SourceManager sources)
    {
        _db = db;
        _settings = settings;
        _sources = sources;
    }

    public void Start()
    {
        Migrate();
        lock (_gate)
        {
            _groups = [.. _settings.Current.PinnedGroups];
            _keys = [.. _settings.Current.PinnedKeys];
        }

        _settings.Changed += OnSettings;
        _sources.CatalogChanged += Resolve;
        Resolve();
    }

    /// <summary>
    /// Local group id → the key the account pins by, and back. The key is the source's
    /// AccountKey plus the provider's group id; Xtream and Stalker sources include their
    /// username in the account key.
    /// </summary>
    private (Dictionary<string, string> KeyOf, Dictionary<string, string> IdOf) Map()
    {
        var accountOf = _sources.List().ToDictionary(s => s.Id,
            s => SourceManager.AccountKey(s.Kind, s.Url, s.Kind is "xtream" or "stalker" ? s.Username : null));
        var keyOf = new Dictionary<string, string>();
        var idOf = new Dictionary<string, string>();
        using var c = _db.Open();
        foreach (var (rowid, source, ext) in Sql.Query(c, "SELECT id, source_id, ext_id FROM categories WHERE kind = 'live'", r => (r.GetInt64(0), r.GetInt64(1), r.GetString(2))))
        {
            if (accountOf.TryGetValue(source, out var account))
            {
                var id = rowid.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                var key = account + ":" + ext;
                keyOf[id] = key;
                idOf.TryAdd(key, id);
            }
        }

        return (keyOf, idOf);
    }

    private static List<string> IdsFor(List<string> keys, Dictionary<string, string> idOf) =>
        keys.Select(k => idOf.GetValueOrDefault(k)).OfType<string>().Distinct().Take(MaxGroups).ToList();

    private static List<string> KeysFor(List<string> groups, List<string> keys, Dictionary<string, string> keyOf, Dictionary<string, string> idOf)
    {
        // Keys this device cannot resolve, and those past the MaxGroups it shows, keep their
        // place; resolvable slots take the local groups in displayed order.
        var fromGroups = new Queue<string>(groups.Select(g => keyOf.GetValueOrDefault(g)).OfType<string>().Distinct());
        var keep = new List<string>();
        var resolvable = 0;
        foreach (var k in keys)
        {
            if (!idOf.ContainsKey(k) || ++resolvable > MaxGroups)
            {
                keep.Add(k);
            }
            else if (fromGroups.Count > 0)
            {
                keep.Add(fromGroups.Dequeue());
            }
        }

        keep.AddRange(fromGroups); // newly pinned groups
        return keep.Distinct().Take(MaxKeys).ToList();
    }

    private void OnSettings(AppSettings s)
    {
        // Decided under the lock, written outside it.
        List<string>? newGroups = null, newKeys = null;
        lock (_gate)
        {
            var fromCloud = !s.PinnedKeys.SequenceEqual(_keys);
            var fromGrids = !s.PinnedGroups.SequenceEqual(_groups);
            _keys = [.. s.PinnedKeys];
            _groups = [.. s.PinnedGroups];
            if (!fromCloud && !fromGrids)
            {
                return;
            }

            var (keyOf, idOf) = Map();
            if (fromCloud)
            {
                var ids = IdsFor(s.PinnedKeys, idOf);
                if (!ids.SequenceEqual(s.PinnedGroups))
                {
                    newGroups = ids;
                } // else: an echo of a resolution already applied
            }
            else
            {
                var keys = KeysFor(s.PinnedGroups, s.PinnedKeys, keyOf, idOf);
                if (!keys.SequenceEqual(s.PinnedKeys))
                {
                    newKeys = keys;
                }
            }
        }

        if (newGroups is not null)
        {
            Update("pinnedGroups", newGroups);
        }

        if (newKeys is not null)
        {
            Update("pinnedKeys", newKeys);
        }
    }

    /// <summary>Maps the synced keys onto local groups; safe to call on every catalog change.</summary>
    private void Resolve()
    {
        List<string>? newGroups = null;
        lock (_gate)
        {
            var cur = _settings.Current;
            if (cur.PinnedKeys.Count == 0)
            {
                return;
            }

            var ids = IdsFor(cur.PinnedKeys, Map().IdOf);
            if (!ids.SequenceEqual(cur.PinnedGroups))
            {
                newGroups = ids;
            }
        }

        if (newGroups is not null)
        {
            Update("pinnedGroups", newGroups);
        }
    }

    /// <summary>
    /// Local pins join the account once — the last synced keys, then the current keys, then the
    /// keys of the local groups — and a flag in the local database keeps this from running again.
    /// </summary>
    private void Migrate()
    {
        using (var c = _db.Open())
        {
            if (Sql.Scalar<string>(c, "SELECT value FROM settings WHERE key = 'pinsSynced'") is not null)
            {
                return;
            }
        }

        var cur = _settings.Current;
        var merged = BaseKeys();
        foreach (var k in cur.PinnedKeys)
        {
            if (!merged.Contains(k))
            {
                merged.Add(k);
            }
        }

        var (keyOf, _) = Map();
        foreach (var g in cur.PinnedGroups)
        {
            if (keyOf.TryGetValue(g, out var key) && !merged.Contains(key))
            {
                merged.Add(key);
            }
        }

        merged = merged.Take(MaxKeys).ToList();
        if (!merged.SequenceEqual(cur.PinnedKeys))
        {
            Update("pinnedKeys", merged);
        }

        using (var c = _db.Open())
        {
            Sql.Exec(c, "INSERT INTO settings (key, value) VALUES ('pinsSynced', '1') ON CONFLICT(key) DO NOTHING");
        }

        if (merged.Count > 0)
        {
            Log.Info($"Guide pins now sync with the account ({merged.Count})");
        }
    }

    /// <summary>PinnedKeys as the last synced cloud copy of the settings carried them.</summary>
    private List<string> BaseKeys()
    {
        try
        {
            string? cloudBase;
            using (var c = _db.Open())
            {
                cloudBase = Secrets.Unprotect(Sql.Scalar<string>(c, "SELECT value FROM settings WHERE key = 'cloudBase'"));
            }

            if (string.IsNullOrEmpty(cloudBase) || JsonNode.Parse(cloudBase)?["settings"]?["pinnedKeys"] is not JsonArray a)
            {
                return [];
            }

            return a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().Distinct().ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    /// <summary>Writes one list through the settings store as a JSON patch.</summary>
    private void Update(string name, List<string> value)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, List<string>> { [name] = value }));
        _settings.Update(doc.RootElement);
    }
}
