// Stand-in for the TvPal cloud project (auth, REST and functions), as src/Cloud/CloudSync.cs calls it:
// sign-up, the password and refresh-token grants, logout, the caller's playpal_sync row, the playpal_save RPC and
// the tvpal-admin function (Admin.cs). Every call needs the apikey header; all but sign-in need a bearer token.
// State lives in CloudState, in memory.

using System.Text.Json.Nodes;

namespace StandIn;

public static class Cloud
{
    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/auth/v1/signup", async (HttpContext ctx) =>
        {
            if (NoKey(ctx)) return Refused();
            var b = await Body(ctx);
            string email = Text(b, "email"), password = Text(b, "password");
            if (!email.Contains('@')) return Error(400, "validation_failed", "Unable to validate email address: invalid format");
            if (password.Length < 6) return Error(422, "weak_password", "Password should be at least 6 characters.");
            lock (state.Lock)
            {
                var user = state.AddUser(email, password);
                if (user == null) return Error(422, "user_already_exists", "User already registered");
                return Results.Json(state.Session(user));
            }
        });

        app.MapPost("/auth/v1/token", async (HttpContext ctx, string grant_type) =>
        {
            if (NoKey(ctx)) return Refused();
            var b = await Body(ctx);
            lock (state.Lock)
            {
                if (grant_type == "password")
                {
                    var user = state.ByEmail(Text(b, "email"));
                    if (user == null || user.Password != Text(b, "password"))
                        return Error(400, "invalid_credentials", "Invalid login credentials");
                    return Results.Json(state.Session(user));
                }
                if (grant_type == "refresh_token")
                {
                    // The old refresh token stays good, so two renewals at once both succeed.
                    if (!state.Refresh.TryGetValue(Text(b, "refresh_token"), out var id) || !state.Users.TryGetValue(id, out var user))
                        return Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    return Results.Json(state.Session(user));
                }
                return Error(400, "validation_failed", "Unsupported grant type");
            }
        });

        app.MapPost("/auth/v1/logout", (HttpContext ctx) =>
        {
            if (NoKey(ctx)) return Refused();
            lock (state.Lock)
            {
                if (Caller(ctx, state) == null) return Error(401, "no_authorization", "This endpoint requires a valid Bearer token");
                state.Access.Remove(Bearer(ctx));
            }
            return Results.NoContent();
        });

        app.MapGet("/rest/v1/playpal_sync", (HttpContext ctx, string? select) =>
        {
            if (NoKey(ctx)) return Refused();
            lock (state.Lock)
            {
                var id = Caller(ctx, state);
                if (id == null) return Results.Json(new JsonObject { ["message"] = "JWT expired" }, statusCode: 401);
                var rows = new JsonArray();
                if (state.Rows.TryGetValue(id, out var row))
                {
                    var all = new JsonObject
                    {
                        ["user_id"] = id, ["rev"] = row.Rev, ["kdf"] = row.Kdf.DeepClone(), ["data"] = row.Data,
                        ["updated_at"] = row.UpdatedAt.ToString("O"),
                    };
                    var cols = (select ?? "*").Split(',', StringSplitOptions.TrimEntries);
                    var picked = new JsonObject();
                    foreach (var (k, v) in all)
                        if (cols.Contains("*") || cols.Contains(k)) picked[k] = v?.DeepClone();
                    rows.Add(picked);
                }
                return Results.Json(rows);
            }
        });

        // Stores the caller's row only when its rev is still expected_rev: answers the new rev, or null.
        app.MapPost("/rest/v1/rpc/playpal_save", async (HttpContext ctx) =>
        {
            if (NoKey(ctx)) return Refused();
            var b = await Body(ctx);
            lock (state.Lock)
            {
                var id = Caller(ctx, state);
                if (id == null) return Results.Json(new JsonObject { ["message"] = "JWT expired" }, statusCode: 401);
                if (b["new_kdf"] is not JsonObject kdf || Text(b, "new_data") is not { Length: > 0 } data)
                    return Results.Json(new JsonObject { ["message"] = "new_kdf and new_data are required" }, statusCode: 400);
                var rev = state.Rows.TryGetValue(id, out var row) ? row.Rev : 0;
                if ((long?)b["expected_rev"] != rev) return Results.Content("null", "application/json");
                state.Rows[id] = new CloudState.Row { Rev = rev + 1, Kdf = kdf.DeepClone().AsObject(), Data = data };
                return Results.Json(rev + 1);
            }
        });

        app.MapPost("/functions/v1/tvpal-admin", async (HttpContext ctx) =>
        {
            if (NoKey(ctx)) return Refused();
            string? id;
            lock (state.Lock) id = Caller(ctx, state);
            if (id == null) return Results.Json(new JsonObject { ["error"] = "Sign in first." }, statusCode: 401);
            var (status, body) = Admin.Run(state, id, await Body(ctx));
            return Results.Json(body, statusCode: status);
        });
    }

    static bool NoKey(HttpContext ctx) => ctx.Request.Headers["apikey"] != CloudState.Key;

    static IResult Refused() => Results.Json(new JsonObject { ["message"] = "Invalid API key" }, statusCode: 401);

    static IResult Error(int status, string code, string msg) =>
        Results.Json(new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = msg }, statusCode: status);

    static string Bearer(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    /// <summary>The user id of the bearer token, or null. Call under Lock.</summary>
    static string? Caller(HttpContext ctx, CloudState state) =>
        state.Access.TryGetValue(Bearer(ctx), out var id) && state.Users.ContainsKey(id) ? id : null;

    static async Task<JsonObject> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    static string Text(JsonObject b, string name) => b[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
