/*
 * Integration tests for file upload and download, spreadsheet import and export, and fetching a
 * remote file under a new name, all run against the hosted API through HTTP clients from the
 * shared factory. Each test signs in, sends multipart or JSON requests, and checks the response
 * body and, through factory.Scalar, the database rows the request wrote. Workbooks are built in
 * memory with ClosedXML to feed the import, and the returned export bytes are opened with
 * ClosedXML to read cells back. Each test also sends at least one bad input (unknown id, unknown
 * folder, empty sheet, path outside the template folder, non-JSON procedure, unlisted origin) and
 * asserts how it is refused.
 */
using System.Net.Http.Headers;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WELSAVAN.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests share the factory, its
/// database and its seeded rows one at a time.
/// </summary>
[Collection("api")]
public class FilesImportExportTests
{
    private readonly ApiFactory factory;

    public FilesImportExportTests(ApiFactory factory) => this.factory = factory;

    /// <summary>
    /// Wraps raw bytes as a generic binary multipart part, so the server gets the file name from
    /// the form and not from a text content type.
    /// </summary>
    private static ByteArrayContent FileContent(byte[] bytes)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return content;
    }

    [Fact]
    public async Task Uploaded_files_are_stored_in_their_folder_served_under_uploads_and_downloaded_by_id()
    {
        // Signs in as the operator account rather than the default user; the folder list and
        // upload below run under that account.
        var client = await factory.SignedIn("operator", "operator123");
        var folders = await (await client.GetAsync("/Backend/uploadFolders")).Json();
        // The first configured upload folder must be "documents", because FolderId 1 below is
        // expected to resolve to it.
        Assert.Equal("documents", folders[0].GetProperty("folderName").GetString());

        var form = new MultipartFormDataContent { { FileContent("shift notes"u8.ToArray()), "Files", "notes-1.txt" }, { new StringContent("1"), "FolderId" } };
        var uploaded = await (await client.PostAsync("/Backend/uploadFiles", form)).Json();
        var file = uploaded.GetProperty("result")[0];
        // The stored relative path is the folder name plus the original file name, for example
        // "documents/notes-1.txt".
        Assert.Equal("documents/notes-1.txt", file.GetProperty("relativePath").GetString());
        // filePath is a URL the app serves directly, so reading it back proves the bytes were
        // written where the static uploads route can find them.
        Assert.Equal("shift notes", await client.GetStringAsync(file.GetProperty("filePath").GetString()));

        // The download route takes the database id, which the API response does not return, so it
        // is read straight from UploadedFiles.
        var id = Convert.ToInt32(factory.Scalar("SELECT Id FROM UploadedFiles WHERE RelativePath = 'documents/notes-1.txt'"));
        var download = await client.GetAsync($"/Backend/files/{id}/download");
        Assert.Equal("notes-1.txt", download.Content.Headers.ContentDisposition.FileName);
        Assert.Equal("shift notes", await download.Content.ReadAsStringAsync());

        // An id with no row and a FolderId with no folder are both answered with 400, not 404 or
        // 500.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/Backend/files/999999/download")).StatusCode);
        var unknownFolder = new MultipartFormDataContent { { FileContent(new byte[] { 1 }), "Files", "x.bin" }, { new StringContent("42"), "FolderId" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/Backend/uploadFiles", unknownFolder)).StatusCode);
    }

    /// <summary>
    /// Builds an .xlsx in memory with one sheet, "Data", writing rows[r][c] into the 1-based cell
    /// (r + 1, c + 1); called with no rows it returns a workbook whose only sheet is empty.
    /// </summary>
    private static byte[] Workbook(params object[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Data");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = rows[r][c];
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // ToArray copies the stream's contents, so the bytes stay valid after the stream is
        // disposed at the end of the method.
        return stream.ToArray();
    }

    [Fact]
    public async Task Import_hands_the_rows_of_the_first_sheet_and_the_form_parameters_to_the_procedure()
    {
        var client = await factory.SignedIn();
        // Enough rows for the JSON parameter to span several TDS packets.
        var rows = new[] { new object[] { "Name", "Value" }, new object[] { "Si", 0.25 } }
            .Concat(Enumerable.Range(1, 299).Select(i => new object[] { $"Trace element {i}", i / 1000.0 })).ToArray();
        // "Parameters[0].Name" and "Parameters[0].Value" use indexed form keys, which model
        // binding collects into a list of parameters passed to the procedure named in "Method".
        var form = new MultipartFormDataContent
        {
            { new StringContent("DATA.ImportMeasurements"), "Method" },
            { new StringContent("Batch"), "Parameters[0].Name" },
            { new StringContent("B-731"), "Parameters[0].Value" },
            { FileContent(Workbook(rows)), "FormFiles", "lab.xlsx" }
        };
        var response = await client.PostAsync("/Backend/Import", form);
        var imported = await response.Json();
        // 301 sheet rows minus the header row give 300 data rows (Si plus 299 trace elements);
        // both the procedure's return value and its "Imported" column must report that count.
        Assert.Equal(300, imported.GetProperty("returnValue").GetInt32());
        Assert.Equal(300, imported.GetProperty("tables")[0].GetProperty("rows")[0].GetProperty("Imported").GetInt32());
        // Checks that one row arrived with its number unchanged and tagged with the signed-in user
        // and the form's Batch value.
        Assert.Equal(0.25, Convert.ToDouble(factory.Scalar("SELECT Value FROM Measurements WHERE Name = 'Si' AND ImportedBy = 'admin' AND Batch = 'B-731'")));

        var empty = new MultipartFormDataContent
        {
            { new StringContent("DATA.ImportMeasurements"), "Method" },
            { FileContent(Workbook()), "FormFiles", "empty.xlsx" }
        };
        // A workbook whose first sheet is empty is refused with an error message, not passed to
        // the procedure.
        var refused = await client.PostAsync("/Backend/Import", empty);
        Assert.Contains("has no rows", (await refused.Json()).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Export_returns_the_file_that_the_procedure_fills_from_the_template()
    {
        var client = await factory.SignedIn();
        // The procedure fills the named template; the layout checked below is a title in row 1,
        // headers in row 2 and one row per line from row 3.
        var response = await client.PostAsJsonAsync("/Backend/Export", new { Method = "REPORT.ExportLines", FileName = "Default.xlsx" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet(1);
        Assert.Equal("WELSAVAN report", sheet.Cell(1, 1).GetString());
        Assert.Equal(new[] { "Id", "Name", "Area" }, sheet.Row(2).Cells(1, 3).Select(c => c.GetString()));
        Assert.Equal(new[] { "Caster 1", "Casting" }, sheet.Row(3).Cells(2, 3).Select(c => c.GetString()));
        // Two rows above the data (title and header) mean the last used row is the Lines count
        // plus 2; with 3 lines that is row 5.
        Assert.Equal(Convert.ToInt32(factory.Scalar("SELECT COUNT(*) FROM Lines")) + 2, sheet.LastRowUsed().RowNumber());

        // A file name that climbs out of the template folder with ".." is refused with an "Invalid
        // file name" message instead of being read.
        var outside = await client.PostAsJsonAsync("/Backend/Export", new { Method = "REPORT.ExportLines", FileName = "../appsettings.json" });
        Assert.Equal("Invalid file name", (await outside.Json()).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task ExportExcel_orders_the_sheets_and_columns_and_adds_the_other_result_sets()
    {
        var client = await factory.SignedIn();
        // Three sheet requests: result set 0 with a name and two captioned columns, result set 1
        // with every column, and a third pointing at result set 7; ShowAllSheets asks for the
        // other result sets too.
        var request = new
        {
            Method = "REPORT.GetLineReport",
            FileName = "lines.xlsx",
            ShowAllSheets = true,
            Sheets = new object[]
            {
                new { Order = 0, ResultSetIndex = 0, SheetName = "Lines", Columns = new object[] { new { ColumnName = "area", Order = 0 }, new { ColumnName = "name", Caption = "Line", Order = 1 } } },
                new { Order = 2, ResultSetIndex = 1, ShowAllColumns = true },
                new { Order = 0, ResultSetIndex = 7 }
            }
        };
        var response = await client.PostAsJsonAsync("/Backend/ExportExcel", request);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // Sheets with no SheetName are named by position, so the workbook holds "Sheet 1", "Lines"
        // and "Sheet 3" in that order.
        Assert.Equal(new[] { "Sheet 1", "Lines", "Sheet 3" }, workbook.Worksheets.Select(w => w.Name));
        var lines = workbook.Worksheet("Lines");
        // Only the two listed columns appear on "Lines", so the third header cell is empty; the
        // caption "Line" replaces the column name.
        Assert.Equal(new[] { "Line", "Area", "" }, new[] { lines.Cell(1, 1).GetString(), lines.Cell(1, 2).GetString(), lines.Cell(1, 3).GetString() });
        Assert.Equal("Caster 1", lines.Cell(2, 1).GetString());
        Assert.Equal("Casting", lines.Cell(2, 2).GetString());
        Assert.Equal("Area", workbook.Worksheet("Sheet 1").Cell(1, 1).GetString());
        Assert.Equal("admin", workbook.Worksheet("Sheet 3").Cell(2, 1).GetString());

        // With ShowAllColumns the listed column comes first and every other column follows once;
        // "NAME" still matches the "Name" column although its case differs.
        var allColumns = new { Method = "REPORT.GetLineReport", FileName = "lines.xlsx", Sheets = new object[] { new { ResultSetIndex = 0, ShowAllColumns = true, Columns = new object[] { new { ColumnName = "NAME" } } } } };
        using var all = new XLWorkbook(await (await client.PostAsJsonAsync("/Backend/ExportExcel", allColumns)).Content.ReadAsStreamAsync());
        Assert.Equal(new[] { "Name", "Id", "Area", "" }, all.Worksheet(1).Row(1).Cells(1, 4).Select(c => c.GetString()));
    }

    [Fact]
    public async Task Exports_of_one_file_name_at_once_each_answer_their_own_rows()
    {
        var client = await factory.SignedIn();
        var areas = Enumerable.Range(0, 8).Select(i => i % 2 == 0 ? "Casting" : "Melt").ToList();
        // Eight exports with the same FileName run at once, alternating Casting and Melt, so any
        // file or state shared by name between requests would mix rows from the two areas.
        var responses = await Task.WhenAll(areas.Select(area => client.PostAsJsonAsync("/Backend/ExportExcel", new
        {
            Method = "PLANT.GetLines",
            FileName = "same.xlsx",
            Parameters = new[] { new { Name = "Area", Value = area } },
            Sheets = new object[] { new { ResultSetIndex = 0, ShowAllColumns = true } }
        })));
        for (var i = 0; i < areas.Count; i++)
        {
            Assert.Equal(HttpStatusCode.OK, responses[i].StatusCode);
            using var workbook = new XLWorkbook(await responses[i].Content.ReadAsStreamAsync());
            // Skips the header row and checks that every data row holds the area this request
            // asked for in column 3.
            Assert.All(workbook.Worksheet(1).RowsUsed().Skip(1), row => Assert.Equal(areas[i], row.Cell(3).GetString()));
        }
    }

    [Fact]
    public async Task ExportExcelJSON_writes_the_columns_and_rows_of_the_json()
    {
        var client = await factory.SignedIn();
        // Inserts an extra line first, so the JSON export must include a row that was not seeded.
        await client.Execute("PLANT.InsertLine", ("Name", "Pickling 2"), ("Area", "Finishing"));
        var response = await client.PostAsJsonAsync("/Backend/ExportExcelJSON", new { Method = "PLANT.GetLinesJSON", FileName = "lines-json.xlsx" });
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet("data");
        Assert.Equal(new[] { "Id", "Name", "Area" }, sheet.Row(1).Cells(1, 3).Select(c => c.GetString()));
        // One header row plus one row per line, so the last used row is the Lines count plus 1.
        Assert.Equal(Convert.ToInt32(factory.Scalar("SELECT COUNT(*) FROM Lines")) + 1, sheet.LastRowUsed().RowNumber());
        var added = sheet.RowsUsed().Single(r => r.Cell(2).GetString() == "Pickling 2");
        Assert.Equal("Finishing", added.Cell(3).GetString());
        // The Id cell is compared as a double, which shows that JSON numbers are written as
        // numeric cells and not as text.
        Assert.Equal(Convert.ToDouble(factory.Scalar("SELECT Id FROM Lines WHERE Name = 'Pickling 2'")), added.Cell(1).GetDouble());

        // A procedure that returns no JSON result makes this endpoint answer 400.
        var noJson = await client.PostAsJsonAsync("/Backend/ExportExcelJSON", new { Method = "PLANT.GetLines", FileName = "none.xlsx" });
        Assert.Equal(HttpStatusCode.BadRequest, noJson.StatusCode);
    }

    [Fact]
    public async Task Ih_path_answers_the_configured_database_path()
    {
        var client = await factory.SignedIn();
        // The endpoint returns the configured path as plain text, exactly as stored in settings.
        Assert.Equal("[IH_100020].[dbo]", await client.GetStringAsync("/Backend/ih-path"));
    }

    [Fact]
    public async Task GetAndRename_downloads_a_listed_origin_under_the_new_name_and_refuses_others()
    {
        // Starts a second, separate web app to act as the remote server the API downloads from.
        await using var source = WebApplication.CreateBuilder().Build();
        source.Urls.Add("http://127.0.0.1:0");
        // Both URLs use port 0, so Kestrel binds two different free ports; after start the two
        // addresses are distinct origins, one listed in settings and one not.
        source.Urls.Add("http://127.0.0.1:0");
        source.MapGet("/report.csv", () => Results.Text("a,b\n1,2"));
        source.MapGet("/missing.csv", () => Results.NotFound());
        await source.StartAsync();
        var (listed, unlisted) = (source.Urls.First(), source.Urls.Last());

        // Adds only the first origin to DownloadOrigins in a derived host, so this client's app
        // allows the first address and not the second.
        using var app = factory.WithWebHostBuilder(b => b.UseSetting("AppSettings:DownloadOrigins:0", listed));
        var client = app.CreateClient();
        var url = Uri.EscapeDataString(listed + "/report.csv");
        var response = await client.GetAsync($"/files/GetAndRename?url={url}&newFilename=renamed.csv");
        // The response carries the requested name in Content-Disposition and the remote body
        // unchanged.
        Assert.Equal("renamed.csv", response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal("a,b\n1,2", await response.Content.ReadAsStringAsync());

        var missing = await client.GetAsync($"/files/GetAndRename?url={Uri.EscapeDataString(listed + "/missing.csv")}&newFilename=x.csv");
        // A 404 from an allowed origin is passed through as 404, while any URL on an unlisted
        // origin is refused with 400 before being fetched.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        var other = await client.GetAsync($"/files/GetAndRename?url={Uri.EscapeDataString(unlisted + "/report.csv")}&newFilename=x.csv");
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
    }
}
