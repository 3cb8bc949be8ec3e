// Small app settings persisted as a JSON blob in the settings table.

using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorviRia.Sources;

namespace NorviRia.Data;

internal sealed class AppSettings
{
    public const string DefaultUserAgent =
        "NorviRia/0.1 (Windows NT 10.0; Win64; x64)";

    public int EpgPastDays { get; set; } = 2;
    public int EpgFutureDays { get; set; } = 3;
    public int PlaylistRefreshHours { get; set; } = 24;
    public int EpgRefreshHours { get; set; } = 12;
    public string Hwdec { get; set; } = "auto-safe";
    public string Deinterlace { get; set; } = "auto";
    public string AudioChannels { get; set; } = "auto-safe";
    // Live-TV cache size in MB, kept ahead during playback.
    public int LiveBufferMb { get; set; } = 256;
    public string UserAgent { get; set; } = "";
    public bool Clock24h { get; set; } =
        CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');
    // Which tab opens first: home, guide, live, movies or series.
    public string StartScreen { get; set; } = "guide";
    public double Volume { get; set; } = 100;
    // "provider" keeps each channel's TVG-CHNO number; "sequential" renumbers them 1, 2, 3 ….
    public string ChannelNumbers { get; set; } = "provider";
    public bool HideEmptySlots { get; set; } = true;
    // The channel group shown in the guide — "all" for everything, or a group name from the playlist.
    public string LiveGroup { get; set; } = "all";
    // Pinned groups, saved exactly as the provider names them.
    public List<string> PinnedGroups { get; set; } = new();
    // Pinned channels, as keys containing a ':' separator.
    public List<string> PinnedKeys { get; set; } = new();
    // The tips shown so far.
    public List<string> HintsSeen { get; set; } = new();
    public string TranslateTo { get; set; } = "es";
    // Optional translation service key, saved with the rest of the settings.
    public string TranslateKey { get; set; } = "";
    // The way each group's channels are sorted: group, then section ("live" | "movie" | "series"), then
    // the stream ids in order.
    public Dictionary<string, Dictionary<string, List<string>>> GroupOrder { get; set; } = new();

