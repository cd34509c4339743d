/*
 * Turns the many spellings of a stored procedure name into one comparable form, and decides which
 * procedures skip the permission check.
 */
using System;
using System.Linq;

namespace WELSAVAN.Core.API.Services.ActionStats
{
    /// <summary>
    /// Action name normalization: brackets and whitespace are stripped, a database prefix is
    /// dropped, and the schema and name are kept in lower case. [Db].[dbo].[Get…] and dbo.get…
    /// are the same action.
    /// </summary>
    public static class ActionNames
    {
        public static string Normalize(string actionName)
        {
            // Null, empty and whitespace-only names all become the empty string, never null.
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return string.Empty;
            }

            var parts = actionName
                .Replace("[", string.Empty)
                .Replace("]", string.Empty)
                .Trim()
                .Split('.');

            // With three or more parts only the last two are kept: "
            // [Srv].[Db].[SALES].[ListOrders]" becomes "sales.listorders"; one or two parts are
            // rejoined as they are, so "GetX" becomes "getx".
            return (parts.Length > 2
                ? parts[parts.Length - 2] + "." + parts[parts.Length - 1]
                : string.Join(".", parts)).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Actions that must never pass through the permission check: the permission lookup
        /// itself, the telemetry ingestion, the telemetry summary and purge actions, and
        /// everything in the TEST schema.
        /// </summary>
        public static bool IsPermissionBypassed(string actionName)
        {
            // Unlike Normalize, brackets are removed but whitespace and any database prefix stay,
            // so "[SEC].[GetPermissions]" matches while "Db.SEC.GetPermissions" does not; case is
            // ignored by the comparisons below.
            string normalized = (actionName ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty);

            return string.Equals(normalized, "SEC.GetPermissions", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "SYSTEM.WriteClientTelemetry", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "SYSTEM.AggregateClientTelemetryDailyStats", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "SYSTEM.PurgeOldClientTelemetryEvents", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("TEST.", StringComparison.OrdinalIgnoreCase);
        }
    }
}
