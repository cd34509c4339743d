/*
 * Integration tests that request generated PDFs of form instances and read their text back with
 * PdfPig. PageTexts fetches the PDF for an instance id, checks the content type and reduces each
 * page to its words joined by spaces, so the assertions work on plain strings per page. The three
 * forms cover a single-page T form, a D form with defective items, and a long form that must split
 * across pages.
 */
using UglyToad.PdfPig;

namespace WELSAVAN.Tests;

[Collection("api")]
public class FormsPdfTests
{
    private readonly ApiFactory factory;

    public FormsPdfTests(ApiFactory factory) => this.factory = factory;

    /// <summary>
    /// Returns one string per page; the words are joined with single spaces, so a phrase is only
    /// found when its words come out in reading order.
    /// </summary>
    private async Task<List<string>> PageTexts(int formInstanceId)
    {
        var response = await factory.CreateClient().GetAsync($"/pdf/{formInstanceId}");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        using var document = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }

    [Fact]
    public async Task A_T_form_lists_the_questions_under_their_section_options()
    {
        // Assert.Single requires that this form fits on exactly one page.
        var text = Assert.Single(await PageTexts(1));
        Assert.Contains("Overhead Crane 12", text);
        Assert.Contains("Hoist brakes hold the load", text);
        Assert.Contains("NOT OK", text);
        Assert.Contains("Checked before the first lift", text);
        Assert.Contains("Page 1", text);
        // "Header row" must not be printed, so the section header row is used for layout and not
        // shown as a question.
        Assert.DoesNotContain("Header row", text);

        // An instance id that does not exist gives 404 instead of an empty PDF.
        Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().GetAsync("/pdf/999")).StatusCode);
    }

    [Fact]
    public async Task A_D_form_marks_acceptable_and_defective_items()
    {
        var text = Assert.Single(await PageTexts(2));
        Assert.Contains("Golf Cart 7", text);
        Assert.Contains("Brakes and parking brake", text);
        Assert.Contains("Parking brake slips", text);
        // This warning text is expected on a form where an item is marked defective, here a
        // parking brake that slips.
        Assert.Contains("DO NOT RUN GOLF CART", text);
        Assert.Contains("Page 1", text);
    }

    [Fact]
    public async Task A_long_form_continues_on_new_pages_with_header_footer_and_table_header()
    {
        var pages = await PageTexts(3);
        // The form has 60 girder weld items, enough that the PDF needs at least two pages.
        Assert.True(pages.Count >= 2);
        for (var i = 0; i < pages.Count; i++)
        {
            // Every page, not only the first, repeats the equipment header at the top and a footer
            // whose number runs 1, 2, … in page order.
            Assert.StartsWith("Gantry Crane 4", pages[i]);
            Assert.EndsWith($"Page {i + 1}", pages[i]);
        }

        Assert.DoesNotContain("Girder weld 60 free of cracks", pages[0]);
        // "Item" on page 2 shows that the table header row is repeated after the page break.
        Assert.Contains("Item", pages[1]);
        Assert.Contains("Girder weld 60 free of cracks", pages[1]);
        Assert.Contains("Supervisor Signature", pages[^1]);
        // Exactly 60 matches across all pages means no item was dropped or printed twice at a page
        // break.
        Assert.Equal(60, pages.Sum(p => System.Text.RegularExpressions.Regex.Matches(p, "Girder weld").Count));
    }
}