    // Adult-flagged channels/movies/series are hidden by default. The PIN, once set, locks that switch.
    public bool ShowAdult { get; set; }
    public bool AdultPin { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AdultLocked => AdultPin && !ShowAdult;
    // Translate subtitles the moment they appear.
    public bool TranslateSubs { get; set; }

    // Resume the last live channel when the app opens.
    public bool ResumeLastChannel { get; set; }

    // Live-TV focus behaviour: false = guide first (TiviMate-style); true = preview straight away.
    public bool PreviewOnFocus { get; set; }

    public string EffectiveUserAgent =>
        string.IsNullOrWhiteSpace(UserAgent) ? DefaultUserAgent : UserAgent.Trim();

    // Pull values back into their valid ranges (the client clamps too, but never trust it).
    public void Normalize()
    {
        EpgPastDays = Math.Clamp(EpgPastDays, 0, 14);
        EpgFutureDays = Math.Clamp(EpgFutureDays, 1, 14);
        PlaylistRefreshHours = Math.Clamp(PlaylistRefreshHours, 1, 336);
        EpgRefreshHours = Math.Clamp(EpgRefreshHours, 1, 336);
        LiveBufferMb = Math.Clamp(LiveBufferMb, 32, 2048);
        Volume = Math.Clamp(Volume, 0, 150);
        if (Hwdec is not ("auto-safe" or "auto" or "no" or "d3d11va" or "nvdec" or "dxva2"))
            Hwdec = "auto-safe";
        if (Deinterlace is not ("auto" or "yes" or "no")) Deinterlace = "auto";
        if (AudioChannels is not ("auto-safe" or "auto" or "stereo" or "5.1" or "7.1"))
            AudioChannels = "auto-safe";
        if (StartScreen is not ("home" or "guide" or "live" or "movies" or "series")) StartScreen = "guide";
        if (ChannelNumbers is not ("provider" or "sequential")) ChannelNumbers = "provider";
        string? group = LiveGroup?.Trim();
        LiveGroup = group is { Length: > 0 and <= 24 } ? group : "all";
        PinnedGroups = (PinnedGroups ?? [])
            .Select(g => g?.Trim() ?? "").Where(g => g.Length > 0).Distinct().Take(Pins.MaxGroups).ToList();
        PinnedKeys = (PinnedKeys ?? [])
            .Select(k => k?.Trim() ?? "").Where(k => k.Length > 2 && k.Length <= 160 && k.Contains(':'))
            .Distinct().Take(Pins.MaxKeys).ToList();
        HintsSeen = (HintsSeen ?? [])
            .Select(h => h?.Trim() ?? "").Where(h => h.Length > 0 && h.Length <= 40).Distinct().Take(32).ToList();
        string? lang = TranslateTo?.Trim();
        TranslateTo = lang != null
            && System.Text.RegularExpressions.Regex.IsMatch(lang, @"^[a-z]{2,3}(-[A-Za-z]{2,4})?$")
                ? lang : "es";
        TranslateKey = (TranslateKey ?? "").Trim();
        if (TranslateKey.Length > 200) TranslateKey = TranslateKey[..200];
        GroupOrder = NormalOrder(GroupOrder);
    }

    // Cleans the group order: bounded group names, known sections only, bounded and distinct stream ids.
    internal static Dictionary<string, Dictionary<string, List<string>>> NormalOrder(
        Dictionary<string, Dictionary<string, List<string>>>? order)
    {
        var result = new Dictionary<string, Dictionary<string, List<string>>>();
        foreach ((string group, var sections) in order ?? [])
        {
            if (group is not { Length: > 0 and <= 80 } || sections is null) continue;
            var clean = new Dictionary<string, List<string>>();
            foreach ((string section, var keys) in sections)
            {
                if (section is not ("live" or "movie" or "series")) continue;
                var cleanKeys = keys?
                    .Where(k => !string.IsNullOrEmpty(k) && k.Length <= 64).Distinct().Take(3000).ToList();
                if (cleanKeys is { Count: > 0 }) clean[section] = cleanKeys;
            }
            if (clean.Count > 0) result[group] = clean;
            if (result.Count == 20) break;
        }
        return result;
    }
}

internal sealed class SettingsStore
{
    private readonly object _gate = new();
    private readonly Db _db;
    private AppSettings _current;
    private string? _pin;
    private int _pinFails;
    private long _pinWaitUntil;
    private const int PinTries = 5, PinWaitSeconds = 30;

    public event Action<AppSettings>? Changed;

    public SettingsStore(Db db)
    {
        _db = db;
        using var conn = db.Open();
        string? json = Sql.Scalar<string>(conn, "SELECT value FROM settings WHERE key = 'app'");
        _pin = Sql.Scalar<string>(conn, "SELECT value FROM settings WHERE key = 'adultPin'");
        _current = Deserialize(json) ?? new AppSettings();
        _current.Normalize();
        _current.AdultPin = _pin != null; // the secret never reaches the client
        if (_pin != null) _current.ShowAdult = false; // start locked, whatever an old import left in
    }

    public AppSettings Current { get { lock (_gate) return _current; } }

    // Merge a partial update (only the keys present in the patch) and persist.
    public AppSettings Update(System.Text.Json.JsonElement patch) => Update(patch, false);

    private AppSettings Update(System.Text.Json.JsonElement patch, bool unlocking)
    {
        AppSettings next;
        lock (_gate)
        {
            // Compare ignoring case: the client sends camelCase keys while the C# properties are
            // PascalCase.
            var node = System.Text.Json.JsonSerializer.SerializeToNode(_current, Json.Web)!.AsObject();
            if (patch.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in patch.EnumerateObject())
                {
                    string? key = node.Select(p => p.Key).FirstOrDefault(k =>
                        string.Equals(k, prop.Name, StringComparison.OrdinalIgnoreCase));
                    if (key is not null)
                        node[key] = System.Text.Json.Nodes.JsonNode.Parse(prop.Value.GetRawText());
                }
            }
            next = node.Deserialize<AppSettings>(Json.Web) ?? new AppSettings();
            next.Normalize();
            next.AdultPin = _pin != null;
            // With a PIN set, only Unlock may turn adult content on.
            if (next.ShowAdult && !_current.ShowAdult && next.AdultPin && !unlocking)
                throw new NorviRia.Sources.SourceException("Enter the PIN to show adult content.");
            _current = next;
            using var conn = _db.Open();
            Sql.Exec(conn,
                "INSERT INTO settings (key, value) VALUES ('app', $v) " +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("$v", System.Text.Json.JsonSerializer.Serialize(next, Json.Web)));
        }
        Changed?.Invoke(next);
        return next;
    }

