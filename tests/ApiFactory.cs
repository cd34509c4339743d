/*
 * Runs the application under test in memory, with its MES connection string aimed at a TdsServer
 * and its Graph "me" address aimed at the GraphStub app. The test classes marked
 * [Collection("api")] share one instance, so users, rows, releases and cached answers written by
 * one test are still there for the next. SignedIn gives an HTTP client that carries a bearer token
 * from the authenticate endpoint. Scalar reads or writes the database directly, around the app, so
 * tests can check what a request stored or change data behind the app's cache. Disposal stops the
 * host, then the Graph app, then the SQL server.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SqlServerStub;

namespace WELSAVAN.Tests;

/// <summary>
/// The Sample application as its Program joins it, over the SQL Server stand-in started in process
/// on a free port and the Graph stand-in.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    private readonly TdsServer sqlServer = TdsServer.StartNew();
    private readonly WebApplication graph;

    public ApiFactory()
    {
        // Port 0 lets the operating system choose the port. The Graph app is started here, before
        // the host under test is built, because ConfigureWebHost reads graph.Urls to form the
        // Graph address.
        graph = GraphStub.GraphMe.Create("--urls", "http://127.0.0.1:0");
        graph.StartAsync().GetAwaiter().GetResult();
    }

    public string ConnectionString => $"Server=127.0.0.1,{sqlServer.Port};Database=MES;User Id=test;Password=test;Encrypt=False";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        // This in-memory source is added after the app's own configuration sources, so these two
        // keys win over any values those sources give.
        builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:MES"] = ConnectionString,
            ["AppSettings:GraphMeUrl"] = graph.Urls.First() + "/v1.0/me"
        }));
    }

    public async Task<HttpClient> SignedIn(string username = "admin", string password = "admin123")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/Authentication/authenticate", new { Username = username, Password = password });
        response.EnsureSuccessStatusCode();
        // The token is read from the "token" property of the authenticate answer. If the sign-in
        // is refused, EnsureSuccessStatusCode throws first, so no client without a token is ever
        // returned.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// A scalar straight from the database, to see what a job wrote.
    /// </summary>
    public object Scalar(string sql)
    {
        // Each call opens its own connection. ExecuteScalar gives null when the query returns no
        // row, and the tests rely on that with Assert.Null. For a statement that returns no result
        // set, such as an INSERT, the answer is null as well.
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        return command.ExecuteScalar();
    }

    protected override void Dispose(bool disposing)
    {
        // The host under test goes down first, while the Graph app and the SQL server it may still
        // call are running.
        base.Dispose(disposing);
        graph.StopAsync().GetAwaiter().GetResult();
        sqlServer.Dispose();
    }
}

/// <summary>
/// xUnit builds one ApiFactory for every class in the "api" collection and runs those classes one
/// after another, not in parallel, so their shared database state is not raced.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory>
{
}

public static class Http
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Parameters are sent as a list of objects with Name and Value. A null Value is serialized as
    /// JSON null, and Method names the procedure to run.
    /// </summary>
    public static Task<HttpResponseMessage> Execute(this HttpClient client, string method, params (string Name, object Value)[] parameters)
    {
        return client.PostAsJsonAsync("/Backend/Execute", new { Method = method, Parameters = parameters.Select(p => new { p.Name, p.Value }) });
    }
}
