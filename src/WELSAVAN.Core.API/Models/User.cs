/*
 * User account with names, permissions and password; ToString prints only the id and username,
 * never the other fields.
 */
using System.Text.Json.Serialization;

namespace WELSAVAN.Core.API.Models
{
    public class User
    {
        public int Id { get; set; }

        public string? FirstName { get; set; }

        public string? LastName { get; set; }

        public string? Username { get; set; }

        public string? Permissions { get; set; }

        public override string ToString()
        {
            return $"Id: {Id}, Username: {Username}";
        }

        /// <summary>
        /// System.Text.Json skips this property both when writing and when reading JSON.
        /// </summary>
        [JsonIgnore]
        public string? Password { get; set; }
    }

}
