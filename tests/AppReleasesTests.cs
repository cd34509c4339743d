/*
 * Covers the app release endpoints: multipart upload, the version check and the APK download with
 * byte ranges. All of it runs against the shared factory, so uploaded releases stay stored. Each
 * test therefore uses its own app code or version ("shopfloor" 1.10.0, "scanner" 1.0.0, and 2.0.0
 * only where every upload must be refused), so the assertions do not collide.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace WELSAVAN.Tests;

[Collection("api")]
public class AppReleasesTests
{
    /// <summary>
    /// The bytes are plain ASCII, so the first four of them read back as "PK-f" in the range test.
    /// The expected hash is computed from this same array.
    /// </summary>
    private static readonly byte[] Apk = System.Text.Encoding.ASCII.GetBytes("PK-fake-apk-contents-0123456789");
    private readonly ApiFactory factory;

    public AppReleasesTests(ApiFactory factory) => this.factory = factory;

    private static MultipartFormDataContent Release(string appCode, string version, string build, byte[] apk)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(appCode), "AppCode" }, { new StringContent("android"), "Platform" },
            { new StringContent(version), "Version" }, { new StringContent(build), "Build" }
        };
        // Passing null leaves the File part out of the form, which is how the missing-file case is
        // built.
        if (apk != null) form.Add(new ByteArrayContent(apk), "File", "app.apk");
        return form;
    }

    private async Task<JsonElement> Check(HttpClient client, string appCode, string version, string build)
    {
        var response = await client.GetAsync($"/appReleases/check?appCode={appCode}&platform=android&version={version}&build={build}");
        // Every check answer must carry Cache-Control: no-store, so a client never sees a stale
        // update decision.
        Assert.Equal("no-store", response.Headers.CacheControl.ToString());
        return await response.Json();
    }

    [Fact]
    public async Task An_allowed_user_publishes_a_release_that_checks_compare_as_versions()
    {
        var client = await factory.SignedIn();
        var upload = await client.PostAsync("/appReleases", Release("shopfloor", "1.10.0", "3", Apk));
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        var release = await upload.Json();
        // The stored hash is the SHA-256 of the uploaded bytes as lowercase hex.
        // Convert.ToHexString gives uppercase, hence ToLowerInvariant.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Apk)).ToLowerInvariant(), release.GetProperty("sha256").GetString());
        Assert.Equal($"http://localhost/appReleases/{release.GetProperty("id").GetInt32()}/download", release.GetProperty("downloadUrl").GetString());
        Assert.Equal("admin", release.GetProperty("uploadedBy").GetString());

        // The versions compare part by part: 1.10.0 is newer than 1.9.0, because 10 > 9, although
        // "1.9.0" sorts after "1.10.0" as text. The build 99 is not looked at, since the version
        // alone is lower.
        Assert.True((await Check(client, "shopfloor", "1.9.0", "99")).GetProperty("updateAvailable").GetBoolean());
        // Same version, so the build decides: 2 < 3 gives an update.
        Assert.True((await Check(client, "shopfloor", "1.10.0", "2")).GetProperty("updateAvailable").GetBoolean());
        // Equal version and build: no update, but the answer still names the current release.
        var current = await Check(client, "shopfloor", "1.10.0", "3");
        Assert.False(current.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("1.10.0", current.GetProperty("release").GetProperty("version").GetString());
    }

    [Fact]
    public async Task Uploads_are_refused_without_the_permission_a_file_or_a_field()
    {
        // The operator account lacks the upload permission, so the upload is refused with 403
        // before anything is stored.
        var refused = await (await factory.SignedIn("operator", "operator123")).PostAsync("/appReleases", Release("shopfloor", "2.0.0", "1", Apk));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        var client = await factory.SignedIn();
        var noFile = await client.PostAsync("/appReleases", Release("shopfloor", "2.0.0", "1", null));
        Assert.Equal(HttpStatusCode.BadRequest, noFile.StatusCode);
        Assert.Contains("APK file is required", await noFile.Content.ReadAsStringAsync());
        // An empty file counts as missing, and a blank version on the next line is rejected as
        // well.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/appReleases", Release("shopfloor", "2.0.0", "1", Array.Empty<byte>()))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/appReleases", Release("shopfloor", " ", "1", Apk))).StatusCode);
        // None of the refused uploads left a 2.0.0 row behind; Scalar gives null when no row
        // matches.
        Assert.Null(factory.Scalar("SELECT Id FROM AppReleases WHERE Version = '2.0.0'"));
    }

    [Fact]
    public async Task Check_needs_an_app_code_and_finds_nothing_for_an_unknown_app()
    {
        var client = await factory.SignedIn();
        // Leaving out appCode is a 400, whereas an app code that is simply unknown gets a normal
        // answer with no release.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/appReleases/check?platform=android")).StatusCode);
        var none = await Check(client, "unknown-app", "1.0", "1");
        Assert.False(none.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(JsonValueKind.Null, none.GetProperty("release").ValueKind);
    }

    [Fact]
    public async Task Download_serves_the_apk_with_its_etag_and_ranges()
    {
        var client = await factory.SignedIn();
        var release = await (await client.PostAsync("/appReleases", Release("scanner", "1.0.0", "7", Apk))).Json();
        var id = release.GetProperty("id").GetInt32();

        var request = new HttpRequestMessage(HttpMethod.Get, $"/appReleases/{id}/download");
        // Range 0-3 is inclusive, so four bytes come back: "PK-f".
        request.Headers.Range = new RangeHeaderValue(0, 3);
        var partial = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("PK-f", await partial.Content.ReadAsStringAsync());
        // The ETag is the release's sha256 in double quotes, so it changes exactly when the file's
        // content changes.
        Assert.Equal($"\"{release.GetProperty("sha256").GetString()}\"", partial.Headers.ETag.Tag);
        Assert.Equal("application/vnd.android.package-archive", partial.Content.Headers.ContentType.MediaType);

        // An id with no stored release gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/appReleases/999999/download")).StatusCode);
    }
}
