// Stand-in for the app's backend service: the sync endpoints and the Google sign-in endpoints, kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LarderApp.Api;

public static class ApiServer
{
    private static readonly string[] Resources = ["categories", "recipe-types", "inventory-items", "recipes"];

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        var gate = new object();
        // Rows are kept as the app wrote them (its property names, enums as strings); the body binding reads names
        // case-insensitively, so row["UserId"] finds "userId" too.
        var rows = Resources.ToDictionary(r => r, _ => new Dictionary<Guid, JsonObject>());
        var verifiers = new Dictionary<string, string>();                        // state -> PKCE code verifier
        var users = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase); // email -> user id
        var tokens = new Dictionary<string, Guid>();                              // access token -> user id

        Guid? UserOf(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            lock (gate)
                return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var user)
                    ? user : null;
        }

        app.MapPost("/api/auth/google/pkce-start", (PkceStartRequest body) =>
        {
            if (string.IsNullOrEmpty(body.State) || string.IsNullOrEmpty(body.CodeVerifier))
                return Results.BadRequest(new { error = "state and codeVerifier are required" });
            lock (gate) verifiers[body.State] = body.CodeVerifier;
            return Results.Ok();
        });

        // Google would redirect here with its code; the stand-in takes the code as the account's email.
        app.MapGet("/api/auth/google/callback", (string? code, string? state) =>
        {
            lock (gate)
            {
                if (state is null || !verifiers.Remove(state))
                    return Results.BadRequest(new { error = "unknown state" });
                if (string.IsNullOrWhiteSpace(code) || !code.Contains('@'))
                    return Results.BadRequest(new { error = "invalid code" });
                if (!users.TryGetValue(code, out var userId))
                    users[code] = userId = Guid.NewGuid();
                var accessToken = NewToken();
                tokens[accessToken] = userId;
                return Results.Redirect("larderapp://auth?access_token=" + accessToken
                    + "&refresh_token=" + NewToken()
                    + "&userId=" + userId
                    + "&email=" + Uri.EscapeDataString(code)
                    + "&name=" + Uri.EscapeDataString(DisplayName(code))
                    + "&state=" + Uri.EscapeDataString(state));
            }
        });

        var data = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            UserOf(context.HttpContext) is null ? Results.Unauthorized() : await next(context));

        foreach (var resource in Resources)
        {
            var table = rows[resource];

            data.MapGet("/" + resource, (HttpContext http) =>
            {
                var user = UserOf(http);
                lock (gate)
                    return Json("[" + string.Join(",", table.Values.Where(r => IdOf(r, "UserId") == user).Select(r => r.ToJsonString())) + "]");
            });

            data.MapPost("/" + resource, (JsonObject row, HttpContext http) => Save(table, UserOf(http)!.Value, row, null));

            data.MapPut("/" + resource + "/{id:guid}", (Guid id, JsonObject row, HttpContext http) => Save(table, UserOf(http)!.Value, row, id));

            data.MapDelete("/" + resource + "/{id:guid}", (Guid id, HttpContext http) =>
            {
                lock (gate)
                {
                    if (!table.TryGetValue(id, out var stored))
                        return Results.NoContent();
                    if (IdOf(stored, "UserId") != UserOf(http))
                        return Results.Json(new { error = "not your row" }, statusCode: 403);
                    var restrictedBy = UsersOf(resource, id).ToArray();
                    if (restrictedBy.Length > 0)
                        return Results.Json(new { restrictedBy }, statusCode: 409);
                    table.Remove(id);
                    return Results.NoContent();
                }
            });
        }

        // Create (routeId null) or update: the row must be the caller's; an update must not be older than the stored row.
        IResult Save(Dictionary<Guid, JsonObject> table, Guid user, JsonObject row, Guid? routeId)
        {
            if (IdOf(row, "Id") is not Guid id || (routeId is not null && routeId != id))
                return Results.BadRequest(new { error = "a row with a matching Id is required" });
            if (IdOf(row, "UserId") != user)
                return Results.Json(new { error = "not your row" }, statusCode: 403);
            lock (gate)
            {
                table.TryGetValue(id, out var stored);
                if (stored is not null && IdOf(stored, "UserId") != user)
                    return Results.Json(new { error = "not your row" }, statusCode: 403);
                if (routeId is not null)
                {
                    if (stored is null)
                        return Results.NotFound();
                    if (DateOf(row) < DateOf(stored))
                        return Results.Json(new { error = "stale update" }, statusCode: 409);
                }
                row["LastModifiedUtc"] = DateTime.UtcNow;
                table[id] = row;
                return Json(row.ToJsonString());
            }
        }

        // Names of the caller's rows still pointing at the row about to be deleted.
        IEnumerable<string> UsersOf(string resource, Guid id) => resource switch
        {
            "categories" => Names(rows["inventory-items"].Values.Where(i => IdOf(i, "CategoryId") == id)),
            "recipe-types" => Names(rows["recipes"].Values.Where(r => IdOf(r, "TypeId") == id)),
            "inventory-items" => Names(rows["recipes"].Values.Where(r => r["Ingredients"] is JsonArray ingredients
                && ingredients.Any(i => i is JsonObject o && IdOf(o, "InventoryItemId") == id))),
            _ => []
        };

        return app;
    }

    private static IResult Json(string json) => Results.Text(json, "application/json");

    private static Guid? IdOf(JsonObject row, string name) =>
        row[name] is JsonValue value && value.TryGetValue<Guid>(out var id) ? id : null;

    private static DateTime DateOf(JsonObject row) =>
        row["LastModifiedUtc"] is JsonValue value && value.TryGetValue<DateTime>(out var time) ? time : DateTime.MinValue;

    private static IEnumerable<string> Names(IEnumerable<JsonObject> rows) =>
        rows.Select(r => r["Name"]?.ToString() ?? "").ToList();

    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // "jane.doe@example.com" -> "Jane Doe"
    private static string DisplayName(string email) =>
        string.Join(' ', email.Split('@')[0].Split('.', '_', '-', '+').Where(p => p.Length > 0)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

public sealed record PkceStartRequest(string? State, string? CodeVerifier);
