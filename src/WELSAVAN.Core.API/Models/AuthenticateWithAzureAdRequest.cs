/*
 * Carries the single required access token for signing in with Azure AD.
 */
using System.ComponentModel.DataAnnotations;

namespace WELSAVAN.Core.API.Models
{
    public class AuthenticateWithAzureAdRequest
    {
        [Required]
        public string AccessToken { get; set; }
    }
}
