/*
 * Contract for authenticating users by credentials, an Azure AD request or a Windows identity, all
 * yielding an AuthenticateResponse. It also covers looking users up by id or name, changing a
 * password on behalf of an executor, and refreshing tokens.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    public interface IUserService
    {
        AuthenticateResponse Authenticate(AuthenticateRequest request);
        Task<AuthenticateResponse> AuthenticateWithAzureAd(AuthenticateWithAzureAdRequest request);
        Task<AuthenticateResponse> AuthenticateWithWindows(IIdentity identity);
        IEnumerable<User> GetAll();
        User GetById(int UserId);
        User GetByUserName(string userName);
        void ChangePassword(int UserId, string Password, User executor);
        ActionResponse RefreshToken(string refreshToken);
    }
}
