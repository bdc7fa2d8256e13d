/*
 * Keeps one warm runtime container and repo clone per project, up to a limit, and evicts the least
 * recently used idle one when a new project needs room. AcquireAsync first adopts runtimes left
 * running, then reuses or creates the project's entry under the lock and runs eviction and
 * container start outside it. ReleaseAsync only marks the entry idle. An eviction in progress is
 * published in a pending map, so an acquire for that project waits until its old container and
 * clone are gone.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;
namespace Helix.Core.Services;
internal sealed partial class RepoRuntimePool : IRepoRuntimePool
{
    /// <summary>
    /// Adopted runtimes are named with this prefix plus the project id, so project 42 becomes
    /// helix-worker-repo-42.
    /// </summary>
    private const string RuntimePrefix = "helix-worker-repo-";

    private readonly ILogger<RepoRuntimePool> _logger;
    private readonly IWorkspaceRootProvider _workspaceRootProvider;
    private readonly IDockerRuntimeManager _dockerRuntimeManager;
    /// <summary>
    /// Guards both dictionaries and every entry's mutable properties; no lock block here contains
    /// an await.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<long, RepoRuntimeEntry> _entries = [];
    /// <summary>
    /// Maps a project id to the task that completes when its eviction finishes; an id is present
    /// only while that eviction runs.
    /// </summary>
    private readonly Dictionary<long, Task> _pendingEvictions = [];
    private readonly SemaphoreSlim _adoptGate = new(1, 1);
    private readonly int _maxCloned;
    private bool _adopted;

    public RepoRuntimePool(
        ILogger<RepoRuntimePool> logger,
        IConfigService configService,
        IWorkspaceRootProvider workspaceRootProvider,
        IDockerRuntimeManager dockerRuntimeManager)
    {
        _logger = logger;
        _workspaceRootProvider = workspaceRootProvider;
        _dockerRuntimeManager = dockerRuntimeManager;
        _maxCloned = ResolveMaxCloned(configService);
    }

    public async Task<DockerRuntimeHandle> AcquireAsync(
        WorkItem workItem,
        string runId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        await EnsureAdoptedAsync(cancellationToken);

        var projectId = workItem.ProjectId;
        RepoRuntimeEntry? evictee = null;
        TaskCompletionSource? evicted = null;
        Task? pendingEviction;
        var createdNew = false;
        RepoRuntimeEntry entry;
        lock (_sync)
        {
            // A runtime for a project whose eviction is still running waits until its container
            // is stopped and its clone removed.
            _pendingEvictions.TryGetValue(projectId, out pendingEviction);
            if (_entries.TryGetValue(projectId, out var existing))
            {
                // Reusing an entry marks it active again, which keeps PickLeastRecentlyUsedIdle
                // from choosing it while it is in use.
                existing.Active = true;
                existing.LastUsedUtc = DateTimeOffset.UtcNow;
                entry = existing;
            }
            else
            {
                // When every tracked entry is active no evictee is found and the new entry is
                // still added, so the count can go past the limit.
                if (_entries.Count >= _maxCloned)
                {
                    evictee = PickLeastRecentlyUsedIdle();
                    if (evictee is not null)
                    {
                        // Removing the evictee here frees its slot at once, and its
                        // pending-eviction task lets a later acquire for that project wait for
                        // cleanup.
                        _entries.Remove(evictee.ProjectId);
                        // Continuations run asynchronously so waiters don't resume inline inside
                        // SetResult on the evicting thread.
                        evicted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        _pendingEvictions[evictee.ProjectId] = evicted.Task;
                    }
                }

                entry = new RepoRuntimeEntry(projectId)
                {
                    Active = true,
                    LastUsedUtc = DateTimeOffset.UtcNow,
                };
                _entries[projectId] = entry;
                createdNew = true;
            }
        }

        try
        {
            if (evictee is not null)
            {
                try
                {
                    await EvictAsync(evictee, cancellationToken);
                }
                finally
                {
                    lock (_sync)
                    {
                        _pendingEvictions.Remove(evictee.ProjectId);
                    }

                    // Completed in finally, after the map entry is removed, so any acquire waiting
                    // on this project is always released.
                    evicted!.SetResult();
                }
            }

            if (pendingEviction is not null)
            {
                // WaitAsync lets this caller stop waiting on cancellation without affecting the
                // eviction itself.
                await pendingEviction.WaitAsync(cancellationToken);
            }

            var handle = await _dockerRuntimeManager.StartAsync(workItem, runId, branchName, cancellationToken);
            lock (_sync)
            {
                entry.Handle = handle;
                entry.LastUsedUtc = DateTimeOffset.UtcNow;
            }

            return handle;
        }
        catch
        {
            // A just-created entry that never got a container would otherwise sit forever as a bogus
            // "active" runtime, so drop it instead of marking it idle. Entries we didn't create just
            // go back to idle so they can be evicted later.
            lock (_sync)
            {
                if (createdNew)
                {
                    _entries.Remove(projectId);
                }
                else
                {
                    entry.Active = false;
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Unknown project ids are ignored; the method completes synchronously and throws only if
    /// cancellation was already requested.
    /// </summary>
    public Task ReleaseAsync(long projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_entries.TryGetValue(projectId, out var entry))
            {
                entry.Active = false;
                entry.LastUsedUtc = DateTimeOffset.UtcNow;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The limit is never below the job limit, which is at least 1: MaxJobs 0 with
    /// MaxClonedRepositories 0 gives 1; 5 with 0 gives 5; 5 with 3 gives 5; 5 with 8 gives 8.
    /// </summary>
    private static int ResolveMaxCloned(IConfigService configService)
    {
        var orchestrator = configService.Config.Orchestrator;
        var maxJobs = Math.Max(1, orchestrator.MaxJobs);
        if (orchestrator.MaxClonedRepositories <= 0)
        {
            return maxJobs;
        }

        return Math.Max(orchestrator.MaxClonedRepositories, maxJobs);
    }

    private RepoRuntimeEntry? PickLeastRecentlyUsedIdle()
    {
        RepoRuntimeEntry? best = null;
        foreach (var entry in _entries.Values)
        {
            if (entry.Active)
            {
                continue;
            }

            // Strict less-than keeps the first entry seen on ties; null comes back when every
            // entry is active or the pool is empty.
            if (best is null || entry.LastUsedUtc < best.LastUsedUtc)
            {
                best = entry;
            }
        }

        return best;
    }

    /// <summary>
    /// Failures are logged and swallowed, so a failed stop or removal never reaches AcquireAsync
    /// and the new runtime still starts; a failed stop also skips the clone removal.
    /// </summary>
    private async Task EvictAsync(RepoRuntimeEntry entry, CancellationToken cancellationToken)
    {
        // Evicting a project's repo stops its warm runtime container and removes the clone — do both
        // so the pool can't drift out of sync.
        try
        {
            if (entry.Handle is not null)
            {
                await _dockerRuntimeManager.StopAsync(entry.Handle, cancellationToken);
            }

            await _workspaceRootProvider.RemoveRepoCloneAsync(entry.ProjectId, cancellationToken);
            LogEvictedRepo(entry.ProjectId);
        }
        catch (Exception ex)
        {
            LogFailedToEvictRepo(entry.ProjectId, ex);
        }
    }

    /// <summary>
    /// Double-checked: the unlocked read skips the semaphore once adoption is done, and the second
    /// read stops a queued caller from adopting again.
    /// </summary>
    private async Task EnsureAdoptedAsync(CancellationToken cancellationToken)
    {
        if (_adopted)
        {
            return;
        }

        await _adoptGate.WaitAsync(cancellationToken);
        try
        {
            if (_adopted)
            {
                return;
            }

            await AdoptAsync(cancellationToken);
            // Set even after AdoptAsync logs a discovery failure and returns early, so discovery
            // is not retried; only an exception escaping AdoptAsync leaves it false.
            _adopted = true;
        }
        finally
        {
            _adoptGate.Release();
        }
    }

    private async Task AdoptAsync(CancellationToken cancellationToken)
    {
        IReadOnlyCollection<long> cloneIds;
        IReadOnlyCollection<long> runningRuntimeIds;
        try
        {
            cloneIds = _workspaceRootProvider.DiscoverRepoCloneIds();
            runningRuntimeIds = await _dockerRuntimeManager.DiscoverRunningRuntimeRepoIdsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            LogAdoptionFailed(ex);
            return;
        }

        var cloneSet = cloneIds.ToHashSet();
        lock (_sync)
        {
            foreach (var projectId in runningRuntimeIds)
            {
                // Only projects with both a running runtime and a clone on disk are adopted, and
                // projects already tracked are skipped.
                if (!cloneSet.Contains(projectId) || _entries.ContainsKey(projectId))
                {
                    continue;
                }

                var handle = new DockerRuntimeHandle(
                    $"{RuntimePrefix}{projectId}",
                    "adopted",
                    _workspaceRootProvider.GetRepoClonePath(projectId));
                // Adopted entries start idle so they can be evicted right away; adoption does not
                // apply the _maxCloned limit.
                _entries[projectId] = new RepoRuntimeEntry(projectId)
                {
                    Handle = handle,
                    Active = false,
                    LastUsedUtc = DateTimeOffset.UtcNow,
                };
                LogAdoptedRepo(projectId);
            }
        }
    }

    [LoggerMessage(LogLevel.Information, "Adopted warm runtime for project {ProjectId}")]
    private partial void LogAdoptedRepo(long projectId);

    [LoggerMessage(LogLevel.Warning, "Runtime adoption failed")]
    private partial void LogAdoptionFailed(Exception exception);

    [LoggerMessage(LogLevel.Information, "Evicted runtime for project {ProjectId}")]
    private partial void LogEvictedRepo(long projectId);

    [LoggerMessage(LogLevel.Warning, "Failed to evict runtime for project {ProjectId}")]
    private partial void LogFailedToEvictRepo(long projectId, Exception exception);

    /// <summary>
    /// Per-project runtime state, changed only under _sync; LastUsedUtc orders eviction and Active
    /// exempts an entry from it.
    /// </summary>
    private sealed class RepoRuntimeEntry
    {
        public RepoRuntimeEntry(long projectId)
        {
            ProjectId = projectId;
        }

        public long ProjectId { get; }

        public DockerRuntimeHandle? Handle { get; set; }

        public bool Active { get; set; }

        public DateTimeOffset LastUsedUtc { get; set; }
    }
}
