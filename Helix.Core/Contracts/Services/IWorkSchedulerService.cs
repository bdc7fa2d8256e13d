/*
 * Queues work items and reports how many are queued and how many workers are active.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IWorkSchedulerService
{
    ValueTask<bool> EnqueueAsync(WorkItem workItem, CancellationToken cancellationToken = default);

    int GetQueuedCount();

    int GetActiveWorkerCount();
}
