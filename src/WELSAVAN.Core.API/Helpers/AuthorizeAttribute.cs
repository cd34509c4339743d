using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Helpers;

/// <summary>
/// Answers 401 unless JwtMiddleware has put a user into HttpContext.Items["User"].
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AuthorizeAttribute : Attribute, IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.HttpContext.Items["User"] is not User)
        {
            context.Result = new JsonResult(new ErrorResponse<string>("Unauthorized")) { StatusCode = StatusCodes.Status401Unauthorized };
        }
    }
}
