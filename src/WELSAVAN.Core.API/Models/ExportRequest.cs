/*
 * Single-table export request: method, its parameters, output file name and the columns to write.
 * Parameters starts empty and Columns starts null.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExportRequest
    {
        public ExportRequest()
        {
            Parameters = new List<Parameter>();
        }

        public string? Method { get; set; }

        public string FileName { get; set; }

        public List<Parameter>? Parameters { get; set; }

        public List<ExportColumn>? Columns { get; set; }
    }
}
