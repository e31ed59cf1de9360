/*
 * Buffers email jobs between callers of EnqueueAsync and readers of ReadAllAsync through one
 * bounded channel that all of them share. A job is accepted only while Mailer.ServiceAvailable is
 * true and is otherwise dropped without notice. Dispose, which Shutdown calls, completes the
 * writer so readers end after draining what is left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zenrilin.Models;

public class EmailQueue : IEmailQueue, IDisposable
{
    private readonly Channel<EmailJob> queue;
    private int disposed = 0; // 0 = not disposed, 1 = disposed

    private static readonly int Capacity = 1000;

    public EmailQueue()
    {
        // Once 1000 jobs are queued, the oldest is discarded to make room, so WriteAsync never
        // waits for space; several readers and writers may use the channel at once.
        var options = new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false
        };
        queue = Channel.CreateBounded<EmailJob>(options);
    }
    
    public async Task EnqueueAsync(EmailJob job)
    {
        if (Mailer.ServiceAvailable)
            await queue.Writer.WriteAsync(job);
    }

    public IAsyncEnumerable<EmailJob> ReadAllAsync(CancellationToken cancellationToken)
    {
        return queue.Reader.ReadAllAsync(cancellationToken);
    }
    
    public void Dispose()
    {
        // Only dispose if not already disposed
        if (Interlocked.Exchange(ref disposed, 1) == 0) 
        {
            queue.Writer.TryComplete();
            GC.SuppressFinalize(this);
        }
    }

    public void Shutdown()
    {
        Dispose();
    }
}
