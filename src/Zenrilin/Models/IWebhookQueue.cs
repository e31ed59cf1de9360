using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zenrilin.Models;

/// <summary>
/// Separates queueing a payload from sending it; a background reader takes payloads from
/// ReadAllAsync and dispatches them.
/// </summary>
public interface IWebhookQueue
{
    /// <summary>Queue a payload for asynchronous dispatch.</summary>
    Task EnqueueAsync(WebhookPayload payload);

    /// <summary>Stream queued payloads until cancellation.</summary>
    IAsyncEnumerable<WebhookPayload> ReadAllAsync(CancellationToken cancellationToken);
}
