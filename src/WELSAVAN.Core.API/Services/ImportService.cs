using ClosedXML.Excel;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Reads the first worksheet of each uploaded Excel file into rows keyed by its header row and
    /// hands them, as JSON in the parameter Data, to the import procedure.
    /// </summary>
    public class ImportService : IImportService
    {
        private readonly IExecutionService executionService;

        public ImportService(IExecutionService executionService)
        {
            this.executionService = executionService;
        }

        public ImportResponse Import(ImportRequest model, User user)
        {
            var response = new ImportResponse();
            var files = model.FormFiles ?? new List<Microsoft.AspNetCore.Http.IFormFile>();
            foreach (var file in model.ProcessFirstFile ? files.Take(1) : files)
            {
                var rows = ReadRows(file);
                if (rows.Count == 0)
                {
                    response.ErrorMessage = $"The file {file.FileName} has no rows";
                    return response;
                }

                var parameters = new List<Parameter>(model.Parameters ?? new List<Parameter>())
                {
                    new Parameter { Name = "Data", Value = System.Text.Json.JsonSerializer.Serialize(rows) }
                };
                var result = executionService.Execute(new ExecuteRequest { Method = model.Method, Parameters = parameters }, user);
                response.ErrorMessage = result.ErrorMessage;
                response.ReturnValue = result.ReturnValue;
                response.Tables.AddRange(result.Tables);
                if (result.ErrorMessage != null)
                {
                    return response;
                }
            }

            return response;
        }

        private static List<Dictionary<string, object>> ReadRows(Microsoft.AspNetCore.Http.IFormFile file)
        {
            using var stream = file.OpenReadStream();
            using var workbook = new XLWorkbook(stream);
            var sheet = workbook.Worksheets.First();
            var rows = new List<Dictionary<string, object>>();
            var used = sheet.RangeUsed();
            if (used == null)
            {
                return rows;
            }

            var header = used.FirstRow().Cells().Select(c => c.GetString()).ToList();
            foreach (var row in used.RowsUsed().Skip(1))
            {
                var values = new Dictionary<string, object>();
                for (var i = 0; i < header.Count; i++)
                {
                    var cell = row.Cell(i + 1);
                    values[header[i]] = cell.IsEmpty() ? null : cell.Value;
                }

                rows.Add(values);
            }

            return rows;
        }
    }
}
