/*
 * Builds a printable PDF of one completed inspection form. The form's id comes from the route and
 * is sent to a stored procedure through the execution service. The procedure returns two tables:
 * one row per answered question, and the answer options for each section. Those rows become
 * FormInstance objects and a map from section name to its distinct option names. QuestPDF then
 * lays out an A4 page. The asset name is the header and the date, shift and crew sit in a box. An
 * optional comments box follows, then one table per section and a sign-off block. The tables and
 * sign-off text depend on the layout code of the first kept row, "T" or "D".
 */
using Microsoft.AspNetCore.Mvc;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MES.Framework.API.Controllers
{
    public class FormsPDFController : Controller
    {
        /// <summary>
        /// Set once by the constructor and used only to run the procedure that supplies all the
        /// data for the PDF.
        /// </summary>
        private IExecutionService _executionService;
        public FormsPDFController(IExecutionService executionService)
        {
            _executionService = executionService;
        }

        /// <summary>
        /// One row of the main result table. Every value is kept as a string, and null or missing
        /// columns are stored as empty strings, so the rendering code never checks for null.
        /// </summary>
        public class FormInstance
        {
            public string QuestionText { get; set; }
            public string ProductionDate { get; set; }
            public string Shift { get; set; }
            public string Crew { get; set; }
            public string SectionName { get; set; }
            public string AssetName { get; set; }
            public string SectionTitle { get; set; }
            public string LayoutParameters { get; set; }
            /// <summary>
            /// In layout "D" a cell gets an "X" only when this is exactly "1". Defective is read
            /// the same way.
            /// </summary>
            public string Acceptable { get; set; }
            public string Defective { get; set; }
            public string NA { get; set; }
            public string LayoutCode { get; set; }
            public string Comments { get; set; }
            /// <summary>
            /// Comment text for the whole form, copied onto every row. Only the first non-empty
            /// value across the rows is printed.
            /// </summary>
            public string FormInstanceComments { get; set; }

            /// <summary>
            /// In layout "T" this is compared with each option name of its section to decide which
            /// column gets the "X".
            /// </summary>
            public string SelectedOptionText { get; set; }
        }

        /// <summary>
        /// The id is bound from the route segment. The action returns 404 when the procedure yields
        /// no printable rows; otherwise it returns the PDF as a stream.
        /// </summary>
        [HttpGet("pdf/{formInstanceId}")]
        public async Task<IActionResult> GetFormInstancePdf(int formInstanceId)
        {
            // Runs the procedure with the form id as its only parameter. Everything below reads
            // the tables in the returned response.
            var response = _executionService.ExecuteWithoutUser(new ExecuteRequest
            {
                Method = "FORMS.GetFormInstanceToPdf",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "FormInstanceId", Value = formInstanceId }
                }
            });

            var instances = new List<FormInstance>();
            var optionsBySectionDict = new Dictionary<string, List<string>>();
            string formInstanceComments = string.Empty;

            if (response.Tables != null && response.Tables.Count > 0)
            {
                // The first table holds one row per question. The second holds the option list
                // used to build the answer columns of layout "T".
                var mainTable = response.Tables?.First();
                var optionsTable = response.Tables[1];

                if (optionsTable != null)
                {
                    foreach (var row in optionsTable.Rows)
                    {
                        if (row != null)
                        {
                            // If a column is absent, the out value stays null, and the ?? below
                            // turns it into an empty string. A row without a section name is
                            // therefore filed under the empty-string key.
                            row.TryGetValue("SectionName", out var sectionName);
                            row.TryGetValue("OptionText", out var optionText);

                            var section = sectionName?.ToString() ?? string.Empty;
                            var option = optionText?.ToString() ?? string.Empty;

                            // Options are grouped per section and duplicates are dropped, keeping
                            // first-seen order. For example, rows (S1, Good), (S1, Good), (S1,
                            // Poor) give S1 → [Good, Poor].
                            if (!optionsBySectionDict.ContainsKey(section))
                            {
                                optionsBySectionDict[section] = new List<string>();
                            }

                            if (!optionsBySectionDict[section].Contains(option))
                            {
                                optionsBySectionDict[section].Add(option);
                            }
                        }
                    }
                }

                if (mainTable != null)
                {
                    foreach (var row in mainTable.Rows)
                    {
                        if (row != null)
                        {
                            // Each column is read separately so that any missing column becomes
                            // null rather than throwing. The column names must match the
                            // procedure's output exactly.
                            row.TryGetValue("QuestionText", out var questionText);
                            row.TryGetValue("ProductionDate", out var productionDate);
                            row.TryGetValue("Shift", out var shift);
                            row.TryGetValue("Crew", out var crew);
                            row.TryGetValue("SectionName", out var sectionName);
                            row.TryGetValue("AssetName", out var assetName);
                            row.TryGetValue("SectionTitle", out var sectionTitle);
                            row.TryGetValue("LayoutParameters", out var layoutParameters);
                            row.TryGetValue("Acceptable", out var acceptable);
                            row.TryGetValue("Defective", out var defective);
                            row.TryGetValue("NA", out var na);
                            row.TryGetValue("LayoutCode", out var layoutCode);
                            row.TryGetValue("Comments", out var comments);
                            row.TryGetValue("FormInstanceComments", out var formInstanceCommentsLocal);
                            row.TryGetValue("SelectedOptionText", out var selectedOptionText);

                            var section = sectionName?.ToString() ?? string.Empty;
                            var rowFormInstanceComments = formInstanceCommentsLocal?.ToString() ?? string.Empty;

                            // The first row with a non-empty form comment wins. Later rows cannot
                            // overwrite it, even if their text differs.
                            if (string.IsNullOrEmpty(formInstanceComments))
                            {
                                formInstanceComments = rowFormInstanceComments;
                            }

                            var instance = new FormInstance
                            {
                                QuestionText = questionText?.ToString() ?? string.Empty,
                                ProductionDate = productionDate?.ToString() ?? string.Empty,
                                Shift = shift?.ToString() ?? string.Empty,
                                Crew = crew?.ToString() ?? string.Empty,
                                SectionName = section,
                                AssetName = assetName?.ToString() ?? string.Empty,
                                SectionTitle = sectionTitle?.ToString() ?? string.Empty,
                                LayoutParameters = layoutParameters?.ToString() ?? string.Empty,
                                Acceptable = acceptable?.ToString() ?? string.Empty,
                                Defective = defective?.ToString() ?? string.Empty,
                                NA = na?.ToString() ?? string.Empty,
                                LayoutCode = layoutCode?.ToString() ?? string.Empty,
                                Comments = comments?.ToString() ?? string.Empty,
                                FormInstanceComments = rowFormInstanceComments,
                                SelectedOptionText = selectedOptionText?.ToString() ?? string.Empty
                            };

                            // Rows whose section name is "-" are read but never kept, so they add
                            // neither question lines nor a section table. Rows with an empty
                            // section are still kept here.
                            if (section != "-")
                            {
                                instances.Add(instance);
                            }
                        }
                    }
                }
            }

            // An unknown form, or one whose rows are all placeholders, has nothing to print.
            if (instances.Count == 0)
            {
                return NotFound();
            }

            // Header fields and the layout code all come from the first kept row, so every row of
            // a form is expected to share the asset, date, shift, crew and layout.
            var firstInstance = instances[0];
            var layout = firstInstance.LayoutCode;
            // Groups keep the order in which each section first appears in the main table. Rows
            // with a blank or whitespace section name stay in instances but are left out of the
            // section tables.
            var groupedBySection = instances.GroupBy(i => i.SectionName).Where(g => !string.IsNullOrWhiteSpace(g.Key));

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A4 page with 5 mm margins and 10-point default text. Sizes set on single
                    // texts below override that default.
                    page.Size(PageSizes.A4);
                    page.Margin(5, Unit.Millimetre);
                    page.PageColor("#ffffff");
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // The asset name of the first kept row is the page header, centered in
                    // 16-point semibold.
                    page.Header()
                        .AlignCenter()
                        .Text(firstInstance.AssetName)
                        .SemiBold().FontSize(16).FontColor("#000000");

                    page.Content()
                        .PaddingVertical(5, Unit.Millimetre)
                        .Column(x =>
                        {
                            // Blank Text("") items added to this column below act as empty lines
                            // between blocks, on top of the 3-point spacing.
                            x.Spacing(3, Unit.Point);
                            x.Item().Border(1, Unit.Point).BorderColor("#bdbdbd").Padding(5, Unit.Point)
                            .Column(y =>
                            {
                                y.Item().AlignCenter()
                                .Text($"Date: {firstInstance.ProductionDate}    Shift: {firstInstance.Shift}    Crew: {firstInstance.Crew}")
                                .SemiBold().FontSize(12).FontColor("#000000");
                            });
                            x.Item().Text("");

                            // The comments box appears only when some row carried a non-whitespace
                            // form comment.
                            if (!String.IsNullOrWhiteSpace(formInstanceComments))
                            {
                                x.Item().Border(1, Unit.Point).BorderColor("#bdbdbd").Padding(5, Unit.Point)
                                .Column(y =>
                                {
                                    y.Item().AlignLeft().Text("Comments:").SemiBold();
                                    y.Item().AlignLeft().Text(formInstanceComments);
                                });
                                x.Item().Text("");
                            }
                            // Layout "D" prints two bordered instruction banners before the
                            // section tables. Layout "T" prints none.
                            if (layout == "D")
                            {
                                x.Item().Border(1, Unit.Point).BorderColor("#bdbdbd")
                                .Column(y =>
                                {
                                    y.Item().AlignCenter().Text("THE FOLLOWING ITEMS SHALL BE CHECKED. OTHER ITEMS MAY APPLY.");
                                    y.Item().AlignCenter().Text("OPERATOR'S CONDITION CODE : A = ACCEPTABLE | D = DEFECTIVE").Bold();
                                });

                                x.Item().Border(1, Unit.Point).BorderColor("#bdbdbd")
                                .Column(y =>
                                {
                                    y.Item().AlignCenter().Text("ANY ITEM MARKED [ D ] SHALL BE REPORTED TO YOUR SUPERVISOR IMMEDIATELY.");
                                    y.Item().AlignCenter().Text("DO NOT RUN GOLF CART WITHOUT MANAGEMENT APPROVAL").Bold().Underline();
                                });
                            }

                            if (instances != null)
                            {
                                foreach (var sectionGroup in groupedBySection)
                                {
                                    var sectionName = sectionGroup.Key;
                                    var firstGroup = sectionGroup.First();
                                    var sectionTitle = firstGroup.SectionTitle;

                                    // Options are sorted with the default string comparer, so
                                    // column order does not depend on row order. A section with no
                                    // entry in the options table gets no option columns.
                                    var sectionOptionsList = optionsBySectionDict.ContainsKey(sectionName)
                                        ? optionsBySectionDict[sectionName].OrderBy(o => o).ToList()
                                        : new List<string>();

                                    x.Item().Table(table =>
                                    {
                                        table.ColumnsDefinition(columns =>
                                        {
                                            // Layout "T" uses one question column (weight 5), one
                                            // column per option (weight 2) and a comments column
                                            // (weight 2). With three options the weights are
                                            // 5,2,2,2,2 = 13, so the question column takes 5/13 of
                                            // the width.
                                            if (layout == "T")
                                            {
                                                columns.RelativeColumn(5);
                                                foreach (var option in sectionOptionsList)
                                                {
                                                    columns.RelativeColumn(2);
                                                }
                                                columns.RelativeColumn(2);
                                            }

                                            if (layout == "D")
                                            {
                                                // Layout "D" always has four columns: question,
                                                // acceptable, defective and notes, with weights 5,
                                                // 3, 3 and 4.
                                                columns.RelativeColumn(5);
                                                columns.RelativeColumn(3);
                                                columns.RelativeColumn(3);
                                                columns.RelativeColumn(4);
                                            }
                                        });

                                        table.Header(header =>
                                        {
                                            if (layout == "T")
                                            {
                                                // The header has two lines. The first holds the
                                                // section name plus one blank cell spanning the
                                                // other options+1 columns. The second holds the
                                                // section title, each option name and "Comments".
                                                // With three options the first line fills 1+4 = 5
                                                // columns and the second 1+3+1 = 5.
                                                header.Cell().Element(Block).AlignCenter().Text($"{sectionName}");
                                                header.Cell().ColumnSpan((uint)(sectionOptionsList.Count + 1)).Element(Block).Text("");
                                                header.Cell().Element(Block).AlignCenter().Text($"{sectionTitle}");
                                                foreach (var option in sectionOptionsList)
                                                {
                                                    header.Cell().Element(Block).Text($"{option}");
                                                }
                                                header.Cell().Element(Block).Text($"Comments");
                                            }

                                            if (layout == "D")
                                            {
                                                // The first header cell reads "Hour Meter Reading",
                                                // while each body row puts its question text under
                                                // it.
                                                header.Cell().Element(Block).ExtendHorizontal().AlignCenter().Text("Hour Meter Reading");
                                                header.Cell().Element(Block).ExtendHorizontal().AlignCenter().Text("Acceptable");
                                                header.Cell().Element(Block).ExtendHorizontal().AlignCenter().Text("Defective");
                                                header.Cell().Element(Block).ExtendHorizontal().AlignCenter().Text("Notes");
                                            }
                                        });

                                        // Body cells are placed at explicit row and column
                                        // positions. The counter restarts at 1 for each section's
                                        // table, and data rows are numbered separately from the
                                        // header rows.
                                        uint row = 1;
                                        foreach (var instance in sectionGroup)
                                        {
                                            table.Cell()
                                                .Row(row).Column(1)
                                                .Element(BlockLeft)
                                                .Text(instance.QuestionText);

                                            if (layout == "T")
                                            {
                                                // Column 1 holds the question, so option cells start
                                                // at 2. After the loop col equals options+2, which
                                                // is the comments column defined last.
                                                uint col = 2;
                                                foreach (var option in sectionOptionsList)
                                                {
                                                    // The match is exact and case-sensitive. Because
                                                    // options were deduplicated, a row gets at most one
                                                    // "X", and none if its selected text matches no
                                                    // listed option.
                                                    var value = instance.SelectedOptionText == option ? "X" : "";
                                                    table.Cell().Row(row).Column(col)
                                                        .Element(BlockLeft)
                                                        .Text(value);
                                                    col++;
                                                }

                                                table.Cell().Row(row).Column(col)
                                                    .Element(BlockLeft)
                                                    .Text(instance.Comments);
                                            }

                                            if (layout == "D")
                                            {
                                                // Acceptable and Defective are marked separately, so
                                                // a row may show "X" in both columns or in neither.
                                                var value = instance.Acceptable == "1" ? "X" : "";
                                                table.Cell().Row(row).Column(2)
                                                    .Element(BlockLeft)
                                                    .Text(value);
                                                value = instance.Defective == "1" ? "X" : "";
                                                table.Cell().Row(row).Column(3)
                                                    .Element(BlockLeft)
                                                    .Text(value);
                                                table.Cell().Row(row).Column(4)
                                                    .Element(BlockLeft)
                                                    .Text(instance.Comments);
                                            }

                                            // Advances to the next body row, so each question of
                                            // the section gets its own table line.
                                            row++;
                                        }
                                        // Adds a blank spacer item to the outer page column, below
                                        // this section's table, before the next section starts.
                                        x.Item().Text("");
                                    });

                                }
                            }

                            x.Item().Text("");
                            if (layout == "T")
                            {
                                // A thin grey top border draws a rule between the last table and
                                // the sign-off lines of layout "T".
                                x.Item().BorderTop(1, Unit.Point).BorderColor("#9e9e9e").Padding(1, Unit.Point);
                                x.Item().Padding(5, Unit.Point).Column(y =>
                                {
                                    y.Item().AlignLeft()
                                    .Text("List Attachment : ____________________________________________________________________(J -Hooks, Spreader bars, Magnets etc.)")
                                    .Bold();
                                    y.Item().Text("");
                                    y.Item().AlignLeft()
                                    .Text("Certified Operator Signature : __________________________________ Supervisor Signature : ______________________________________")
                                    .Bold();
                                    y.Item().Text("");
                                    y.Item().AlignLeft()
                                    .Text("All inspections shall be forwarded to CRANE CREW mailbox. Repaired by/Date: _________________________________________")
                                    .Bold();
                                });
                            }

                            // Layout "D" ends with centered return instructions and signature
                            // lines, then left-aligned repair and "DID NOT USE" lines.
                            if (layout == "D")
                            {
                                x.Item().Column(y =>
                                {
                                    y.Item().AlignCenter()
                                    .Text($"AFTER CHECKING ALL ITEMS ABOVE, SIGN AND RETURN TO YOUR SUPERVISOR");
                                    y.Item().AlignCenter()
                                    .Text($"OPERATORS SIGNATURE :_____________ SUPERVISORS SIGNATURE :______________");
                                    y.Item().AlignCenter()
                                    .Text($"ANY OIL LEAKS ARE TO BE REPORTED TO SUPERVISOR IMMEDIATELY");
                                    y.Item().AlignCenter()
                                    .Text($"ALL INSPECTIONS MUST BE TURNED IN TO TRUCK SHOP").Bold().Underline();
                                    y.Item().Text("");
                                    y.Item().AlignLeft()
                                    .Text("Repaired by/Date:_____________________________________________").Bold();
                                    y.Item().AlignLeft()
                                    .Text("___________________________ DID NOT USE").Bold();
                                });
                            }
                        });

                    // Every page gets a centered footer of "Page" followed by the current page
                    // number.
                    page.Footer()
                        .AlignCenter()
                        .Text(x =>
                        {
                            x.Span("Page ");
                            x.CurrentPageNumber();
                        });
                });
            });

            // The stream is not disposed here: FileStreamResult takes ownership of it and disposes
            // it after the response body is written.
            var memoryStream = new MemoryStream();
            document.GeneratePdf(memoryStream);
            await memoryStream.FlushAsync();
            // Rewinds the stream after generation. Without this, reading would start at the end
            // and the response body would be empty.
            memoryStream.Position = 0;
            return new FileStreamResult(memoryStream, "application/pdf");
        }

        /// <summary>
        /// Shared cell style: grey 1-point border, the given background, 5-point vertical and
        /// 10-point horizontal padding, and content centered both ways.
        /// </summary>
        static IContainer BlockStyle(IContainer container, string backgroundColor)
        {
            return container
                .Border(1, Unit.Point).BorderColor("#bdbdbd")
                .Background(backgroundColor)
                .PaddingVertical(5, Unit.Point)
                .PaddingHorizontal(10, Unit.Point)
                .AlignCenter()
                .AlignMiddle();
        }

        /// <summary>
        /// Applies the same border, padding and centering as BlockStyle, with the caller's
        /// background color.
        /// </summary>
        static IContainer BlockLeftStyle(IContainer container, string backgroundColor)
        {
            return container
                .Border(1, Unit.Point).BorderColor("#bdbdbd")
                .Background(backgroundColor)
                .PaddingVertical(5, Unit.Point)
                .PaddingHorizontal(10, Unit.Point)
                .AlignCenter()
                .AlignMiddle();
        }

        /// <summary>
        /// Used for table header cells, giving them a light grey background.
        /// </summary>
        static IContainer Block(IContainer container)
        {
            return BlockStyle(container, "#eeeeee");
        }

        /// <summary>
        /// Used for table body cells, giving them a white background.
        /// </summary>
        static IContainer BlockLeft(IContainer container)
        {
            return BlockLeftStyle(container, "#ffffff");
        }
    }
}
