// Stand-in for the Microsoft Graph "me" endpoint that Azure AD sign-in calls: GET /v1.0/me answers
// the user that a known bearer token belongs to, from users.json beside this assembly, and 401
// for any other token.
using System.Text.Json;

namespace GraphStub;

public static class GraphMe
{
    public static WebApplication Create(params string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var users = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")));
        app.MapGet("/v1.0/me", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
            return users.TryGetValue(token, out var user) ? Results.Json(user) : Results.Unauthorized();
        });
        return app;
    }
}
