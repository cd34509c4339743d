using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.Json;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services.ActionStats;
using WELSAVAN.Core.API.Services.Cache;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Runs the stored procedures behind every action on the MES database.
    /// </summary>
    public class ExecutionProcedureService : IExecutionService
    {
        private const string PermissionProcedure = "SEC.IsUserAllowedTo";

        private readonly IConfiguration configuration;
        private readonly ILogger<ExecutionProcedureService> logger;
        private readonly QueryCacheService queryCache;

        public ExecutionProcedureService(IConfiguration configuration, ILogger<ExecutionProcedureService> logger, QueryCacheService queryCache = null)
        {
            this.configuration = configuration;
            this.logger = logger;
            this.queryCache = queryCache;
        }

        public ExecuteResponse Execute(ExecuteRequest model, User user)
        {
            return Run(model, user, true);
        }

        public ExecuteJSONReponse ExecuteJSON(ExecuteRequest model, User user)
        {
            var result = Run(model, user, true);
            var response = new ExecuteJSONReponse { ErrorMessage = result.ErrorMessage, ReturnValue = result.ReturnValue };
            if (result.ErrorMessage != null)
            {
                return response;
            }

            // The JSON text may come split over several rows, so the rows are joined first.
            var text = new StringBuilder();
            foreach (var row in result.Tables.FirstOrDefault()?.Rows ?? new List<Dictionary<string, object>>())
            {
                text.Append(row.Values.FirstOrDefault());
            }

            if (text.Length > 0)
            {
                using var document = JsonDocument.Parse(text.ToString());
                response.Result = document.RootElement.Clone();
            }

            return response;
        }

        public ExecuteResponse ExecuteWithoutUser(ExecuteRequest model)
        {
            return Run(model, null, false);
        }

        public IsUserAllowedTo IsUserAllowedTo(string procedureName, User user, SqlConnection connection = null)
        {
            var ownConnection = connection == null;
            connection ??= OpenConnection();
            try
            {
                using var command = new SqlCommand(PermissionProcedure, connection) { CommandType = CommandType.StoredProcedure };
                command.Parameters.AddWithValue("@User", (object)user?.Username ?? DBNull.Value);
                command.Parameters.AddWithValue("@ProcedureName", procedureName ?? string.Empty);
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    return new IsUserAllowedTo
                    {
                        IsAllowed = Convert.ToBoolean(reader["IsAllowed"]),
                        ErrorMessage = reader["ErrorMessage"] as string
                    };
                }

                return new IsUserAllowedTo { IsAllowed = false, ErrorMessage = $"User is not allowed to execute {procedureName}" };
            }
            finally
            {
                if (ownConnection)
                {
                    connection.Dispose();
                }
            }
        }

        private SqlConnection OpenConnection()
        {
            var connection = new SqlConnection(configuration.GetConnectionString("MES"));
            connection.Open();
            return connection;
        }

        private ExecuteResponse Run(ExecuteRequest model, User user, bool checkPermission)
        {
            try
            {
                using var connection = OpenConnection();
                if (checkPermission && !ActionNames.IsPermissionBypassed(model.Method))
                {
                    var allowed = IsUserAllowedTo(model.Method, user, connection);
                    if (!allowed.IsAllowed)
                    {
                        return new ExecuteResponse { ErrorMessage = allowed.ErrorMessage ?? $"User is not allowed to execute {model.Method}" };
                    }
                }

                using var command = new SqlCommand(model.Method, connection) { CommandType = CommandType.StoredProcedure };
                if (model.CommandTimeout != null)
                {
                    command.CommandTimeout = model.CommandTimeout.Value;
                }

                SqlCommandBuilder.DeriveParameters(command);
                var takesUser = FillParameters(command, model.Parameters, user);

                var cacheKey = queryCache?.BuildKey(model.Method, model.Parameters, user?.Username, takesUser);
                if (model.InvalidateCache != true && queryCache != null && queryCache.TryGet(cacheKey, out var cached))
                {
                    return cached;
                }

                var response = new ExecuteResponse();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        var table = new Table();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            table.Columns.Add(reader.GetName(i));
                        }

                        while (reader.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }

                            table.Rows.Add(row);
                        }

                        if (reader.FieldCount > 0)
                        {
                            response.Tables.Add(table);
                        }
                    } while (reader.NextResult());
                }

                foreach (SqlParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.ReturnValue)
                    {
                        response.ReturnValue = parameter.Value is int value ? value : 0;
                    }
                    else if (parameter.Direction != ParameterDirection.Input)
                    {
                        response.OutputParameters[parameter.ParameterName.TrimStart('@')] = parameter.Value == DBNull.Value ? null : parameter.Value;
                    }
                }

                queryCache?.Store(cacheKey, model.Method, response);
                return response;
            }
            catch (SqlException ex)
            {
                logger.LogWarning(ex, "Proc: {Proc}", model.Method);
                return new ExecuteResponse { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Fills the derived parameters from the request by name (case and a leading @ ignored);
        /// the ones left out are removed, so the procedure's defaults apply. Returns whether the
        /// procedure takes @User.
        /// </summary>
        private static bool FillParameters(SqlCommand command, List<Parameter> parameters, User user)
        {
            var takesUser = false;
            foreach (var sqlParameter in command.Parameters.Cast<SqlParameter>().ToList())
            {
                if (sqlParameter.Direction == ParameterDirection.ReturnValue)
                {
                    continue;
                }

                var name = sqlParameter.ParameterName.TrimStart('@');
                var given = parameters?.FirstOrDefault(p => string.Equals((p?.Name ?? string.Empty).TrimStart('@'), name, StringComparison.OrdinalIgnoreCase));
                if (string.Equals(name, "User", StringComparison.OrdinalIgnoreCase))
                {
                    takesUser = true;
                    if (given == null && user != null)
                    {
                        sqlParameter.Value = user.Username;
                        continue;
                    }
                }

                if (given != null)
                {
                    sqlParameter.Value = ToPlainValue(given.Value) ?? DBNull.Value;
                }
                else if (sqlParameter.Direction == ParameterDirection.Input)
                {
                    command.Parameters.Remove(sqlParameter);
                }
            }

            return takesUser;
        }

        /// <summary>
        /// JSON values of a request body become plain values; arrays and objects stay JSON text.
        /// </summary>
        internal static object ToPlainValue(object value)
        {
            if (value is not JsonElement element)
            {
                return value;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    if (element.TryGetInt64(out var integer)) return integer;
                    return element.GetDecimal();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    return element.GetRawText();
            }
        }
    }
}
