/*
 * Username and password for a login request, both marked required for model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace WELSAVAN.Core.API.Models
{
    public class AuthenticateRequest
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
