/*
 * Defines the data passed in and out of the processing step. FileIdRequest is the body of
 * process-file. ProcessGradeStatus is what the status endpoint returns, and it wraps a
 * ProcessGradeResponse that lists GradeDetails per grade, each holding ElementDetails for both
 * imported and deleted elements.
 */
using System.Collections.Generic;

namespace WELSAVAN.Sample.Models;

public class ElementDetails
{
    public int? ElementId { get; set; }
    public string? ElementName { get; set; }
    /// <summary>
    /// The limits are strings, so this model does no numeric parsing or range checking.
    /// </summary>
    public string? MaxValue { get; set; }
    public string? MinValue { get; set; }
    public bool? IsNew { get; set; }
    public string? ImportStatus { get; set; }
    public string? ImportMessage { get; set; }
}

public class FileIdRequest
{
    public string? FileId { get; set; }
    /// <summary>
    /// Defaults to true when the JSON body leaves this field out.
    /// </summary>
    public bool ProcessAllRows { get; set; } = true;
}

public class GradeDetails
{
    public int? GradeId { get; set; }
    public string? GradeName { get; set; }
    public string? Comments { get; set; }
    public bool IsExistingGrade { get; set; }
    public bool ChemistryLimitsDeleted { get; set; } = false;
    public string? ImportStatus { get; set; }
    public string? ImportMessage { get; set; }
    public int TotalElements { get; set; }
    public int ImportedElements { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can add to them without null checks; ProcessedGrades in
    /// ProcessGradeResponse has no initializer and can be null.
    /// </summary>
    public List<ElementDetails> Elements { get; set; } = new();
    public List<ElementDetails> DeletedElements { get; set; } = new();
}

public class ProcessGradeResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<GradeDetails> ProcessedGrades { get; set; }
    public List<string> ImportLog { get; set; } = new();
}

public class ProcessGradeStatus
{
    public int ProgressPercent { get; set; }
    public string CurrentStatus { get; set; }
    public bool IsComplete { get; set; }
    public ProcessGradeResponse? Result { get; set; }
}
