using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// In-memory work queue with <c>[orchestrator].max_jobs</c> worker slots. A key that is queued or
/// running is refused, so a poll that finds the same issue again does not queue it twice.
/// Items leave highest <see cref="WorkItem.PriorityScore"/> first, then oldest first. An issue or
/// review item waits while another issue or review item of its project runs, because those runs
/// share the project's clone and container; chat items are never held back.
/// </summary>
internal sealed class WorkSchedulerService(IConfigService configService) : IWorkSchedulerService
{
    private readonly Lock _lock = new();
    private readonly List<WorkItem> _queue = [];
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _changes = new(0);
    private readonly HashSet<long> _busyProjects = [];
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
            Wake();
        }

        return ValueTask.FromResult(true);
    }

    /// <summary>Waits for a free worker slot and a queued item that may run, and takes both.</summary>
    public async Task<WorkItem> DequeueAsync(CancellationToken cancellationToken)
    {
        await _slots.WaitAsync(cancellationToken);
        try
        {
            while (true)
            {
                lock (_lock)
                {
                    WorkItem? next = _queue
                        .Where(item => item.Kind == WorkItemKind.Chat || !_busyProjects.Contains(item.ProjectId))
                        .OrderByDescending(item => item.PriorityScore)
                        .ThenBy(item => item.EnqueuedAtUtc)
                        .FirstOrDefault();
                    if (next is not null)
                    {
                        _queue.Remove(next);
                        if (next.Kind != WorkItemKind.Chat)
                        {
                            _busyProjects.Add(next.ProjectId);
                        }

                        _active++;
                        return next;
                    }
                }

                // Woken by every enqueue and release; a wake that finds nothing to run waits again.
                await _changes.WaitAsync(cancellationToken);
            }
        }
        catch
        {
            _slots.Release();
            throw;
        }
    }

    /// <summary>Gives back the slot of a finished item and frees its key and its project.</summary>
    public void ReleaseWorkerSlot(WorkItem workItem)
    {
        lock (_lock)
        {
            _keys.Remove(workItem.Key);
            if (workItem.Kind != WorkItemKind.Chat)
            {
                _busyProjects.Remove(workItem.ProjectId);
            }

            _active--;
            Wake();
        }

        _slots.Release();
    }

    /// <summary>Lets a waiting dequeue look at the queue again; one pending wake is enough.</summary>
    private void Wake()
    {
        if (_changes.CurrentCount == 0)
        {
            _changes.Release();
        }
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