    // Persist the player volume, skipping changes under half a step.
    public void SetVolume(double volume)
    {
        lock (_gate) { if (Math.Abs(_current.Volume - volume) < 0.5) return; }
        using var doc = System.Text.Json.JsonDocument.Parse(
            "{\"volume\":" + volume.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
        Update(doc.RootElement);
    }

    // ---- PIN ------------------------------------------------------------------------------------

    public void CheckPin(string? pin)
    {
        lock (_gate) VerifyPin(pin);
    }

    public AppSettings Unlock(string? pin)
    {
        lock (_gate) VerifyPin(pin);
        using var doc = System.Text.Json.JsonDocument.Parse("{\"showAdult\":true}");
        return Update(doc.RootElement, true);
    }

    // Null clears the PIN; setting one hides adult content again.
    public AppSettings SetPin(string? current, string? pin)
    {
        if (pin is not null && !IsPin(pin)) throw new NorviRia.Sources.SourceException("The PIN must be 4 digits.");
        lock (_gate)
        {
            if (_pin != null) VerifyPin(current);
            else if (pin == null) return _current; // already cleared
            _pin = pin == null ? null : HashPin(pin, RandomNumberGenerator.GetBytes(16));
            using var conn = _db.Open();
            if (_pin == null)
                Sql.Exec(conn, "DELETE FROM settings WHERE key = 'adultPin'");
            else
                Sql.Exec(conn,
                    "INSERT INTO settings (key, value) VALUES ('adultPin', $v) " +
                    "ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", _pin));
        }
        using var patch = System.Text.Json.JsonDocument.Parse(
            pin == null ? "{}" : "{\"showAdult\":false}");
        return Update(patch.RootElement);
    }

    // Drop the PIN and its throttle, then hide adult content.
    public void ForgetPin()
    {
        lock (_gate)
        {
            if (_pin == null) return;
            _pin = null;
            _pinFails = 0;
            _pinWaitUntil = 0;
            using var conn = _db.Open();
            Sql.Exec(conn, "DELETE FROM settings WHERE key = 'adultPin'");
        }
        using var doc = System.Text.Json.JsonDocument.Parse("{\"showAdult\":false}");
        Update(doc.RootElement);
    }

    // The throttle is a speed bump in front of a 4-digit PIN (10,000 tries), not a security boundary.
    private void VerifyPin(string? pin)
    {
        if (_pin == null) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now < _pinWaitUntil)
            throw new NorviRia.Sources.SourceException(
                $"Too many wrong PINs. Try again in {_pinWaitUntil - now} seconds.");
        if (pin != null && IsPin(pin) && PinMatches(_pin, pin)) { _pinFails = 0; return; }
        if (++_pinFails < PinTries) throw new NorviRia.Sources.SourceException("Wrong PIN.");
        _pinFails = 0;
        _pinWaitUntil = now + PinWaitSeconds;
        throw new NorviRia.Sources.SourceException(
            $"Too many wrong PINs. Try again in {PinWaitSeconds} seconds.");
    }

    private static bool IsPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);

    // "salt:hash", both hex — what gets stored in the settings table.
    private static string HashPin(string pin, byte[] salt) =>
        Convert.ToHexStringLower(salt) + ":" +
        Convert.ToHexStringLower(SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(pin)]));

    private static bool PinMatches(string stored, string pin)
    {
        int i = stored.IndexOf(':');
        if (i <= 0) return false;
        byte[] salt;
        try { salt = Convert.FromHexString(stored[..i]); }
        catch (FormatException) { return false; }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(HashPin(pin, salt)), Encoding.ASCII.GetBytes(stored));
    }

    private static AppSettings? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json, Json.Web); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
