/*
 * Login answer sent back to the client: the user's identity and permissions plus an access and
 * refresh token. The empty constructor leaves every member unset for serializers, while the other
 * fills them from a User and a token pair.
 */
namespace WELSAVAN.Core.API.Models
{
    public class AuthenticateResponse
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public string Permissions { get; set; }

        public AuthenticateResponse()
        {

        }

        /// <summary>
        /// Both arguments are read without checks, so neither may be null; the User's password is
        /// not copied.
        /// </summary>
        public AuthenticateResponse(User user, RefreshAndAccessTokensModel refreshAndAccessTokensModel)
        {
            Id = user.Id;
            FirstName = user.FirstName;
            LastName = user.LastName;
            Username = user.Username;
            Token = refreshAndAccessTokensModel.AccessToken;
            RefreshToken = refreshAndAccessTokensModel.RefreshToken;
            Permissions = user.Permissions;
        }
    }
}
