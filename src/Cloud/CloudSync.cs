/*
 * Keeps a local profile (settings, playlist logins, favourites, hidden categories, history,
 * reminders and audio delays) in step with one encrypted row in a remote project reached over
 * HTTP. A sync reads and decrypts that row, takes a Snapshot of the local database, three-way
 * merges the two against the last synced copy (Merge, Items, Keep), writes the result locally
 * (Apply, ApplyItems) and saves it against the revision it read, retrying when another device
 * saved first. Sync, sign-in and sign-out run one at a time under _gate, while the account fields
 * are read and written under _lock. Syncs start from a two-minute timer, a three-second debounce
 * armed by Touch, SyncNowAsync, or sign-in. Change detection and merging compare documents in a
 * canonical JSON form, so key order and number formatting don't make equal profiles look
 * different.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using NorviRia.Api;
using NorviRia.Data;
using NorviRia.Sources;
using static NorviRia.Data.SqlCalls;

namespace NorviRia.Cloud;

/// <summary>
/// Keeps this PC's playlists, favourites, hidden groups, history, reminders, audio delays and
/// settings in step with a cloud account.
///
/// The profile is encrypted with a random data key. That key is sealed with a key derived from
/// the sign-in password (PBKDF2) and stored beside the profile, so the password never leaves
/// this PC. Each sync merges this PC's copy and the cloud's against the last synced copy.
/// </summary>
internal sealed partial class CloudSync : IDisposable
{
    /// <summary>Settings that only say something about this PC. Never sent, never overwritten.</summary>
    internal static readonly string[] DeviceOnly =
    [
        "hwdec", "deinterlace", "audioChannels", "liveBufferMb", "volume",
        "showAdult", "adultPin", "liveGroup", "pinnedGroups", "hintsSeen",
        "effectiveUserAgent",
    ];

    /// <summary>
    /// PBKDF2 round count written into every new key wrapping by NewKdf; OpenKey instead uses the
    /// count stored in the wrapping it is given.
    /// </summary>
    const int Iterations = 210_000;
    /// <summary>
    /// Associated data for AES-GCM when sealing the data key. The AAD is covered by the tag, so a
    /// blob sealed with DataAad can't be opened as a key blob, nor the other way round.
    /// </summary>
    static readonly byte[] KeyAad = "playpal-key-v1"u8.ToArray();
    /// <summary>
    /// Associated data for sealing the profile itself, used by SealData and by the Open call in
    /// SyncCoreAsync.
    /// </summary>
    internal static readonly byte[] DataAad = "playpal-data-v1"u8.ToArray();

    /// <summary>
    /// User-facing messages: NotSetUp when no configuration was given, NotReady when the server
    /// answers 404 for the sync table or the save function.
    /// </summary>
    const string NotSetUp = "Cloud sign-in isn't set up in this version of TvPal.";
    const string NotReady = "The TvPal cloud project isn't ready yet: run supabase/schema.sql in its SQL editor.";

    /// <summary>
    /// A null configuration switches the class off: Enabled is false, Start does nothing and
    /// SendAsync throws.
    /// </summary>
    readonly CloudConfig? _config;
    readonly Db _db;
    readonly SettingsStore _settings;
    readonly SourceManager _sources;
    readonly Catalog _catalog;
    readonly EventHub _hub;
    readonly HttpClient _http;
    /// <summary>
    /// _gate lets only one whole operation (sync, sign-in, sign-out) run at a time across awaits.
    /// _lock guards short reads and writes of the fields below and is never held across an await.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly object _lock = new();
    /// <summary>
    /// Null while signed out. State, Identity, Touch and the sync paths all test it first.
    /// </summary>
    Account? _account;
    /// <summary>
    /// Cached bearer token and its expiry in Unix seconds. AccessAsync reuses the token until 60
    /// seconds before that expiry.
    /// </summary>
    string? _access;
    long _accessUntil;
    string _status = "idle";
    string? _error;
    /// <summary>
    /// Set from outside through SetAdmin, reported by State only while signed in, and cleared on
    /// sign-out.
    /// </summary>
    bool _admin;
    /// <summary>
    /// SHA-256 of the canonical Snapshot taken right after the last successful sync. TickAsync
    /// compares a fresh hash with it to detect local edits; null makes the next tick sync.
    /// </summary>
    string? _localHash;
    /// <summary>
    /// _tick is the two-minute poll; _soon is the one-shot debounce, created in Start or lazily in
    /// Touch.
    /// </summary>
    System.Threading.Timer? _tick;
    System.Threading.Timer? _soon;
    /// <summary>
    /// Volatile so timer callbacks on pool threads see a Dispose made on another thread.
    /// </summary>
    volatile bool _disposed;

    /// <summary>
    /// Raised after sign-in and sign-out, outside both locks.
    /// </summary>
    public event Action? AccountChanged;

    public CloudSync(CloudConfig? config, Db db, SettingsStore settings, SourceManager sources,
        Catalog catalog, EventHub hub, HttpClient http)
    {
        _config = config;
        _db = db;
        _settings = settings;
        _sources = sources;
        _catalog = catalog;
        _hub = hub;
        _http = http;
        // The stored account is loaded only when configured; a missing or unreadable one leaves
        // this PC signed out.
        if (config != null) _account = LoadAccount();
    }

    /// <summary>
    /// Unix seconds, the same unit as the token expiry and the "at" timestamps in the profile.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public bool Enabled => _config != null;

    public void Start()
    {
        if (_config == null) return;
        // The returned Task is discarded, so TickAsync catches its own failures and turns them
        // into the status.
        _tick = new System.Threading.Timer(_ => _ = TickAsync(),
            null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
        // A PC that is already signed in syncs once, three seconds after Start.
        if (_account != null)
            _soon = new System.Threading.Timer(_ => _ = SyncQuietlyAsync(), null, 3000, Timeout.Infinite);
    }

    /// <summary>
    /// Anonymous object for the UI and the "cloud" event. While signed out, status reads "idle",
    /// error and admin are empty, and a LastSync of 0 becomes null.
    /// </summary>
    public object State()
    {
        lock (_lock)
            return new
            {
                configured = _config != null,
                signedIn = _account != null,
                email = _account?.Email,
                status = _account != null ? _status : "idle",
                error = _account != null ? _error : null,
                lastSync = _account?.LastSync is > 0 ? _account.LastSync : (long?)null,
                admin = _account != null && _admin,
            };
    }

    /// <summary>
    /// Reads the account under _lock. The tuple carries the account's own DataKey array, not a
    /// copy.
    /// </summary>
    internal (string Id, string Email, byte[] DataKey)? Identity()
    {
        Account? a;
        lock (_lock) a = _account;
        return a == null ? null : (a.UserId, a.Email, a.DataKey);
    }

    /// <summary>
    /// Publishes only on a real change, and does so outside the lock.
    /// </summary>
    internal void SetAdmin(bool admin)
    {
        lock (_lock)
        {
            if (_admin == admin) return;
            _admin = admin;
        }
        _hub.Publish("cloud", State());
    }

    /// <summary>
    /// Runs a server function in the project signed in here.
    /// </summary>
    internal async Task<(int, JsonNode?)> FunctionAsync(string name, JsonObject body, CancellationToken ct)
    {
        // Transport failures become SourceException with a readable message. HTTP error statuses
        // come back in the tuple for the caller to handle.
        try { return await AuthedAsync(HttpMethod.Post, "/functions/v1/" + name, body, ct); }
        catch (OfflineException ex) { throw new SourceException(ex.Message); }
        catch (SignInNeededException) { throw new SourceException("Sign in to your TvPal account again (Settings), then try again."); }
    }

    // --- Status ------------------------------------------------------------------

    void SetStatus(string status, string? error)
    {
        lock (_lock)
        {
            // An unchanged status and error pair publishes nothing, so repeated idle ticks stay
            // quiet.
            if (_status == status && _error == error) return;
            _status = status;
            _error = error;
        }
        _hub.Publish("cloud", State());
    }

    // --- When to sync ------------------------------------------------------------

    /// <summary>Only these paths change something worth copying to the cloud.</summary>
    public static bool Affects(string path) =>
        path != null && (path.StartsWith("/api/sources", StringComparison.Ordinal)
            || path.StartsWith("/api/settings", StringComparison.Ordinal)
            || path.StartsWith("/api/favorites", StringComparison.Ordinal)
            || path.StartsWith("/api/groups/", StringComparison.Ordinal)
            || path.StartsWith("/api/reminders", StringComparison.Ordinal)
            || path.StartsWith("/api/history", StringComparison.Ordinal)
            || path.StartsWith("/api/player/audio-delay", StringComparison.Ordinal));

    /// <summary>
    /// Debounce: every call resets _soon to fire once three seconds later, so a burst of edits
    /// produces a single SyncQuietlyAsync. Does nothing when disposed or signed out. The timer is
    /// created under _lock, which Dispose also takes.
    /// </summary>
    public void Touch()
    {
        if (_disposed) return;
        lock (_lock)
        {
            if (_account == null || _config == null) return;
            _soon ??= new System.Threading.Timer(_ => _ = SyncQuietlyAsync(), null, Timeout.Infinite, Timeout.Infinite);
            _soon.Change(3000, Timeout.Infinite);
        }
    }

    // --- Signing out -------------------------------------------------------------

    public async Task SignOutAsync()
    {
        // Waits for any running sync, so the final sync and the clean-up below can't interleave
        // with it.
        await _gate.WaitAsync();
        try
        {
            if (_account == null) return;

            // One last try to get this PC's latest changes into the account. If it can't reach
            // the cloud, the last sync is as far as it goes.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            {
                // Final sync, sharing the 12-second budget with the logout call. A failure is
                // logged and signing out goes on.
                try { await SyncCoreAsync(false, cts.Token); }
                catch (Exception ex) { Log.Warn("Last sync before signing out failed: " + ex.Message); }

                try
                {
                    string? access;
                    // The token is read under the lock. If none was ever fetched, no server logout
                    // is sent.
                    lock (_lock) access = _access;
                    // "scope=local" ends only this session. The answer's status isn't checked.
                    if (access != null)
                        await SendAsync(HttpMethod.Post, "/auth/v1/logout?scope=local",
                            new JsonObject(), access, cts.Token);
                }
                catch (Exception ex) { Log.Warn("Signing out of the TvPal cloud failed: " + ex.Message); }
            }

            // Clears every in-memory trace of the account, so State reports a signed-out PC from
            // here on.
            lock (_lock)
            {
                Log.Info("Signed out of the TvPal cloud (" + _account.Email + ")");
                _account = null;
                _access = null;
                _status = "idle";
                _error = null;
                _localHash = null;
                _admin = false;
            }

            // Raised before the local data below is deleted.
            AccountChanged?.Invoke();

            // Nothing of the account stays behind on this PC: its stored sign-in and last synced
            // copy, its playlists, and the PIN.
            using (var conn = _db.Open()) Exec(conn, "DELETE FROM settings WHERE key IN ('cloud', 'cloudBase')");
            // Every local playlist is deleted, passing true where Apply passes false, and then the
            // PIN is forgotten.
            foreach (var src in _sources.List()) _sources.Delete(src.Id, true);
            _settings.ForgetPin();
        }
        finally
        {
            // Runs even when the method returned early or failed part-way, so the gate is freed
            // and listeners see the current state.
            _gate.Release();
            _hub.Publish("cloud", State());
        }
    }

    // --- Staying in step ---------------------------------------------------------

    /// <summary>Syncs on demand; a failure shows in the status.</summary>
    public async Task SyncNowAsync(CancellationToken ct)
    {
        // Checked before waiting on the gate. A sign-out that completes while this waits makes
        // SyncCoreAsync throw SignInNeededException, which Fail shows as "signin".
        if (_account == null) throw new SourceException("Sign in to TvPal first.");
        await _gate.WaitAsync(ct);
        // Cancellation reaches the caller; any other failure ends up only in the status.
        try { await SyncCoreAsync(false, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { Fail(ex); }
        finally { _gate.Release(); }
    }

    async Task SyncQuietlyAsync()
    {
        if (_disposed || _account == null) return;
        // WaitAsync(0) returns at once. If another operation holds the gate, Touch re-arms the
        // debounce so the sync is tried again three seconds later.
        if (!await _gate.WaitAsync(0)) { Touch(); return; } // busy: the debounce runs again
        try { await SyncCoreAsync(false, CancellationToken.None); }
        catch (Exception ex) { Fail(ex); }
        finally { _gate.Release(); }
    }

    /// <summary>Catches a change made here or on another PC without hearing about it.</summary>
    async Task TickAsync()
    {
        if (_disposed || _account == null) return;
        // If busy, this tick is skipped without re-arming; the next one comes two minutes later.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            // A local edit shows as a hash different from the one taken after the last sync. A
            // null _localHash also counts as a change.
            var here = Hash(Snapshot(out _)) != _localHash;
            var elsewhere = false;
            if (!here)
            {
                // Only the rev column is fetched, which is a cheap probe. The cloud row is
                // decrypted only when a sync follows.
                var (status, head) = await AuthedAsync(HttpMethod.Get,
                    "/rest/v1/playpal_sync?select=rev", null, CancellationToken.None);
                if (status >= 400) throw new OfflineException($"The TvPal cloud answered HTTP {status}.");
                // An empty array (no row yet) or a missing rev counts as revision 0.
                var rev = (long?)Num((head as JsonArray)?.FirstOrDefault()?["rev"]) ?? 0;
                // Another device saved when the row's rev differs from the last revision this PC
                // read or saved. A sign-out during the probe leaves this false.
                lock (_lock) elsewhere = _account != null && rev != _account.Rev;
            }
            // When nothing changed on either side, setting "idle" clears an earlier "offline" or
            // "error" status now that the server has answered.
            if (here || elsewhere) await SyncCoreAsync(false, CancellationToken.None);
            else SetStatus("idle", null);
        }
        catch (Exception ex) { Fail(ex); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Known failure types keep their own message in the status. Anything else is logged with the
    /// exception and shown with a "Sync failed" prefix.
    /// </summary>
    void Fail(Exception ex)
    {
        switch (ex)
        {
            case OfflineException: SetStatus("offline", ex.Message); break;
            case SignInNeededException: SetStatus("signin", ex.Message); break;
            case SourceException: SetStatus("error", ex.Message); break;
            default: Log.Error("Cloud sync failed", ex); SetStatus("error", "Sync failed: " + ex.Message); break;
        }
    }

    /// <summary>
    /// Version-1 document with empty settings and playlists. It stands in for the cloud copy when
    /// there is no row and for the base on a first sync.
    /// </summary>
    static JsonObject EmptyDoc() => new() { ["v"] = 1, ["settings"] = new JsonObject(), ["playlists"] = new JsonObject() };

    // --- What this PC shares -----------------------------------------------------

    /// <summary>
    /// This PC's shareable profile, keyed by the same AccountKey the cloud uses. <paramref name="ids"/>
    /// maps each key back to the local source id.
    /// </summary>
    JsonObject Snapshot(out Dictionary<string, long> ids)
    {
        // Serialised with the same options as the settings API. Device-only keys are removed so
        // they never travel and never take part in a merge.
        var settings = JsonSerializer.SerializeToNode(_settings.Current, Json.Web)!.AsObject();
        foreach (var key in DeviceOnly) settings.Remove(key);

        var playlists = new JsonObject();
        ids = new Dictionary<string, long>();
        // Gives each playlist its 1-based position in _sources.List() order; this is not a stored
        // value.
        var sort = 0;
        using var conn = _db.Open();
        foreach (var src in _sources.List())
        {
            // The key depends on kind and URL, plus the username for xtream and stalker, so the
            // same login entered on two PCs meets under one key.
            var key = SourceManager.AccountKey(src.Kind, src.Url, src.Kind is "xtream" or "stalker" ? src.Username : null);
            // ids keeps the first local id, so Apply later updates or deletes that record.
            if (ids.ContainsKey(key)) continue; // several records for one account collapse into the first
            ids[key] = src.Id;

            // Put leaves out null and empty strings, so a blank field and a missing field compare
            // as equal.
            var login = new JsonObject();
            Put(login, "kind", src.Kind);
            Put(login, "name", src.Name);
            Put(login, "url", src.Url);
            Put(login, "username", src.Kind is "xtream" or "stalker" ? src.Username : null);
            // The playlist password travels inside the encrypted profile.
            Put(login, "password", src.Kind is "xtream" ? src.Password : null);
            Put(login, "epgUrl", src.EpgUrl);
            Put(login, "userAgent", src.UserAgent);
            login["epgShift"] = src.EpgShift;
            login["output"] = src.Output;
            login["enabled"] = src.Enabled;
            // The position is part of the login, so reordering playlists counts as a login change
            // in the merge.
            login["sort"] = ++sort;

            var fav = new JsonObject();
            // Keys are "kind:ext_id", e.g. kind "live" and id "42" become "live:42". ApplyItems
            // splits them back at the first colon.
            foreach (var (kind, extId, pos, at) in Query(conn,
                "SELECT kind, ext_id, sort, added_at FROM favorites WHERE source_id = $s",
                r => (r.GetString(0), r.GetString(1), L(r, 2), L(r, 3)), ("$s", src.Id)))
                fav[kind + ":" + extId] = new JsonObject { ["sort"] = pos, ["at"] = at };

            // The value is always 1; only presence matters, since ApplyItems tests ContainsKey.
            var hidden = new JsonObject();
            // The LEFT JOIN keeps hidden entries whose category row is missing; COALESCE treats
            // those as not adult, so they are shared.
            foreach (var (kind, extId) in Query(conn,
                // Hidden adult categories stay on this PC.
                """
                SELECT hc.kind, hc.ext_id
                FROM hidden_categories hc LEFT JOIN categories cat
                  ON cat.source_id = hc.source_id AND cat.kind = hc.kind AND cat.ext_id = hc.ext_id
                WHERE hc.source_id = $s AND COALESCE(cat.adult, 0) = 0
                """,
                r => (r.GetString(0), r.GetString(1)), ("$s", src.Id)))
                hidden[kind + ":" + extId] = 1;

            var hist = new JsonObject();
            foreach (var (kind, extId, title, image, parent, pos, duration, watchedAt) in Query(conn,
                "SELECT kind, ext_id, title, image, parent_ext_id, position, duration, watched_at FROM history WHERE source_id = $s",
                r => (r.GetString(0), r.GetString(1), S(r, 2), S(r, 3), S(r, 4), D(r, 5), D(r, 6), L(r, 7)),
                ("$s", src.Id)))
            {
                // History entries carry title, image and parent in short keys t, i and p, written
                // only when non-empty.
                var entry = new JsonObject();
                Put(entry, "t", title);
                Put(entry, "i", image);
                Put(entry, "p", parent);
                // Position is rounded to 0.1 and duration to whole units, so movement smaller than
                // the rounding leaves the canonical form and the hash unchanged.
                entry["pos"] = Math.Round(pos, 1);
                entry["dur"] = Math.Round(duration);
                // The "at" value decides conflicts in Items when both sides changed the same
                // entry.
                entry["at"] = watchedAt;
                hist[kind + ":" + extId] = entry;
            }

            var rem = new JsonObject();
            // Keys are "channel|start", e.g. "ch7|3600". ApplyItems splits at the last bar, so a
            // channel id containing '|' survives.
            foreach (var (channel, start, stop, title, at) in Query(conn,
                "SELECT channel_ext, start, stop, title, created_at FROM reminders WHERE source_id = $s",
                r => (r.GetString(0), L(r, 1), L(r, 2), r.GetString(3), L(r, 4)), ("$s", src.Id)))
                rem[channel + "|" + start.ToString(CultureInfo.InvariantCulture)] = new JsonObject
                {
                    ["stop"] = stop, ["t"] = title, ["at"] = at,
                };

            // Audio delays, per input.
            var delay = new JsonObject();
            // Delays are rounded to three decimals before they go into the profile.
            foreach (var (input, ms) in _catalog.AudioDelaysOf(src.Id))
                delay[input] = Math.Round(ms, 3);

            // Every playlist carries all six parts, even when they are empty, so Merge always
            // finds the same shape.
            playlists[key] = new JsonObject
            {
                ["login"] = login, ["fav"] = fav, ["hidden"] = hidden, ["hist"] = hist,
                ["rem"] = rem, ["delay"] = delay,
            };
        }
        // Version 1, matching EmptyDoc.
        return new JsonObject { ["v"] = 1, ["settings"] = settings, ["playlists"] = playlists };
    }

    // --- Merging -----------------------------------------------------------------

    /// <summary>
    /// Three-way merge of this PC's profile (<paramref name="l"/>) and the cloud's
    /// (<paramref name="r"/>) against the last synced copy (<paramref name="b"/>).
    /// </summary>
    static JsonObject Merge(JsonObject b, JsonObject l, JsonObject r, bool first)
    {
        // Collects the merged playlists. Keys that are dropped here are deleted locally by Apply
        // and vanish from the cloud copy when it is saved.
        var m = new JsonObject();

        var bs = Obj(b, "playlists");
        var ls = Obj(l, "playlists");
        var rs = Obj(r, "playlists");
        // Walks the union of keys from all three copies in ordinal order, so the output is
        // deterministic.
        foreach (var key in Keys(bs, ls, rs))
        {
            var inBase = bs[key] as JsonObject;
            var inLocal = ls[key] as JsonObject;
            var inCloud = rs[key] as JsonObject;
            // A playlist missing on one side was deleted there, unless the other side changed its
            // login since; one the base never had is new.
            if (inLocal == null && inCloud == null) continue;
            // Deleted on this PC. It comes back from the cloud only if it's new to the base, or
            // its login changed in the cloud since. Example: base and cloud hold the same login
            // and local lacks it, so the playlist is dropped and the save removes it from the
            // cloud too.
            if (inLocal == null)
            {
                if (inBase == null || !Eq(inCloud!["login"], inBase["login"])) m[key] = inCloud!.DeepClone();
                continue;
            }
            // The same rule the other way round: deleted in the cloud, kept from this PC only if
            // it's new or its login changed here since the base.
            if (inCloud == null)
            {
                if (inBase == null || !Eq(inLocal["login"], inBase["login"])) m[key] = inLocal.DeepClone();
                continue;
            }
            // Present on both sides, so each part merges on its own: the login field by field with
            // Keep, the collections entry by entry with Items.
            m[key] = new JsonObject
            {
                ["login"] = Keep(Obj(inBase, "login"), Obj(inLocal, "login"), Obj(inCloud, "login"), first),
                ["fav"] = Items(Obj(inBase, "fav"), Obj(inLocal, "fav"), Obj(inCloud, "fav"), first),
                ["hidden"] = Items(Obj(inBase, "hidden"), Obj(inLocal, "hidden"), Obj(inCloud, "hidden"), first),
                ["hist"] = Items(Obj(inBase, "hist"), Obj(inLocal, "hist"), Obj(inCloud, "hist"), first),
                ["rem"] = Items(Obj(inBase, "rem"), Obj(inLocal, "rem"), Obj(inCloud, "rem"), first),
                ["delay"] = Items(Obj(inBase, "delay"), Obj(inLocal, "delay"), Obj(inCloud, "delay"), first),
            };
        }

        // Settings merge field by field like a login. The playlists were built above.
        return new JsonObject
        {
            ["v"] = 1,
            ["settings"] = Keep(Obj(b, "settings"), Obj(l, "settings"), Obj(r, "settings"), first),
            ["playlists"] = m,
        };
    }

    /// <summary>
    /// A map of items (favourite, hidden category, history entry, reminder, delay). A side that
    /// left an entry as in the base defers to the other side; when both changed it, a deletion
    /// loses to a change, and otherwise the more recent wins (<c>at</c> timestamp; absent means 0).
    /// On a tie this PC's copy wins, or the cloud's on a first sync.
    /// </summary>
    static JsonObject Items(JsonObject b, JsonObject l, JsonObject r, bool first)
    {
        var m = new JsonObject();
        foreach (var key in Keys(b, l, r))
        {
            JsonNode? inBase = b[key];
            JsonNode? inLocal = l[key];
            JsonNode? inCloud = r[key];

            JsonNode? winner;
            // Eq compares canonical text, so two nulls count as agreement and the key ends up
            // absent.
            if (Eq(inLocal, inCloud)) winner = inLocal; // both agree, or both deleted
            else if (Eq(inLocal, inBase)) winner = inCloud; // only the cloud changed it
            else if (Eq(inCloud, inBase)) winner = inLocal; // only this PC changed it
            else if (inLocal == null) winner = inCloud; // deleted here, changed there
            else if (inCloud == null) winner = inLocal; // changed here, deleted there
            else
            {
                // Both sides changed the same item: the newer timestamp wins; on a tie, this PC's
                // copy (the cloud's on a first sync).
                double tl = Num((inLocal as JsonObject)?["at"]) ?? 0, tr = Num((inCloud as JsonObject)?["at"]) ?? 0;
                // Example: base has "live:7" at 100, this PC changed it to at 200, the cloud
                // changed it to at 150, so 200 > 150 and this PC's copy wins. Entries that aren't
                // objects (hidden's 1, delay numbers) read as 0 against 0, a tie, so this PC wins,
                // or the cloud on a first sync.
                winner = tl != tr ? (tl > tr ? inLocal : inCloud) : (first ? inCloud : inLocal);
            }
            // A null winner means a deletion, and the key is left out.
            if (winner != null)
                m[key] = winner.DeepClone();
        }
        return m;
    }

    /// <summary>
    /// A flat settings map. The device-only ones never reach this (they're stripped in
    /// <see cref="Snapshot"/>); of the rest, two sides that agree are used, a side that left the
    /// base untouched defers to the other, and when both changed, this PC's value wins - except on
    /// a first sync, where a non-blank cloud value wins.
    /// </summary>
    static JsonObject Keep(JsonObject b, JsonObject l, JsonObject r, bool first)
    {
        var m = new JsonObject();
        foreach (var key in Keys(b, l, r))
        {
            JsonNode? inBase = b[key];
            JsonNode? inLocal = l[key];
            JsonNode? inCloud = r[key];
            JsonNode? winner;
            // A key this PC lacks is carried from the cloud, else from the base, so it stays in
            // the saved copy. Keep never removes a key this PC has.
            if (inLocal == null) winner = inCloud ?? inBase; // missing here: the cloud's, else the base's
            else if (Eq(inLocal, inCloud)) winner = inLocal; // both sides already agree
            else if (Eq(inLocal, inBase)) winner = inCloud ?? inLocal; // only the cloud changed
            else if (Eq(inCloud, inBase)) winner = inLocal; // only this PC did
            else winner = first && inCloud != null && !IsBlank(inCloud) ? inCloud : inLocal; // both did
            if (winner != null) m[key] = winner.DeepClone();
        }
        return m;
    }

    /// <summary>
    /// Writes the merged settings and playlists into this PC's own database, changing only what
    /// differs from the local copy.
    /// </summary>
    void Apply(JsonObject local, JsonObject merged, Dictionary<string, long> ids)
    {
        // Collects whether anything visible changed, so NotifyChanged fires once at the end.
        var refresh = false;

        // Settings: only the keys this PC has, and only where the merge changed them.
        var localSettings = Obj(local, "settings");
        var changed = new JsonObject();
        // Only keys already present locally are written. Keys carried only from the cloud stay in
        // the merged document but are never pushed into the settings store.
        foreach (var (key, value) in Obj(merged, "settings"))
            if (localSettings.ContainsKey(key) && !Eq(localSettings[key], value)) changed[key] = value?.DeepClone();
        if (changed.Count > 0)
        {
            try
            {
                // Round-trips through JsonDocument because Update takes a JsonElement. A rejected
                // update is logged and the rest of the sync goes on.
                using var doc = JsonDocument.Parse(changed.ToJsonString());
                _settings.Update(doc.RootElement);
            }
            catch (SourceException ex) { Log.Warn("Settings from the cloud were not applied: " + ex.Message); }
            // A changed group order needs listeners to reload, as do added or deleted playlists.
            if (changed.ContainsKey("groupOrder")) refresh = true;
        }

        // Playlists the merge dropped are deleted here.
        var localPlaylists = Obj(local, "playlists");
        var mergedPlaylists = Obj(merged, "playlists");
        // Local playlists the merge dropped are deleted. A key without a local id is skipped.
        foreach (var kv in localPlaylists)
        {
            if (mergedPlaylists.ContainsKey(kv.Key) || !ids.TryGetValue(kv.Key, out var sourceId)) continue;
            // Passes false here, unlike sign-out, which passes true.
            _sources.Delete(sourceId, false);
            refresh = true;
        }

        foreach (var kv in mergedPlaylists)
        {
            // Entries that aren't objects are ignored.
            if (kv.Value is not JsonObject profile) continue;
            var localPlaylist = localPlaylists[kv.Key] as JsonObject;
            long sourceId;
            try
            {
                // Not present locally, so the playlist is created from its merged login. ToLogin's
                // null (an unknown kind or a blank URL) skips it with all its items.
                if (localPlaylist == null)
                {
                    var login = ToLogin(Obj(profile, "login"));
                    if (login == null) continue;
                    sourceId = _sources.AddFromCloud(login);
                    refresh = true;
                }
                else
                {
                    // The key is present because localPlaylist and ids both come from the same
                    // Snapshot.
                    sourceId = ids[kv.Key];
                    // Only a login that differs, including its sort position, triggers an update
                    // of the source record.
                    if (!Eq(localPlaylist["login"], profile["login"]))
                    {
                        // Login differs from this PC, so apply the merge's own copy of it.
                        var login = ToLogin(Obj(profile, "login"));
                        if (login != null)
                        {
                            _sources.UpdateFromCloud(sourceId, login);
                            refresh = true;
                        }
                    }
                }
            }
            catch (SourceException ex) { Log.Warn("A playlist from the cloud was not added: " + ex.Message); continue; }
            // Items run even when the login is unchanged. For a new playlist localPlaylist is
            // null, so every merged item gets inserted.
            refresh |= ApplyItems(sourceId, localPlaylist, profile);
        }

        // One notification covers every settings, playlist and item change made above.
        if (refresh) _sources.NotifyChanged();
    }

    /// <summary>
    /// Each collection is applied in two passes: delete the local keys the merged copy lacks, then
    /// upsert the merged entries that differ from the local ones. All table writes share one
    /// transaction committed at the end. Audio delays go through the catalog after it. Returns
    /// whether any row or delay changed.
    /// </summary>
    bool ApplyItems(long id, JsonObject? local, JsonObject m)
    {
        var changed = false;
        using (var conn = _db.Open())
        using (var tx = new SqlTx(conn))
        {
            // Obj turns a null local playlist into an empty object, so nothing is deleted for a
            // new playlist.
            var lfav = Obj(local, "fav");
            var mfav = Obj(m, "fav");
            foreach (var kv in lfav)
            {
                if (mfav.ContainsKey(kv.Key)) continue;
                // Splits at the first colon, so "vod:a:b" gives kind "vod" and id "a:b". Keys with
                // an empty kind or id are skipped.
                var key = Split(kv.Key, ':');
                if (key != null) changed |= Exec(conn, "DELETE FROM favorites WHERE kind = $k AND source_id = $s AND ext_id = $e", ("$k", key.Value.kind), ("$s", id), ("$e", key.Value.id)) > 0;
            }
            foreach (var kv in mfav)
            {
                if (Eq(lfav[kv.Key], kv.Value)) continue;
                var key = Split(kv.Key, ':');
                if (key == null) continue;
                // Upsert. A missing sort becomes 0 and a missing "at" becomes now.
                changed |= Exec(conn, "INSERT INTO favorites (kind, source_id, ext_id, sort, added_at) VALUES ($k, $s, $e, $o, $a) ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET sort = excluded.sort, added_at = excluded.added_at",
                    ("$k", key.Value.kind), ("$s", id), ("$e", key.Value.id),
                    ("$o", (long)(Num((kv.Value as JsonObject)?["sort"]) ?? 0)),
                    ("$a", (long)(Num((kv.Value as JsonObject)?["at"]) ?? Now))) > 0;
            }

            // Hidden categories carry no data beyond their key, so they are only added or removed.
            // INSERT OR IGNORE tolerates an existing row.
            var lhidden = Obj(local, "hidden");
            var mhidden = Obj(m, "hidden");
            foreach (var kv in lhidden)
            {
                if (mhidden.ContainsKey(kv.Key)) continue;
                var hidKey = Split(kv.Key, ':');
                if (hidKey != null) changed |= Exec(conn, "DELETE FROM hidden_categories WHERE source_id = $s AND kind = $k AND ext_id = $e", ("$s", id), ("$k", hidKey.Value.kind), ("$e", hidKey.Value.id)) > 0;
            }
            foreach (var kv in mhidden)
            {
                if (lhidden.ContainsKey(kv.Key)) continue;
                var hidKey = Split(kv.Key, ':');
                if (hidKey != null) changed |= Exec(conn, "INSERT OR IGNORE INTO hidden_categories (source_id, kind, ext_id) VALUES ($s, $k, $e)", ("$s", id), ("$k", hidKey.Value.kind), ("$e", hidKey.Value.id)) > 0;
            }

            var lhist = Obj(local, "hist");
            var mhist = Obj(m, "hist");
            // Tracked apart from changed so the trim below runs only when history rows were
            // touched.
            var any = false;
            foreach (var kv in lhist)
            {
                if (mhist.ContainsKey(kv.Key)) continue;
                var key = Split(kv.Key, ':');
                if (key != null) any |= Exec(conn, "DELETE FROM history WHERE kind = $k AND source_id = $s AND ext_id = $e", ("$k", key.Value.kind), ("$s", id), ("$e", key.Value.id)) > 0;
            }
            foreach (var kv in mhist)
            {
                if (Eq(lhist[kv.Key], kv.Value)) continue;
                var key = Split(kv.Key, ':');
                if (key == null) continue;
                any |= Exec(conn, "INSERT INTO history (kind, source_id, ext_id, title, image, parent_ext_id, position, duration, watched_at) VALUES ($k, $s, $e, $t, $i, $p, $pos, $dur, $at) ON CONFLICT(kind, source_id, ext_id) DO UPDATE SET title = excluded.title, image = excluded.image, parent_ext_id = excluded.parent_ext_id, position = excluded.position, duration = excluded.duration, watched_at = excluded.watched_at",
                    ("$k", key.Value.kind), ("$s", id), ("$e", key.Value.id),
                    ("$t", Str((kv.Value as JsonObject)?["t"])), ("$i", Str((kv.Value as JsonObject)?["i"])),
                    ("$p", Str((kv.Value as JsonObject)?["p"])),
                    ("$pos", Num((kv.Value as JsonObject)?["pos"]) ?? 0), ("$dur", Num((kv.Value as JsonObject)?["dur"]) ?? 0),
                    ("$at", (long)(Num((kv.Value as JsonObject)?["at"]) ?? Now))) > 0;
            }
            if (any)
            {
                // Keeps the 100 most recent live history rows across all sources, so entries
                // merged in from the cloud can push older live rows out.
                Exec(conn, "DELETE FROM history WHERE kind = 'live' AND rowid NOT IN (SELECT rowid FROM history WHERE kind = 'live' ORDER BY watched_at DESC LIMIT 100)");
                changed = true;
            }

            var lrem = Obj(local, "rem");
            var mrem = Obj(m, "rem");
            foreach (var kv in lrem)
            {
                if (mrem.ContainsKey(kv.Key)) continue;
                // Splits at the last bar, so "ch|7|3600" gives channel "ch|7" and start "3600". A
                // start that isn't an integer skips the key.
                var key = Split(kv.Key, '|', last: true);
                if (key != null && long.TryParse(key.Value.id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var start))
                {
                    changed |= Exec(conn, "DELETE FROM reminders WHERE source_id = $s AND channel_ext = $e AND start = $st", ("$s", id), ("$e", key.Value.kind), ("$st", start)) > 0;
                }
            }
            foreach (var kv in mrem)
            {
                if (Eq(lrem[kv.Key], kv.Value)) continue;
                var key = Split(kv.Key, '|', last: true);
                if (key == null || !long.TryParse(key.Value.id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var start)) continue;
                // On conflict only stop and title change, so created_at keeps its local value. A
                // missing stop falls back to start and a missing title to "".
                changed |= Exec(conn, "INSERT INTO reminders (source_id, channel_ext, start, stop, title, created_at) VALUES ($s, $e, $st, $sp, $t, $at) ON CONFLICT(source_id, channel_ext, start) DO UPDATE SET stop = excluded.stop, title = excluded.title",
                    ("$s", id), ("$e", key.Value.kind), ("$st", start),
                    ("$sp", (long)(Num((kv.Value as JsonObject)?["stop"]) ?? start)),
                    ("$t", Str((kv.Value as JsonObject)?["t"]) ?? ""),
                    ("$at", (long)(Num((kv.Value as JsonObject)?["at"]) ?? Now))) > 0;
            }

            // Commits every table change from above together.
            tx.Commit();
        }

        // Audio delays: when the merged set differs from this PC's, it replaces it whole.
        var ldelay = Obj(local, "delay");
        var mdelay = Obj(m, "delay");
        // Compared as whole sets. Any difference replaces this playlist's delays with the merged
        // set, leaving out null-valued entries.
        if (!Eq(ldelay, mdelay))
        {
            _catalog.SetAudioDelaysOf(id, mdelay
                .Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => Num(kv.Value)!.Value));
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A login from the cloud, turned back into a <see cref="CloudLogin"/>.
    /// </summary>
    static CloudLogin? ToLogin(JsonObject l)
    {
        // Returns null for any kind other than xtream, m3u and stalker, or for a blank URL, and
        // Apply skips such a playlist. Other fields fall back to "Playlist", "ts" and 0.
        var kind = Str(l["kind"]);
        var url = Str(l["url"]);
        if (kind is not ("xtream" or "m3u" or "stalker") || string.IsNullOrWhiteSpace(url)) return null;
        return new CloudLogin(
            Kind: kind!, Name: Str(l["name"]) ?? "Playlist", Url: url!,
            Username: Str(l["username"]), Password: Str(l["password"]),
            EpgUrl: Str(l["epgUrl"]), EpgShift: (int)(Num(l["epgShift"]) ?? 0),
            UserAgent: Str(l["userAgent"]), Output: Str(l["output"]) ?? "ts",
            // Enabled unless explicitly false.
            Enabled: l["enabled"] is not JsonValue { } v || v.GetValueKind() != JsonValueKind.False,
            Sort: (int)(Num(l["sort"]) ?? 0));
    }

    // --- HTTP --------------------------------------------------------------------

    sealed record Session(string Access, string Refresh, long Until, string UserId, string Email);

    /// <summary>
    /// Rev feeds the conditional save, Kdf is the data-key wrapping, and Data is the base64 sealed
    /// profile.
    /// </summary>
    sealed record Row(long Rev, JsonObject Kdf, string Data);

    /// <summary>
    /// Network failure, timeout, or an HTTP error status; Fail shows it as "offline".
    /// </summary>
    sealed class OfflineException : Exception
    {
        public OfflineException(string message) : base(message) { }
    }

    /// <summary>
    /// Refresh rejected, signed out meanwhile, or the data key no longer opens the row; Fail shows
    /// it as "signin".
    /// </summary>
    sealed class SignInNeededException : Exception
    {
        public SignInNeededException(string message) : base(message) { }
    }

    /// <summary>One request to the account's project. Never throws for an HTTP error status - that's the caller's call.</summary>
    async Task<(int Status, JsonNode? Body)> SendAsync(HttpMethod method, string path, JsonNode? body,
        string? bearer, CancellationToken ct)
    {
        // Every request needs the configuration; without it, callers get the "not set up" message.
        var config = _config ?? throw new SourceException(NotSetUp);
        using var req = new HttpRequestMessage(method, config.Url + path);
        // The project key goes on every request, and the bearer token only when one is given;
        // sign-in and token refresh send none.
        req.Headers.TryAddWithoutValidation("apikey", config.Key);
        req.Headers.Accept.ParseAdd("application/json");
        if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        // Limits the request to 30 seconds while still honouring the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var res = await _http.SendAsync(req, timeout.Token);
            var text = await res.Content.ReadAsStringAsync(timeout.Token);
            JsonNode? parsed = null;
            // A body that is empty or isn't JSON comes back as null alongside its status.
            try { if (!string.IsNullOrWhiteSpace(text)) parsed = JsonNode.Parse(text); }
            catch (JsonException) { /* not JSON: returned as null */ }
            return ((int)res.StatusCode, parsed);
        }
        catch (HttpRequestException ex) { throw new OfflineException("Can't reach the TvPal cloud: " + ex.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller didn't ask for is the 30-second limit, reported as
            // offline. The caller's own cancellation passes through.
            throw new OfflineException("The TvPal cloud didn't answer in time.");
        }
    }

    /// <summary>
    /// Retries once: on 401 the token is refreshed whatever its expiry and the request is sent
    /// again. A second 401 goes back to the caller.
    /// </summary>
    async Task<(int, JsonNode?)> AuthedAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        var access = await AccessAsync(false, ct);
        var (status, answer) = await SendAsync(method, path, body, access, ct);
        if (status != 401) return (status, answer);
        access = await AccessAsync(true, ct);
        return await SendAsync(method, path, body, access, ct);
    }

    /// <summary>
    /// Uses the cached token while it has more than 60 seconds left; otherwise exchanges the stored
    /// refresh token. A 400, 401 or 403 means the refresh token is no longer accepted.
    /// </summary>
    async Task<string> AccessAsync(bool renew, CancellationToken ct)
    {
        Account account;
        lock (_lock)
        {
            account = _account ?? throw new SignInNeededException("Signed out.");
            if (!renew && _access != null && _accessUntil > Now + 60) return _access;
        }

        var (status, json) = await SendAsync(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token",
            new JsonObject { ["refresh_token"] = account.Refresh }, null, ct);
        if (status is 400 or 401 or 403) throw new SignInNeededException("Sign in to TvPal again to keep your devices in step.");
        if (status >= 400) throw new OfflineException($"The TvPal cloud answered HTTP {status}.");

        var session = ParseSession(json, account.Email);
        lock (_lock)
        {
            // If the account was replaced or signed out during the request, the new tokens are
            // thrown away.
            if (!ReferenceEquals(_account, account)) throw new SignInNeededException("Signed out.");
            _access = session.Access;
            _accessUntil = session.Until;
            // The refresh token returned replaces the old one and is saved at once, so the next
            // run of the app uses the latest.
            account.Refresh = session.Refresh;
        }
        SaveAccount(account);
        return session.Access;
    }

    /// <summary>
    /// This account's one row of the sync table, or null when there is none yet. With
    /// <paramref name="access"/> that token is used as it is.
    /// </summary>
    async Task<Row?> GetRowAsync(string? access, CancellationToken ct)
    {
        // With no token given, goes through AuthedAsync, which needs _account. SignInAsync passes
        // its brand-new token because it sets _account only later.
        var (status, body) = access == null
            ? await AuthedAsync(HttpMethod.Get, "/rest/v1/playpal_sync?select=rev,kdf,data", null, ct)
            : await SendAsync(HttpMethod.Get, "/rest/v1/playpal_sync?select=rev,kdf,data", null, access, ct);
        // A 404 means the table isn't there on the server.
        if (status == 404) throw new SourceException(NotReady);
        if (status >= 400) throw new OfflineException($"The TvPal cloud answered HTTP {status}.");
        // The first element of the answer is used; an empty array means no row yet.
        var first = (body as JsonArray)?.FirstOrDefault() as JsonObject;
        if (first == null) return null;
        if (first["kdf"] is not JsonObject kdf || Str(first["data"]) is not { } data)
            throw new SourceException("The TvPal cloud copy is damaged.");
        // The wrapping is deep-cloned so the Row shares no nodes with the response.
        return new Row((long)(Num(first["rev"]) ?? 0), kdf.DeepClone().AsObject(), data);
    }

    /// <summary>
    /// Stores the profile only if the account hasn't moved on since it was read (so two PCs
    /// can't overwrite each other's work). Returns the new revision, or null when it has.
    /// </summary>
    async Task<long?> SaveAsync(long expectedRev, JsonObject kdf, string data, CancellationToken ct)
    {
        // The server function receives the expected revision. Its answer, read as a number, is the
        // new revision; any non-number comes back as null and SyncCoreAsync starts over.
        var (status, answer) = await AuthedAsync(HttpMethod.Post, "/rest/v1/rpc/playpal_save",
            new JsonObject { ["expected_rev"] = expectedRev, ["new_kdf"] = kdf.DeepClone(), ["new_data"] = data }, ct);
        if (status == 404) throw new SourceException(NotReady);
        if (status >= 400) throw new OfflineException($"The TvPal cloud answered HTTP {status}.");
        return (long?)Num(answer);
    }

    static Session ParseSession(JsonNode? b, string email)
    {
        var access = Str(b?["access_token"]);
        var refresh = Str(b?["refresh_token"]);
        if (access == null || refresh == null) throw new SourceException("The TvPal cloud sent an unexpected answer.");
        // Prefers the absolute expires_at, then now plus expires_in, then one hour. Example:
        // expires_in 3600 at now 1000 gives 4600.
        var until = (long?)Num(b?["expires_at"]) ?? Now + ((long?)Num(b?["expires_in"]) ?? 3600);
        return new Session(
            access,
            refresh,
            until,
            Str(b?["user"]?["id"]) ?? "",
            Str(b?["user"]?["email"]) ?? email);
    }

    /// <summary>The sign-in provider's own words, turned into something to show under the form.</summary>
    static string AuthError(int status, JsonNode? b, bool create)
    {
        // Code and message are read under several alternative field names, lowercased and matched
        // by substring in the order below, so rate limiting is checked first.
        var code = (Str(b?["error_code"]) ?? Str(b?["error"]) ?? "").ToLowerInvariant();
        var message = Str(b?["msg"]) ?? Str(b?["message"]) ?? Str(b?["error_description"]) ?? "";
        var text = (code + " " + message).ToLowerInvariant();
        if (status == 429 || text.Contains("rate limit")) return "Too many tries. Wait a minute, then try again.";
        if (text.Contains("invalid_credentials") || text.Contains("invalid login")) return "Wrong email or password.";
        if (text.Contains("not_confirmed") || text.Contains("not confirmed")) return "Open the link we emailed you to confirm your account, then sign in.";
        if (text.Contains("already") && (text.Contains("registered") || text.Contains("exists"))) return "There's already an account with that email. Sign in instead.";
        // For a weak password the server's own wording is shown when it sent any.
        if (text.Contains("weak_password") || text.Contains("password should")) return message.Length > 0 ? message : "Choose a longer password.";
        if (text.Contains("email") && text.Contains("invalid")) return "That email address doesn't look right.";
        return message.Length > 0 ? message : (create ? $"The account could not be created (HTTP {status})." : $"Sign-in failed (HTTP {status}).");
    }

    // --- The encryption ----------------------------------------------------------

    internal static JsonObject NewKdf(string password, byte[] dataKey)
    {
        // Random 16-byte salt and a 32-byte derived key. The wrapping records algorithm, rounds
        // and salt so OpenKey can derive the key again; only the sealed data key is stored.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
        return new JsonObject
        {
            ["v"] = 1,
            ["alg"] = "pbkdf2-sha256",
            ["iter"] = Iterations,
            ["salt"] = Convert.ToBase64String(salt),
            ["key"] = Convert.ToBase64String(Seal(key, dataKey, KeyAad)),
        };
    }

    static byte[] OpenKey(JsonObject kdf, string password)
    {
        // The iteration count comes from the cloud, so a bogus one mustn't be able to tie the
        // CPU up for hours.
        var iterations = (int)(Num(kdf["iter"]) ?? 0);
        if (iterations is < 1000 or > 10_000_000) throw new CryptographicException("Unknown key format.");
        // A wrong password yields a different key, so Open's tag check throws
        // CryptographicException. SignInAsync treats that, and FormatException from bad base64, as
        // "can't open".
        var salt = Convert.FromBase64String(Str(kdf["salt"]) ?? "");
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
        return Open(key, Convert.FromBase64String(Str(kdf["key"]) ?? ""), KeyAad);
    }

    /// <summary>AES-GCM, laid out as nonce‖ciphertext‖tag.</summary>
    internal static byte[] Seal(byte[] key, byte[] plain, byte[] aad)
    {
        // A fresh random 12-byte nonce on every call, so sealing the same data twice gives
        // different bytes. Example: 100 plaintext bytes give 12 + 100 + 16 = 128 bytes.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, aad);
        var data = new byte[nonce.Length + cipher.Length + tag.Length];
        int at = 0;
        nonce.CopyTo(data.AsSpan(at)); at += nonce.Length;
        cipher.CopyTo(data.AsSpan(at)); at += cipher.Length;
        tag.CopyTo(data.AsSpan(at)); at += tag.Length;
        return data;
    }

    internal static byte[] Open(byte[] key, byte[] sealedData, byte[] aad)
    {
        // Anything under 28 bytes can't hold a nonce and a tag.
        if (sealedData.Length < 12 + 16) throw new CryptographicException("Too short.");
        var plain = new byte[sealedData.Length - 12 - 16];
        using var gcm = new AesGcm(key, 16);
        // Decrypt throws on a tag mismatch (wrong key, wrong AAD or altered bytes), so unverified
        // plaintext is never returned.
        gcm.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(12, plain.Length), sealedData.AsSpan(sealedData.Length - 16), plain, aad);
        return plain;
    }

    /// <summary>
    /// Re-serialises a document with its keys in sorted order, null members left out and numbers
    /// as plain decimals, so two PCs holding the same profile produce byte-for-byte the same thing.
    /// </summary>
    internal static void Canonical(StringBuilder sb, JsonNode? n)
    {
        // Backs both Eq and Hash, so merging and change detection agree on what "the same" means.
        switch (n)
        {
            case null:
                sb.Append("null");
                return;
            case JsonObject o:
                sb.Append('{');
                var first = true;
                // Keys are sorted ordinally, and null members are skipped, so {"a":null} and {}
                // give the same text.
                foreach (var p in o.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (p.Value == null) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys are re-escaped by the serializer, so one key text always produces one
                    // form.
                    sb.Append(JsonSerializer.Serialize(p.Key)).Append(':');
                    Canonical(sb, p.Value);
                }
                sb.Append('}');
                return;
            case JsonArray a:
                sb.Append('[');
                for (var i = 0; i < a.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Canonical(sb, a[i]);
                }
                sb.Append(']');
                return;
        }
        var v = n.AsValue();
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number:
                // Whole numbers below 1e15 print without a fraction and others use round-trip "R".
                // Example: 3.0 and 3 both become "3", while 2.5 stays "2.5".
                var d = double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);
                sb.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15
                    ? ((long)d).ToString(CultureInfo.InvariantCulture)
                    : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            case JsonValueKind.True: sb.Append("true"); return;
            case JsonValueKind.False: sb.Append("false"); return;
            // Strings are re-serialised, so different escapings of the same text match.
            case JsonValueKind.String: sb.Append(JsonSerializer.Serialize(v.GetValue<string>())); return;
            default: sb.Append("null"); return;
        }
    }

    // --- Stored account state ----------------------------------------------------

    sealed class Account
    {
        /// <summary>
        /// Mutable. Refresh, Kdf, Rev and LastSync are updated under _lock while the account is in
        /// use. Rev is the last revision this PC read or saved.
        /// </summary>
        public string Email = "", UserId = "", Refresh = "";
        public byte[] DataKey = [];
        public JsonObject Kdf = new JsonObject();
        public long Rev, LastSync;
    }

    /// <summary>The stored account, or null when there is none or it can't be read.</summary>
    Account? LoadAccount()
    {
        string raw;
        // Read from the "cloud" settings row through Secrets.Unprotect. No row, or a null result,
        // leaves an empty string and no account.
        using (var conn = _db.Open()) raw = Secrets.Unprotect(Scalar<string>(conn, "SELECT value FROM settings WHERE key = 'cloud'")) ?? "";
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var saved = JsonNode.Parse(raw)!.AsObject();
            return new Account
            {
                Email = Str(saved["email"]) ?? "",
                UserId = Str(saved["user"]) ?? "",
                Refresh = Str(saved["refresh"]) ?? "",
                DataKey = Convert.FromBase64String(Str(saved["key"]) ?? ""),
                Kdf = (saved["kdf"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject(),
                Rev = (long)(Num(saved["rev"]) ?? 0),
                LastSync = (long)(Num(saved["lastSync"]) ?? 0),
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Bad JSON, bad base64 or a non-object are logged and treated as signed out.
            Log.Warn("The stored cloud account could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>Stores the account, encrypted at rest.</summary>
    void SaveAccount(Account a)
    {
        // The JSON is built under _lock and written outside it. Kdf is deep-cloned so the stored
        // document shares no nodes with the live account.
        JsonObject raw;
        lock (_lock)
        {
            raw = new JsonObject
            {
                ["email"] = a.Email,
                ["user"] = a.UserId,
                ["refresh"] = a.Refresh,
                ["key"] = Convert.ToBase64String(a.DataKey),
                ["kdf"] = a.Kdf.DeepClone(),
                ["rev"] = a.Rev,
                ["lastSync"] = a.LastSync,
            };
        }
        using var conn = _db.Open();
        // Upserted into the same "cloud" row that LoadAccount reads, passed through
        // Secrets.Protect.
        Exec(conn, "INSERT INTO settings (key, value) VALUES ('cloud', $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
             ("$v", Secrets.Protect(raw.ToJsonString())));
    }

    /// <summary>
    /// The merged document saved after the last successful sync, used as the merge base. Null here
    /// makes SyncCoreAsync fall back to an empty base.
    /// </summary>
    JsonObject? LoadBase()
    {
        string raw;
        using (var conn = _db.Open()) raw = Secrets.Unprotect(Scalar<string>(conn, "SELECT value FROM settings WHERE key = 'cloudBase'")) ?? "";
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonNode.Parse(raw)?.AsObject(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Null deletes the row. Sign-in does that so its first sync doesn't merge against an earlier
    /// account's copy.
    /// </summary>
    void SaveBase(JsonObject? doc)
    {
        using var conn = _db.Open();
        if (doc == null) Exec(conn, "DELETE FROM settings WHERE key = 'cloudBase'");
        else Exec(conn, "INSERT INTO settings (key, value) VALUES ('cloudBase', $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$v", Secrets.Protect(doc.ToJsonString())));
    }

    // --- Small helpers -----------------------------------------------------------

    static JsonObject Obj(JsonObject? parent, string name) =>
        (parent?[name] as JsonObject) ?? new JsonObject();

    static IEnumerable<string> Keys(params JsonObject[] objects) =>
        objects.SelectMany(o => o.Select(p => p.Key)).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();

    static void Put(JsonObject o, string name, string? value)
    {
        // Null and empty strings are left out, matching how Str reads a missing member.
        if (!string.IsNullOrEmpty(value)) o[name] = value;
    }

    /// <summary>
    /// Only JSON strings are returned; a number or boolean in that place reads as null.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    /// <summary>
    /// True only for a string made of whitespace; null and non-strings aren't blank.
    /// </summary>
    static bool IsBlank(JsonNode? n) => Str(n) is { } s && string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Parses the raw JSON number text as a double. Anything that isn't a JSON number gives null,
    /// so callers supply their own default.
    /// </summary>
    static double? Num(JsonNode? n) =>
        n is JsonValue { } v && v.GetValueKind() == JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : null;

    /// <summary>Splits a "kind:id" key at its first, or (with <paramref name="last"/>) its last, <paramref name="sep"/>.</summary>
    static (string kind, string id)? Split(string key, char sep, bool last = false)
    {
        // Example: "live:42" gives ("live", "42"). ":42" and "live:" give null, because the
        // separator must have text on both sides.
        var i = last ? key.LastIndexOf(sep) : key.IndexOf(sep);
        return i > 0 && i < key.Length - 1 ? (key[..i], key[(i + 1)..]) : null;
    }

    /// <summary>
    /// Canonical comparison, so key order and number formatting don't matter, and two nulls are
    /// equal.
    /// </summary>
    static bool Eq(JsonNode? a, JsonNode? b) => Canon(a) == Canon(b);
    /// <summary>
    /// Hex SHA-256 of the canonical text, used only for TickAsync's change check.
    /// </summary>
    static string Hash(JsonObject doc) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canon(doc))));
    static string Canon(JsonNode? n) { var sb = new StringBuilder(); Canonical(sb, n); return sb.ToString(); }

    public void Dispose()
    {
        // Stops the timers. A callback already running sees _disposed only at its next check.
        _disposed = true;
        _tick?.Dispose();
        // _soon is disposed under _lock because Touch creates and re-arms it under the same lock.
        lock (_lock) _soon?.Dispose();
    }

    // --- Signing in --------------------------------------------------------------

    /// <summary>
    /// Signs in (or creates the account first) and syncs for the first time. A cloud copy this
    /// password can't open is started over from this PC with <c>Fresh</c>.
    /// </summary>
    public async Task SignInAsync(CloudInput input, CancellationToken ct)
    {
        // Fails before any network call when the app has no configuration.
        if (_config == null) throw new SourceException(NotSetUp);
        // Only an explicit true creates an account; null or false signs in.
        var create = input.Create == true;
        var email = input.Email?.Trim() ?? "";
        var password = input.Password ?? "";
        // Waits for any running sync, so the account can't change under it.
        await _gate.WaitAsync(ct);
        try
        {
            Session session;
            Row? row;
            try
            {
                // The signup or password grant, with no bearer token. An error status becomes the
                // message from AuthError.
                var (status, answer) = await SendAsync(HttpMethod.Post,
                    create ? "/auth/v1/signup" : "/auth/v1/token?grant_type=password",
                    new JsonObject { ["email"] = email, ["password"] = password }, null, ct);
                if (status >= 400) throw new SourceException(AuthError(status, answer, create));
                session = ParseSession(answer, email);
                // Reads the row with the new token directly, since no account is installed yet.
                row = await GetRowAsync(session.Access, ct);
            }
            catch (OfflineException ex) { throw new SourceException(ex.Message); }

            byte[] key;
            var fresh = false;
            // No row yet, so a new random 32-byte data key is made.
            if (row == null) key = RandomNumberGenerator.GetBytes(32);
            else
            {
                // Opening the existing data key with this password. On failure, and only with
                // Fresh set, a new key replaces it and the cloud data it sealed can no longer be
                // read.
                try { key = OpenKey(row.Kdf, password); }
                catch (Exception ex) when (ex is CryptographicException or FormatException)
                {
                    if (input.Fresh != true)
                        throw new SourceException("This password doesn't open your TvPal data: it was saved with an earlier one. Sign in with that, or start fresh from this PC.");
                    key = RandomNumberGenerator.GetBytes(32);
                    fresh = true;
                }
            }

            // A new wrapping is made for a new or fresh key; otherwise the row's own wrapping is
            // kept. Rev and LastSync start at 0.
            var account = new Account
            {
                Email = session.Email,
                UserId = session.UserId,
                Refresh = session.Refresh,
                DataKey = key,
                Kdf = row == null || fresh ? NewKdf(password, key) : row.Kdf,
            };
            lock (_lock)
            {
                _account = account;
                _access = session.Access;
                _accessUntil = session.Until;
                _status = "idle";
                _error = null;
                // A null hash makes the next tick sync even if nothing else happened.
                _localHash = null;
            }
            SaveAccount(account);
            // Clears any base left from an earlier account.
            SaveBase(null);
            Log.Info("Signed in to the TvPal cloud (" + account.Email + ")");

            // Starting over: this PC's copy replaces the one nobody can open any more.
            if (fresh && await SaveAsync(row!.Rev, account.Kdf, SealData(key, Snapshot(out _)), ct) == null)
                throw new SourceException("Another device saved just now. Try again.");

            // First sync: ties go to the cloud, and a non-blank cloud setting beats a local one. A
            // failure shows in the status, but the sign-in itself stands.
            try { await SyncCoreAsync(true, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Fail(ex); }
            // Raised once the account is installed, whether or not the first sync succeeded.
            AccountChanged?.Invoke();
        }
        finally
        {
            _gate.Release();
            _hub.Publish("cloud", State());
        }
    }

    /// <summary>A profile document sealed with the data key, as the row stores it.</summary>
    static string SealData(byte[] key, JsonObject doc) =>
        Convert.ToBase64String(Seal(key, Encoding.UTF8.GetBytes(doc.ToJsonString()), DataAad));

    /// <summary>
    /// One sync: the cloud copy and this PC's merged against the last synced copy, the result
    /// applied here and saved, from the start again when another PC saved in between.
    /// The caller holds <see cref="_gate"/>.
    /// </summary>
    async Task SyncCoreAsync(bool first, CancellationToken ct)
    {
        // The account is captured once, so a sign-out mid-sync leaves the account fields below
        // writing only to this detached object.
        Account account;
        lock (_lock) account = _account ?? throw new SignInNeededException("Signed out.");
        // Later steps end with "idle" or, via the caller's Fail, another status.
        SetStatus("syncing", null);
        // Repeats only when the conditional save reports that another device saved first.
        while (true)
        {
            var row = await GetRowAsync(null, ct);
            var cloud = EmptyDoc();
            if (row != null)
            {
                byte[] plain;
                // If the data key no longer opens the row, another device started fresh with a new
                // key, and this PC must sign in again.
                try { plain = Open(account.DataKey, Convert.FromBase64String(row.Data), DataAad); }
                catch (Exception ex) when (ex is CryptographicException or FormatException)
                {
                    throw new SignInNeededException("Your TvPal data was started over on another device. Sign in again to keep this PC in step.");
                }
                // A decrypted blob that isn't a JSON object counts as damaged.
                cloud = JsonNode.Parse(plain) as JsonObject ?? throw new SourceException("The TvPal cloud copy is damaged.");
            }

            // Snapshotted again on every pass, so after a lost save the retry merges against the
            // database as Apply left it.
            var local = Snapshot(out var ids);
            // The base is empty on a first sync; otherwise it is the stored base, or empty when
            // that is missing.
            var merged = Merge(first ? EmptyDoc() : LoadBase() ?? EmptyDoc(), local, cloud, first);
            // Applied locally before saving. If the save then loses, those changes count as local
            // edits on the next pass.
            Apply(local, merged, ids);

            // The row keeps its own key wrapping (a new password or an admin's copy set elsewhere).
            var kdf = row?.Kdf ?? account.Kdf;
            // Skips the save when the merge left the cloud copy as it was. Otherwise the save is
            // conditioned on the row's rev, or 0 when no row exists yet.
            var rev = row != null && Eq(merged, cloud) ? row.Rev
                : await SaveAsync(row?.Rev ?? 0, kdf, SealData(account.DataKey, merged), ct);
            // Null means another device saved in between, so the whole cycle starts again with its
            // row.
            if (rev == null) continue;

            // The base is stored only after the save succeeded, so a failed sync keeps the
            // previous base.
            SaveBase(merged);
            lock (_lock)
            {
                account.Kdf = kdf;
                account.Rev = rev.Value;
                account.LastSync = Now;
            }
            SaveAccount(account);
            // Hashed after Apply, so TickAsync measures later edits against the state this sync
            // left.
            _localHash = Hash(Snapshot(out _));
            SetStatus("idle", null);
            return;
        }
    }
}
