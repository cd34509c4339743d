/*
 * Export result: file contents held in memory, and an error message.
 */
using System.IO;

namespace WELSAVAN.Core.API.Models
{
    public class ExportResponse
    {
        public MemoryStream Stream;
        public string ErrorMessage;
    }
}
