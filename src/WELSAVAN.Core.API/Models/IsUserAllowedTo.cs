/*
 * Outcome of a permission check: an allowed flag and an error message.
 */
namespace WELSAVAN.Core.API.Models
{
    public class IsUserAllowedTo
    {
        public bool IsAllowed { get; set; }
        public string ErrorMessage { get; set; }
    }
}
