/*
 * Integration tests for how the host starts and serves requests: route listing, health ping,
 * frontend version hash, SPA cache headers, request logging, the OpenAPI document by environment,
 * and 401 answers to anonymous calls. Tests that need other settings or another environment build
 * a derived host with WithWebHostBuilder and dispose it, so the shared factory keeps its defaults
 * for the other tests. The logging test swaps Console.Out and restores it in a finally block,
 * which relies on the collection running its tests one at a time.
 */
using Microsoft.AspNetCore.Hosting;

namespace WELSAVAN.Tests;

[Collection("api")]
public class StartTests
{
    private readonly ApiFactory factory;

    public StartTests(ApiFactory factory) => this.factory = factory;

    [Fact]
    public async Task Routes_list_the_attribute_routed_actions_of_every_part()
    {
        // The route list covers actions from every controller group, each path shown in its
        // attribute-route template form such as "pdf/{formInstanceId}".
        var routes = await (await factory.CreateClient().GetAsync("/Backend/routes")).Json();
        var paths = routes.EnumerateArray().Select(r => r.GetProperty("path").GetString()).ToList();
        Assert.Contains("Backend/Execute", paths);
        Assert.Contains("api/grades/process-file", paths);
        Assert.Contains("pdf/{formInstanceId}", paths);
    }

    [Fact]
    public async Task Echoping_answers_true()
    {
        Assert.Equal("true", await factory.CreateClient().GetStringAsync("/Authentication/echoping"));
    }

    [Fact]
    public async Task Frontend_version_is_the_hash_of_the_index_page_and_is_not_cached()
    {
        var response = await factory.CreateClient().GetAsync("/frontend/version");
        var hash = (await response.Json()).GetProperty("hash").GetString();
        // Resolves index.html from the host's content root when IWebHostEnvironment is registered,
        // and otherwise from the current directory.
        var index = File.ReadAllBytes(Path.Combine(factory.Services.GetService(typeof(IWebHostEnvironment)) is IWebHostEnvironment env ? env.ContentRootPath : "", "ClientApp/dist/index.html"));
        // The version is the SHA-256 of the built index page as lowercase hex, so it changes
        // whenever the frontend build changes.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(index)).ToLowerInvariant(), hash);
        Assert.Equal("no-cache", response.Headers.Pragma.ToString());
    }

    [Fact]
    public async Task Spa_pages_are_served_with_no_store_and_json_is_not()
    {
        var client = factory.CreateClient();
        // An unknown client-side path falls back to the index page, and both that fallback and a
        // direct /index.html request must carry no-store.
        var page = await client.GetAsync("/orders/5");
        Assert.Contains("WELSAVAN", await page.Content.ReadAsStringAsync());
        Assert.True(page.Headers.CacheControl.NoStore);
        Assert.True((await client.GetAsync("/index.html")).Headers.CacheControl.NoStore);

        var json = await client.GetAsync("/Authentication/echoping");
        // API responses get no Cache-Control header at all, so the no-store rule applies only to
        // SPA pages.
        Assert.Null(json.Headers.CacheControl);
    }

    [Fact]
    public async Task Request_logging_writes_the_request_the_response_and_the_elapsed_time_but_no_password()
    {
        using var logging = factory.WithWebHostBuilder(b => b
            .UseSetting("AppSettings:EnableRequestResponseLogging", "true")
            .UseSetting("AppSettings:LogEllapsedTime", "true"));
        var client = logging.CreateClient();
        var console = Console.Out;
        // Output is captured into a StringWriter; the original writer is put back in finally even
        // if the request throws, so later tests still write to the real console.
        var written = new StringWriter();
        Console.SetOut(written);
        try
        {
            // These credentials are expected to fail with 400, but the request still passes
            // through the logging middleware.
            await client.PostAsJsonAsync("/Authentication/authenticate", new { Username = "admin", Password = "logged-password" });
        }
        finally
        {
            Console.SetOut(console);
        }

        // With both settings on, the log must show the received request, the response status, the
        // completion line and the elapsed-time line, each in its own format.
        var lines = written.ToString().Split('\n');
        Assert.Contains(lines, l => l.Contains("HTTP Request received POST /Authentication/authenticate"));
        Assert.Contains(lines, l => l.Contains("HTTP Response for POST /Authentication/authenticate: 400"));
        Assert.Contains(lines, l => l.Contains("HTTP Request completed POST /Authentication/authenticate"));
        Assert.Contains(lines, l => l.Contains("HTTP POST /Authentication/authenticate responded 400"));
        // The password sent in the body must not appear anywhere in the captured output.
        Assert.DoesNotContain("logged-password", written.ToString());
    }

    [Fact]
    public async Task Openapi_document_is_served_in_staging_only()
    {
        using var staging = factory.WithWebHostBuilder(b => b.UseEnvironment("Staging"));
        var document = await (await staging.CreateClient().GetAsync("/swagger/v1/swagger.json")).Json();
        Assert.True(document.GetProperty("paths").TryGetProperty("/Backend/Execute", out _));

        var production = await factory.CreateClient().GetAsync("/swagger/v1/swagger.json");
        // Outside Staging the request does not return an OpenAPI document; only the absence of a
        // "paths" key is checked.
        Assert.DoesNotContain("\"paths\"", await production.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Authorized_actions_answer_401_without_a_token()
    {
        var client = factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.Execute("TEST.Echo")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/grades/download-demo")).StatusCode);
        // A malformed bearer token is treated like a missing one and gives 401, not a server
        // error.
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Cache/stats")).StatusCode);
    }
}
