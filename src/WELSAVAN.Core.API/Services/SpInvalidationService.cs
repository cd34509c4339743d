/*
 * Runs the SYSTEM.GetInvalidatedProcedures procedure through the execution service for one
 * procedure name and turns the first result table into a list of names. The work runs
 * synchronously and is only wrapped in a finished Task. A non-null error message throws, while a
 * result with no table gives an empty list.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Reads from the database which procedures' cached answers a successful call makes stale.
    /// </summary>
    public class SpInvalidationService
    {
        private readonly IExecutionService executionService;

        public SpInvalidationService(IExecutionService executionService)
        {
            this.executionService = executionService;
        }

        public Task<List<string>> GetInvalidatedSpsAsync(string method)
        {
            var response = executionService.ExecuteWithoutUser(new ExecuteRequest
            {
                Method = "SYSTEM.GetInvalidatedProcedures",
                Parameters = new List<Parameter> { new Parameter { Name = "ProcedureName", Value = method } }
            });

            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }

            // Rows whose ProcedureName is missing, not a string or blank are dropped; rows holding
            // "A", null and " " give ["A"].
            var procedures = response.Tables.FirstOrDefault()?.Rows
                .Select(row => row.GetValueOrDefault("ProcedureName") as string)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            return Task.FromResult(procedures ?? new List<string>());
        }
    }
}
