/*
 * Contract for executing requests for a user or without one, with a JSON-shaped variant, and for
 * checking whether a user may run a named procedure, optionally over a given connection.
 */
using Microsoft.AspNetCore.Http;
using WELSAVAN.Core.API.Models;
using System.Data.SqlClient;

namespace WELSAVAN.Core.API.Services
{
    public interface IExecutionService
    {
        ExecuteResponse Execute(ExecuteRequest model, User user);
        ExecuteJSONReponse ExecuteJSON(ExecuteRequest model, User user);
        ExecuteResponse ExecuteWithoutUser(ExecuteRequest model);
        IsUserAllowedTo IsUserAllowedTo(string procedureName, User user, SqlConnection connection = null);
    }
}
