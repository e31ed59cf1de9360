using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;

namespace Zenrilin.Auth;

/// <summary>
/// Signs a user in: the token cookie for the payload, signed with VDB_TOKEN_SECRET.
/// </summary>
public static class AuthCookieUtils
{
	public static void SetCookie(HttpContext httpContext, TokenPayload tokenPayload, ILogger logger)
	{
		logger.LogInformation("[{Operation}] {UserEmail} [{FullName}] has signed in", nameof(SetCookie), tokenPayload.UserEmail, tokenPayload.UserFullName);
		tokenPayload.SetTokenCookie(httpContext, new TokenGenerator(ApplicationSettings.TokenSecret));
	}
}
