/*
 * Outcome of running a procedure: its result sets as tables, output parameters by name, an error
 * text and a return value. Both collections start as empty objects.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExecuteResponse
    {
        public ExecuteResponse()
        {
            Tables = new List<Table>();
            OutputParameters = new Dictionary<string, object>();
        }
        public List<Table> Tables { get; set; }
        public Dictionary<string, object> OutputParameters { get; set; }
        public string ErrorMessage;
        public int ReturnValue;
    }
}
