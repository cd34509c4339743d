using Microsoft.AspNetCore.Hosting;
namespace WELSAVAN.Tests;

[Collection("api")]
public class AuthenticationTests
{
    private readonly ApiFactory factory;

    public AuthenticationTests(ApiFactory factory) => this.factory = factory;

    private Task<HttpResponseMessage> Authenticate(string username, string password)
    {
        // Each call uses a fresh client without an Authorization header, so a sign-in never rides
        // on an earlier token.
        return factory.CreateClient().PostAsJsonAsync("/Authentication/authenticate", new { Username = username, Password = password });
    }

    [Fact]
    public async Task Authenticate_answers_the_user_with_tokens_and_refuses_a_wrong_or_empty_password()
    {
        var user = await (await Authenticate("operator", "operator123")).Json();
        Assert.Equal("Otto", user.GetProperty("firstName").GetString());
        Assert.Equal("operator", user.GetProperty("permissions").GetString());
        // The access token and the refresh token must differ, so one cannot stand in for the
        // other; the refresh test below relies on that.
        Assert.NotEqual(user.GetProperty("token").GetString(), user.GetProperty("refreshToken").GetString());

        var wrong = await Authenticate("operator", "wrong");
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal("Username or password is incorrect", (await wrong.Json()).GetProperty("errorMessage").GetString());
        // An empty password is refused like a wrong one, with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Authenticate("operator", "")).StatusCode);
    }

    [Fact]
    public async Task Refresh_exchanges_a_refresh_token_only()
    {
        var user = await (await Authenticate("admin", "admin123")).Json();
        var client = factory.CreateClient();
        // The refresh token goes in the query string, on a client that has no bearer header. The
        // new token sits under result.token, next to a success flag.
        var refreshed = await (await client.PostAsync("/Authentication/refresh?refreshToken=" + user.GetProperty("refreshToken").GetString(), null)).Json();
        Assert.True(refreshed.GetProperty("success").GetBoolean());
        var token = refreshed.GetProperty("result").GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The refreshed token must be accepted by an endpoint that needs authentication.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Authentication/echouser")).StatusCode);

        // An access token offered as a refresh token is refused with 400, and so is text that is
        // not a token at all.
        var withAccessToken = await factory.CreateClient().PostAsync("/Authentication/refresh?refreshToken=" + user.GetProperty("token").GetString(), null);
        Assert.Equal(HttpStatusCode.BadRequest, withAccessToken.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await factory.CreateClient().PostAsync("/Authentication/refresh?refreshToken=garbage", null)).StatusCode);
    }

    [Fact]
    public async Task Me_echouser_and_permissions_need_a_token()
    {
        var client = await factory.SignedIn();
        var me = await (await client.PostAsync("/Authentication/me", null)).Json();
        Assert.Equal("admin", me.GetProperty("username").GetString());
        // The me answer must not contain a password property at all, not even as null.
        Assert.False(me.TryGetProperty("password", out _));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Authentication/echouser")).StatusCode);
        // The permissions endpoint answers with text that names the principal, here the user name
        // Ada.
        Assert.Contains("IPrincipal-user: Ada", await client.GetStringAsync("/Authentication/permissions"));

        var anonymous = factory.CreateClient();
        // Without a bearer token, all three endpoints answer 401, not a redirect or 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/Authentication/me", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/Authentication/echouser")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/Authentication/permissions")).StatusCode);
    }

    [Fact]
    public async Task ChangePassword_lets_the_user_sign_in_with_the_new_one()
    {
        var client = await factory.SignedIn();
        // User 3 gets a new password, and the check signs in with that user's e-mail address as
        // the user name. The change is stored in the shared database.
        var changed = await client.PostAsJsonAsync("/Authentication/ChangePassword", new { UserId = 3, Password = "n3w-secret" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Authenticate("ada.lovelace@contoso.test", "n3w-secret")).StatusCode);

        var unknown = await client.PostAsJsonAsync("/Authentication/ChangePassword", new { UserId = 404, Password = "x" });
        // An unknown user id is answered with a message that names the id.
        Assert.Equal("User 404 does not exist", (await unknown.Json()).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Azure_ad_signs_in_the_user_that_graph_names()
    {
        var client = factory.CreateClient();
        var known = await (await client.PostAsJsonAsync("/Authentication/authenticate/azure-ad", new { AccessToken = "graph-token-ada" })).Json();
        Assert.Equal("Lovelace", known.GetProperty("lastName").GetString());
        Assert.False(string.IsNullOrEmpty(known.GetProperty("token").GetString()));

        // Graph knows the person behind this token, but the app has no matching user, so the
        // sign-in is refused with 400.
        var notAUser = await client.PostAsJsonAsync("/Authentication/authenticate/azure-ad", new { AccessToken = "graph-token-stranger" });
        Assert.Equal(HttpStatusCode.BadRequest, notAUser.StatusCode);
        // Graph refuses this token itself, and the app answers 400 as well.
        var refusedByGraph = await client.PostAsJsonAsync("/Authentication/authenticate/azure-ad", new { AccessToken = "unknown-token" });
        Assert.Equal(HttpStatusCode.BadRequest, refusedByGraph.StatusCode);
    }

    [Fact]
    public async Task Windows_authentication_is_reported_disabled_and_when_on_its_401_offers_negotiate()
    {
        // The body is the bare text "false", since WindowsAuthenticationEnabled is not set in the
        // shared host.
        Assert.Equal("false", await factory.CreateClient().GetStringAsync("/Authentication/is-windows-auth-enabled"));

        // Negotiate needs Kestrel's connection items, which the test server lacks.
        using var windows = factory.WithWebHostBuilder(b => b
            .UseSetting("AppSettings:WindowsAuthenticationEnabled", "true")
            .UseSetting("AppSettings:ApiClients:0", "http://client.test"));
        // UseKestrel(0) makes this derived host listen on a real socket on a port the system
        // picks. StartServer starts it, and CreateClient then talks to it over the network.
        windows.UseKestrel(0);
        windows.StartServer();
        var client = windows.CreateClient();
        var response = await client.PostAsync("/Authentication/authenticate/windows", null);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // Without credentials, the only challenge offered is Negotiate.
        Assert.Equal("Negotiate", response.Headers.WwwAuthenticate.Single().Scheme);

        // Credentialed cross-origin calls are answered for the listed client only.
        foreach (var origin in new[] { "http://client.test", "http://elsewhere.test" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/Authentication/is-windows-auth-enabled");
            request.Headers.Add("Origin", origin);
            var answer = await client.SendAsync(request);
            // The origin listed in ApiClients gets Access-Control-Allow-Origin echoed back. Any
            // other origin gets no such header, which is why TryGetValues must fail for it.
            Assert.Equal(origin == "http://client.test", answer.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowed) && allowed.Single() == origin);
        }
    }
}
