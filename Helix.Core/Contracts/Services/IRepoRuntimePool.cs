/*
 * Lends a Docker runtime for a work item's run and branch; acquiring takes the work item, run and
 * branch, but releasing takes only a project id.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IRepoRuntimePool
{
    Task<DockerRuntimeHandle> AcquireAsync(WorkItem workItem, string runId, string branchName, CancellationToken cancellationToken = default);
    Task ReleaseAsync(long projectId, CancellationToken cancellationToken = default);
}
