/*
 * Lists the direct children of a tag-tree node by calling the GetTagDirectChildren stored
 * procedure and mapping each row to a Tag. Column positions are resolved once by name, then each
 * row is read with null checks on the nullable fields.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using WELSAVAN.Core.API.Models.ReactTrending;

namespace WELSAVAN.Core.API.Controllers.Trending;

[ApiController]
[Route("[controller]")]
public class TagController : ControllerBase
{
    private readonly IConfiguration _configuration;

    public TagController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Returns an empty list when the procedure yields no rows.
    /// </summary>
    [HttpGet("{nodeName}/children")]
    public ActionResult<List<Tag>> Children(string nodeName)
    {
        var tags = new List<Tag>();

        using var connection = new SqlConnection(_configuration["ConnectionStrings:MES"]);
        connection.Open();
        // A missing database path setting becomes an empty prefix instead of throwing here.
        using var command = new SqlCommand(
            (_configuration["AppSettings:IH_100020_DB_Path"] ?? string.Empty) + ".GetTagDirectChildren",
            connection);
        // An empty name, or "root" in any case and with surrounding spaces, calls the procedure
        // without @NodeName.
        if (!string.IsNullOrEmpty(nodeName) && nodeName.ToLower().Trim() != "root")
        {
            command.Parameters.AddWithValue("@NodeName", nodeName);
        }
        command.CommandType = System.Data.CommandType.StoredProcedure;

        var reader = command.ExecuteReader();
        var idx_TagId = reader.GetOrdinal("TagId");
        var idx_TagName = reader.GetOrdinal("TagName");
        var idx_TagType = reader.GetOrdinal("TagType");
        var idx_Alias = reader.GetOrdinal("Alias");
        var idx_Color = reader.GetOrdinal("Color");
        var idx_MinScale = reader.GetOrdinal("MinScale");
        var idx_MaxScale = reader.GetOrdinal("MaxScale");
        var idx_Unit = reader.GetOrdinal("Unit");
        while (reader.Read())
        {
            // TagType becomes 'D' only for the exact string "Digital", and any other non-null type
            // becomes 'A'. MinScale and MaxScale fill MinValue and MaxValue. TagName is read
            // without a null check.
            tags.Add(new Tag
            {
                TagId = !reader.IsDBNull(idx_TagId) ? reader.GetInt32(idx_TagId) : null,
                TagName = reader.GetString(idx_TagName),
                TagType = (idx_TagType != -1 && !reader.IsDBNull(idx_TagType)) ? (reader.GetString(idx_TagType) == "Digital" ? 'D' : 'A') : null,
                Alias = (idx_Alias != -1 && !reader.IsDBNull(idx_Alias)) ? reader.GetString(idx_Alias) : null,
                Color = (idx_Color != -1 && !reader.IsDBNull(idx_Color)) ? reader.GetString(idx_Color) : null,
                MinValue = !reader.IsDBNull(idx_MinScale) ? reader.GetDouble(idx_MinScale) : null,
                MaxValue = !reader.IsDBNull(idx_MaxScale) ? reader.GetDouble(idx_MaxScale) : null,
                Unit = (idx_Unit != -1 && !reader.IsDBNull(idx_Unit)) ? reader.GetString(idx_Unit) : null,
            });
        }

        return tags;
    }
}
