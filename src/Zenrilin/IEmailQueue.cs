/// <summary>
/// Email jobs are enqueued one at a time and read back as a cancellable async stream.
/// </summary>
public interface IEmailQueue
{
	Task EnqueueAsync(Zenrilin.Models.EmailJob job);
	IAsyncEnumerable<Zenrilin.Models.EmailJob> ReadAllAsync(CancellationToken cancellationToken);
}
