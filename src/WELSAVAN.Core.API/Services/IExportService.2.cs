/*
 * Contract for producing an export for a user from a simple request, a complex request, or a
 * complex request built from JSON.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    public interface IExportService
    {
        ExportResponse Export(ExportRequest model, User user);
        ExportResponse Export(ExportComplexRequest model, User user);
        ExportResponse ExportFromJSON(ExportComplexRequest model, User user);
    }
}
