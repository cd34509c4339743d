/*
 * Carries one action alert's kind, log type code, message, user and tags as plain data for the
 * client.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Services.ActionStats
{
    /// <summary>
    /// One alert about an action, on its way to the client.
    ///
    /// The fields are what the client needs to show it, so nothing here needs the database.
    /// </summary>
    public class ActionStatsAlert
    {
        // What the client reads as the event's Source.
        public const string Source = "WELSAVAN.API.ActionStats";

        public ActionAlertKind Kind { get; set; }
        public string LogTypeCode { get; set; }
        public string Message { get; set; }
        public string User { get; set; }

        /// <summary>
        /// Starts as an empty list so tags can be added at once; pairs rather than a dictionary
        /// allow repeated keys.
        /// </summary>
        public List<KeyValuePair<string, string>> Tags { get; set; } = new List<KeyValuePair<string, string>>();
    }
}
