/*
 * Builds the request's user principal from a token and the app-specific role stored for that user.
 * When a token payload is found, the appId route value is used to look up the user's authorization
 * in storage. The role claim is set to that value, or to "None" when there is no appId or the
 * lookup fails. A request without a valid token passes on unauthenticated, and authorization
 * decides later. The appId is only found if routing has matched the request before this middleware
 * runs.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Auth
{
	public class CustomAuthenticationMiddleware
	{
		private readonly RequestDelegate next;
		private readonly IStorage storage;
		private readonly ILogger<CustomAuthenticationMiddleware> logger;
		/// <summary>
		/// Built once per middleware instance from ApplicationSettings.TokenSecret, then shared by
		/// every request.
		/// </summary>
		private readonly TokenGenerator tokenGenerator = new TokenGenerator(ApplicationSettings.TokenSecret);

		public CustomAuthenticationMiddleware(RequestDelegate next, IStorage storage, ILogger<CustomAuthenticationMiddleware> logger)
		{
			this.next = next;
			this.storage = storage;
			this.logger = logger;
		}

		public async Task Invoke(HttpContext context)
		{
			// Null means no usable token, so no principal is set.
			TokenPayload? tokenPayload = TokenPayload.GetTokenPayload(context, this.tokenGenerator, extendExpirationIfNeeded: true);

			if (tokenPayload != null)
			{
				context.GetRouteData().Values.TryGetValue("appId", out object? appIdValue);

				// Fallback role that stays in place when there is no string appId or the lookup
				// throws one of the two caught exceptions.
				string role = "None";

				if (appIdValue is string appId)
				{
					try
					{
						AuthorizationEntity authorization = await this.storage.GetAuthorization(appId, tokenPayload.UserEmail);
						role = authorization.UserRoles;
					}
					catch (AjaxException e)
					{
						// Only AjaxException and ItemNotFoundException are caught, and each is
						// logged. Any other exception from storage propagates out of the
						// middleware.
						this.logger.LogError("[{Operation}] {UserEmail} accessed App {AppId} which caused {StatusCode} error", "Authorization", tokenPayload.UserEmail, appId, e.StatusCode);
						//leave 'role' properly initialized
					}
					catch (ItemNotFoundException)
					{
						this.logger.LogError("[{Operation}] {UserEmail} accessed App {AppId} which was not found", "Authorization", tokenPayload.UserEmail, appId);
					}
				}

				// The role is stored under ClaimTypes.Role, the default role claim type that
				// ClaimsPrincipal.IsInRole checks.
				var identity = new ClaimsIdentity(new[]
				{
							new Claim(ClaimTypes.Name, tokenPayload.UserFullName),
							new Claim(ClaimTypes.NameIdentifier, tokenPayload.UserId),
							new Claim(ClaimTypes.Email, tokenPayload.UserEmail),
							new Claim(ClaimTypes.Role, role)
				}, "Custom");

				context.User = new ClaimsPrincipal(identity);
			}

			// Runs on every request, whether or not a principal was built.
			await this.next(context);
		}
	}

	public static class CookieAuthMiddlewareExtensions
	{
		/// <summary>
		/// Adds the middleware to the pipeline. Its IStorage and logger are supplied through
		/// dependency injection.
		/// </summary>
		public static IApplicationBuilder UseCookieAuthMiddleware(this IApplicationBuilder builder)
		{
			return builder.UseMiddleware<CustomAuthenticationMiddleware>();
		}
	}
}
