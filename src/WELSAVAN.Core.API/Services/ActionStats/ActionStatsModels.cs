/*
 * Two enums classify failed action executions and the alerts raised about them.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services.ActionStats;

public enum ExecutionErrorKind
{
    Business,
    Timeout,
    Deadlock,
    System,
}

public enum ActionAlertKind
{
    Slow,
    Timeout,
    Deadlock,
    SystemError,
    ConnectionFailure,
}
