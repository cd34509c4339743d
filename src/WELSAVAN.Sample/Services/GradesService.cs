/*
 * Imports grade chemistry limits from uploaded CSV files into a backend reached through
 * IExecutionService calls. An upload is saved in the uploads folder under a new GUID name.
 * Processing finds that file by GUID, registers a status and a CancellationTokenSource under a
 * fresh job id in two static dictionaries, and runs the import on a background task. Callers poll
 * the status and then fetch the import log, which releases the job's entries; DeleteJobAsync
 * cancels and removes a job instead. The uploaded file is deleted when processing ends, and CSV
 * and import log files older than one hour are swept on each upload.
 */
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using WELSAVAN.Sample.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Globalization;

namespace WELSAVAN.Sample.Services;

/// <summary>
/// Job state lives in the static dictionaries at the end of the class, so a job started through one
/// instance can be polled, read or deleted through any other instance in the same process.
/// </summary>
public class GradesService : IGradesService
{
    /// <summary>
    /// Runs named backend methods with parameter lists; every grade, element and chemistry limit
    /// lookup or write in the import goes through ExecuteWithoutUser.
    /// </summary>
    private readonly IExecutionService _executionService;
    private readonly ILogger<GradesService> _logger;
    /// <summary>
    /// Only UploadsFolder is read from these settings; when it is null, each method that uses the
    /// folder falls back to an UploadedGrades folder under the current directory.
    /// </summary>
    private readonly AppSettings _appSettings;

    public GradesService(
        IExecutionService executionService,
        ILogger<GradesService> logger,
        IOptions<AppSettings> appSettings
        )
    {
        _executionService = executionService ?? throw new ArgumentNullException(nameof(executionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Throws if either the options wrapper or its Value is null, so later code only has to
        // handle a null UploadsFolder.
        _appSettings = appSettings?.Value ?? throw new ArgumentNullException(nameof(appSettings));
    }
	
    /// <summary>
    /// Stores the stream as {guid}{extension} and returns the GUID, which ProcessGradeFileAsync
    /// later takes as its fileId. The sweep of old files runs first, so it still happens when the
    /// extension is then rejected.
    /// </summary>
    public async Task<string> UploadGradeFileAsync(Stream fileStream, string fileName)
    {
        // Cleanup orphaned files on upload
        await CleanupOrphanedFilesAsync();

        var allowedExtensions = new[] { ".xls", ".xlsx", ".csv" };
        // GetExtension keeps the dot, and lowercasing lets "Grades.CSV" match ".csv" and be saved
        // as "<guid>.csv". A name with no extension gives "" and is rejected.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        
        if (!allowedExtensions.Contains(extension))
        {
            throw new ArgumentException($"File type not supported. Allowed: {string.Join(", ", allowedExtensions)}");
        }

        var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
        
        if (!Directory.Exists(uploadsFolder))
        {
            Directory.CreateDirectory(uploadsFolder);
        }

        // The client's file name is not used on disk, only its extension; ProcessGradeFileAsync
        // finds the file by comparing this GUID with the name without extension.
        var fileId = Guid.NewGuid().ToString();
        var filePath = Path.Combine(uploadsFolder, fileId + extension);

        // The using block closes the file before the id is returned, so the background reader can
        // open it.
        using (var fileStreamOut = new FileStream(filePath, FileMode.Create))
        {
            await fileStream.CopyToAsync(fileStreamOut);
        }

        return fileId;
    }

    /// <summary>
    /// Returns a job id as soon as the job is registered; the import runs on a thread-pool task.
    /// Cancellation of the job comes from a per-job CancellationTokenSource that DeleteJobAsync
    /// cancels.
    /// </summary>
    public Task<string> ProcessGradeFileAsync(string fileId, FileIdRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(fileId))
        {
            throw new ArgumentException("FileId is required");
        }

        var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
        // Directory.GetFiles throws when the folder does not exist. The match is an exact,
        // case-sensitive comparison of the name without extension, so fileId "abc" finds
        // "abc.csv"; the first match wins.
        var filePath = Directory.GetFiles(uploadsFolder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == fileId);
        
        if (filePath == null)
        {
            throw new FileNotFoundException("File not found");
        }

        var jobId = Guid.NewGuid().ToString();
        // The status must be registered before Task.Run, because ProcessFileInBackground reads it
        // with the indexer outside its try block and would throw if the entry were missing. It
        // also lets the first poll see "Starting..." at once.
        _processingTasks[jobId] = new ProcessGradeStatus { ProgressPercent = 0, CurrentStatus = "Starting...", IsComplete = false };
        
        // Create and register a CancellationTokenSource for this job
        var jobCts = new CancellationTokenSource();
        // The source stays registered until GetImportLogAsync or DeleteJobAsync removes and
        // disposes it.
        _cancellationTokens[jobId] = jobCts;

        // The task is not awaited or stored. Failures inside ProcessFileInBackground's try block
        // are recorded in the job status and do not reach the caller.
        _ = Task.Run(async () =>
        {
            await ProcessFileInBackground(jobId, filePath, request, jobCts.Token);
        });

        return Task.FromResult(jobId);
    }

    /// <summary>
    /// Returns the same status object that the background task keeps changing, so repeated polls
    /// see live progress. Unknown or already released job ids give null.
    /// </summary>
    public Task<ProcessGradeStatus?> GetProcessingStatusAsync(string jobId)
    {
        if (_processingTasks.TryGetValue(jobId, out var status))
        {
            return Task.FromResult<ProcessGradeStatus?>(status);
        }
        return Task.FromResult<ProcessGradeStatus?>(null);
    }

    /// <summary>
    /// Returns the log only when the job is complete and has a Result. A successful call also
    /// releases the job, so later calls and status polls for it return null. The path is built only
    /// after jobId was found among the dictionary keys, which are GUIDs created in
    /// ProcessGradeFileAsync.
    /// </summary>
    public Task<string?> GetImportLogAsync(string jobId)
    {
        if (_processingTasks.TryGetValue(jobId, out var status) && status.IsComplete && status.Result != null)
        {
            // The text comes from the in-memory Result.ImportLog, not from the file, so deleting
            // the file below loses nothing. Two entries come back as "first\nsecond".
            var logContent = string.Join("\n", status.Result.ImportLog);
            
            // Delete immediatly the import process log file
            var fileName = $"import_log_{jobId}.txt";
            var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
            var filePath = Path.Combine(uploadsFolder, fileName);
            // A failed delete is only logged; the log text is still returned and the job is still
            // released.
            try 
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Import log file deleted: {FilePath}", filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete import log file: {FilePath}", filePath);
            }
            
            // Clean all resources
            _processingTasks.TryRemove(jobId, out _);
            // The null-conditional Dispose covers a source that DeleteJobAsync already removed.
            _cancellationTokens.TryRemove(jobId, out var cts);
            cts?.Dispose();
            
            return Task.FromResult<string?>(logContent);
        }

