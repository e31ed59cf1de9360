/*
 * User endpoints under api/User that carry no Authorize attribute and read the token straight from
 * the request. Each action builds a TokenGenerator from the token secret and asks for the payload
 * with expiration extension enabled. GetUser returns the payload itself. GetUserData combines the
 * payload with a host-owner flag and the list of apps the email is authorized for.
 * ApplicationException gives 400 and any other exception gives 500, both with an ErrorResult.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
	[Route("api/[controller]"), ApiController]
	public class UserController : Controller
	{
		private readonly IStorage storage;
		private readonly ILogger<UserController> logger;

		public UserController(IStorage storage, ILogger<UserController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[HttpGet("[action]"), ProducesResponseType(200, Type = typeof(TokenPayload))]
		public ActionResult GetUser()
		{
			try
			{
				// A new generator is created on each call, from the same secret the middleware
				// uses.
				TokenGenerator tokenGenerator = new TokenGenerator(ApplicationSettings.TokenSecret);
				TokenPayload? user = TokenPayload.GetTokenPayload(this.HttpContext, tokenGenerator, extendExpirationIfNeeded: true);
				// A missing token gives 404 here, but 401 in GetUserData.
				if (user == null) return this.NotFound();

				return this.Ok(user);
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed", "GetUser");
				return this.BadRequest(new ErrorResult(e));
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed", "GetUser");
				return this.StatusCode(500, new ErrorResult(e));
			}
		}

		[HttpGet("[action]"), ProducesResponseType(200, Type = typeof(UserData))]
		public async Task<ActionResult> GetUserData()
		{
			try
			{
				TokenGenerator tokenGenerator = new TokenGenerator(ApplicationSettings.TokenSecret);
				TokenPayload? user = TokenPayload.GetTokenPayload(this.HttpContext, tokenGenerator, extendExpirationIfNeeded: true);
				if (user == null) return this.Unauthorized();

				// Stays false unless the app is self-hosted. In that case storage decides whether
				// the email owns the configured host ID.
				bool hostAdmin = false;

				if (ApplicationSettings.IsSelfHosted)
				{
					string hostId = ApplicationSettings.SelfHostingHostId;
					hostAdmin = await storage.IsHostOwner(hostId, user.UserEmail);
				}

				UserData data = new UserData
				{
					IsHostAdmin = hostAdmin,
					User = user,
					AuthorizedApps = await storage.GetAuthorizedApps(user.UserEmail)
				};

				return this.Ok(data);
			}
			catch (ApplicationException e)
			{
				this.logger.LogError(e, "[{Operation}] failed", "GetUserData");
				return this.BadRequest(new ErrorResult(e));
			}
			catch (System.Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed", "GetUserData");
				return this.StatusCode(500, new ErrorResult(e));
			}
		}
	}
}
