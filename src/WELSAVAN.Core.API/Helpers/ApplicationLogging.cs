/*
 * Provides a process-wide logger factory for code without injection; LoggerFactory must be
 * assigned before either CreateLogger call, or the call fails.
 */
using Microsoft.Extensions.Logging;

namespace WELSAVAN.Core.API.Helpers;

public static class ApplicationLogging
{
    public static ILoggerFactory LoggerFactory { get; set; }
    public static ILogger CreateLogger<T>() => LoggerFactory.CreateLogger<T>();
    public static ILogger CreateLogger(string categoryName) => LoggerFactory.CreateLogger(categoryName);
}
