/*
 * Contract that performs one import request on behalf of a user.
 */
using Microsoft.AspNetCore.Http;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    public interface IImportService
    {
        ImportResponse Import(ImportRequest model, User user);
    }
}
