/*
 * Outcome of an import: result tables, starting as an empty list, an error message and a return
 * value.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ImportResponse
    {
        public ImportResponse()
        {
            Tables = new List<Table>();
        }
        public string ErrorMessage;
        public List<Table> Tables { get; set; }
        public int ReturnValue;
    }
}
