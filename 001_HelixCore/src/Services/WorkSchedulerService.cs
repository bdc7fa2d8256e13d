using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// In-memory work queue with <c>[orchestrator].max_jobs</c> worker slots. A key that is queued or
/// running is refused, so a poll that finds the same issue again does not queue it twice.
/// Items leave highest <see cref="WorkItem.PriorityScore"/> first, then oldest first.
/// </summary>
internal sealed class WorkSchedulerService(IConfigService configService) : IWorkSchedulerService
{
    private readonly Lock _lock = new();
    private readonly List<WorkItem> _queue = [];
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _items = new(0);
    private readonly SemaphoreSlim _slots = new(Math.Max(1, configService.Config.Orchestrator.MaxJobs));
    private int _active;

    public ValueTask<bool> EnqueueAsync(WorkItem workItem, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
        {
            if (!_keys.Add(workItem.Key))
            {
                return ValueTask.FromResult(false);
            }

            _queue.Add(workItem);
        }

        _items.Release();
        return ValueTask.FromResult(true);
    }

    /// <summary>Waits for a free worker slot and a queued item, and takes both.</summary>
    public async Task<WorkItem> DequeueAsync(CancellationToken cancellationToken)
    {
        await _slots.WaitAsync(cancellationToken);
        try
        {
            await _items.WaitAsync(cancellationToken);
        }
        catch
        {
            _slots.Release();
            throw;
        }

        lock (_lock)
        {
            WorkItem next = _queue
                .OrderByDescending(item => item.PriorityScore)
                .ThenBy(item => item.EnqueuedAtUtc)
                .First();
            _queue.Remove(next);
            _active++;
            return next;
        }
    }

    /// <summary>Gives back the slot of a finished item and frees its key.</summary>
    public void ReleaseWorkerSlot(WorkItem workItem)
    {
        lock (_lock)
        {
            _keys.Remove(workItem.Key);
            _active--;
        }

        _slots.Release();
    }

    public int GetQueuedCount()
    {
        lock (_lock)
        {
            return _queue.Count;
        }
    }

    public int GetActiveWorkerCount()
    {
        lock (_lock)
        {
            return _active;
        }
    }
}
