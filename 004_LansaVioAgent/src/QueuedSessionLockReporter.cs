using System.Collections.Concurrent;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>
/// Turns a successful lock into a queued report, refusing once the queue
/// is full.
/// </summary>
public sealed class QueuedSessionLockReporter(ConcurrentQueue<Detection> queue) : ISessionLockReporter
{
    private readonly ConcurrentQueue<Detection> queue =
        queue ?? throw new ArgumentNullException(nameof(queue));

    public bool Report(SessionLockEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Refuses at 256 queued reports; false tells the caller the lock stood but no report was
        // queued.
        if (this.queue.Count >= 256)
            return false;

        // Stored as a Detection so the queue's consumer sees one record type.
        this.queue.Enqueue(entry.ToDetection());
        return true;
    }
}
