/*
 * One sheet of a multi-sheet export: its position, the index of the result set feeding it, its
 * name, a ShowAllColumns flag and a column list that starts empty.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class ExportSheet
    {
        public ExportSheet()
        {
            Columns = new List<ExportColumn>();
        }

        public int Order { get; set; }

        public int ResultSetIndex { get; set; }

        public string? SheetName { get; set; }

        public bool ShowAllColumns { get; set; }

        public List<ExportColumn>? Columns { get; set; }
    }
}
