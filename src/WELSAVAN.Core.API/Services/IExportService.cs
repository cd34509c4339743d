/*
 * Contract with three export entry points for a user: a plain request, a complex request, and a
 * JSON-based complex variant.
 */
using Microsoft.AspNetCore.Http;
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
