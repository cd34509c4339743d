using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace WELSAVAN.Tests;

[Collection("api")]
public class ExecutionTests
{
    private readonly ApiFactory factory;

    public ExecutionTests(ApiFactory factory) => this.factory = factory;

    /// <summary>
    /// Takes the first row of the first result table. It throws if the answer has no table or no
    /// row, which fails the test.
    /// </summary>
    private static JsonElement FirstRow(JsonElement response) => response.GetProperty("tables")[0].GetProperty("rows")[0];

    [Fact]
    public async Task Execute_fills_parameters_by_name_keeps_defaults_passes_the_user_and_answers_return_and_output_values()
    {
        var client = await factory.SignedIn();
        // "@NUMBER" fills the procedure's Number parameter, so the name match ignores the @ prefix
        // and letter case. Parameters left out keep their defaults, which is why Text comes back
        // as "hello".
        var echoed = await (await client.Execute("TEST.Echo", ("@NUMBER", 5))).Json();
        Assert.Equal(7, echoed.GetProperty("returnValue").GetInt32());
        Assert.Equal(5, echoed.GetProperty("outputParameters").GetProperty("Length").GetInt32());
        var row = FirstRow(echoed);
        Assert.Equal("hello", row.GetProperty("Text").GetString());
        Assert.Equal(5, row.GetProperty("Number").GetInt32());
        // UserName is filled with the signed-in user when the request does not pass one.
        Assert.Equal("admin", row.GetProperty("UserName").GetString());

        // An explicit "user" parameter is passed instead of the signed-in name. An explicit null
        // Text reaches the procedure as NULL rather than falling back to its default.
        var asked = FirstRow(await (await client.Execute("TEST.Echo", ("user", "someone"), ("Text", null))).Json());
        Assert.Equal("someone", asked.GetProperty("UserName").GetString());
        Assert.Equal(JsonValueKind.Null, asked.GetProperty("Text").ValueKind);
    }

    [Fact]
    public async Task Action_route_runs_the_procedure_it_names()
    {
        var client = await factory.SignedIn();
        // The route names the procedure itself, and an empty Parameters array runs it with its
        // defaults. Three result tables come back, the third naming the caller.
        var response = await client.PostAsJsonAsync("/Action/REPORT.GetLineReport", new { Parameters = Array.Empty<object>() });
        var tables = (await response.Json()).GetProperty("tables");
        Assert.Equal(3, tables.GetArrayLength());
        Assert.Equal("admin", tables[2].GetProperty("rows")[0].GetProperty("RequestedBy").GetString());
    }

    [Fact]
    public async Task ExecuteJSON_returns_the_parsed_json()
    {
        var client = await factory.SignedIn();
        // Here the answer is parsed JSON under result, with columns and rows, instead of the
        // tables shape Execute gives.
        var response = await client.PostAsJsonAsync("/Backend/ExecuteJSON", new { Method = "PLANT.GetLinesJSON" });
        var result = (await response.Json()).GetProperty("result");
        Assert.Equal("Name", result.GetProperty("columns")[1].GetString());
        Assert.Equal("Caster 1", result.GetProperty("rows")[0].GetProperty("Name").GetString());
    }

