// Part of the SQL Server stand-in (see TdsServer.cs): SQLite holds the tables, and each stored
// procedure is a script procedures/<Schema>.<Name>.sql whose first line declares its parameters
// with SQL Server types, e.g. "-- @Id int, @Name nvarchar(100) = NULL". Lines "--IF <condition>",
// "--ELSE" and "--END" keep or leave out the lines between them by a SQLite condition over the
// parameters. The script's SELECTs are its result sets, typed from the columns' declared types, from an alias "Name::type", or else
// from the values. A result set whose only column is RETURN_VALUE sets the return status, one
// whose columns are named after OUTPUT parameters ("@Name") sets their values, and one
// whose first column is named "_" is not sent. The functions raise_error(message) and
// fill_workbook(template, result, rows) are available to the scripts.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace SqlServerStub;

public sealed class SqlType
{
    public string Name;
    public int Length;
    public byte Precision = 18, Scale;

    public static SqlType Parse(string text)
    {
        var match = Regex.Match(text.Trim(), @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
        var name = match.Groups[1].Value.ToLowerInvariant();
        var type = new SqlType { Name = name };
        if (match.Groups[2].Success)
        {
            if (match.Groups[2].Value.Equals("max", StringComparison.OrdinalIgnoreCase)) type.Length = -1;
            else if (name is "decimal" or "numeric") type.Precision = byte.Parse(match.Groups[2].Value);
            else type.Length = int.Parse(match.Groups[2].Value);
        }

        if (match.Groups[3].Success) type.Scale = byte.Parse(match.Groups[3].Value);
        return type;
    }

    /// <summary>
    /// The SQL Server type that a SQLite declared type stands for; null when it says nothing.
    /// </summary>
    public static SqlType FromDeclared(string declared)
    {
        var upper = (declared ?? string.Empty).ToUpperInvariant();
        if (upper.Length == 0) return null;
        if (upper.Contains("BIGINT")) return new SqlType { Name = "bigint" };
        if (upper.Contains("SMALLINT")) return new SqlType { Name = "smallint" };
        if (upper.Contains("TINYINT")) return new SqlType { Name = "tinyint" };
        if (upper.Contains("BIT") || upper.Contains("BOOL")) return new SqlType { Name = "bit" };
        if (upper.Contains("INT")) return new SqlType { Name = "int" };
        if (upper.Contains("REAL")) return new SqlType { Name = "real" };
        if (upper.Contains("FLOAT") || upper.Contains("DOUBLE")) return new SqlType { Name = "float" };
        if (upper.Contains("MONEY")) return Parse("DECIMAL(19,4)");
        if (upper.Contains("DEC") || upper.Contains("NUMERIC")) return Parse(upper.Contains('(') ? upper : "DECIMAL(18,4)");
        if (upper.Contains("DATE") || upper.Contains("TIME")) return new SqlType { Name = "datetime" };
        if (upper.Contains("BLOB") || upper.Contains("BINARY")) return new SqlType { Name = "varbinary", Length = -1 };
        if (upper.Contains("CHAR") || upper.Contains("TEXT")) return new SqlType { Name = "nvarchar", Length = -1 };
        return null;
    }

    /// <summary>
    /// A SQLite value converted to what this type sends over TDS.
    /// </summary>
    public object FromSqlite(object value)
    {
        if (value == null || value is DBNull) return null;
        return Name switch
        {
            "bigint" => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            "int" => Convert.ToInt32(value, CultureInfo.InvariantCulture),
            "smallint" => Convert.ToInt16(value, CultureInfo.InvariantCulture),
            "tinyint" => Convert.ToByte(value, CultureInfo.InvariantCulture),
            "bit" => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0,
            "real" => Convert.ToSingle(value, CultureInfo.InvariantCulture),
            "float" => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            "decimal" or "numeric" => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            "datetime" => DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            "varbinary" => value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(value.ToString()),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// A value from the client converted to what SQLite stores for this type.
    /// </summary>
    public object ToSqlite(object value)
    {
        if (value == null || value is DBNull) return DBNull.Value;
        // Decimal, numeric and money values are stored as doubles, so digits beyond what a double
        // holds are lost; SQL Server keeps these types exact.
        return Name switch
        {
            "bigint" or "int" or "smallint" or "tinyint" => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            "bit" => value is string text ? (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L) : Convert.ToInt64(value, CultureInfo.InvariantCulture),
            "real" or "float" or "decimal" or "numeric" or "money" => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            "datetime" or "datetime2" or "date" or "smalldatetime" => value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : value.ToString(),
            "varbinary" or "binary" => value,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }
}

public sealed class ProcedureParameter
{
    public string Name;
    public SqlType Type;
    public bool HasDefault;
    public object Default;
    public bool Output;
}

public sealed class ResultSet
{
    public List<(string Name, SqlType Type)> Columns = new();
    public List<object[]> Rows = new();
}

public sealed class ProcedureResult
{
    public List<ResultSet> Sets = new();
    public int ReturnValue;
    public Dictionary<string, (SqlType Type, object Value)> Outputs = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// An error that goes back to the client as an ERROR token with this message.
/// </summary>
public sealed class StubSqlException : Exception
{
    public StubSqlException(string message) : base(message) { }
}

public sealed class Database : IDisposable
{
    private readonly SqliteConnection connection;
    private readonly string proceduresFolder;
    private readonly object gate = new();
    private string raisedError;

    public Database(string folder)
    {
        proceduresFolder = Path.Combine(folder, "procedures");
        // The tables live in an in-memory SQLite database built from schema.sql at each start, so
        // no data outlives Dispose, unlike SQL Server, which keeps its data on disk.
        connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.CreateFunction<string, object>("raise_error", message => { raisedError = message; throw new InvalidOperationException(message); }, false);
        connection.CreateFunction<string, string, string, long>("fill_workbook", FillWorkbook, false);
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(folder, "schema.sql"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Saves a copy of the template workbook with the rows (a JSON array of arrays) written into
    /// its first sheet, below the rows it holds. Returns the number of rows written.
    /// </summary>
    private static long FillWorkbook(string templatePath, string resultPath, string rows)
    {
        using var workbook = new XLWorkbook(templatePath);
        var sheet = workbook.Worksheet(1);
        var next = (sheet.LastRowUsed()?.RowNumber() ?? 0) + 1;
        var array = JsonDocument.Parse(rows).RootElement;
        foreach (var row in array.EnumerateArray())
        {
            var column = 1;
            foreach (var value in row.EnumerateArray())
            {
                sheet.Cell(next, column++).Value = value.ValueKind == JsonValueKind.Number ? value.GetDouble() : value.ToString();
            }

            next++;
        }

        workbook.SaveAs(resultPath);
        return array.GetArrayLength();
    }

    /// <summary>
    /// "[Db].[dbo].GetX" is dbo.getx: the last two dotted parts, brackets stripped, case ignored.
    /// </summary>
    public static string NormalizeName(string name)
    {
        var parts = name.Replace("[", string.Empty).Replace("]", string.Empty).Trim().Split('.');
        // A one-part name always resolves to dbo here, whereas SQL Server first looks in the
        // caller's default schema.
        return (parts.Length == 1 ? "dbo." + parts[0] : parts[^2] + "." + parts[^1]).ToLowerInvariant();
    }

    private string ScriptPath(string name)
    {
        var normalized = NormalizeName(name);
        return Directory.EnumerateFiles(proceduresFolder, "*.sql")
            .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant() == normalized)
            ?? throw new StubSqlException($"Could not find stored procedure '{name}'.");
    }

    public List<ProcedureParameter> GetParameters(string name)
    {
        return ParseDeclaration(File.ReadLines(ScriptPath(name)).FirstOrDefault());
    }

    /// <summary>
    /// The parameters that a script's first line declares.
    /// </summary>
    private static List<ProcedureParameter> ParseDeclaration(string declaration)
    {
        declaration = (declaration ?? string.Empty).TrimStart('-', ' ');
        var parameters = new List<ProcedureParameter>();
        foreach (Match match in Regex.Matches(declaration, @"(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(\s*=\s*('(?:[^']|'')*'|[^,\s]+))?(\s+(?:OUTPUT|OUT))?", RegexOptions.IgnoreCase))
        {
            var parameter = new ProcedureParameter { Name = match.Groups[1].Value, Type = SqlType.Parse(match.Groups[2].Value), Output = match.Groups[5].Success };
            if (match.Groups[3].Success)
            {
                parameter.HasDefault = true;
                var literal = match.Groups[4].Value;
                parameter.Default = literal.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null
                    : literal.StartsWith('\'') ? literal[1..^1].Replace("''", "'")
                    : double.Parse(literal, CultureInfo.InvariantCulture);
            }

            parameters.Add(parameter);
        }

        return parameters;
    }

    /// <summary>
    /// Runs a procedure with the arguments by name; a missing one takes its default.
    /// </summary>
    public ProcedureResult Execute(string name, Dictionary<string, object> arguments)
    {
        var script = File.ReadAllText(ScriptPath(name));
        var declared = ParseDeclaration(script.Split('\n')[0]);
        var values = new Dictionary<string, object>();
        foreach (var argument in arguments)
        {
            var parameter = declared.FirstOrDefault(p => p.Name.Equals(argument.Key, StringComparison.OrdinalIgnoreCase))
                ?? throw new StubSqlException($"Procedure or function '{name}' has too many arguments specified.");
            values[parameter.Name] = parameter.Type.ToSqlite(argument.Value);
        }

        foreach (var parameter in declared.Where(p => !values.ContainsKey(p.Name)))
        {
            if (!parameter.HasDefault)
            {
                throw new StubSqlException($"Procedure or function '{name}' expects parameter '{parameter.Name}', which was not supplied.");
            }

            values[parameter.Name] = parameter.Type.ToSqlite(parameter.Default);
        }

        var result = Run(script, values);
        foreach (var parameter in declared.Where(p => p.Output))
        {
            // An OUTPUT parameter that the script does not set goes back as it came.
            result.Outputs[parameter.Name] = (parameter.Type, parameter.Type.FromSqlite(result.Outputs.TryGetValue(parameter.Name, out var set) ? set.Value : values[parameter.Name]));
        }

        return result;
    }

    public ProcedureResult Run(string script, Dictionary<string, object> values)
    {
        // Every call waits on this one lock, so procedures never run at the same time here, as
        // they can in SQL Server.
        lock (gate)
        {
            raisedError = null;
            // The whole script runs in one transaction that is rolled back on any error. In SQL
            // Server, by contrast, each statement outside an explicit transaction commits on its
            // own, so the statements before the error keep their effect.
            using var transaction = connection.BeginTransaction();
            try
            {
                var result = new ProcedureResult();
                var command = Command(transaction, values, string.Empty);
                command.CommandText = Conditional(script, transaction, values);

                using (command)
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var set = ReadSet(reader);
                        if (set.Columns.Count == 1 && set.Columns[0].Name.Equals("RETURN_VALUE", StringComparison.OrdinalIgnoreCase))
                        {
                            result.ReturnValue = set.Rows.Count > 0 && set.Rows[0][0] != null ? Convert.ToInt32(set.Rows[0][0]) : 0;
                        }
                        else if (set.Columns.All(c => c.Name.StartsWith('@')))
                        {
                            for (var i = 0; i < set.Columns.Count; i++) result.Outputs[set.Columns[i].Name] = (set.Columns[i].Type, set.Rows.Count > 0 ? set.Rows[0][i] : null);
                        }
                        else if (set.Columns[0].Name != "_")
                        {
                            result.Sets.Add(set);
                        }
                    } while (reader.NextResult());
                }

                transaction.Commit();
                return result;
            }
            catch (SqliteException ex)
            {
                transaction.Rollback();
                throw new StubSqlException(raisedError ?? ex.Message);
            }
        }
    }

    private SqliteCommand Command(SqliteTransaction transaction, Dictionary<string, object> values, string text)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = text;
        foreach (var value in values)
        {
            command.Parameters.AddWithValue(value.Key, value.Value);
        }

        return command;
    }

    /// <summary>
    /// The script without the lines that its --IF / --ELSE / --END blocks leave out.
    /// </summary>
    private string Conditional(string script, SqliteTransaction transaction, Dictionary<string, object> values)
    {
        var kept = new List<string>();
        var blocks = new Stack<(bool Outer, bool Condition)>();
        var on = true;
        foreach (var line in script.Split('\n'))
        {
            var text = line.Trim();
            if (text.StartsWith("--IF ", StringComparison.OrdinalIgnoreCase))
            {
                using var command = Command(transaction, values, $"SELECT CASE WHEN ({text[5..]}) THEN 1 ELSE 0 END");
                var condition = on && (long)command.ExecuteScalar() == 1;
                blocks.Push((on, condition));
                on = condition;
            }
            else if (text.Equals("--ELSE", StringComparison.OrdinalIgnoreCase))
            {
                on = blocks.Peek().Outer && !blocks.Peek().Condition;
            }
            else if (text.Equals("--END", StringComparison.OrdinalIgnoreCase))
            {
                on = blocks.Pop().Outer;
            }
            else if (on)
            {
                kept.Add(line);
            }
        }

        return string.Join("\n", kept);
    }

    private static ResultSet ReadSet(SqliteDataReader reader)
    {
        var raw = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            raw.Add(row);
        }

        var schema = reader.GetSchemaTable();
        var set = new ResultSet();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            SqlType type = null;
            var cast = name.IndexOf("::", StringComparison.Ordinal);
            if (cast > 0)
            {
                type = SqlType.Parse(name[(cast + 2)..]);
                name = name[..cast];
            }

            if (type == null && schema.Rows[i]["IsExpression"] is false)
            {
                type = SqlType.FromDeclared(schema.Rows[i]["DataTypeName"] as string);
            }

            set.Columns.Add((name, type ?? Infer(raw.Select(r => r[i]))));
        }

        foreach (var row in raw)
        {
            set.Rows.Add(row.Select((value, i) => set.Columns[i].Type.FromSqlite(value)).ToArray());
        }

        return set;
    }

    private static SqlType Infer(IEnumerable<object> values)
    {
        var present = values.Where(v => v != null && v is not DBNull).ToList();
        // With no declared type and no alias, a column's type is guessed from the values it
        // returned. The same query can therefore give int, bigint, float or nvarchar(max) from one
        // call to the next, and a column with no non-null values gives nvarchar(max). SQL Server
        // fixes a column's type from the query alone.
        if (present.Count > 0 && present.All(v => v is long))
        {
            return new SqlType { Name = present.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint" };
        }

        if (present.Count > 0 && present.All(v => v is long or double)) return new SqlType { Name = "float" };
        if (present.Count > 0 && present.All(v => v is byte[])) return new SqlType { Name = "varbinary", Length = -1 };
        return new SqlType { Name = "nvarchar", Length = -1 };
    }

    public void Dispose() => connection.Dispose();
}
