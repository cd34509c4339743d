using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExecuteRequest
    {
        public ExecuteRequest()
        {
            // Parameters starts empty, but a client may still send null explicitly.
            Parameters = new List<Parameter>();
        }
        public string? Method { get; set; }

        public List<Parameter>? Parameters { get; set; }

        // To override the default command timeout
        public int? CommandTimeout { get; set; }

        /// <summary>
        /// Sent by the client when it wants the answer straight from the database.
        /// </summary>
        public bool? InvalidateCache { get; set; }
    }
}