    [Fact]
    public async Task A_user_without_the_permission_is_refused_and_bypassed_procedures_run()
    {
        var client = await factory.SignedIn("operator", "operator123");
        // The operator may not run InsertLine. The answer is 400 with "not allowed", and the
        // Scalar check confirms no row was written.
        var refused = await client.Execute("PLANT.InsertLine", ("Name", "Refused line"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("not allowed", (await refused.Json()).GetProperty("errorMessage").GetString());
        Assert.Null(factory.Scalar("SELECT Id FROM Lines WHERE Name = 'Refused line'"));

        // SEC.GetPermissions runs for the same operator, because this procedure is exempt from the
        // permission check.
        var permissions = await client.Execute("SEC.GetPermissions");
        Assert.Equal(HttpStatusCode.OK, permissions.StatusCode);
    }

    [Fact]
    public async Task A_business_error_comes_back_as_its_message()
    {
        var client = await factory.SignedIn();
        // The Action route takes its parameters as Name/Value pairs. "Caster 1" already exists in
        // the data, so the procedure's own error message comes back with 400.
        var response = await client.PostAsJsonAsync("/Action/PLANT.InsertLine", new { Parameters = new[] { new { Name = "Name", Value = "Caster 1" } } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Line Caster 1 already exists", (await response.Json()).GetProperty("errorMessage").GetString());

        // A procedure that does not exist is also answered with 400.
        var unknown = await client.Execute("PLANT.NoSuchProcedure");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    private static async Task<List<string>> LineNames(HttpClient client, bool invalidate = false)
    {
        // InvalidateCache asks the app to drop the cached answer before running, so the list is
        // read fresh.
        var response = await (await client.PostAsJsonAsync("/Backend/Execute", new { Method = "PLANT.GetLines", InvalidateCache = invalidate })).Json();
        return response.GetProperty("tables")[0].GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("Name").GetString()).ToList();
    }

    [Fact]
    public async Task Cached_answers_are_served_until_a_write_invalidates_them_and_ws_is_told()
    {
        var client = await factory.SignedIn();
        // The cached answer is cleared first, so before holds the current rows whatever earlier
        // tests left in the cache.
        await client.PostAsJsonAsync("/Cache", new { ActionName = "PLANT.GetLines" });
        var before = await LineNames(client);
        // The insert goes straight to the database, past the app, so nothing clears the cache and
        // the next read returns the same list.
        factory.Scalar("INSERT INTO Lines (Name, Area) VALUES ('Behind the cache', 'Melt')");
        Assert.Equal(before, await LineNames(client));
        // Only the forced invalidation brings the new row into view.
        Assert.Contains("Behind the cache", await LineNames(client, invalidate: true));
        var stats = await (await client.GetAsync("/Cache/stats")).Json();
        Assert.Contains(stats.GetProperty("actions").EnumerateArray(), a => a.GetProperty("actionName").GetString() == "PLANT.GetLines");

        var invalidated = new TaskCompletionSource<string>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(factory.Server.BaseAddress, "/ws"), o =>
            {
                // The hub connection runs through the test server's in-memory handler. Long
                // polling works over plain HTTP requests, which that handler carries.
                o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        hub.On<string>("invalidated", name => invalidated.TrySetResult(name));
        await hub.StartAsync();

        // This row is inserted behind the cache. It shows afterwards only because the InsertLine
        // through the app clears the cached PLANT.GetLines.
        factory.Scalar("INSERT INTO Lines (Name, Area) VALUES ('Second behind the cache', 'Melt')");
        var insert = await client.PostAsJsonAsync("/Action/PLANT.InsertLine", new { Parameters = new[] { new { Name = "Name", Value = "Roller 9" } } });
        Assert.Equal(HttpStatusCode.OK, insert.StatusCode);
        // The write through the app must send "invalidated" with the action name to hub clients,
        // and the test waits at most 10 seconds for it.
        Assert.Equal("PLANT.GetLines", await invalidated.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var after = await LineNames(client);
        Assert.Contains("Second behind the cache", after);
        Assert.Contains("Roller 9", after);
    }

    [Fact]
    public async Task Cache_invalidation_by_name_and_by_id()
    {
        var client = await factory.SignedIn();
        // This read fills the cache, so the next insert stays hidden until an invalidation.
        await LineNames(client);
        factory.Scalar("INSERT INTO Lines (Name, Area) VALUES ('Hidden until invalidated', 'Melt')");
        // Action id 1 resolves to PLANT.GetLines, and the answer names the action it cleared.
        var byId = await (await client.PostAsJsonAsync("/Cache", new { ActionId = 1 })).Json();
        Assert.Equal("PLANT.GetLines", byId.GetProperty("actionName").GetString());
        Assert.Contains("Hidden until invalidated", await LineNames(client));

        factory.Scalar("INSERT INTO Lines (Name, Area) VALUES ('Hidden until invalidated by name', 'Melt')");
        // The bracketed form [PLANT].[GetLines] is accepted as the same name as PLANT.GetLines.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/Cache", new { ActionName = "[PLANT].[GetLines]" })).StatusCode);
        Assert.Contains("Hidden until invalidated by name", await LineNames(client));

        var unknown = await client.PostAsJsonAsync("/Cache", new { ActionId = 99 });
        // An unknown id is answered with a message that names it, and a body with neither id nor
        // name is a 400.
        Assert.Contains("ActionId 99 does not exist", await unknown.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/Cache", new { })).StatusCode);
    }

    [Fact]
    public async Task Client_telemetry_is_recorded_for_the_user()
    {
        var client = await factory.SignedIn("operator", "operator123");
        var sessionId = Guid.NewGuid();
        // The username is not in the body, so the app records it from the signed-in user. The
        // Scalar query finds the row by its session id.
        var response = await client.PostAsJsonAsync("/Telemetry/client", new { ClientId = Guid.NewGuid(), SessionId = sessionId, EventType = "page_view", Path = "/lines", ScreenWidth = 1920, DevicePixelRatio = 1.25 });
        Assert.True((await response.Json()).GetProperty("recorded").GetBoolean());
        Assert.Equal("operator", factory.Scalar($"SELECT Username FROM ClientTelemetry WHERE SessionId = '{sessionId}'"));

        // An empty SessionId makes the event invalid, so it is refused with 400.
        var invalid = await client.PostAsJsonAsync("/Telemetry/client", new { ClientId = Guid.NewGuid(), SessionId = Guid.Empty, EventType = "page_view" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }
}
