/*
 * One result set: ordered column names and rows, each row a dictionary from column name to value;
 * both lists start empty.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class Table
    {
        public Table()
        {
            Columns = new List<string>();
            Rows = new List<Dictionary<string, object>>();
        }

        public List<string> Columns { get; set; }

        public List<Dictionary<string, object>> Rows { get; set; }
    }
}
