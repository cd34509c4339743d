/*
 * Contract for running an ExecuteRequest with or without a user, returning plain or JSON results,
 * plus a per-user permission check on a procedure name.
 */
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
