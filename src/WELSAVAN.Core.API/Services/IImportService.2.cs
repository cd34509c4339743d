/*
 * Contract for importing the data in an ImportRequest on behalf of a user.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    public interface IImportService
    {
        ImportResponse Import(ImportRequest model, User user);
    }
}
