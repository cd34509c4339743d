/*
 * Names a user by id together with the new password to set for them.
 */
using System.ComponentModel.DataAnnotations;

namespace WELSAVAN.Core.API.Models
{
    public class ChangePasswordRequest
    {
        [Required]
        public int UserId { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
