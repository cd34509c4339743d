/*
 * Integration tests for the trend series endpoint, the tag tree and the grade CSV import workflow.
 * The series tests read seeded values at one per minute from Start and check raw mode, bucketed
 * aggregation, envelope bands and input validation against numbers worked out from that seed. The
 * grade tests upload a CSV, start a background job, poll its status until complete, then check the
 * database, the import log and the cleanup of job state. Job state is removed in a fixed order:
 * reading the import log deletes the log file and then the job status, and DELETE removes a job
 * directly.
 */
namespace WELSAVAN.Tests;

[Collection("api")]
public class TrendingAndGradesTests
{
    // 2026-01-01 00:00 UTC in Unix milliseconds; the seeded trend values start here, one a minute.
    private const long Start = 1767225600000;
    private readonly ApiFactory factory;

    public TrendingAndGradesTests(ApiFactory factory) => this.factory = factory;

    /// <summary>
    /// Posts a series request anonymously, requires 200 and returns the parsed body for the caller
    /// to inspect.
    /// </summary>
    private async Task<JsonElement> Series(object request)
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/Series", request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Json();
    }

    [Fact]
    public async Task Series_raw_returns_the_points_in_request_order_with_the_anchor_before_start()
    {
        // Minutes 10 through 14 give five points for tag 1; TagIds order [3, 1] sets the series
        // order, so tag 3 (no data) is series[0].
        var series = await Series(new { Start = Start + 10 * 60000, End = Start + 14 * 60000, SampleCount = 0, TagIds = new[] { 3, 1 } });
        Assert.Empty(series.GetProperty("series")[0].EnumerateArray());
        var points = series.GetProperty("series")[1].EnumerateArray().ToList();
        // Six points: the five in range plus one anchor at minute 9, the last value before Start,
        // so a line can be drawn from the left edge.
        Assert.Equal(6, points.Count);
        Assert.Equal(Start + 9 * 60000, points[0].GetProperty("timestamp").GetInt64());
        Assert.Equal(5, series.GetProperty("shownCounts")[1].GetInt32());
        // The anchor is left out of both counts, which stay at 5.
        Assert.Equal(5, series.GetProperty("rawCounts")[1].GetInt64());
        Assert.Equal(JsonValueKind.Null, series.GetProperty("bucketStats").ValueKind);
    }

    [Fact]
    public async Task Series_bucketed_aggregates_each_bucket_by_the_mode()
    {
        // End is one millisecond before minute 60, so 6 samples split the hour into six 10-minute
        // buckets, each taking its maximum.
        var request = new { Start, End = Start + 60 * 60000 - 1, SampleCount = 6, AggregationMode = "MAX", TagIds = new[] { 1 } };
        var series = await Series(request);
        var values = series.GetProperty("series")[0].EnumerateArray().Select(p => p.GetProperty("value").GetSingle()).ToList();
        Assert.Equal(6, values.Count);
        Assert.All(values, v => Assert.Equal(1522.5f, v));
        var stats = series.GetProperty("bucketStats")[0][0];
        // Ten values per bucket sum to 15112.5, a mean of 1511.25, with a maximum of 1522.5 and a
        // first value of 1500.
        Assert.Equal(10, stats.GetProperty("valueCount").GetInt64());
        Assert.Equal(15112.5, stats.GetProperty("valueSum").GetDouble());
        Assert.Equal(JsonValueKind.Null, series.GetProperty("bands").ValueKind);

        // Sends the mode in lowercase, so the mode name is matched without regard to case.
        var first = await Series(new { request.Start, request.End, request.SampleCount, AggregationMode = "first", request.TagIds });
        Assert.Equal(1500f, first.GetProperty("series")[0][0].GetProperty("value").GetSingle());
    }

    [Fact]
    public async Task Series_envelope_returns_bands_of_min_and_max()
    {
        // Two samples over the hour give two 30-minute buckets per tag; envelope adds a min/max
        // band per bucket for every tag.
        var series = await Series(new { Start, End = Start + 60 * 60000 - 1, SampleCount = 2, AggregationMode = "envelope", TagIds = new[] { 1, 2 } });
        var band = series.GetProperty("bands")[0][0];
        Assert.Equal(1500f, band.GetProperty("min").GetSingle());
        Assert.Equal(1522.5f, band.GetProperty("max").GetSingle());
        Assert.Equal(2, series.GetProperty("bands")[1].GetArrayLength());
        // The series value in envelope mode is 1511.25, the same as the 10-minute mean computed
        // above, not the min or max.
        Assert.Equal(1511.25f, series.GetProperty("series")[0][0].GetProperty("value").GetSingle());
    }

    [Fact]
    public async Task Series_rejects_start_after_end_and_a_missing_tag_list()
    {
        var client = factory.CreateClient();
        var late = await client.PostAsJsonAsync("/Series", new { Start = Start + 1, End = Start, SampleCount = 0, TagIds = new[] { 1 } });
        Assert.Equal(HttpStatusCode.BadRequest, late.StatusCode);
        Assert.Contains("Start must be less than End", await late.Content.ReadAsStringAsync());
        var empty = await client.PostAsJsonAsync("/Series", new { Start, End = Start + 1, SampleCount = 0, TagIds = Array.Empty<int>() });
        // An empty tag list does not give a validation error but a "No data found" message; its
        // status code is not checked.
        Assert.Contains("No data found", await empty.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Tag_children_of_the_root_and_of_a_node()
    {
        var client = factory.CreateClient();
        var root = await (await client.GetAsync("/Tag/root/children")).Json();
        Assert.Equal(new[] { "Caster", "Furnace" }, root.EnumerateArray().Select(t => t.GetProperty("tagName").GetString()));
        // Root children are group nodes with a null tagId, listed by name as Caster then Furnace.
        Assert.Equal(JsonValueKind.Null, root[0].GetProperty("tagId").ValueKind);

        var furnace = (await (await client.GetAsync("/Tag/Furnace/children")).Json()).EnumerateArray().ToList();
        Assert.Equal("D", furnace[0].GetProperty("tagType").GetString());
        Assert.Equal("A", furnace[1].GetProperty("tagType").GetString());
        // Children of Furnace include a "D" tag and then an "A" tag; only the "A" tag's maxValue
        // of 1700 is checked.
        Assert.Equal(1700, furnace[1].GetProperty("maxValue").GetDouble());
    }

    private static MultipartFormDataContent File(string name, string content)
    {
        // The part must be named "file" for the grades upload endpoint to bind it.
        return new MultipartFormDataContent { { new StringContent(content), "file", name } };
    }

    /// <summary>
    /// Polls the job status up to 100 times, 50 ms apart (about 5 seconds), and returns as soon as
    /// isComplete is true; otherwise throws so the test fails instead of hanging.
    /// </summary>
    private static async Task<JsonElement> WaitForCompletion(HttpClient client, string jobId)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var status = await (await client.GetAsync($"/api/grades/processing-status/{jobId}")).Json();
            if (status.GetProperty("isComplete").GetBoolean()) return status;
            await Task.Delay(50);
        }

        throw new TimeoutException("The grade import did not complete");
    }

    [Fact]
    public async Task Grades_import_workflow_writes_grades_and_limits_and_hands_out_the_log_once()
    {
        var client = await factory.SignedIn();
        // Columns C to J hold Max/Min pairs for C, Ni, Mn and Si. Row 1 has Mn_Max -1 (column G)
        // and Si_Min "abc" (column J); row 2 has Mn min 0.95 above max 0.9 (column H) and leaves
        // Ni and Si blank.
        var csv = "GradeName,Comments,C_Max,C_Min,Ni_Max,Ni_Min,Mn_Max,Mn_Min,Si_Max,Si_Min\n"
                + "DEMO-1010,Updated,0.12,0.07,0.5,0.2,-1,0,0.4,abc\n"
                + "T-NEW-1,Fresh,0.3,0.1,,,0.9,0.95,,\n";
        var upload = await (await client.PostAsync("/api/grades", File("grades.csv", csv))).Json();
        var fileId = upload.GetProperty("fileId").GetString();

        // The job id comes back in the "message" property, and every later call is keyed on it.
        var job = await (await client.PostAsJsonAsync("/api/grades/process-file", new { FileId = fileId })).Json();
        var status = await WaitForCompletion(client, job.GetProperty("message").GetString());
        var result = status.GetProperty("result");
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

        var grades = result.GetProperty("processedGrades").EnumerateArray().ToList();
        Assert.True(grades[0].GetProperty("isExistingGrade").GetBoolean());
        Assert.Equal("C", grades[0].GetProperty("deletedElements")[0].GetProperty("elementName").GetString());
        Assert.Equal("Partial", grades[0].GetProperty("importStatus").GetString());
        Assert.False(grades[1].GetProperty("isExistingGrade").GetBoolean());
        // Only C and Mn count for the new grade because its Ni and Si cells are blank; Mn with min
        // above max is still imported, marked as a warning.
        Assert.Equal(2, grades[1].GetProperty("importedElements").GetInt32());
        var minAboveMax = grades[1].GetProperty("elements").EnumerateArray().Single(e => e.GetProperty("elementName").GetString() == "Mn");
        Assert.Equal("Warning", minAboveMax.GetProperty("importStatus").GetString());
        // The existing grade DEMO-1010, GradeId 1, receives the new C maximum of 0.12, compared to
        // 5 decimal places.
        Assert.Equal(0.12, Convert.ToDouble(factory.Scalar("SELECT MaxValue FROM GradeChemistryLimit l JOIN Element e ON e.Id = l.ElementId WHERE l.GradeId = 1 AND e.Name = 'C'")), 5);
        // Ni appears in the header but must not create a second Element row.
        Assert.Equal(1L, Convert.ToInt64(factory.Scalar("SELECT COUNT(*) FROM Element WHERE Name = 'Ni'")));

        var jobId = job.GetProperty("message").GetString();
        var logFile = Path.Combine("Uploads", $"import_log_{jobId}.txt");
        Assert.True(System.IO.File.Exists(logFile));
        var log = await (await client.GetAsync($"/api/grades/import-log/{jobId}")).Content.ReadAsStringAsync();
        Assert.Contains("Column G, element \"Mn\" was not imported due to negative value", log);
        Assert.Contains("Column H, element \"Mn\" has Min value (0.95) greater than Max value (0.9)", log);
        Assert.Contains("Column J, element \"Si\" has a value that is not a number -> element not imported", log);
        // Si with a non-numeric Min is skipped, so grade 1 has no Si limit row.
        Assert.Null(factory.Scalar("SELECT e.Id FROM GradeChemistryLimit l JOIN Element e ON e.Id = l.ElementId WHERE l.GradeId = 1 AND e.Name = 'Si'"));
        // Fetching the log once deletes the file and the job, so a second fetch and a later status
        // request both give 404.
        Assert.False(System.IO.File.Exists(logFile));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/grades/import-log/{jobId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/grades/processing-status/{jobId}")).StatusCode);
    }

    [Fact]
    public async Task Grades_job_delete_cleanup_and_unknown_file()
    {
        var client = await factory.SignedIn();
        // An unknown file id is answered right away with success false instead of starting a job.
        var job = await (await client.PostAsJsonAsync("/api/grades/process-file", new { FileId = "no-such-file" })).Json();
        Assert.False(job.GetProperty("success").GetBoolean());

        var upload = await (await client.PostAsync("/api/grades", File("header-only.csv", "GradeName,Comments\n"))).Json();
        var started = await (await client.PostAsJsonAsync("/api/grades/process-file", new { FileId = upload.GetProperty("fileId").GetString() })).Json();
        var jobId = started.GetProperty("message").GetString();
        var status = await WaitForCompletion(client, jobId);
        // A CSV with only a header still completes as a job, and its result states that there are
        // no data rows.
        Assert.Equal("File does not contain data rows", status.GetProperty("result").GetProperty("message").GetString());
        // Deleting a finished job removes its status, so polling it afterwards gives 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/grades/job/{jobId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/grades/processing-status/{jobId}")).StatusCode);

        var cleanup = await (await client.PostAsync("/api/grades/cleanup-orphaned-files", null)).Json();
        Assert.True(cleanup.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Grades_demo_file_downloads_and_other_file_types_are_refused()
    {
        var client = await factory.SignedIn();
        var demo = await client.GetAsync("/api/grades/download-demo");
        // The demo template is served as text/csv and starts with the same GradeName,Comments
        // header that the importer reads.
        Assert.Equal("text/csv", demo.Content.Headers.ContentType.MediaType);
        Assert.StartsWith("GradeName,Comments", await demo.Content.ReadAsStringAsync());

        // A .txt upload is refused with 400 before any file id is issued.
        var other = await client.PostAsync("/api/grades", File("notes.txt", "hello"));
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
        Assert.Contains("File type not supported", await other.Content.ReadAsStringAsync());
    }
}
