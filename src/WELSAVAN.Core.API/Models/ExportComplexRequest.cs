/*
 * Multi-sheet export request: a method with its parameters, one ExportSheet per sheet and a file
 * name. Sheets starts as an empty list while Parameters is left null.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExportComplexRequest
    {
        public ExportComplexRequest()
        {
            Sheets = new List<ExportSheet>();
        }

        public string? Method { get; set; }

        public List<ExportSheet>? Sheets { get; set; }

        public string? FileName { get; set; }

        public List<Parameter>? Parameters { get; set; }

        public bool ShowAllSheets { get; set; }
    }
}
