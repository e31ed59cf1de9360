/*
 * Contract for sending a webhook payload asynchronously and returning its result.
 */
using System.Threading.Tasks;

namespace Zenrilin.Models;

public interface IWebhookService { Task<WebhookResult> SendWebhookAsync(WebhookPayload payload); }
