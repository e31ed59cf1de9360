/*
 * Authentication never happens here, since AuthenticateAsync always returns NoResult; the user
 * principal is put on the context elsewhere, as CustomAuthenticationMiddleware does. This handler
 * only shapes refusals: a challenge answers 401 and a forbid answers 403, each with a JSON
 * ErrorResult body. InitializeAsync must run first because both of them use the HttpContext it
 * stores.
 */
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Auth
{
	public class CustomAuthenticationHandler : IAuthenticationHandler
	{
		/// <summary>
		/// Assigned in InitializeAsync and read by ChallengeAsync and ForbidAsync.
		/// </summary>
		private HttpContext context = null!;

		public Task InitializeAsync(AuthenticationScheme scheme, HttpContext context)
		{
			this.context = context;
			return Task.CompletedTask;
		}

		public Task<AuthenticateResult> AuthenticateAsync()
		{
			// NoResult leaves whatever principal is already on the context in place.
			return Task.FromResult(AuthenticateResult.NoResult());
		}
		public async Task ChallengeAsync(AuthenticationProperties? properties)
		{
			// Once the response has started, the status and headers can no longer be changed, so
			// it returns without writing anything.
			if (this.context.Response.HasStarted)
			{
				return;
			}
			else
			{
				string json = JsonConvert.SerializeObject(new ErrorResult("not-logged-in", "You must be logged in to perform this action."), SpecificationSerializer.serializerSettings);
				this.context.Response.StatusCode = 401;
				this.context.Response.ContentType = "application/json";
				await this.context.Response.WriteAsync(json, Encoding.UTF8);
			}
		}

		public async Task ForbidAsync(AuthenticationProperties? properties)
		{
			if (this.context.Response.HasStarted)
			{
				return;
			}
			else
			{
				// Uses the message-only ErrorResult constructor, unlike the code-and-message form
				// in ChallengeAsync.
				string json = JsonConvert.SerializeObject(new ErrorResult("You have not been granted the necessary roles for this app."), SpecificationSerializer.serializerSettings);
				this.context.Response.StatusCode = 403;
				this.context.Response.ContentType = "application/json";
				await this.context.Response.WriteAsync(json, Encoding.UTF8);
			}
		}
	}
}
