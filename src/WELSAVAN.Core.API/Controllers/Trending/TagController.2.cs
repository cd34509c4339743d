/*
 * Lists the direct children of a node in the tag tree by calling a stored procedure and turning
 * each row into a Tag. A null, empty or "root" node name leaves out @NodeName, so the procedure
 * runs with no node. Nullable columns become null properties, and the tag type text is reduced to
 * a single letter.
 */
using WELSAVAN.Core.API.Models.ReactTrending;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace WELSAVAN.Core.API.Controllers.Trending
{
    [ApiController]
    [Route("[controller]")]
    public class TagController : ControllerBase
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public TagController(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }


        [HttpGet("{nodeName}/children")]
        public ActionResult<List<Tag>> Children(string nodeName)
        {
            var tags = new List<Tag>();
            // The connection string and the schema prefix come from configuration, the same keys
            // the series endpoint uses.
            using (var conn = new SqlConnection(_configuration["ConnectionStrings:MES"]))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(_configuration["AppSettings:IH_100020_DB_Path"] + ".GetTagDirectChildren", conn);
                // The root check trims and lowercases, so " ROOT " also counts as root. Any other
                // name is sent exactly as given, untrimmed.
                if(!string.IsNullOrEmpty(nodeName) && nodeName.ToLower().Trim() != "root")
                    cmd.Parameters.AddWithValue("@NodeName", nodeName);

                cmd.CommandType = CommandType.StoredProcedure;
                var reader = cmd.ExecuteReader();

                // All eight columns must be in the result set, since GetOrdinal throws for a
                // missing name.
                int tagIdOrdinal = reader.GetOrdinal("TagId");
                int tagNameOrdinal = reader.GetOrdinal("TagName");
                int tagTypeOrdinal = reader.GetOrdinal("TagType");
                int aliasOrdinal = reader.GetOrdinal("Alias");
                int colorOrdinal = reader.GetOrdinal("Color");
                int minValueOrdinal = reader.GetOrdinal("MinScale");
                int maxValueOrdinal = reader.GetOrdinal("MaxScale");
                int unitOrdinal = reader.GetOrdinal("Unit");

                while (reader.Read())
                {
                    // TagType maps "Digital" to 'D' and any other non-null text to 'A'. TagName is
                    // read without a null check, so it must be non-null. MinScale and MaxScale
                    // become MinValue and MaxValue, or null when the database value is null.
                    var tag = new Tag()
                    {
                        TagId = reader.IsDBNull(tagIdOrdinal) ? (int?)null : reader.GetInt32(tagIdOrdinal),
                        TagName = reader.GetString(tagNameOrdinal),
                        TagType = tagTypeOrdinal == -1 || reader.IsDBNull(tagTypeOrdinal) ? (char?)null
                                : reader.GetString(tagTypeOrdinal) == "Digital" ? 'D' : 'A',
                        Alias = aliasOrdinal != -1 && !reader.IsDBNull(aliasOrdinal) ? reader.GetString(aliasOrdinal) : null,
                        Color = colorOrdinal != -1 && !reader.IsDBNull(colorOrdinal) ? reader.GetString(colorOrdinal) : null,
                        MinValue = reader.IsDBNull(minValueOrdinal) ? (double?)null : reader.GetDouble(minValueOrdinal),
                        MaxValue = reader.IsDBNull(maxValueOrdinal) ? (double?)null : reader.GetDouble(maxValueOrdinal),
                        Unit = unitOrdinal != -1 && !reader.IsDBNull(unitOrdinal) ? reader.GetString(unitOrdinal) : null
                    };

                    tags.Add(tag);
                }
            }

            return tags;
        }
    }
}
