/*
 * Pairs an access token with the refresh token issued alongside it.
 */
namespace WELSAVAN.Core.API.Models
{
    public class RefreshAndAccessTokensModel
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
