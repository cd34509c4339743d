/*
 * Signs users in by password, by an Azure AD access token checked against Microsoft Graph, or by a
 * Windows identity, and reads users through SEC stored procedures run by the execution service.
 * Every sign-in path and RefreshToken looks up a User through ReadUsers and then mints a pair of
 * HMAC-SHA256 JWTs signed with appSettings.Secret. RefreshToken checks a refresh token with
 * JwtMiddleware.ValidateToken and issues a new pair. A failed sign-in or unknown user returns
 * null, while an error message from a procedure throws.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Users and their tokens, read through the SEC user procedures.
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// Only the lifetime and the type claim tell an access token from a refresh token.
        /// </summary>
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

        private readonly IExecutionService executionService;
        private readonly AppSettings appSettings;
        private readonly IConfiguration configuration;
        private readonly IHttpClientFactory httpClientFactory;

        public UserService(IExecutionService executionService, IOptions<AppSettings> appSettings, IConfiguration configuration, IHttpClientFactory httpClientFactory)
        {
            this.executionService = executionService;
            this.appSettings = appSettings.Value;
            this.configuration = configuration;
            this.httpClientFactory = httpClientFactory;
        }

        public AuthenticateResponse Authenticate(AuthenticateRequest request)
        {
            // The procedure decides whether the password matches, and only its first row is used,
            // so zero rows gives null rather than an exception.
            var user = ReadUsers("SEC.AuthenticateUser", new Parameter { Name = "Username", Value = request.Username }, new Parameter { Name = "Password", Value = request.Password }).FirstOrDefault();
            return user == null ? null : new AuthenticateResponse(user, GenerateTokens(user));
        }

        public async Task<AuthenticateResponse> AuthenticateWithAzureAd(AuthenticateWithAzureAdRequest request)
        {
            var client = httpClientFactory.CreateClient();
            // AppSettings:GraphMeUrl in configuration overrides the endpoint; without it the
            // public Graph /me URL is called with the caller's token as bearer.
            using var message = new HttpRequestMessage(HttpMethod.Get, configuration["AppSettings:GraphMeUrl"] ?? "https://graph.microsoft.com/v1.0/me");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
            using var answer = await client.SendAsync(message);
            // Any non-success status, such as 401 for an expired token, ends sign-in with null
            // instead of throwing.
            if (!answer.IsSuccessStatusCode)
            {
                return null;
            }

            var azureUser = AzureAdUserData.FromJson(await answer.Content.ReadAsStringAsync());
            // The user principal name is the only link to a local user; a null parse result or an
            // empty name skips the database lookup.
            var user = string.IsNullOrEmpty(azureUser?.UserPrincipalName) ? null : GetByUserName(azureUser.UserPrincipalName);
            return user == null ? null : new AuthenticateResponse(user, GenerateTokens(user));
        }

        public Task<AuthenticateResponse> AuthenticateWithWindows(IIdentity identity)
        {
            var name = identity?.Name;
            if (string.IsNullOrEmpty(name))
            {
                return Task.FromResult<AuthenticateResponse>(null);
            }

            var user = GetByUserName(name.Substring(name.LastIndexOf('\\') + 1));
            return Task.FromResult(user == null ? null : new AuthenticateResponse(user, GenerateTokens(user)));
        }

        public IEnumerable<User> GetAll()
        {
            return ReadUsers("SEC.GetUsers");
        }

        public User GetById(int UserId)
        {
            return ReadUsers("SEC.GetUserById", new Parameter { Name = "UserId", Value = UserId }).FirstOrDefault();
        }

        public User GetByUserName(string userName)
        {
            return ReadUsers("SEC.GetUserByName", new Parameter { Name = "Username", Value = userName }).FirstOrDefault();
        }

        public void ChangePassword(int UserId, string Password, User executor)
        {
            // The acting user's name is passed as the User parameter, so executor must not be null
            // or the call throws before reaching the database.
            var response = executionService.ExecuteWithoutUser(new ExecuteRequest
            {
                Method = "SEC.ChangePassword",
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "UserId", Value = UserId },
                    new Parameter { Name = "Password", Value = Password },
                    new Parameter { Name = "User", Value = executor.Username }
                }
            });

            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }
        }

        public ActionResponse RefreshToken(string refreshToken)
        {
            // "refresh" matches the type claim GenerateToken writes into refresh tokens; a null id
            // from the check, or an id with no matching user, gives null.
            var userId = JwtMiddleware.ValidateToken(refreshToken, appSettings.Secret, "refresh");
            var user = userId == null ? null : GetById(userId.Value);
            return user == null ? null : new ActionResponse { Success = true, Result = new AuthenticateResponse(user, GenerateTokens(user)) };
        }

        private List<User> ReadUsers(string procedure, params Parameter[] parameters)
        {
            var response = executionService.ExecuteWithoutUser(new ExecuteRequest { Method = procedure, Parameters = parameters.ToList() });
            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }

            // Id is read with the indexer and Convert.ToInt32, so a row without an Id column
            // throws; the other columns become null when absent or not strings.
            return (response.Tables.FirstOrDefault()?.Rows ?? new List<Dictionary<string, object>>())
                .Select(row => new User
                {
                    Id = Convert.ToInt32(row["Id"]),
                    FirstName = row.GetValueOrDefault("FirstName") as string,
                    LastName = row.GetValueOrDefault("LastName") as string,
                    Username = row.GetValueOrDefault("Username") as string,
                    Permissions = row.GetValueOrDefault("Permissions") as string
                })
                .ToList();
        }

        /// <summary>
        /// Both tokens are minted together, so each sign-in or refresh hands out a new access and
        /// refresh pair.
        /// </summary>
        private RefreshAndAccessTokensModel GenerateTokens(User user)
        {
            return new RefreshAndAccessTokensModel
            {
                AccessToken = GenerateToken(user, "access", AccessTokenLifetime),
                RefreshToken = GenerateToken(user, "refresh", RefreshTokenLifetime)
            };
        }

        private string GenerateToken(User user, string tokenType, TimeSpan lifetime)
        {
            var handler = new JwtSecurityTokenHandler();
            // Each token holds the user id, its type and a new Guid as jti, so two tokens for the
            // same user and second still differ; the UTF-8 bytes of the secret form the symmetric
            // signing key.
            var token = handler.CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim("id", user.Id.ToString()), new Claim("type", tokenType), new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()) }),
                Expires = DateTime.UtcNow.Add(lifetime),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(appSettings.Secret)), SecurityAlgorithms.HmacSha256Signature)
            });
            return handler.WriteToken(token);
        }
    }
}
