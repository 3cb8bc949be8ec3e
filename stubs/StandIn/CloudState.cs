// Stand-in for the cloud project's stored state (its auth users and sessions, the playpal_sync table, and who is
// an admin), kept in memory. Cloud.cs answers the auth and REST calls from it; Admin.cs (the tvpal-admin function)
// reads and changes it too. Hold Lock while touching any of it.
//
// Cloud.cs maps POST /functions/v1/tvpal-admin, after its apikey and bearer checks, to
//   Admin.Run(CloudState state, string userId, JsonObject body) → (int Status, object? Body)
// (userId: the caller's, from the bearer token; Run takes Lock itself) and answers Status with Body as JSON.

using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class CloudState
{
    /// <summary>The project's anon key: every call must carry it as its apikey header.</summary>
    public const string Key = "standin-anon-key";

    public readonly object Lock = new();
    /// <summary>Emails named as admins when the stand-in started.</summary>
    public readonly HashSet<string> Admins;
    /// <summary>Auth users by id.</summary>
    public readonly Dictionary<string, User> Users = new();
    /// <summary>Access and refresh tokens, each to its user's id.</summary>
    public readonly Dictionary<string, string> Access = new(), Refresh = new();
    /// <summary>The playpal_sync table: one row per user id.</summary>
    public readonly Dictionary<string, Row> Rows = new();

    public CloudState(IEnumerable<string> admins) => Admins = new(admins, StringComparer.OrdinalIgnoreCase);

    public sealed class User
    {
        public string Id = "", Email = "", Password = "", Name = "";
        public string? Preset;
        public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow;
        public DateTimeOffset? LastSignIn;
        /// <summary>The tvpal-admin function's own record for an admin (its keys, its presets); Admin.cs keeps it.</summary>
        public JsonObject? Admin;
    }

    public sealed class Row
    {
        public long Rev;
        public JsonObject Kdf = new();
        public string Data = "";
        public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>A user by email, or null. Call under Lock.</summary>
    public User? ByEmail(string email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a user, or answers null when the email is taken. Call under Lock.</summary>
    public User? AddUser(string email, string password)
    {
        if (ByEmail(email) != null) return null;
        var user = new User { Id = Guid.NewGuid().ToString(), Email = email.Trim().ToLowerInvariant(), Password = password };
        Users[user.Id] = user;
        return user;
    }

    /// <summary>Drops a user with their sessions and their row. Call under Lock.</summary>
    public void RemoveUser(string id)
    {
        Users.Remove(id);
        Rows.Remove(id);
        foreach (var t in Access.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) Access.Remove(t);
        foreach (var t in Refresh.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) Refresh.Remove(t);
    }

    /// <summary>A new session for a user, as the auth endpoints answer it. Call under Lock.</summary>
    public JsonObject Session(User user)
    {
        string access = Token(), refresh = Token();
        Access[access] = user.Id;
        Refresh[refresh] = user.Id;
        user.LastSignIn = DateTimeOffset.UtcNow;
        return new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "bearer",
            ["expires_in"] = 3600,
            ["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600,
            ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["id"] = user.Id, ["email"] = user.Email },
        };
    }

    static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
