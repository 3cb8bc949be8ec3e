/*
 * Runs the admin side of a People screen: it asks a server function whether the signed-in account
 * is an admin, unlocks the admin key chain, and then reads, creates and edits other accounts'
 * sealed data documents. Unlocking goes from the account key to the master secret, then to a P-256
 * private key, which opens each person's escrowed data key, which in turn opens that person's
 * document. The unlocked Keys object is cached per user id under _lock and dropped on every
 * account change, while _gate serializes setup, recovery, preset saves and account writes. Every
 * server exchange goes through CallAsync, which turns HTTP failures into SourceException messages
 * for the screen. Document saves send the revision they read, so a device's save in between leads
 * to a fresh read rather than an overwrite.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorviRia.Data;
using NorviRia.Sources;

namespace NorviRia.Cloud;

// Lets an admin manage other people's TvPal accounts from the People screen. Their data
// stays end-to-end encrypted: each person's data key is also sealed for the admin's P-256
// key, whose private half is sealed under a master key that the recovery code holds, and
// the master key itself is sealed under the admin's own account key.
internal sealed class People(CloudSync cloud, Db db, SettingsStore settings, SourceManager sources,
        HttpClient http) : IDisposable
{
    /// <summary>
    /// The server function name that every FunctionAsync call in this class is sent to; the body's
    /// "action" field picks the operation.
    /// </summary>
    private const string Function = "tvpal-admin";
    /// <summary>
    /// The standard base-32 alphabet used by Code and ParseCode. It holds no 0, 1, 8 or 9, which is
    /// what lets ParseCode map 0, 1 and 8 to the letters they look like without clashing with a
    /// real character.
    /// </summary>
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    /// <summary>
    /// Shown when the person has saved data but the escrowed data key or the document won't open
    /// with this admin key.
    /// </summary>
    private const string CantOpen = "One of their devices reset their saved TvPal data " +
        "(Start fresh), so your admin key can't open it any more. Use Set up again.";
    /// <summary>
    /// Each kind of sealed blob gets its own associated data, so a blob sealed as one kind (master
    /// secret, private key or presets) fails to open if it is passed in as another.
    /// </summary>
    private static readonly byte[] MasterAad = "tvpal-admin-master-v1"u8.ToArray();
    private static readonly byte[] PrivateAad = "tvpal-admin-private-v1"u8.ToArray();
    private static readonly byte[] PresetsAad = "tvpal-admin-presets-v1"u8.ToArray();
    /// <summary>
    /// Used twice: as the HKDF info when deriving an escrow key, and as the associated data when
    /// the data key is sealed with that key.
    /// </summary>
    private static readonly byte[] EscrowInfo = "tvpal-admin-escrow-v1"u8.ToArray();
    /// <summary>
    /// HKDF info for turning the 20-byte master secret into the 32-byte key that seals the private
    /// key and the presets.
    /// </summary>
    private static readonly byte[] MasterInfo = "tvpal-admin-v1"u8.ToArray();
    // Per-person settings a preset leaves out; group order and pins travel on their own.
    private static readonly string[] Personal = { "translateSubs", "translateTo",
        "translateKey", "groupOrder", "pinnedKeys" };
    /// <summary>
    /// The only settings the People screen shows and lets UpdateAsync change; Dto filters a
    /// person's settings down to these, and UpdateAsync rejects any other name with an error.
    /// </summary>
    private static readonly string[] Editable = { "startScreen", "channelNumbers", "clock24h",
        "previewOnFocus", "resumeLastChannel", "hideEmptySlots", "epgPastDays",
        "epgFutureDays", "epgRefreshHours", "playlistRefreshHours" };

    private readonly CloudSync _cloud = cloud;
    private readonly Db _db = db;
    private readonly SettingsStore _settings = settings;
    private readonly SourceManager _sources = sources;
    private readonly HttpClient _http = http;
    /// <summary>
    /// Serializes key setup, recovery, preset saves and account writes, so two overlapping actions
    /// can't both read the same revision or preset list and then overwrite each other's result.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _keys and _keysOf only, and is never held across an await.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The unlocked admin keys and the user id they were opened for; KeysAsync reuses them only
    /// while that id matches the signed-in account.
    /// </summary>
    private Keys? _keys;
    private string? _keysOf;
    /// <summary>
    /// One-shot timer for the admin-role check; it is rearmed only by a failed check.
    /// </summary>
    private Timer? _check;
    /// <summary>
    /// Unix seconds of the last RecheckAsync, used to rate-limit server checks from that path.
    /// </summary>
    private long _recheckedAt;
    /// <summary>
    /// Volatile because the timer callback and the AccountChanged handler can read it on other
    /// threads after Dispose has set it.
    /// </summary>
    private volatile bool _disposed;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public void Start()
    {
        // After a sign-in, sign-out or account switch the cached keys belong to another account,
        // so they are dropped before the role is checked again for the new one.
        _cloud.AccountChanged += delegate
        {
            Forget();
            _ = CheckAdminAsync();
        };
        // A due time of 4,000 ms with an infinite period makes this fire once, shortly after
        // start-up.
        _check = new Timer(_ => _ = CheckAdminAsync(), null, 4_000, Timeout.Infinite);
    }

    public async Task<object> RecheckAsync()
    {
        // Exchange stores the current time and returns the previous stamp, so a server check runs
        // only when the last recheck was more than five seconds ago. For example a previous stamp
        // of 100 and a now of 103 gives 100 < 98, false, and the cached state is returned with no
        // network call. The first call sees 0 and checks.
        if (Interlocked.Exchange(ref _recheckedAt, Now) < Now - 5) await CheckAdminAsync();
        return _cloud.State();
    }

    private async Task CheckAdminAsync()
    {
        if (_disposed) return;
        // Signed out means no account can be admin, so the flag is cleared without a network call.
        if (!_cloud.Identity().HasValue) { _cloud.SetAdmin(false); return; }
        try
        {
            // Only the status matters here; the body of the "me" answer is read by the flows that
            // need the key material.
            var (status, _) = await _cloud.FunctionAsync(Function,
                new JsonObject { ["action"] = "me" }, CancellationToken.None);
            // 200 means the server checked this account's JWT and its role; any other
            // answer below 500 but 401 is a clear "no". A 401 or a server error is tried
            // again later.
            if (status >= 500 || status == 401) throw new SourceException($"HTTP {status}");
            // For example a 403 or a plain 404 clears the admin flag, and a 200 sets it.
            _cloud.SetAdmin(status == 200);
        }
        catch (Exception e)
        {
            // The network is down or the project is away for a minute. Say nothing and try
            // again in two, rather than leaving the settings page dark until the app restarts.
            Log.Info("Could not check for the TvPal admin role: " + e.Message);
            // Rearms the same one-shot timer, so a failure from the AccountChanged handler or from
            // RecheckAsync also pushes the next attempt to two minutes from now.
            _check?.Change(TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Drops the cached keys and disposes their private key, so the next KeysAsync opens them again
    /// from the server's copy.
    /// </summary>
    private void Forget()
    {
        lock (_lock)
        {
            _keys?.Dispose();
            _keys = null;
            _keysOf = null;
        }
    }

    /// <summary>
    /// The signed-in account's id, email and account key. Flows call this first, so a signed-out
    /// user gets a clear message before any network call is made.
    /// </summary>
    private (string Id, string Email, byte[] Key) Me() =>
        _cloud.Identity() is { } me ? me
            : throw new SourceException("Sign in to your TvPal account first (Settings → TvPal account).");

    /// <summary>
    /// Sends one action to the admin function, writing the action name into the given body in
    /// place, and returns the answer object, or an empty object when the answer isn't one.
    /// </summary>
    private async Task<JsonObject> CallAsync(string action, JsonObject body, CancellationToken ct)
    {
        body["action"] = action;
        var (status, node) = await _cloud.FunctionAsync(Function, body, ct);
        // A 404 that carries an error field was written by the function itself and falls through
        // to the general handling below; a bare 404 means the function isn't deployed at all.
        if (status == 404 && node?["error"] == null)
            throw new SourceException("The People service isn't set up in your TvPal cloud project yet " +
                "(supabase/functions/tvpal-admin).");
        if (status >= 400)
        {
            // The server's own error text is preferred; only when it has none is the status number
            // shown.
            var error = Str(node?["error"]) ?? $"The People service answered HTTP {status}.";
            // The server has just said this account isn't an admin, so the People button and
            // the page agree about it for the rest of the sign-in.
            if (status == 403) _cloud.SetAdmin(false);
            throw new SourceException(error);
        }
        // Callers index into the result directly, so a non-object or empty answer becomes an empty
        // object and every lookup on it returns null.
        return node as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Builds the People screen's first view: whether an admin key exists, whether this account can
    /// open it, the people list, the saved presets and this device's playlists.
    /// </summary>
    public async Task<object> OverviewAsync(CancellationToken ct)
    {
        // `me` comes first, so a non-admin gets the server's answer before anything else.
        var me = Me();
        var answer = await CallAsync("me", new JsonObject(), ct);
        // Getting past CallAsync means "me" succeeded, which only happens for an admin, so the
        // flag is switched on.
        _cloud.SetAdmin(true);
        // The playlists saved on this device, for picking one to build a preset from.
        var playlists = _sources.List().Select(s => new { id = s.Id, name = s.Name, kind = s.Kind }).ToList();
        // No stored public key means setup has never been done, so setUp is false and nothing else
        // is fetched.
        if (Str(answer["publicKey"]) is null)
            return new { setUp = false, locked = false, people = new JsonArray(), presets = Array.Empty<object>(), playlists };
        // OpenKeys gives null when this account key can't open the sealed master secret, so the
        // screen shows locked and offers the recovery code instead of the list.
        var keys = Remember(me.Id, OpenKeys(answer, me.Key));
        if (keys is null)
            return new { setUp = true, locked = true, people = new JsonArray(), presets = Array.Empty<object>(), playlists };
        // The people list is fetched only once the keys are open, since the screen has no use for
        // it while locked.
        var list = await CallAsync("list", new JsonObject(), ct);
        return new
        {
            setUp = true,
            locked = false,
            people = list["people"]?.DeepClone() ?? new JsonArray(),
            presets = keys.Presets.Select(PresetDto).ToList(),
            playlists,
        };
    }

    /// <summary>
    /// Creates the admin key pair and the master secret, stores both sealed, and returns the
    /// recovery code, which is the only readable form of the master secret that leaves this method.
    /// </summary>
    public async Task<object> SetUpAsync(CancellationToken ct)
    {
        var me = Me();
        await _gate.WaitAsync(ct);
        try
        {
            var answer = await CallAsync("me", new JsonObject(), ct);
            // An existing key is never replaced: a new pair would leave every escrowed data key
            // sealed for a private key no one can open any more.
            if (Str(answer["publicKey"]) is not null) throw new SourceException("Your admin key is already set up.");
            // 20 random bytes are 160 bits, which Code writes as exactly 32 base-32 characters
            // with no padding.
            var master = RandomNumberGenerator.GetBytes(20);
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var spki = ecdh.ExportSubjectPublicKeyInfo();
            await CallAsync("setup", new JsonObject
            {
                ["publicKey"] = B64(spki),
                ["sealed"] = SealKey(master, ecdh.ExportPkcs8PrivateKey(), me.Key),
            }, ct);
            // Clears the cache so the next KeysAsync opens the freshly stored keys from the
            // server.
            Forget();
            Log.Info("Set up the TvPal admin key");
            return new { code = Code(master) };
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Uses the recovery code to open the stored private key, then reseals the master secret under
    /// the current account key, which unlocks the admin key for this account from then on.
    /// </summary>
    public async Task<object> RecoverAsync(string code, CancellationToken ct)
    {
        var me = Me();
        // Parsed before taking the gate, so a malformed code fails without any network call.
        var master = ParseCode(code);
        await _gate.WaitAsync(ct);
        try
        {
            var answer = await CallAsync("me", new JsonObject(), ct);
            _ = Str(answer["publicKey"]) ?? throw new SourceException("Set up your admin key first.");
            byte[] pkcs8;
            // A wrong code gives a different master key, so opening throws a
            // CryptographicException; a missing or malformed base64 field throws a
            // FormatException; both become the same message.
            try { pkcs8 = CloudSync.Open(MasterKey(master), B64d(Str(answer["sealed"]?["private"])), PrivateAad); }
            catch (Exception e) when (e is CryptographicException or FormatException)
            { throw new SourceException("That recovery code doesn't open your admin key."); }
            // The stored public key stays: resealing only changes who can open the private
            // half, and re-sealing here also wraps the key under this sign-in, so the next
            // device to open the People screen opens it the normal way.
            await CallAsync("reseal", new JsonObject
            {
                ["publicKey"] = answer["publicKey"]!.DeepClone(),
                ["sealed"] = SealKey(master, pkcs8, me.Key),
            }, ct);
            // Clears the cache so the next call opens the resealed keys the normal way.
            Forget();
            return new { ok = true };
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the unlocked keys from the cache when they were opened for the current account,
    /// otherwise from the server's "me" answer; throws when no key is set up or when this account
    /// can't open it.
    /// </summary>
    private async Task<Keys> KeysAsync(CancellationToken ct)
    {
        var me = Me();
        // Only the cache check holds _lock; the network fetch below doesn't, and Remember stores
        // whatever set of keys is opened last.
        lock (_lock)
            if (_keys is not null && _keysOf == me.Id) return _keys;
        var answer = await CallAsync("me", new JsonObject(), ct);
        if (Str(answer["publicKey"]) is null) throw new SourceException("Set up your admin key first.");
        return Remember(me.Id, OpenKeys(answer, me.Key))
            ?? throw new SourceException("Your admin key is locked on this account: enter your recovery code on the People screen.");
    }

    /// <summary>
    /// Replaces the cache with freshly opened keys and disposes the previous private key; a null
    /// result leaves the cache as it was.
    /// </summary>
    private Keys? Remember(string userId, Keys? keys)
    {
        if (keys is null) return null;
        lock (_lock)
        {
            _keys?.Dispose();
            _keys = keys;
            _keysOf = userId;
        }
        return keys;
    }

    /// <summary>
    /// Opens the chain account key, master secret, private key, then the presets. Any crypto or
    /// format failure, including a missing field through B64d, returns null, which callers treat as
    /// locked.
    /// </summary>
    private static Keys? OpenKeys(JsonObject answer, byte[] accountKey)
    {
        try
        {
            var publicKey = B64d(Str(answer["publicKey"]));
            var master = CloudSync.Open(accountKey, B64d(Str(answer["sealed"]?["master"])), MasterAad);
            var pkcs8 = CloudSync.Open(MasterKey(master), B64d(Str(answer["sealed"]?["private"])), PrivateAad);
            // The curve comes from the imported PKCS#8 key, so the instance needn't be created for
            // a named curve.
            var ecdh = ECDiffieHellman.Create();
            ecdh.ImportPkcs8PrivateKey(pkcs8, out _);
            return new Keys(master, publicKey, ecdh, ReadPresets(master, Str(answer["presets"])));
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }

    /// <summary>
    /// The stored "sealed" object: the master secret sealed under the account key, and the private
    /// key sealed under the key derived from the master secret; OpenKeys and RecoverAsync read the
    /// same two fields back.
    /// </summary>
    private static JsonObject SealKey(byte[] master, byte[] pkcs8, byte[] accountKey) => new()
    {
        ["v"] = 1,
        ["master"] = B64(CloudSync.Seal(accountKey, master, MasterAad)),
        ["private"] = B64(CloudSync.Seal(MasterKey(master), pkcs8, PrivateAad)),
    };

    /// <summary>
    /// HKDF-SHA256 with no salt, so the same master secret always yields the same 32-byte key.
    /// </summary>
    private static byte[] MasterKey(byte[] master) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, info: MasterInfo);

    // A person's data key, sealed for your public key with an ephemeral P-256 exchange.
    // The ephemeral public key and a hash of your key go with it, so it is clear which
    // key it was wrapped for.
    private static JsonObject Escrow(byte[] dataKey, byte[] adminSpki)
    {
        using var admin = ECDiffieHellman.Create();
        admin.ImportSubjectPublicKeyInfo(adminSpki, out _);
        using var pair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // A fresh pair for each escrow, so each sealed data key has its own shared secret.
        var epk = pair.ExportSubjectPublicKeyInfo();
        var shared = EscrowKey(pair, admin.PublicKey, epk, adminSpki);
        return new JsonObject
        {
            ["v"] = 1,
            ["alg"] = "p256-hkdf-aes256gcm",
            ["kid"] = Convert.ToHexStringLower(SHA256.HashData(adminSpki))[..16],
            ["epk"] = B64(epk),
            ["key"] = B64(CloudSync.Seal(shared, dataKey, EscrowInfo)),
        };
    }

    /// <summary>
    /// Reverses Escrow with the admin private key. Returns null when the entry is missing, lacks
    /// "epk" or "key", or won't open, which OpenAsync and its callers report as data they can't
    /// read.
    /// </summary>
    private static byte[]? Unescrow(JsonNode? node, Keys keys)
    {
        if (node is not JsonObject x || Str(x["epk"]) is not { } epk || Str(x["key"]) is not { } key)
            return null;
        try
        {
            var raw = Convert.FromBase64String(epk);
            using var theirs = ECDiffieHellman.Create();
            theirs.ImportSubjectPublicKeyInfo(raw, out _);
            // The salt order matches Escrow, ephemeral key first and admin key second, and ECDH
            // gives the same raw secret from either side, so both derive the same key.
            var shared = EscrowKey(keys.Private, theirs.PublicKey, raw, keys.Public);
            return CloudSync.Open(shared, Convert.FromBase64String(key), EscrowInfo);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }

    /// <summary>
    /// Both sides derive the 32-byte key from the raw ECDH secret with HKDF-SHA256, a salt of the
    /// ephemeral SPKI followed by the admin SPKI, and EscrowInfo as info.
    /// </summary>
    private static byte[] EscrowKey(ECDiffieHellman mine, ECDiffieHellmanPublicKey theirs,
        byte[] epk, byte[] adminSpki)
    {
        var shared = mine.DeriveRawSecretAgreement(theirs);
        var salt = epk.Concat(adminSpki).ToArray();
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, EscrowInfo);
    }

    /// <summary>
    /// Writes bytes as base-32 in dash-joined groups of four. For a 20-byte secret the 160 bits
    /// give 32 characters, so eight groups of the form XXXX-XXXX-….
    /// </summary>
    internal static string Code(byte[] master)
    {
        var sb = new StringBuilder();
        int bits = 0, have = 0;
        foreach (var b in master)
        {
            // Fewer than 5 bits are left pending before a byte is added, so 16 bits are enough
            // room, and the mask keeps the int from growing.
            bits = ((bits << 8) | b) & 0xFFFF;
            have += 8;
            // Takes each full 5-bit chunk from the top of the pending bits.
            while (have >= 5) { sb.Append(Base32[(bits >> (have - 5)) & 31]); have -= 5; }
        }
        // A leftover of fewer than 5 bits is padded with zeros on the right; 20 bytes leave none.
        if (have > 0) sb.Append(Base32[(bits << (5 - have)) & 31]);
        var text = sb.ToString();
        // For 32 characters (32 + 3) / 4 = 8 groups of four; a 10-character text would give 3
        // groups, the last of two characters.
        return string.Join('-', Enumerable.Range(0, (text.Length + 3) / 4)
            .Select(i => text.Substring(i * 4, Math.Min(4, text.Length - i * 4))));
    }

    /// <summary>
    /// Reverses Code for a 20-byte secret: drops dashes, spaces and anything else that isn't a
    /// letter or digit, upper-cases, and maps the look-alike digits.
    /// </summary>
    internal static byte[] ParseCode(string code)
    {
        var text = new string((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray())
            .Replace('0', 'O').Replace('1', 'I').Replace('8', 'B');
        // 32 characters at 5 bits each make 160 bits, exactly 20 bytes. A 9 survives the mapping
        // and is outside the alphabet, so it is rejected here.
        if (text.Length != 32 || text.Any(ch => Base32.IndexOf(ch) < 0))
            throw new SourceException("A recovery code has 32 letters and digits, like ABCD-EFGH-….");
        var bytes = new List<byte>(20);
        int bits = 0, have = 0;
        foreach (var ch in text)
        {
            bits = ((bits << 5) | Base32.IndexOf(ch)) & 0xFFFF;
            have += 5;
            // A byte is emitted whenever 8 bits have gathered; after all 32 characters no bits are
            // left over.
            if (have >= 8) { bytes.Add((byte)(bits >> (have - 8))); have -= 8; }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// A missing presets blob means none have been saved. A blob that won't open or parse is logged
    /// and read as an empty list, so presets trouble never locks the admin key.
    /// </summary>
    private static List<JsonObject> ReadPresets(byte[] master, string? sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return new();
        try
        {
            var raw = Encoding.UTF8.GetString(CloudSync.Open(MasterKey(master),
                Convert.FromBase64String(sealedText), PresetsAad));
            // Array items that aren't objects are dropped, and each preset is cloned so it has no
            // parent and can be placed in a new array later.
            return (JsonNode.Parse(raw) as JsonArray)?.OfType<JsonObject>()
                .Select(o => (JsonObject)o.DeepClone()).ToList() ?? new();
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException)
        {
            Log.Warn("The People presets could not be opened: " + e.Message);
            return new();
        }
    }

    /// <summary>
    /// Seals the whole list under the master-derived key and uploads it; the cached list is swapped
    /// only after the server has accepted it.
    /// </summary>
    private async Task SavePresetsAsync(Keys keys, List<JsonObject> presets, CancellationToken ct)
    {
        // Clones because a JsonNode can belong to only one parent, and the list items stay in the
        // cache.
        var array = new JsonArray([.. presets.Select(p => p.DeepClone())]);
        var sealedPresets = B64(CloudSync.Seal(MasterKey(keys.Master),
            Encoding.UTF8.GetBytes(array.ToJsonString()), PresetsAad));
        await CallAsync("presets", new JsonObject { ["presets"] = sealedPresets }, ct);
        keys.Presets = presets;
    }

    /// <summary>
    /// Saves a preset built from one of this device's playlists: the one with the given id, or the
    /// first listed when no id is given.
    /// </summary>
    public async Task<object> SavePresetAsync(string name, long? playlist, CancellationToken ct)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)) throw new SourceException("Give the preset a name.");
        // A longer name keeps its first 60 characters.
        if (name.Length > 60) name = name[..60];
        var source = playlist is { } id ? _sources.Get(id) : _sources.List().FirstOrDefault();
        if (source is null) throw new SourceException("Add a playlist on this device first.");
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            // Names compare case-insensitively, so saving "Kids" replaces an existing "kids" and
            // keeps its id.
            var old = keys.Presets.FirstOrDefault(p => string.Equals(Str(p["name"]), name, StringComparison.OrdinalIgnoreCase));
            var preset = BuildPreset(name, source);
            // New ids are "p" followed by 10 hex characters from 5 random bytes.
            preset["id"] = Str(old?["id"]) ?? "p" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(5));
            // The replaced preset is left out by reference and the list is sorted by name, so the
            // screen gets it back alphabetical.
            var next = keys.Presets.Where(p => !ReferenceEquals(p, old)).Append(preset)
                .OrderBy(p => Str(p["name"]), StringComparer.OrdinalIgnoreCase).ToList();
            await SavePresetsAsync(keys, next, ct);
            Log.Info($"Saved the People preset \"{name}\" from {source.Name}");
            return PresetDto(preset);
        }
        finally { _gate.Release(); }
    }

    public async Task<object> DeletePresetAsync(string id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            var next = keys.Presets.Where(p => Str(p["id"]) != id).ToList();
            // An unchanged count means no preset had that id.
            if (next.Count == keys.Presets.Count) throw new KeyNotFoundException("That preset is gone already.");
            await SavePresetsAsync(keys, next, ct);
            return new { ok = true };
        }
        finally { _gate.Release(); }
    }

    // Every setting on this device apart from device-only and personal ones, plus the
    // playlist's hidden groups, favourites, group order and pins.
    private JsonObject BuildPreset(string name, SourceRecord source)
    {
        // The current settings as JSON, with the personal and device-only keys removed.
        var settings = JsonSerializer.SerializeToNode(_settings.Current, Json.Web)!.AsObject();
        foreach (var k in Personal.Concat(CloudSync.DeviceOnly)) settings.Remove(k);
        var hidden = new JsonObject();
        var groupNames = new JsonObject();
        var fav = new JsonObject();
        var favNames = new JsonObject();
        using var conn = _db.Open();
        // This playlist's hidden groups, keyed "kind:ext_id". Rows whose category is flagged adult
        // are left out, while a hidden id with no matching category row still goes in, just
        // without a name.
        foreach (var r in conn.Query("SELECT hc.kind, hc.ext_id, cat.name FROM hidden_categories hc " +
            "LEFT JOIN categories cat ON cat.source_id = hc.source_id AND cat.kind = hc.kind AND cat.ext_id = hc.ext_id " +
            "WHERE hc.source_id = $s AND COALESCE(cat.adult, 0) = 0", r => (r.GetString(0), r.GetString(1), r.S(2)),
            ("$s", source.Id)))
        {
            hidden[r.Item1 + ":" + r.Item2] = 1;
            if (r.Item3 is not null) groupNames[r.Item1 + ":" + r.Item2] = r.Item3;
        }
        // Favourites keyed "kind:ext_id" with their sort; the name comes from whichever of
        // channels, movies or series matches the kind.
        foreach (var r in conn.Query("SELECT f.kind, f.ext_id, f.sort, " +
            "COALESCE(ch.name, m.name, se.name) FROM favorites f " +
            "LEFT JOIN channels ch ON f.kind = 'live' AND ch.source_id = f.source_id AND ch.ext_id = f.ext_id " +
            "LEFT JOIN movies m ON f.kind = 'movie' AND m.source_id = f.source_id AND m.ext_id = f.ext_id " +
            "LEFT JOIN series se ON f.kind = 'series' AND se.source_id = f.source_id AND se.ext_id = f.ext_id " +
            "WHERE f.source_id = $s ORDER BY f.sort, f.added_at",
            r => (r.GetString(0), r.GetString(1), r.L(2), r.S(3)), ("$s", source.Id)))
        {
            fav[r.Item1 + ":" + r.Item2] = new JsonObject { ["sort"] = r.Item3 };
            if (r.Item4 is not null) favNames[r.Item1 + ":" + r.Item2] = r.Item4;
        }
        // Group order and pins are keyed by the playlist's account, so only this one's
        // travel, without the account part.
        var key = SourceManager.AccountKey(source.Kind, source.Url,
            source.Kind is "xtream" or "stalker" ? source.Username : null);
        var order = new JsonObject();
        if (_settings.Current.GroupOrder.TryGetValue(key, out var groupOrder))
            foreach (var (part, ids) in groupOrder)
                order[part] = new JsonArray([.. ids.Select(id => (JsonNode)id)]);
        // Pins are stored as "accountKey:groupId"; only this account's are kept, with the prefix
        // cut, so "K:12" becomes "12".
        var pins = new JsonArray([.. _settings.Current.PinnedKeys
            .Where(k => k.StartsWith(key + ":", StringComparison.Ordinal))
            .Select(k => (JsonNode)k[(key.Length + 1)..])]);
        // The pinned groups are looked up as live categories, so PresetDto can show names for
        // them.
        foreach (var id in pins.Select(n => n!.GetValue<string>()))
        {
            var groupName = conn.Scalar<string>("SELECT name FROM categories WHERE source_id = $s AND kind = 'live' AND ext_id = $e",
                ("$s", source.Id), ("$e", id));
            if (groupName is not null) groupNames["live:" + id] = groupName;
        }
        return new JsonObject
        {
            ["name"] = name,
            ["at"] = Now,
            ["from"] = new JsonObject { ["name"] = source.Name, ["server"] = ServerOf(source.Url) },
            ["settings"] = settings,
            ["hidden"] = hidden,
            ["fav"] = fav,
            ["order"] = order,
            ["pins"] = pins,
            ["groupNames"] = groupNames,
            ["favNames"] = favNames,
        };
    }

    /// <summary>
    /// The screen's summary of a preset: counts per kind and short name lists rather than the full
    /// contents.
    /// </summary>
    private static object PresetDto(JsonObject p)
    {
        // Counts the keys of one section that start with "kind:".
        int KindCount(string part, string kind) =>
            Obj(p, part).Count(kv => kv.Key.StartsWith(kind + ":", StringComparison.Ordinal));
        return new
        {
            id = Str(p["id"]),
            name = Str(p["name"]),
            at = Num(p["at"]) is { } at ? (long)at : (long?)null,
            from = Str(p["from"]?["name"]),
            server = Str(p["from"]?["server"]),
            settings = Obj(p, "settings").Count,
            hidden = new { live = KindCount("hidden", "live"), movie = KindCount("hidden", "movie"), series = KindCount("hidden", "series") },
            favourites = new { live = KindCount("fav", "live"), movie = KindCount("fav", "movie"), series = KindCount("fav", "series") },
            groups = new[] { "live", "movie", "series" }.Where(k => (Obj(p, "order")[k] as JsonArray)?.Count > 0).ToList(),
            pinned = (p["pins"] as JsonArray)?.Count ?? 0,
            // Names for the pinned groups, since their ids alone mean nothing to the reader.
            pinnedNames = (p["pins"] as JsonArray ?? new JsonArray())
                .Select(n => Str(Obj(p, "groupNames")["live:" + Str(n)]))
                .OfType<string>().ToList(),
            groupNames = Obj(p, "groupNames").Where(kv => kv.Key.StartsWith("live:", StringComparison.Ordinal))
                .Select(kv => Str(kv.Value)).Take(60).ToList(),
            favouriteNames = Obj(p, "favNames").Where(kv => kv.Key.StartsWith("live:", StringComparison.Ordinal))
                .Select(kv => Str(kv.Value)).Take(60).ToList(),
        };
    }

    /// <summary>
    /// Writes one playlist's part of a preset into a person's document: the entry's hidden groups
    /// and favourites, plus the group order and pins kept under that account key in the document
    /// settings.
    /// </summary>
    private static void ApplyPreset(JsonObject doc, string key, JsonObject entry, JsonObject preset)
    {
        // The preset's hidden groups and favourites replace the playlist's own.
        entry["hidden"] = Obj(preset, "hidden").DeepClone();
        var fav = new JsonObject();
        var now = Now;
        foreach (var (k, node) in Obj(preset, "fav"))
            fav[k] = new JsonObject { ["sort"] = Num(node?["sort"]) ?? 0, ["at"] = now };
        entry["fav"] = fav;
        var settings = Obj(doc, "settings");
        var groupOrder = Obj(settings, "groupOrder");
        // An empty order in the preset removes any order the person had for this account.
        if (Obj(preset, "order").Count > 0) groupOrder[key] = Obj(preset, "order").DeepClone();
        else groupOrder.Remove(key);
        settings["groupOrder"] = groupOrder;
        var pins = new JsonArray();
        // Pins for other accounts are kept; this account's are replaced by the preset's.
        foreach (var n in settings["pinnedKeys"] as JsonArray ?? new JsonArray())
            if (Str(n) is { } k && !k.StartsWith(key + ":", StringComparison.Ordinal)) pins.Add(k);
        foreach (var n in preset["pins"] as JsonArray ?? new JsonArray())
            if (Str(n) is { Length: > 0 } id && pins.Count < Pins.MaxKeys) pins.Add(key + ":" + id);
        settings["pinnedKeys"] = pins;
        doc["settings"] = settings;
    }

    /// <summary>
    /// Copies the preset's settings over the document's, skipping device-only and personal keys
    /// even when the preset carries them.
    /// </summary>
    private static void ApplySettings(JsonObject doc, JsonObject preset)
    {
        var settings = Obj(doc, "settings");
        foreach (var (k, node) in Obj(preset, "settings"))
            if (!CloudSync.DeviceOnly.Contains(k) && !Personal.Contains(k)) settings[k] = node?.DeepClone();
        doc["settings"] = settings;
    }

    // ---------------- reads ----------------

    private JsonObject? PresetOf(Keys keys, string id) =>
        string.IsNullOrEmpty(id) ? null
            : keys.Presets.FirstOrDefault(p => Str(p["id"]) == id)
                ?? throw new SourceException("That preset is gone. Pick another one.");

    // Checks an Xtream login from this device before it goes into someone's account, so a
    // mistyped login is caught early.
    public async Task<object> CheckAsync(LoginInput input, CancellationToken ct)
    {
        // Tested as an Xtream source through SourceManager; the account information that the
        // server gives back is returned.
        var (_, info) = await _sources.TestAsync(new SourceInput
        {
            Kind = "xtream", Url = input.Url, Username = input.Username, Password = input.Password,
        }, ct);
        return info ?? throw new SourceException("That server didn't say anything about the account.");
    }

    /// <summary>
    /// Creates a new account on the server with a fresh data key and a starting document built from
    /// the optional preset and login.
    /// </summary>
    public async Task<object> CreateAsync(PersonInput input, CancellationToken ct)
    {
        var email = (input.Email ?? "").Trim();
        // Only a shape check: an @ and at least five characters.
        if (!email.Contains('@') || email.Length < 5) throw new SourceException("Enter their email address.");
        if ((input.Password ?? "").Length < 8) throw new SourceException("Choose a password of at least 8 characters.");
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            // An empty preset id means no preset; an unknown id throws.
            var preset = PresetOf(keys, input.Preset);
            var doc = EmptyDoc();
            if (preset is not null) ApplySettings(doc, preset);
            // A playlist entry is added only when a URL is given.
            if (input.Playlist is { } login && !string.IsNullOrWhiteSpace(login.Url))
            {
                var (key, entry) = NewPlaylist(login, 1);
                if (preset is not null) ApplyPreset(doc, key, entry, preset);
                Obj(doc, "playlists")[key] = entry;
            }
            var dataKey = RandomNumberGenerator.GetBytes(32);
            // NewKdf wraps the data key under the password, and the admin escrow is added beside
            // it, so both the person and this admin key can open the data.
            var kdf = CloudSync.NewKdf(input.Password, dataKey);
            kdf["admin"] = Escrow(dataKey, keys.Public);
            // The password and the sealed document go to the function in one call.
            var answer = await CallAsync("create", new JsonObject
            {
                ["email"] = email,
                ["password"] = input.Password,
                ["name"] = input.Name?.Trim() ?? "",
                ["preset"] = Str(preset?["name"]),
                ["kdf"] = kdf,
                ["data"] = SealDoc(dataKey, doc),
            }, ct);
            Log.Info("Set up a TvPal account for " + email);
            return new { id = Str(answer["id"]) };
        }
        finally { _gate.Release(); }
    }

    // ---------------- one person ----------------

    public async Task<object> DetailAsync(string id, CancellationToken ct)
    {
        var keys = await KeysAsync(ct);
        return Dto(await OpenAsync(id, keys, ct));
    }

    /// <summary>
    /// Fetches one person and opens as much as it can. Doc is null when they have never saved or
    /// the key won't open; DataKey is null when the escrow won't open.
    /// </summary>
    private async Task<Opened> OpenAsync(string id, Keys keys, CancellationToken ct)
    {
        var info = await CallAsync("get", new JsonObject { ["id"] = id }, ct);
        var opened = new Opened
        {
            Info = info,
            Rev = Num(info["rev"]) is { } rev ? (long)rev : 0,
            Kdf = info["kdf"] as JsonObject,
        };
        var cipher = Str(info["data"]);
        // Removed from Info so Dto, which returns Info fields, never carries the sealed parts.
        info.Remove("kdf");
        info.Remove("data");
        // No kdf or no data means the account has never saved, so DataKey and Doc stay null.
        if (opened.Kdf is null || cipher is null) return opened;
        opened.DataKey = Unescrow(opened.Kdf["admin"], keys);
        // The escrowed copy didn't open with this admin key, so the document is left unread.
        if (opened.DataKey is null) return opened;
        try
        {
            opened.Doc = JsonNode.Parse(CloudSync.Open(opened.DataKey,
                Convert.FromBase64String(cipher), CloudSync.DataAad))?.AsObject();
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException)
        {
            // A different key or a truncated file: show the account without its data
            // rather than failing on every open.
            Log.Warn("A person's saved TvPal data could not be opened: " + e.Message);
        }
        return opened;
    }

    // What the People screen shows of one person: their editable settings and a summary
    // of each playlist.
    private static object Dto(Opened o)
    {
        var doc = o.Doc;
        var settings = new JsonObject();
        if (doc is not null)
            foreach (var (k, v) in Obj(doc, "settings"))
                if (Editable.Contains(k)) settings[k] = v?.DeepClone();
        // Playlist values that aren't objects are skipped, and the rest are ordered by their login
        // sort, with a missing sort counted as 0.
        var playlists = (doc is null ? Array.Empty<KeyValuePair<string, JsonNode?>>()
                : Obj(doc, "playlists").Where(kv => kv.Value is JsonObject).ToArray())
            .Select(kv =>
            {
                var e = (JsonObject)kv.Value!;
                var login = Obj(e, "login");
                var kind = Str(login["kind"]) ?? "";
                int CountOf(string part, string k) => Obj(e, part).Count(x => x.Key.StartsWith(k + ":", StringComparison.Ordinal));
                return new
                {
                    key = kv.Key,
                    name = Str(login["name"]) ?? "Playlist",
                    kind,
                    host = kind == "m3u" ? ServerOf(Str(login["url"])) : Str(login["url"]),
                    username = Str(login["username"]),
                    enabled = login["enabled"] is not JsonValue v || v.GetValueKind() != JsonValueKind.False,
                    sort = Num(login["sort"]) ?? 0,
                    hidden = new { live = CountOf("hidden", "live"), movie = CountOf("hidden", "movie"), series = CountOf("hidden", "series") },
                    favourites = new { live = CountOf("fav", "live"), movie = CountOf("fav", "movie"), series = CountOf("fav", "series") },
                    history = Obj(e, "hist").Count,
                    resume = Obj(e, "rem").Count,
                };
            })
            .OrderBy(x => x.sort);
        // locked is true when there is no kdf at all, and hasData is false whenever the document
        // couldn't be opened.
        return new
        {
            id = Str(o.Info["id"]),
            email = Str(o.Info["email"]),
            name = Str(o.Info["name"]) ?? "",
            preset = Str(o.Info["preset"]),
            createdAt = Str(o.Info["createdAt"]),
            lastSignIn = Str(o.Info["lastSignIn"]),
            updatedAt = Str(o.Info["updatedAt"]),
            rev = o.Rev,
            hasData = doc is not null,
            locked = o.Kdf is null,
            playlists = playlists.ToList(),
            settings,
        };
    }

    // ---------------- writes ----------------

    // Loads, changes and saves one person's data, starting over when one of their devices
    // saved in between.
    private async Task<object> EditAsync(string id, Action<JsonObject> edit, CancellationToken ct,
        JsonObject? label = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            // Up to four rounds. Each one reopens the latest revision and runs edit on it again,
            // so edit must depend only on the document it is given and may run several times.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var opened = await OpenAsync(id, keys, ct);
                // No kdf means they have never saved; otherwise the key or the document wouldn't
                // open.
                if (opened.Doc is null || opened.DataKey is null)
                    throw new SourceException(opened.Kdf is null
                        ? "They have no saved TvPal data yet. Use Set up again." : CantOpen);
                edit(opened.Doc);
                var save = new JsonObject
                {
                    ["id"] = id,
                    ["expected_rev"] = opened.Rev,
                    ["data"] = SealDoc(opened.DataKey, opened.Doc),
                };
                // The label fields are pushed on the same write rather than afterwards, so
                // a device that signed in between the account list and this save can't
                // put the old name back.
                if (label is not null) foreach (var (k, node) in label) save[k] = node?.DeepClone();
                var stored = await CallAsync("save", save, ct);
                // No rev in the answer means a device saved in between, so the loop reads and
                // edits again.
                if (Num(stored["rev"]) is { } rev)
                {
                    opened.Rev = (long)rev;
                    // Updated locally to now, so the returned detail shows this save without
                    // another get.
                    opened.Info["updatedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    if (label is not null) foreach (var (k, node) in label) opened.Info[k] = node?.DeepClone();
                    return Dto(opened);
                }
            }
            // Reached after four saves in a row were turned down.
            throw new SourceException("Their devices kept saving at the same moment. Try again in a minute.");
        }
        finally { _gate.Release(); }
    }

    public async Task<object> UpdateAsync(string id, PersonEdit e, CancellationToken ct)
    {
        var name = e.Name?.Trim();
        var patch = new JsonObject();
        // Settings must be a JSON object whose names are all editable and whose values are
        // strings, numbers or booleans.
        if (e.Settings is { ValueKind: JsonValueKind.Object } raw)
            foreach (var p in raw.EnumerateObject())
            {
                if (!Editable.Contains(p.Name)) throw new SourceException(p.Name + " can't be changed here.");
                if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False
                    or JsonValueKind.Number or JsonValueKind.String))
                    throw new SourceException(p.Name + " needs a plain value.");
                patch[p.Name] = JsonNode.Parse(p.Value.GetRawText());
            }
        // With no settings, only a name change is possible, and it goes through "label" without
        // opening the document.
        if (patch.Count == 0)
        {
            if (name is null) throw new SourceException("Nothing to change.");
            await CallAsync("label", new JsonObject { ["id"] = id, ["name"] = name }, ct);
            return await DetailAsync(id, ct);
        }
        // The name rides on the same save as a label field.
        return await EditAsync(id, doc =>
        {
            var settings = Obj(doc, "settings");
            foreach (var (k, node) in patch) settings[k] = node?.DeepClone();
            doc["settings"] = settings;
        }, ct, name is null ? null : new JsonObject { ["name"] = name });
    }

    public async Task<object> ApplyPresetAsync(string id, ApplyPresetInput input, CancellationToken ct)
    {
        // The keys are read before EditAsync takes the gate, so the preset is picked from the list
        // as it was at that moment.
        var keys = await KeysAsync(ct);
        var preset = PresetOf(keys, input.Preset) ?? throw new SourceException("Pick a preset.");
        return await EditAsync(id, doc =>
        {
            ApplySettings(doc, preset);
            var playlists = Obj(doc, "playlists");
            // The target playlist is the given key, else the first xtream login, else the first
            // playlist; when none matches an object, only the settings are applied.
            var key = input.Playlist
                ?? playlists.Where(kv => Str(kv.Value?["login"]?["kind"]) == "xtream").Select(kv => kv.Key).FirstOrDefault()
                ?? playlists.Select(kv => kv.Key).FirstOrDefault();
            if (key is not null && playlists[key] is JsonObject entry) ApplyPreset(doc, key, entry, preset);
        }, ct, new JsonObject { ["preset"] = Str(preset["name"]) });
    }

    public async Task<object> AddPlaylistAsync(string id, LoginInput input, CancellationToken ct)
    {
        return await EditAsync(id, doc =>
        {
            var playlists = Obj(doc, "playlists");
            // Next sort is the highest plus one: sorts 1 and 3 give 4, and no playlists give 1.
            var sort = (int)playlists.Select(kv => Num(kv.Value?["login"]?["sort"]) ?? 0).DefaultIfEmpty(0).Max() + 1;
            var (key, entry) = NewPlaylist(input, sort);
            // The key is built from the URL and username, so the same login can't be added twice.
            if (playlists.ContainsKey(key)) throw new SourceException("They have that login already.");
            playlists[key] = entry;
            doc["playlists"] = playlists;
        }, ct);
    }

    public async Task<object> UpdatePlaylistAsync(string id, string key, LoginInput input, CancellationToken ct)
    {
        return await EditAsync(id, doc =>
        {
            var playlists = Obj(doc, "playlists");
            if (playlists[key] is not JsonObject entry) throw new KeyNotFoundException("That playlist is gone from their account.");
            var login = Obj(entry, "login");
            if (Str(login["kind"]) != "xtream") throw new SourceException("Only Xtream logins can be changed here.");
            // Leaving a box blank keeps what is saved, so an Enabled toggle doesn't need
            // the password typed again to save.
            var (newKey, fresh) = NewPlaylist(new LoginInput(
                string.IsNullOrWhiteSpace(input.Url) ? Str(login["url"]) : input.Url,
                string.IsNullOrWhiteSpace(input.Username) ? Str(login["username"]) : input.Username,
                string.IsNullOrEmpty(input.Password) ? Str(login["password"]) : input.Password,
                string.IsNullOrWhiteSpace(input.Name) ? Str(login["name"]) : input.Name), (int)(Num(login["sort"]) ?? 1));
            // These fields are copied from the old login over NewPlaylist's defaults, so only the
            // URL, username, password and name can change.
            foreach (var k in new[] { "epgUrl", "epgShift", "userAgent", "output", "enabled" })
                if (login[k] is { } node) Obj(fresh, "login")[k] = node.DeepClone();
            entry["login"] = fresh["login"]!.DeepClone();
            // The same URL and username give the same key, so only the login needed replacing.
            if (newKey == key) return;
            if (playlists.ContainsKey(newKey)) throw new SourceException("They have that login already.");
            playlists.Remove(key);
            playlists[newKey] = entry.DeepClone();
            // The account id is built from the login, so the group order and pins that
            // pointed at the old one are carried to the new one rather than orphaned.
            var settings = Obj(doc, "settings");
            var groupOrder = Obj(settings, "groupOrder");
            if (groupOrder[key] is JsonObject parts) { groupOrder.Remove(key); groupOrder[newKey] = parts; settings["groupOrder"] = groupOrder; }
            if (settings["pinnedKeys"] is JsonArray pins)
                settings["pinnedKeys"] = new JsonArray([.. pins.Select(n => Str(n) is { } k && k.StartsWith(key + ":", StringComparison.Ordinal) ? (JsonNode)(newKey + k[key.Length..]) : n?.DeepClone())]);
            doc["settings"] = settings;
        }, ct);
    }

    public async Task<object> RemovePlaylistAsync(string id, string key, CancellationToken ct)
    {
        return await EditAsync(id, doc =>
        {
            if (!Obj(doc, "playlists").Remove(key)) throw new KeyNotFoundException("That playlist is gone from their account already.");
        }, ct);
    }

    // Checks one of their saved Xtream logins, so an expired subscription shows up before
    // their device tries it.
    public async Task<object> CheckPlaylistAsync(string id, string key, CancellationToken ct)
    {
        var keys = await KeysAsync(ct);
        var opened = await OpenAsync(id, keys, ct);
        // A missing playlist or login gives empty objects, so kind is null and the check below
        // reports it.
        var login = Obj(Obj(Obj(opened.Doc, "playlists"), key), "login");
        if (Str(login["kind"]) != "xtream") throw new SourceException("Only Xtream logins can be checked here.");
        return await CheckAsync(new LoginInput(Str(login["url"]), Str(login["username"]), Str(login["password"]), null), ct);
    }

    // --------- live, movie and series groups ---------

    // Their playlist's groups, fetched from their server, in their saved order, with
    // whether each is hidden.
    public async Task<object> GroupsAsync(string id, string key, string kind, CancellationToken ct)
    {
        // The actions Xtream understands, so the kind is one of three words rather than
        // anything that gets put in front of `player_api.php?action=`.
        var action = kind switch
        {
            "live" => "get_live_categories",
            "movie" => "get_vod_categories",
            "series" => "get_series_categories",
            _ => throw new SourceException("Ask for live, movie or series groups."),
        };
        var keys = await KeysAsync(ct);
        var opened = await OpenAsync(id, keys, ct);
        if (opened.Doc is null) throw new SourceException(CantOpen);
        var entry = Obj(Obj(opened.Doc, "playlists"), key);
        var login = Obj(entry, "login");
        if (Str(login["kind"]) != "xtream")
            throw new SourceException("Groups can be changed here for Xtream logins only.");
        var hidden = Obj(entry, "hidden");
        // The user agent is the login's own, else the person's non-empty setting, else this
        // device's effective one.
        var userAgent = Str(login["userAgent"])
            ?? (Str(Obj(opened.Doc, "settings")["userAgent"]) is { Length: > 0 } ua ? ua : _settings.Current.EffectiveUserAgent);
        var client = new XtreamClient(_http, Str(login["url"]) ?? "",
            Str(login["username"]) ?? "", Str(login["password"]) ?? "", userAgent);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 30-second limit on top of the caller's own token.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var rows = new List<(string Id, string Name, bool Hidden)>();
        try
        {
            // Rows without a category_id are skipped, an empty name becomes "Unnamed", and hidden
            // is looked up as "kind:id".
            await foreach (var node in client.GetArrayAsync(action, timeout.Token))
                if (Json.Str(node, "category_id") is { } gid)
                    rows.Add((gid, Json.NonEmpty(node, "category_name") ?? "Unnamed", hidden.ContainsKey(kind + ":" + gid)));
        }
        catch (HttpRequestException e) { throw new SourceException("Could not reach their server: " + e.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new SourceException("Their server did not answer in time."); }
        // The person's saved order for this account and kind, or an empty list.
        var picked = (Obj(Obj(Obj(opened.Doc, "settings"), "groupOrder"), key)[kind] as JsonArray)?.Select(Str).ToList() ?? new();
        return rows
            .Select((g, i) => new { g, i })
            .OrderBy(x => { var at = picked.IndexOf(x.g.Id); return at < 0 ? 1_000_000 + x.i : at; })
            .Select(x => (object)new { id = x.g.Id, name = x.g.Name, hidden = x.g.Hidden })
            .ToList();
    }

    // Hides and shows groups in their saved data; their devices pick it up the next time
    // they sync.
    public async Task<object> SetGroupsAsync(string id, string key, GroupsEdit g, CancellationToken ct)
    {
        if (g.Kind is not ("live" or "movie" or "series")) throw new SourceException("Say live, movie or series.");
        return await EditAsync(id, doc =>
        {
            if (Obj(doc, "playlists")[key] is not JsonObject entry)
                throw new KeyNotFoundException("That playlist is gone from their account.");
            var hidden = Obj(entry, "hidden");
            // Showing and hiding together is what an untick-then-retick does.
            foreach (var gid in g.Show ?? new()) hidden.Remove(g.Kind + ":" + gid);
            foreach (var gid in g.Hide ?? new())
                if (gid.Length > 0 && gid.Length <= 64) hidden[g.Kind + ":" + gid] = 1;
            entry["hidden"] = hidden;
        }, ct);
    }

    // Sets a new sign-in password and wraps their data key under it; the copy sealed for
    // your admin key stays as it was.
    public async Task<object> SetPasswordAsync(string id, string password, CancellationToken ct)
    {
        if ((password ?? "").Length < 8) throw new SourceException("Choose a password of at least 8 characters.");
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            var opened = await OpenAsync(id, keys, ct);
            // Rewrapping needs the opened data key and an existing escrow entry to carry over.
            if (opened.DataKey is null || opened.Kdf?["admin"] is null)
                throw new SourceException(opened.Kdf is null
                    ? "They have no saved TvPal data yet. Use Set up again." : CantOpen);
            var kdf = CloudSync.NewKdf(password, opened.DataKey);
            // The data key is unchanged, so the existing escrow copy still opens it.
            kdf["admin"] = opened.Kdf["admin"]!.DeepClone();
            await CallAsync("password", new JsonObject { ["id"] = id, ["password"] = password, ["kdf"] = kdf }, ct);
            Log.Info("Set a new password for " + Str(opened.Info["email"]));
            return new { ok = true };
        }
        finally { _gate.Release(); }
    }

    // Sets their account up again from scratch with a new data key and password.
    public async Task<object> ResetAsync(string id, PersonInput input, CancellationToken ct)
    {
        if ((input.Password ?? "").Length < 8) throw new SourceException("Choose a password of at least 8 characters.");
        await _gate.WaitAsync(ct);
        try
        {
            var keys = await KeysAsync(ct);
            // Opened only for its revision and email; none of the old data is carried over.
            var opened = await OpenAsync(id, keys, ct);
            var preset = PresetOf(keys, input.Preset);
            var doc = EmptyDoc();
            if (preset is not null) ApplySettings(doc, preset);
            if (input.Playlist is { } login && !string.IsNullOrWhiteSpace(login.Url))
            {
                var (key, entry) = NewPlaylist(login, 1);
                if (preset is not null) ApplyPreset(doc, key, entry, preset);
                Obj(doc, "playlists")[key] = entry;
            }
            var dataKey = RandomNumberGenerator.GetBytes(32);
            var kdf = CloudSync.NewKdf(input.Password, dataKey);
            kdf["admin"] = Escrow(dataKey, keys.Public);
            var data = SealDoc(dataKey, doc);
            // The document and kdf are replaced first, guarded by the revision that was read.
            var answer = await CallAsync("save", new JsonObject
            {
                ["id"] = id,
                ["expected_rev"] = opened.Rev,
                ["kdf"] = kdf,
                ["data"] = data,
                ["preset"] = Str(preset?["name"]),
            }, ct);
            // No rev means a device saved in between; there is one attempt only, and the password
            // hasn't been sent yet.
            if (Num(answer["rev"]) is null) throw new SourceException("One of their devices saved just now. Try again.");
            // The same kdf goes with the new password.
            await CallAsync("password", new JsonObject { ["id"] = id, ["password"] = input.Password, ["kdf"] = kdf.DeepClone() }, ct);
            Log.Info("Set up " + Str(opened.Info["email"]) + " again");
            return new { ok = true };
        }
        finally { _gate.Release(); }
    }

    public async Task<object> DeleteAsync(string id, CancellationToken ct)
    {
        await CallAsync("delete", new JsonObject { ["id"] = id }, ct);
        return new { ok = true };
    }

    // ---------------- shared helpers ----------------

    private static JsonObject EmptyDoc() => new()
    {
        ["v"] = 1,
        ["settings"] = new JsonObject(),
        ["playlists"] = new JsonObject(),
    };

    private static string SealDoc(byte[] dataKey, JsonObject doc) =>
        B64(CloudSync.Seal(dataKey, Encoding.UTF8.GetBytes(doc.ToJsonString()), CloudSync.DataAad));

    // A new Xtream playlist entry, keyed by its account.
    private static (string Key, JsonObject Entry) NewPlaylist(LoginInput input, int sort)
    {
        // The address is normalized by XtreamClient before it is used for the key and stored.
        var url = XtreamClient.NormalizeBase(input.Url ?? "");
        var username = (input.Username ?? "").Trim();
        var password = input.Password ?? "";
        if (username.Length == 0 || password.Length == 0)
            throw new SourceException("Enter the sub's username and password.");
        // The default name is the URL's host; new Uri throws when the address isn't absolute.
        var name = input.Name?.Trim() is { Length: > 0 } n ? n : new Uri(url).Host;
        var login = new JsonObject
        {
            ["kind"] = "xtream",
            ["name"] = name,
            ["url"] = url,
            ["username"] = username,
            ["password"] = password,
            ["epgShift"] = 0,
            ["output"] = "ts",
            ["enabled"] = true,
            ["sort"] = sort,
        };
        var entry = new JsonObject
        {
            ["login"] = login,
            ["fav"] = new JsonObject(),
            ["hidden"] = new JsonObject(),
            ["hist"] = new JsonObject(),
            ["rem"] = new JsonObject(),
            ["delay"] = new JsonObject(),
        };
        // The key comes from SourceManager.AccountKey, the same function BuildPreset uses for this
        // device's group order and pins.
        return (SourceManager.AccountKey("xtream", url, username), entry);
    }

    // The "host:port" of an address, with the default port left off. Null for anything
    // that isn't an absolute address.
    private static string? ServerOf(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
            ? (u.IsDefaultPort ? u.Host : $"{u.Host}:{u.Port}") : null;

    /// <summary>
    /// A missing or non-object child gives a new empty object that isn't attached, which is why
    /// callers that change it assign it back, as in doc["settings"] = settings.
    /// </summary>
    private static JsonObject Obj(JsonObject? parent, string name) => parent?[name] as JsonObject ?? new();

    /// <summary>
    /// Only JSON strings count; numbers, booleans and null give null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>() : null;

    /// <summary>
    /// Any JSON number is parsed from its text as a double using the invariant culture.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number &&
            double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static string B64(byte[] b) => Convert.ToBase64String(b);

    /// <summary>
    /// A missing value throws FormatException, so the callers' catch filters treat it like bad
    /// base64.
    /// </summary>
    private static byte[] B64d(string? s) => Convert.FromBase64String(s ?? throw new FormatException("Missing."));

    public void Dispose()
    {
        // Set first, so a check the timer has already queued stops at its first line.
        _disposed = true;
        _check?.Dispose();
        Forget();
    }

    /// <summary>
    /// One person's state as OpenAsync left it, changed by EditAsync after a successful save.
    /// </summary>
    private sealed class Opened
    {
        /// <summary>
        /// The "get" answer with kdf and data removed.
        /// </summary>
        public required JsonObject Info;
        public long Rev;
        public JsonObject? Kdf;
        public byte[]? DataKey;
        public JsonObject? Doc;
    }

    /// <summary>
    /// The admin key material opened for one account, held in the cache until Forget or Remember
    /// replaces it.
    /// </summary>
    private sealed class Keys(byte[] master, byte[] publicKey, ECDiffieHellman privateKey,
        List<JsonObject> presets) : IDisposable
    {
        public byte[] Master { get; } = master;
        public byte[] Public { get; } = publicKey;
        public ECDiffieHellman Private { get; } = privateKey;
        /// <summary>
        /// Settable so SavePresetsAsync can swap the list once the server has it.
        /// </summary>
        public List<JsonObject> Presets { get; set; } = presets;

        /// <summary>
        /// Only the private key is disposed.
        /// </summary>
        public void Dispose() => Private.Dispose();
    }
}
