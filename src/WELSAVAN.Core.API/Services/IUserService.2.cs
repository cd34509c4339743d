/*
 * Contract for user accounts. It covers logging in by request, Azure AD or Windows identity (the
 * last two asynchronous), and looking up all users, one by id or one by user name. It also covers
 * changing a password with the executing user passed in, and refreshing a token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WELSAVAN.Core.API.Models;
using System.Security.Principal;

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
