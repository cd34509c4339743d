/*
 * Runs a named procedure through the execution service and returns its output as an Excel file
 * held in a memory stream. All three entry points work the same way. Each one builds a unique
 * output path in the downloads folder and runs the procedure with the request's parameters. If the
 * service reports an error, that message is returned as it stands; otherwise the file's bytes are
 * loaded into memory and the file is deleted. The template export lets the procedure write the
 * file from template and result paths passed as parameters, while the other two build the workbook
 * here through BuildSheet. Any exception inside an export is logged and comes back as ErrorMessage
 * with a null Stream instead of being thrown.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;

namespace WELSAVAN.Core.API.Services
{
    public class ExportProcedureService : IExportService
    {
        private readonly IExecutionService executionService;
        private readonly ILogger<ExecutionProcedureService> logger;
        private readonly IConfiguration configuration;

        /// <summary>
        /// Supplies TemplatesFolder and DownloadsFolder, which each export combines with a base
        /// directory on every call.
        /// </summary>
        private readonly AppSettings appSettings;

        public ExportProcedureService(IConfiguration configuration, IOptions<AppSettings> appSettings,
            ILogger<ExecutionProcedureService> logger, IExecutionService executionService)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.executionService = executionService;
            this.appSettings = appSettings.Value;
        }

        /// <summary>
        /// Template export: the procedure gets TemplateFilePath and ResultFilePath as parameters.
        /// It must report the file it produced in the ResultPath column of the first row of its
        /// first table; that file's bytes become the stream.
        /// </summary>
        public ExportResponse Export(ExportRequest model, User user)
        {
            ExportResponse response = new ExportResponse();

            try
            {
                // The templates folder is resolved from the process's current directory, while the
                // downloads folder below is resolved from the assembly's location, so the two
                // bases can differ.
                var folderPath = Environment.CurrentDirectory + "//" + appSettings.TemplatesFolder;
                logger.LogDebug("TemplatesFolder " + folderPath);
                // A null or empty FileName falls back to Default.xlsx; a name that resolves
                // outside the templates folder, such as "..\x.xlsx", makes CombineInFolder throw,
                // and the catch returns "Invalid file name".
                var path = CombineInFolder(folderPath, string.IsNullOrEmpty(model.FileName) ? "Default.xlsx" : model.FileName);

                var outputfolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appSettings.DownloadsFolder);
                logger.LogDebug("DownloadsFolder " + outputfolderPath);
                // Only the extension of the requested name survives, so "report.xlsx" becomes a
                // 32-hex-digit GUID followed by ".xlsx".
                var outputpath = OwnFileInFolder(outputfolderPath, string.IsNullOrEmpty(model.FileName) ? "Default.xlsx" : model.FileName);

                if (model.Parameters == null)
                {
                    model.Parameters = new List<Parameter>();
                }
                // Both parameters are appended to the request's own list, so a caller-supplied
                // parameter with the same name stays in the list next to them.
                model.Parameters.Add(new Parameter { Name = "TemplateFilePath", Value = path });
                model.Parameters.Add(new Parameter { Name = "ResultFilePath", Value = outputpath });

                var result = executionService.Execute(new ExecuteRequest { Method = model.Method, Parameters = model.Parameters }, user);
                response.ErrorMessage = result.ErrorMessage;

                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    return response;
                }

                // Zero tables and an empty first table both end in the same "Unable to download
                // the file" message through the catch.
                if (result.Tables.Count == 0)
                {
                    throw new Exception("Unable to download the file");
                }

                if (result.Tables[0].Rows.Count() == 0)
                {
                    throw new Exception("Unable to download the file");
                }
                // If the row has no ResultPath key, GetValueOrDefault yields null and ToString
                // throws, and that exception's message becomes the error.
                var resultPath = result.Tables[0].Rows[0].GetValueOrDefault("ResultPath").ToString();
                // The whole file is copied into memory, so the returned stream holds no file
                // handle and the delete that follows cannot affect it.
                var stream = new MemoryStream(File.ReadAllBytes(resultPath));
                File.Delete(outputpath);

                response.ErrorMessage = null;
                response.Stream = stream;

            }
            catch (Exception ex)
            {
                // The method name is logged as a structured property; only ex.Message reaches the
                // caller.
                logger.LogError(ex, "Export Proc: {Proc}", model.Method);
                response.Stream = null;
                response.ErrorMessage = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Complex export: one procedure returns several result sets, and model.Sheets maps each
        /// one to a worksheet, its name and its columns.
        /// </summary>
        public ExportResponse Export(ExportComplexRequest model, User user)
        {
            ExportResponse response = new ExportResponse();

            try
            {
                var outputfolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appSettings.DownloadsFolder);
                logger.LogDebug("DownloadsFolder " + outputfolderPath);
                var outputpath = OwnFileInFolder(outputfolderPath, string.IsNullOrEmpty(model.FileName) ? "Default.xlsx" : model.FileName);

                if (model.Parameters == null)
                {
                    model.Parameters = new List<Parameter>();
                }

                var result = executionService.Execute(new ExecuteRequest { Method = model.Method, Parameters = model.Parameters }, user);
                response.ErrorMessage = result.ErrorMessage;

                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    return response;
                }

                // Only a result with no tables is rejected here; an empty table still yields a
                // sheet with just its header row.
                if (result.Tables.Count == 0)
                {
                    throw new Exception("Unable to download the file");
                }

                using (XLWorkbook workbook = new XLWorkbook())
                {
                    int sheetIndex = 0;

                    // Sheets with a positive Order come first in ascending order, then those with
                    // Order 0 in request order; for example, orders 2, 0, 1 give 1, 2, 0. A
                    // negative Order is in neither list, so that sheet is dropped.
                    List<ExportSheet> Sheets = model.Sheets.Where(x => x.Order > 0).OrderBy(x => x.Order).ToList();
                    List<ExportSheet> SheetsWithoutOrder = model.Sheets.Where(x => x.Order == 0).ToList();
                    Sheets.AddRange(SheetsWithoutOrder);

                    List<int> TablesProcessed = new List<int>();

                    foreach (ExportSheet sheet in Sheets)
                    {
                        // A sheet whose ResultSetIndex is not below the table count is skipped and
                        // uses no sheet number; with 2 tables, index 2 is skipped.
                        if (result.Tables.Count() > sheet.ResultSetIndex)
                        {
                            // sheetIndex counts only sheets actually added, so default names run
                            // "Sheet 1", "Sheet 2" without gaps.
                            sheetIndex++;
                            var table = result.Tables[sheet.ResultSetIndex];

                            var sheetName = string.IsNullOrEmpty(sheet.SheetName) ? $"Sheet {sheetIndex}" : sheet.SheetName;
                            var worksheet = workbook.Worksheets.Add(sheetName);

                            // Recording the index lets the ShowAllSheets pass skip tables already
                            // shown; a table mapped by two sheets still appears twice.
                            TablesProcessed.Add(sheet.ResultSetIndex);
                            BuildSheet(worksheet, table, sheet);
                        }
                    }

                    // Remaining result sets are appended with all their columns, numbered after
                    // the mapped sheets. With 3 tables and one sheet mapping table 1 as "Sheet 1",
                    // table 0 becomes "Sheet 2" and table 2 becomes "Sheet 3".
                    if (model.ShowAllSheets)
                    {
                        int tableIndex = 0;

                        foreach (Table table in result.Tables)
                        {
                            if (!TablesProcessed.Exists(x => x == tableIndex))
                            {
                                sheetIndex++;
                                var sheetName = $"Sheet {sheetIndex}";
                                var worksheet = workbook.Worksheets.Add(sheetName);

                                BuildSheet(worksheet, table);
                            }

                            // tableIndex advances for every table, written or not, so it always
                            // equals the table's position in result.Tables.
                            tableIndex++;
                        }
                    }

                    // The workbook goes to disk first, in this request's own file, and is read back
                    // and deleted.
                    workbook.SaveAs(outputpath);
                    var stream = new MemoryStream(File.ReadAllBytes(outputpath));
                    File.Delete(outputpath);

                    response.ErrorMessage = null;
                    response.Stream = stream;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Export Proc: {Proc}", model.Method);
                response.Stream = null;
                response.ErrorMessage = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// JSON export: the ExecuteJSON result is read as a single table of column names and row
        /// objects and written to one sheet.
        /// </summary>
        public ExportResponse ExportFromJSON(ExportComplexRequest model, User user)
        {
            ExportResponse response = new ExportResponse();

            try
            {
                var outputfolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), appSettings.DownloadsFolder);
                logger.LogDebug("DownloadsFolder " + outputfolderPath);
                var outputpath = OwnFileInFolder(outputfolderPath, string.IsNullOrEmpty(model.FileName) ? "Default.xlsx" : model.FileName);

                if (model.Parameters == null)
                {
                    model.Parameters = new List<Parameter>();
                }

                var result = executionService.ExecuteJSON(new ExecuteRequest { Method = model.Method, Parameters = model.Parameters }, user);
                response.ErrorMessage = result.ErrorMessage;

                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    return response;
                }
                
                // A null result is rejected; a result that is not a JsonElement makes the cast
                // below throw, and the catch returns that exception's message.
                var resultado = result.Result;
                if (resultado == null)
                {
                    throw new Exception("Unable to download the file");
                }

                // The JSON result must have the members "columns" and "rows". Otherwise GetProperty
                // throws, and the catch turns that into the error message.
                var json = (System.Text.Json.JsonElement)resultado;
                var columnas = json.GetProperty("columns");
                // Each "columns" entry must be a JSON string, or GetString throws. The order of
                // this list, not the order of properties in the rows, sets the sheet's column
                // order.
                var table = new Table { Columns = columnas.EnumerateArray().Select(c => c.GetString()).ToList() };
                foreach (var row in json.GetProperty("rows").EnumerateArray())
                {
                    // Each row object becomes a dictionary keyed by property name, and a repeated
                    // name within one object makes ToDictionary throw. Properties not listed in
                    // "columns" are kept but never written, and listed columns missing from a row
                    // are written as "".
                    table.Rows.Add(row.EnumerateObject().ToDictionary(p => p.Name, p => ExecutionProcedureService.ToPlainValue(p.Value)));
                }
                
                using (XLWorkbook workbook = new XLWorkbook())
                {
                    // The "data" sheet holds the columns as its header row and each row under them.
                    var worksheet = workbook.Worksheets.Add("data");
                    BuildSheet(worksheet, table);
                    
                    workbook.SaveAs(outputpath);
                    var stream = new MemoryStream(File.ReadAllBytes(outputpath));
                    File.Delete(outputpath);

                    response.ErrorMessage = null;
                    response.Stream = stream;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Export Proc: {Proc}", model.Method);
                response.Stream = null;
                response.ErrorMessage = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Both paths are made absolute, and the combined one must start with the base folder plus
        /// a separator, ignoring case. A rooted name such as "C:\x.xlsx" makes Path.Combine drop
        /// the base, so it fails too. The caller gets the unresolved combination, not fullPath.
        /// </summary>
        private static string CombineInFolder(string folder, string fileName)
        {
            var basePath = Path.GetFullPath(folder);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // Adding the separator stops a sibling such as "TemplatesOld" from passing as inside
            // "Templates".
            var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid file name");
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// A file of the request's own in folder, with the extension of fileName once CombineInFolder
        /// has checked it, so exports of one file name at once do not share a file.
        /// </summary>
        private static string OwnFileInFolder(string folder, string fileName)
        {
            // CombineInFolder is called only for its check; a name with no extension yields a bare
            // GUID.
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + Path.GetExtension(CombineInFolder(folder, fileName)));
        }

        /// <summary>
        /// Writes bold headers in row 1 and one worksheet row per table row from row 2. Mapped
        /// columns come first, in their order; the table's remaining columns follow in table order
        /// when there is no mapping or ShowAllColumns is set.
        /// </summary>
        private void BuildSheet(IXLWorksheet worksheet, Table table, ExportSheet exportSheet = null)
        {
            int columnIndex = 0;
            var included = new List<string>();

            // Propiedades por posición
            if (exportSheet != null)
            {
                // Same ordering rule as for sheets: positive Order ascending, then Order 0 in
                // request order, with negative Order dropped.
                List<ExportColumn> columns = exportSheet.Columns.Where(x => x.Order > 0).OrderBy(x => x.Order).ToList();
                List<ExportColumn> noOrderColumns = exportSheet.Columns.Where(x => x.Order == 0).ToList();
                columns.AddRange(noOrderColumns);

                foreach (var column in columns)
                {
                    var columnCapital = (column.ColumnName ?? "").ToUpper();
                    // Matching ignores case, and the first match wins. A ColumnName of "id"
                    // matches a table column "Id", whose header is then Caption or "Id". An
                    // unmatched name is skipped and takes no column.
                    var tableColumnName = table.Columns.FirstOrDefault(x => x.ToUpper() == columnCapital);

                    if (tableColumnName != null)
                    {
                        // The table's spelling is stored, and it is later used both to exclude
                        // the column from the by-name pass and to look up row values.
                        included.Add(tableColumnName);
                        columnIndex++;
                        worksheet.Cell(1, columnIndex).Value = string.IsNullOrEmpty(column.Caption) ? tableColumnName : column.Caption;
                        worksheet.Cell(1, columnIndex).Style.Font.Bold = true;
                    }
                }
            }

            List<string> includedFinal = new List<string>();

            // Copiamos la lista actual
            includedFinal.AddRange(included);

            if (exportSheet == null || exportSheet.ShowAllColumns)
            {
                // Propiedades por nombre
                foreach (var column in table.Columns)
                {
                    // An exact comparison is enough here because included holds the table's own
                    // spelling.
                    if (!included.Exists(x => x == column))
                    {
                        columnIndex++;

                        worksheet.Cell(1, columnIndex).Value = column;
                        worksheet.Cell(1, columnIndex).Style.Font.Bold = true;

                        includedFinal.Add(column);
                    }
                }
            }

            int rowIndex = 2; // proque el encabezado esta en la fila [1]

            foreach (Dictionary<string, object> row in table.Rows)
            {
                columnIndex = 1; // las columnas deben iniciar en uno

                foreach (var column in includedFinal)
                {
                    object value = "";

                    // A column missing from a row leaves the cell as an empty string, so every
                    // written row keeps the header's column positions.
                    if (row.ContainsKey(column))
                        value = row[column];

                    worksheet.Cell(rowIndex, columnIndex).Value = value;
                    columnIndex++;
                }
                
                rowIndex++;
            }
        }
    }
}