        return Task.FromResult<string?>(null);
    }
    
    /// <summary>
    /// Each file step has its own try block, so a failed delete is logged and does not stop the
    /// later steps or the release of the job state. A CSV is deleted only when its name without
    /// extension equals the given jobId.
    /// </summary>
    public Task DeleteJobAsync(string jobId)
    {
        var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
        
        // Delete any remaining CSV files for this job
        try
        {
            var csvFiles = Directory.GetFiles(uploadsFolder, "*.csv");
            foreach (var file in csvFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName == jobId)
                {
                    File.Delete(file);
                    _logger.LogInformation("CSV file deleted: {FilePath}", file);
                    // Only one file per name is expected, so the scan stops at the first match.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete CSV file for job: {JobId}", jobId);
        }
        
        // Delete any remaining import log files for this job
        try
        {
            var logFileName = $"import_log_{jobId}.txt";
            var logFilePath = Path.Combine(uploadsFolder, logFileName);
            // The jobId comes from the caller here, so the resolved path is checked. For example,
            // "/../../x" resolves beside the uploads folder rather than inside it, and nothing is
            // deleted.
            if (IsInsideFolder(uploadsFolder, logFilePath) && File.Exists(logFilePath))
            {
                File.Delete(logFilePath);
                _logger.LogInformation("Import log file deleted: {FilePath}", logFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete import log file for job: {JobId}", jobId);
        }
        
        // The background task checks the token only before each CSV line is read and before each
        // row. A backend call already in progress finishes, and the rest of that row runs on.
        if (_cancellationTokens.TryRemove(jobId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
        
        // After this, polls return null even if the background task is still running. That task
        // keeps its own reference to the status object and goes on writing to it.
        _processingTasks.TryRemove(jobId, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the whole CSV into rows and checks the header. It then processes the first data row,
    /// or every data row when ProcessAllRows is set. For each row it finds the grade, deletes the
    /// grade's existing enabled limits, upserts the grade, and upserts one chemistry limit per
    /// element column pair. A backend error stops the whole job with Success false and the grades
    /// built so far. Problems with a single element are only logged. Every exit updates the shared
    /// status, and the finally block deletes the uploaded file.
    /// </summary>
    private async Task ProcessFileInBackground(string jobId, string filePath, FileIdRequest request, CancellationToken cancellationToken)
    {
        // This indexer read needs the entry registered by ProcessGradeFileAsync. The local
        // reference keeps working after DeleteJobAsync or GetImportLogAsync removes the entry.
        var status = _processingTasks[jobId];
        try
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            var rows = new List<string[]>();

            if (extension == ".csv")
            {
                using var reader = new StreamReader(filePath);
                while (!reader.EndOfStream)
                {
                    // A cancellation during reading ends the job with Success false before any
                    // backend call is made.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        status.CurrentStatus = "Cancelled by user.";
                        status.IsComplete = true;
                        status.Result = new ProcessGradeResponse { Success = false, Message = "Import process was cancelled by the user." };
                        return;
                    }
                    
                    var line = await reader.ReadLineAsync();
                    if (line != null)
                    {
                        // Each line becomes one row of cells split on commas, so a row's cell
                        // positions line up with the header's.
                        var values = line.Split(',');
                        rows.Add(values);
                    }
                }
            }
            else if (extension == ".xls" || extension == ".xlsx")
            {
                // Files with these extensions pass upload validation but end the job here with
                // Success false.
                status.CurrentStatus = "Error: Excel files not yet supported";
                status.IsComplete = true;
                status.Result = new ProcessGradeResponse { Success = false, Message = "Excel files not yet supported" };
                return;
            }
            else
            {
                // Covers a file found by id whose extension is none of the three handled above.
                status.CurrentStatus = "Error: Unsupported file extension";
                status.IsComplete = true;
                status.Result = new ProcessGradeResponse { Success = false, Message = "Unsupported file extension" };
                return;
            }

            // At least a header line and one data line are needed; a file holding only a header
            // gives one row and fails here.
            if (rows.Count < 2)
            {
                status.CurrentStatus = "Error: File does not contain data rows";
                status.IsComplete = true;
                status.Result = new ProcessGradeResponse { Success = false, Message = "File does not contain data rows" };
                return;
            }

            var headerRow = rows[0];
            // Contains needs an exact, case-sensitive cell, so " GradeName" fails. The grade name
            // is still read from column 0 wherever this header cell sits.
            if (!headerRow.Contains("GradeName"))
            {
                status.CurrentStatus = "Error: Missing required column: GradeName";
                status.IsComplete = true;
                status.Result = new ProcessGradeResponse { Success = false, Message = "Missing required column: GradeName" };
                return;
            }

            var processedGrades = new List<GradeDetails>();
            
            var rowsToProcess = request.ProcessAllRows 
                ? rows.Skip(1).ToList() 
                : rows.Skip(1).Take(1).ToList();

            var importLog = new List<string>();
            
            // rows.Count is at least 2 here, so totalRows is at least 1 and the percentage below
            // never divides by zero.
            int totalRows = rowsToProcess.Count;
            int processedRowCount = 0;

            foreach (var row in rowsToProcess)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    status.CurrentStatus = "Cancelled by user.";
                    status.IsComplete = true;
                    status.Result = new ProcessGradeResponse { Success = false, Message = "Import process was cancelled by the user." };
                    return;
                }

                // The counter is incremented before the percentage, which uses integer division:
                // with 3 rows the progress reads 33, 66 and then 100.
                processedRowCount++;
                
                // Update progress
                status.ProgressPercent = (processedRowCount * 100) / totalRows;
                status.CurrentStatus = $"Processing row {processedRowCount} of {totalRows}";

                if (row.Length < 1)
                {
                    importLog.Add($"Row {processedRowCount}: Error - Empty row -> Row ignored");
                    continue;
                }

                // Column 0 holds the grade name and column 1 the comments; element columns start
                // at index 2.
                string gradeName = row[0];
                string comments = row.Length > 1 ? row[1] : "";

                // Split returns one empty cell for an empty line, so a blank line is logged and
                // skipped here.
                if (string.IsNullOrWhiteSpace(gradeName))
                {
                    importLog.Add($"Row {processedRowCount}, grade name \"\" -> Error: grade name can't be empty -> Row ignored");
                    continue;
                }

                // TotalElements counts whole column pairs after the first two columns. A 7-cell
                // header (GradeName, Comments, C_Max, C_Min, Mn_Max, Mn_Min, Si_Max) gives (7-2)/2
                // = 2, and the element loop below also visits exactly indexes 2 and 4.
                var gradeInfo = new GradeDetails { 
                    GradeName = gradeName, 
                    Comments = comments,
                    TotalElements = (headerRow.Length - 2) / 2
                };

                // 1. Verify grade existence and get its ID
                var getGradeResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                {
                    Method = "STEEL.GetGradeId",
                    Parameters = new List<Parameter> { new Parameter { Name = "GradeName", Value = gradeName } }
                });

                // For a grade that is not found, gradeId stays null and is sent as a null Id to
                // STEEL.UpsertGrade below.
                int? gradeId = null;
                bool wasExistingGrade = false;
                // A grade counts as existing when the first row of the first result table has a
                // GradeId.
                if (getGradeResponse != null && getGradeResponse.Tables.Count > 0 && getGradeResponse.Tables[0].Rows.Count > 0)
                {
                    if (getGradeResponse.Tables[0].Rows[0].TryGetValue("GradeId", out var gValue))
                    {
                        // Convert.ToInt32 throws on a non-numeric value; the outer catch then ends
                        // the job as failed.
                        gradeId = Convert.ToInt32(gValue);
                        gradeInfo.GradeId = gradeId;
                        wasExistingGrade = true;

                        // delete previous chemical values for grade
                        var getLimitsResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                        {
                            Method = "LAB.GetCatGradeChemistryLimits",
                            Parameters = new List<Parameter> 
                            { 
                                new Parameter { Name = "GradeId", Value = gradeId.ToString() },
                                new Parameter { Name = "User", Value = "admin" }
                            }
                        });

                        // A backend error ends the whole job. Grades from earlier rows stay in
                        // ProcessedGrades, but this row's grade is not added.
                        if (getLimitsResponse.ErrorMessage != null)
                        {
                            status.CurrentStatus = "Error getting existing chemistry limits: " + getLimitsResponse.ErrorMessage;
                            status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                            status.IsComplete = true;
                            return;
                        }

                        if (getLimitsResponse?.Tables != null && getLimitsResponse.Tables.Count > 0 && getLimitsResponse.Tables[0]?.Rows != null)
                        {
                            foreach (var limitRow in getLimitsResponse.Tables[0].Rows)
                            {
                                // Check if Enabled is false - if so, skip
                                if (!limitRow.TryGetValue("GradeChemistryLimitId", out var limitIdObj) || limitIdObj == null) continue;
                                // Only limits that are enabled and carry an id, element id, name,
                                // max and min are deleted; disabled or incomplete limits stay in
                                // place.
                                if (!limitRow.TryGetValue("Enabled", out var enabledObj) || enabledObj == null || !Convert.ToBoolean(enabledObj)) continue;
                                if (!limitRow.TryGetValue("ElementId", out var elementIdObj) || elementIdObj == null) continue;
                                if (!limitRow.TryGetValue("ElementName", out var elementNameObj) || elementNameObj == null) continue;
                                if (!limitRow.TryGetValue("MaxValue", out var maxValueObj) || maxValueObj == null) continue;
                                if (!limitRow.TryGetValue("MinValue", out var minValueObj) || minValueObj == null) continue;

                                // Delete each chemistry limit
                                var deleteLimitResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                                {
                                    Method = "LAB.DeleteGradeChemistryLimit",
                                    Parameters = new List<Parameter>
                                    {
                                        new Parameter { Name = "GradeId", Value = gradeId.ToString() },
                                        new Parameter { Name = "ElementId", Value = elementIdObj.ToString() },
                                        new Parameter { Name = "User", Value = "admin" }
                                    }
                                });

                                // The job stops at the first failed delete; limits already deleted
                                // for this grade stay deleted.
                                if (deleteLimitResponse.ErrorMessage != null)
                                {
                                    status.CurrentStatus = "Error deleting chemistry limit: " + deleteLimitResponse.ErrorMessage;
                                    status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                                    status.IsComplete = true;
                                    return;
                                }

                                // Add to DeletedElements list
                                gradeInfo.DeletedElements.Add(new ElementDetails 
                                { 
                                    ElementId = Convert.ToInt32(elementIdObj),
                                    ElementName = elementNameObj.ToString(),
                                    MaxValue = maxValueObj.ToString(),
                                    MinValue = minValueObj.ToString()
                                });
                            }
                        }
                    }
                }

                // 2. Check grade name and create/update it
                var updateGradeResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                    {
                        Method = "STEEL.UpsertGrade",
                        Parameters = new List<Parameter>
                        {
                            new Parameter { Name = "Id", Value = gradeId?.ToString() },
                            new Parameter { Name = "Name", Value = gradeName },
                            new Parameter { Name = "Comments", Value = comments },
                            new Parameter { Name = "Enabled", Value = true },
                            new Parameter { Name = "User", Value = "admin" }
                        }
                    });

                // Only an error containing "is already in use" is retried, by looking the grade id
                // up again by name and repeating the upsert with that id; any other error ends the
                // job. A grade found only through this retry keeps wasExistingGrade false, so its
                // old limits are not deleted and it is reported as not existing.
                if (updateGradeResponse.ErrorMessage != null)
                {
                    // Parse the error message to determine if it's a duplicate name error
                    if (updateGradeResponse.ErrorMessage.Contains("is already in use"))
                    {
                        // There are probably changes in non-modifiable fields, like visibility of grades that are not visible for admin
                        // So, we need to update grade
                        var getGradeResponseUpsert = _executionService.ExecuteWithoutUser(new ExecuteRequest
                        {
                            Method = "STEEL.GetGradeId",
                            Parameters = new List<Parameter> { new Parameter { Name = "GradeName", Value = gradeName } }
                        });

                        // If the second lookup gives no id, the job ends with the same message on
                        // both branches.
                        if (getGradeResponseUpsert != null && getGradeResponseUpsert.Tables.Count > 0 && getGradeResponseUpsert.Tables[0].Rows.Count > 0)
                        {
                            if (getGradeResponseUpsert.Tables[0].Rows[0].TryGetValue("GradeId", out var gValue))
                            {
                                gradeId = Convert.ToInt32(gValue);
                                gradeInfo.GradeId = gradeId;
                                
                                updateGradeResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                                {
                                    Method = "STEEL.UpsertGrade",
                                    Parameters = new List<Parameter>
                                    {
                                        new Parameter { Name = "Id", Value = gradeId.ToString() },
                                        new Parameter { Name = "Name", Value = gradeName },
                                        new Parameter { Name = "Comments", Value = comments },
                                        new Parameter { Name = "Enabled", Value = true },
                                        new Parameter { Name = "User", Value = "admin" }
                                    }
                                });

                                if (updateGradeResponse.ErrorMessage != null)
                                {
                                    status.CurrentStatus = "Error updating grade: " + updateGradeResponse.ErrorMessage;
                                    status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                                    status.IsComplete = true;
                                    return;
                                }
                            }
                            else
                            {
                                status.CurrentStatus = "Error: Grade name exists but could not retrieve grade ID";
                                status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                                status.IsComplete = true;
                                return;
                            }
                        } else {
                            status.CurrentStatus = "Error: Grade name exists but could not retrieve grade ID";
                            status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                            status.IsComplete = true;
                            return;
                        }
                    }
                    else
                    {
                        // Error differente -> fail control
                        status.CurrentStatus = "Error upserting grade: " + updateGradeResponse.ErrorMessage;
                        status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                        status.IsComplete = true;
                        return;
                    }
                }

                // When the upsert returns an Id, it replaces the looked-up id; a newly created
                // grade gets its id only here.
                if (updateGradeResponse.Tables.Count > 0 && updateGradeResponse.Tables[0].Rows.Count > 0)
                {
                    if (updateGradeResponse.Tables[0].Rows[0].TryGetValue("Id", out var returnedValue))
                    {
                        gradeId = Convert.ToInt32(returnedValue);
                        gradeInfo.GradeId = gradeId;
                    }
                }

                // Reached when neither the lookup nor the upsert gave an id; the job ends.
                if (gradeId == null)
                {
                    status.CurrentStatus = "Failed to get or create grade ID";
                    status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                    status.IsComplete = true;
                    return;
                }

                // 3. Process each element in the grade (two columns per element, the first with suffix _Max)
                int columnIndex = 2; // Start after GradeName and Comments
                int importedElements = 0;
                
                // Stopping at Length - 1 keeps columnIndex + 1 inside the header. With a 6-cell
                // header the loop visits index 2 and index 4. A data row shorter than the header
                // throws below and is handled by the catch.
                while (columnIndex < headerRow.Length - 1)
                {
                    try
                    {
                        
                        // The element name comes from the max column header with "_Max" removed,
                        // so "Cr_Max" gives "Cr". The min column header is not read: the pair is
                        // taken by position, max first and then min.
                        string elementName = headerRow[columnIndex].Replace("_Max", "");
                        string maxValue = row[columnIndex];
                        string minValue = row[columnIndex + 1];
                        
                        // A pair with a blank cell is skipped without a log entry but still counts
                        // in TotalElements, so the grade ends as Partial.
                        if (string.IsNullOrWhiteSpace(maxValue) || string.IsNullOrWhiteSpace(minValue))
                        {
                            columnIndex += 2;
                            continue;
                        }
                        
                        // A value that is not a number is logged, and the element is not imported.
                        bool maxParsed = float.TryParse(maxValue, NumberStyles.Any, CultureInfo.InvariantCulture, out float maxFloat);
                        // Invariant culture makes a dot the decimal separator, so "0.25" parses,
                        // and NumberStyles.Any also accepts forms such as "2.5E-2".
                        bool minParsed = float.TryParse(minValue, NumberStyles.Any, CultureInfo.InvariantCulture, out float minFloat);
                        // GetColumnName is 1-based, so columnIndex + 1 names the max column and
                        // columnIndex + 2 the min column. When max parsed, the failing cell is
                        // min. With columnIndex 2 this reports C for a bad max and D for a bad
                        // min.
                        if (!maxParsed || !minParsed)
                        {
                            importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> Warning: Column {GetColumnName(columnIndex + (maxParsed ? 2 : 1))}, element \"{elementName}\" has a value that is not a number -> element not imported");
                            columnIndex += 2;
                            continue;
                        }

                        var elementDetail = new ElementDetails 
                        { 
                            ElementName = elementName,
                            MaxValue = maxValue,
                            MinValue = minValue
                        };

                        // Check that min and max values are not negative
                        if (minFloat < 0 || maxFloat < 0)
                        {
                            // The detail is dropped after logging: it is not added to Elements and
                            // is not counted as imported. The log always names the max column,
                            // even when only min is negative.
                            elementDetail.ImportStatus = "Error";
                            elementDetail.ImportMessage = "Element not imported due to negative value";
                            importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> Warning: Column {GetColumnName(columnIndex + 1)}, element \"{elementName}\" was not imported due to negative value -> element not imported");
                            columnIndex += 2;
                            continue;
                        }

                        // Check that min value is not greater than max value
                        if (minFloat > maxFloat)
                        {
                            // This case only warns: the element is still imported, and the later
                            // ??= keeps the "Warning" status.
                            elementDetail.ImportStatus = "Warning";
                            elementDetail.ImportMessage = $"Min value ({minFloat}) is greater than Max value ({maxFloat})";
                            importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> Warning: Column {GetColumnName(columnIndex + 2)}, element \"{elementName}\" has Min value ({minFloat}) greater than Max value ({maxFloat})");
                        }

                        // Check if element exists
                        var getElementResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                        {
                            Method = "LAB.GetElementId",
                            Parameters = new List<Parameter> { new Parameter { Name = "elementName", Value = elementName } }
                        });

                        int? elementId = null;
                        if (getElementResponse != null)
                        {
                            // Convert.ToInt32 turns a null ReturnValue into 0, which the check
                            // below treats the same as a missing element.
                            elementId = Convert.ToInt32(getElementResponse.ReturnValue);
                            //Obtains element_Id with a return value of 0, back-end seems to return this value if the element is not found so
                            //we request the creation of a new element with this name
                            if (elementId is > 0)
                            {
                                elementDetail.ElementId = elementId;
                            }
                        }

                        if (elementId == null || elementId == 0)
                        {
                            var createElementResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                            {
                                Method = "LAB.UpsertCatElement",
                                Parameters = new List<Parameter>
                                {
                                    new Parameter { Name = "Id", Value = null },
                                    new Parameter { Name = "Name", Value = elementName },
                                    new Parameter { Name = "decimals", Value = "4" },
                                    new Parameter { Name = "order", Value = "0" },
                                    new Parameter { Name = "enabled", Value = true },
                                    new Parameter { Name = "User", Value = "admin" }
                                }
                            });

                            // A failed element creation ends the whole job, not just this element.
                            if (createElementResponse.ErrorMessage != null)
                            {
                                status.CurrentStatus = "Error creating element: " + createElementResponse.ErrorMessage;
                                status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                                status.IsComplete = true;
                                return;
                            }
                            else if (createElementResponse.Tables.Count > 0 && createElementResponse.Tables[0].Rows.Count > 0)
                            {
                                // If the create call returns no Id, elementId stays 0, so the
                                // limit is not saved and the element is not counted, with no log
                                // entry.
                                if (createElementResponse.Tables[0].Rows[0].TryGetValue("Id", out var elementValue))
                                {
                                    elementId = Convert.ToInt32(elementValue);
                                    elementDetail.ElementId = elementId;
                                    elementDetail.IsNew = true;
                                }

                            }
                        }
                        else
                        {
                            // The element was found by name, so it is reported as not new.
                            elementDetail.IsNew = false;
                        }

                        // Insert or update grade chemistry limit
                        if (elementId != null && elementId.Value > 0)
                        {
                            // The limit values are passed as the parsed floats, not the original
                            // strings.
                            var upsertLimitResponse = _executionService.ExecuteWithoutUser(new ExecuteRequest
                            {
                                Method = "LAB.UpsertGradeChemistryLimit",
                                Parameters = new List<Parameter>
                                {
                                    new Parameter { Name = "GradeId", Value = gradeId.ToString() },
                                    new Parameter { Name = "ElementId", Value = elementId.ToString() },
                                    new Parameter { Name = "MinValue", Value = minFloat },
                                    new Parameter { Name = "AimValue", Value = -1f },
                                    new Parameter { Name = "MaxValue", Value = maxFloat },
                                    new Parameter { Name = "User", Value = "admin" }
                                }
                            });

                            if (upsertLimitResponse.ErrorMessage != null)
                            {
                                status.CurrentStatus = "Error creating chemistry limit: " + upsertLimitResponse.ErrorMessage;
                                status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                                status.IsComplete = true;
                                return;
                            }
                            // ??= keeps a "Warning" set by the min greater than max check and sets
                            // "Success" otherwise.
                            gradeInfo.Elements.Add(elementDetail);
                            // Only an element whose limit was saved counts as imported.
                            elementDetail.ImportStatus ??= "Success";
                            // This count is compared with TotalElements to decide whether the
                            // grade is Success or Partial.
                            importedElements++;
                        }

                        columnIndex += 2;
                    }
                    catch (Exception ex)
                    {
                        // This covers exceptions from one element, such as a row shorter than the
                        // header or a failed id conversion. Advancing by 2 here keeps the loop
                        // finite after an exception. Backend errors inside the try still return
                        // and end the job.
                        importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> Error processing element at column {GetColumnName(columnIndex + 1)}: {ex.Message}");
                        columnIndex += 2;
                    }
                }

                gradeInfo.ImportedElements = importedElements;
                
                // Success requires every column pair to be imported. With 3 pairs and one blank
                // pair the grade is Partial with 2/3. A header with no element columns gives 0/0,
                // which counts as Success.
                if (importedElements == gradeInfo.TotalElements)
                {
                    gradeInfo.ImportStatus = "Success";
                    gradeInfo.ImportMessage = $"Imported successfully {importedElements}/{gradeInfo.TotalElements} elements";
                    importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> imported successfully {importedElements}/{gradeInfo.TotalElements} elements");
                }
                else
                {
                    gradeInfo.ImportStatus = "Partial";
                    gradeInfo.ImportMessage = $"Partially imported: {importedElements}/{gradeInfo.TotalElements} elements";
                    importLog.Add($"Row {processedRowCount}, grade name \"{gradeName}\" -> partially imported: {importedElements}/{gradeInfo.TotalElements} elements");
                }

                gradeInfo.IsExistingGrade = wasExistingGrade;
                // This is set for every existing grade, even when no enabled limits were found to
                // delete.
                gradeInfo.ChemistryLimitsDeleted = wasExistingGrade;

                processedGrades.Add(gradeInfo);
            }

            // Save logfile
            var fileName = $"import_log_{jobId}.txt";
            var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
            var filePathLog = Path.Combine(uploadsFolder, fileName);
            // jobId is a GUID created by ProcessGradeFileAsync here. If the check fails, the
            // thrown exception goes to the catch below and the job ends as failed.
            if (!IsInsideFolder(uploadsFolder, filePathLog))
            {
                throw new ArgumentException("Invalid FileId");
            }
            // The file is written before the success status is set. WriteAllLines replaces any
            // earlier file with the same name.
            File.WriteAllLines(filePathLog, importLog);
            
            // IsComplete is set before Result, so a poll can briefly see a complete job with no
            // Result; GetImportLogAsync checks both for that reason.
            status.IsComplete = true;
            status.ProgressPercent = 100;
            status.CurrentStatus = "Processing complete.";
            status.Result = new ProcessGradeResponse
            {
                Success = true,
                Message = request.ProcessAllRows ? "All rows processed successfully" : "First row processed successfully",
                ProcessedGrades = processedGrades,
                ImportLog = importLog
            };
        }
        catch (Exception ex)
        {
            // Unlike the early returns, this result carries no ImportLog or ProcessedGrades.
            status.IsComplete = true;
            status.CurrentStatus = "An unexpected error occurred.";
            status.Result = new ProcessGradeResponse { Success = false, Message = "Error processing file: " + ex.Message };
        }
        finally
        {
            // Cleanup: delete uploaded file
            try
            {
                // The uploaded file is removed on every outcome, including cancellation and early
                // returns. Processing the same fileId again then throws FileNotFoundException.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Uploaded file deleted: {FilePath}", filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete uploaded file: {FilePath}", filePath);
            }
            
            // If it failed (not completed successfully), we should clean up the log file if any was created
            if (!status.IsComplete || status.Result?.Success == false)
            {
                try 
                {
                    var fileName = $"import_log_{jobId}.txt";
                    var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
                    var filePathLog = Path.Combine(uploadsFolder, fileName);
                    if (IsInsideFolder(uploadsFolder, filePathLog) && File.Exists(filePathLog))
                    {
                        File.Delete(filePathLog);
                        _logger.LogInformation("Import log file deleted after failed process: {FilePath}", filePathLog);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete import log file after failed process for job: {JobId}", jobId);
                }
            }
        }
    }

    /// <summary>
    /// Both paths are made absolute, and the folder gets a trailing separator so that a folder
    /// "/data/up" does not accept "/data/uploads2/x". The comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        var baseFull = Path.GetFullPath(folder);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
        {
            baseFull += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts a 1-based column number to spreadsheet letters: 1 gives A, 26 gives Z and 27 gives
    /// AA. For 28 the loop takes 27 % 26 = 1, giving "B", then 27 / 26 = 1 leads to "A", so the
    /// result is "AB". Zero or a negative number gives "".
    /// </summary>
    private string GetColumnName(int columnNumber)
    {
        string columnName = "";
        while (columnNumber > 0)
        {
            columnNumber--;
            columnName = (char)('A' + (columnNumber % 26)) + columnName;
            columnNumber /= 26;
        }
        return columnName;
    }
    
    /// <summary>
    /// Public, and also awaited at the start of every upload. Only .csv files and import_log_*.txt
    /// files are considered, so stored .xls and .xlsx uploads are not swept. The returned count
    /// covers both kinds, and a file that fails to delete is logged and skipped.
    /// </summary>
    public Task<int> CleanupOrphanedFilesAsync()
    {
        var uploadsFolder = _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
        
        if (!Directory.Exists(uploadsFolder))
        {
            return Task.FromResult(0);
        }

        int deletedCount = 0;
        // One timestamp is taken so every file is compared against the same moment.
        var now = DateTime.UtcNow;

        try
        {
            // Find all CSV files
            var csvFiles = Directory.GetFiles(uploadsFolder, "*.csv");
            foreach (var file in csvFiles)
            {
                try
                {
                    // Age is measured from the file's creation time in UTC; a file more than one
                    // hour old is deleted.
                    var fileInfo = new FileInfo(file);
                    var age = now - fileInfo.CreationTimeUtc;
                    
                    // Delete if older than 1 hour
                    if (age > TimeSpan.FromHours(1))
                    {
                        File.Delete(file);
                        _logger.LogInformation("Orphaned CSV file deleted: {FilePath}", file);
                        deletedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete orphaned CSV file: {FilePath}", file);
                }
            }

            // Find all import log files
            var logFiles = Directory.GetFiles(uploadsFolder, "import_log_*.txt");
            foreach (var file in logFiles)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    var age = now - fileInfo.CreationTimeUtc;
                    
                    // Delete if older than 1 hour
                    if (age > TimeSpan.FromHours(1))
                    {
                        File.Delete(file);
                        _logger.LogInformation("Orphaned log file deleted: {FilePath}", file);
                        deletedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete orphaned log file: {FilePath}", file);
                }
            }

            _logger.LogInformation("Cleanup completed. {DeletedCount} orphaned files deleted.", deletedCount);
        }
        catch (Exception ex)
        {
            // A failure listing the folder is logged, and the count of files already deleted is
            // still returned.
            _logger.LogError(ex, "Error during orphaned files cleanup");
        }

        return Task.FromResult(deletedCount);
    }
    
    /// <summary>
    /// Reads a fixed CSV from Resources/Grades under the current directory, not from the uploads
    /// folder, and loads the whole file into memory. A missing file or a read error gives null.
    /// </summary>
    public Task<(byte[] FileContent, string FileName)?> GetDemoFileAsync()
    {
        try
        {
            var demoFilePath = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "Grades", "GradesDemo.csv");
            
            if (!File.Exists(demoFilePath))
            {
                return Task.FromResult<(byte[] FileContent, string FileName)?>(null);
            }
            
            var fileBytes = File.ReadAllBytes(demoFilePath);
            var fileName = Path.GetFileName(demoFilePath);
            
            return Task.FromResult<(byte[] FileContent, string FileName)?>((fileBytes, fileName));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading demo file");
            return Task.FromResult<(byte[] FileContent, string FileName)?>(null);
        }
    }

    /// <summary>
    /// Static, so these entries are shared by every instance for the life of the process. Entries
    /// are removed only by GetImportLogAsync and DeleteJobAsync, so a job that is never released
    /// stays in memory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProcessGradeStatus> _processingTasks = new();
    /// <summary>
    /// Holds one source per job id; whichever of GetImportLogAsync or DeleteJobAsync removes an
    /// entry disposes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new();
}
