// Stand-in for the cloud project's `tvpal-admin` server function, as src/Cloud/People.cs calls it.
// Only accounts named as admins when the stand-in started may call it (`me` answers 403 to anyone else). For the
// caller: me (their admin key and sealed presets), setup, reseal, presets. For other people's accounts: list, create
// (a real user with a sync row that their CloudSync opens), get, save (a new rev, or none when expected_rev is
// stale), password, label, delete. Everything it keeps is in CloudState.

using System.Text.Json.Nodes;

namespace StandIn;

public static class Admin
{
    public static (int Status, object? Body) Run(CloudState state, string userId, JsonObject body)
    {
        lock (state.Lock)
        {
            var me = state.Users[userId];
            if (!state.Admins.Contains(me.Email)) return Error(403, "This account isn't a TvPal admin.");
            var mine = me.Admin ??= new JsonObject();
            switch (Text(body, "action"))
            {
                case "me":
                    return (200, new JsonObject
                    {
                        ["publicKey"] = mine["publicKey"]?.DeepClone(),
                        ["sealed"] = mine["sealed"]?.DeepClone(),
                        ["presets"] = mine["presets"]?.DeepClone(),
                    });
                case "setup":
                    if (mine["publicKey"] != null) return Error(409, "Your admin key is already set up.");
                    mine["publicKey"] = body["publicKey"]?.DeepClone();
                    mine["sealed"] = body["sealed"]?.DeepClone();
                    return Ok();
                case "reseal":
                    if (mine["publicKey"] == null) return Error(400, "Set up your admin key first.");
                    mine["sealed"] = body["sealed"]?.DeepClone();
                    return Ok();
                case "presets":
                    mine["presets"] = body["presets"]?.DeepClone();
                    return Ok();
                case "list":
                    return (200, new JsonObject
                    {
                        ["people"] = new JsonArray([.. state.Users.Values.Where(u => u.Id != userId)
                            .OrderBy(u => u.Email).Select(u => (JsonNode)Info(state, u))]),
                    });
                case "create":
                    var user = state.AddUser(Text(body, "email"), Text(body, "password"));
                    if (user == null) return Error(409, "There's already an account with that email.");
                    user.Name = Text(body, "name");
                    user.Preset = body["preset"]?.GetValue<string>();
                    state.Rows[user.Id] = new CloudState.Row { Rev = 1, Kdf = Obj(body, "kdf"), Data = Text(body, "data") };
                    return (200, new JsonObject { ["id"] = user.Id });
            }
            if (!state.Users.TryGetValue(Text(body, "id"), out var person)) return Error(404, "That account is gone.");
            state.Rows.TryGetValue(person.Id, out var row);
            switch (Text(body, "action"))
            {
                case "get":
                    var info = Info(state, person);
                    info["kdf"] = row?.Kdf.DeepClone();
                    info["data"] = row?.Data;
                    return (200, info);
                case "save":
                    // Only when nobody saved since expected_rev, as playpal_save.
                    if ((long?)body["expected_rev"] != (row?.Rev ?? 0)) return (200, new JsonObject { ["rev"] = null });
                    row = state.Rows[person.Id] = new CloudState.Row
                    {
                        Rev = (row?.Rev ?? 0) + 1,
                        Kdf = body["kdf"] is JsonObject ? Obj(body, "kdf") : row?.Kdf ?? new JsonObject(),
                        Data = Text(body, "data"),
                    };
                    if (body.ContainsKey("name")) person.Name = Text(body, "name");
                    if (body.ContainsKey("preset")) person.Preset = body["preset"]?.GetValue<string>();
                    person.UpdatedAt = DateTimeOffset.UtcNow;
                    return (200, new JsonObject { ["rev"] = row.Rev });
                case "password":
                    person.Password = Text(body, "password");
                    if (row != null) row.Kdf = Obj(body, "kdf");
                    return Ok();
                case "label":
                    person.Name = Text(body, "name");
                    person.UpdatedAt = DateTimeOffset.UtcNow;
                    return Ok();
                case "delete":
                    state.RemoveUser(person.Id);
                    return Ok();
            }
            return Error(400, "Unknown action.");
        }
    }

    // What the People screen lists of an account.
    static JsonObject Info(CloudState state, CloudState.User u) => new()
    {
        ["id"] = u.Id,
        ["email"] = u.Email,
        ["name"] = u.Name,
        ["preset"] = u.Preset,
        ["createdAt"] = u.CreatedAt.ToString("O"),
        ["lastSignIn"] = u.LastSignIn?.ToString("O"),
        ["updatedAt"] = (state.Rows.TryGetValue(u.Id, out var r) && r.UpdatedAt > u.UpdatedAt ? r.UpdatedAt : u.UpdatedAt).ToString("O"),
        ["rev"] = r?.Rev ?? 0,
    };

    static (int, object?) Ok() => (200, new JsonObject { ["ok"] = true });

    static (int, object?) Error(int status, string message) => (status, new JsonObject { ["error"] = message });

    static JsonObject Obj(JsonObject b, string name) => b[name]?.DeepClone() as JsonObject ?? new JsonObject();

    static string Text(JsonObject b, string name) => b[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
