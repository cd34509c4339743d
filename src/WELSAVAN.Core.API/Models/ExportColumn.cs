/*
 * One column to export: source column name, header caption and position.
 */
namespace WELSAVAN.Core.API.Models
{
    public class ExportColumn
    {
        public string? ColumnName { get; set; }

        public string? Caption { get; set; }

        public int Order { get; set; }
    }
}
