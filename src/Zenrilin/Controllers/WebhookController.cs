/*
 * A single POST endpoint, limited to the Builder role, that sends a test webhook for a stored
 * query. It loads the named query from storage and builds a WebhookPayload from the app ID, the
 * caller's email, the posted webhook, the query's fields and the posted cells. It sends the
 * payload through IWebhookService and returns the result with the request body attached. Any
 * exception is logged and answered with 400 and an ErrorResult.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]"), ApiController]
	public class WebhookController : Controller
	{
		private readonly IStorage storage;
		private readonly IWebhookService webhookService;
		/// <summary>
		/// The logger category is SheetsController, so entries from this controller are logged
		/// under that category.
		/// </summary>
		private readonly ILogger<SheetsController> logger;

		private string? UserEmail => this.User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

		public WebhookController(IStorage storage, IWebhookService webhookService, ILogger<SheetsController> logger)
		{
			this.storage = storage;
			this.webhookService = webhookService;
			this.logger = logger;
		}

		[Authorize(Roles = Roles.Builder), HttpPost("[action]"), ProducesResponseType(200, Type = typeof(WebhookResult))]
		public async Task<ActionResult> TestWebhook([FromRoute] string appId, string queryName, [FromBody] WebhookTestInput webhookTestInput)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} tested a webhook in app {AppId}", "TestWebhook", this.UserEmail, appId);

			try
			{
				Query query = await storage.GetQuery(appId, queryName);

				WebhookPayload payload = WebhookPayload.Build(appId, this.UserEmail!, webhookTestInput.Webhook, query.Fields, webhookTestInput.Cells);
				WebhookResult result = await webhookService.SendWebhookAsync(payload);
				// The payload's FilledInBody is copied onto the result so the response shows the
				// body that was sent.
				result.RequestBody = payload.FilledInBody;

				return this.Ok(result);
			}
			catch (Exception e)
			{
				this.logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "TestWebhook", this.UserEmail, appId);
				return this.BadRequest(new ErrorResult(e));
			}
		}
	}

	/// <summary>
	/// Request body for TestWebhook. Both properties are nullable and are passed to
	/// WebhookPayload.Build as received.
	/// </summary>
	public class WebhookTestInput
	{
		public Webhook? Webhook { get; set; }

		public Cell[]? Cells { get; set; }
	}
}
