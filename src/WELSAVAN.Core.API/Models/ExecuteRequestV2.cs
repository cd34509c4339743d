using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExecuteRequestV2
    {
        public ExecuteRequestV2()
        {
            // Unlike ExecuteRequest there is no Method; the action comes from elsewhere in the
            // request.
            Parameters = new List<Parameter>();
        }

        public List<Parameter>? Parameters { get; set; }

        // To override the default command timeout
        public int? CommandTimeout { get; set; }

        /// <summary>
        /// Same as the one in ExecuteRequest, it forces the answer to come from the database.
        /// </summary>
        public bool? InvalidateCache { get; set; }
    }
}
