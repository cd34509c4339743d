using System;

namespace WELSAVAN.Core.API.Services.ActionStats;

public interface IActionStatsRecorder
{
    /// <summary>
    /// Records a successful execution. totalMs is the full processing time, dbMs the database share.
    /// </summary>
    void RecordSuccess(string actionName, double totalMs, double dbMs, string user);
    void RecordFailure(string actionName, Exception exception, double elapsedMs, string user);
    /// <summary>
    /// Unlike RecordFailure, this takes no elapsed time.
    /// </summary>
    void RecordConnectionFailure(string actionName, Exception exception, string user);
}
