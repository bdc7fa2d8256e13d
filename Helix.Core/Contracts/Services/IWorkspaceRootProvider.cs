using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IWorkspaceRootProvider
{
    /// <summary>
    /// Root under which every per-project clone path and log directory is derived.
    /// </summary>
    string WorkspaceRoot { get; }

    /// <summary>
    /// The clone path depends only on the project id, so runs of the same project with different
    /// branchName values resolve to the same directory.
    /// </summary>
    Task<RepoCloneResult> EnsureRepoCloneAsync(WorkItem workItem, string branchName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes by project id. DiscoverRepoCloneIds lists the ids that still have a clone on disk.
    /// </summary>
    Task RemoveRepoCloneAsync(long projectId, CancellationToken cancellationToken = default);

    /// <summary>Deterministic per-project repo clone path under the workspace root, without creating
    /// anything (contrast <see cref="EnsureRepoCloneAsync"/>, which clones on demand). Also the
    /// inner workspace a project's local runtime container bind-mounts as its single <c>/workspace</c>.</summary>
    string GetRepoClonePath(long projectId);

    /// <summary>Deterministic per-project log directory under the workspace root, without creating
    /// anything — parent of every log: <c>.mcp.json</c>, per-stream run logs, etc.</summary>
    string GetLogsDirectoryPath(long projectId);

    /// <summary>Project ids with a pre-existing per-project repo clone on disk under the
    /// workspace root (contrast <see cref="GetRepoClonePath"/>, which names the clone regardless of
    /// whether one exists yet).</summary>
    IReadOnlyCollection<long> DiscoverRepoCloneIds();
}
