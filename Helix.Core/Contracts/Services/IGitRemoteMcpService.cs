using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// CLEAR: Operations that act on the run's own workspace — committing and pushing from the agent's cloned checkout, and operating against the MR's target branch (diff, pull-with-merge, merge/abort, submodule juggling). Scope is a single static <see cref="GitRemoteRunContext"/> set once per run via <see cref="SetRunContextAsync(GitRemoteRunContext,CancellationToken)"/>. Results differ from GitLab-backed calls: commit and push act on the agent's clone; a pull-with-merge leaves files in a conflicted state that the agent resolves, after which Helix's conflict-free push publishes it.
/// REJECT: A model must not choose which repository it commits, pushes, or diffs against.
/// </summary>
public interface IGitRemoteMcpService
{
    /// <summary>Pins the repository, project, and target branch this service instance acts on.</summary>
    Task SetRunContextAsync(GitRemoteRunContext context, CancellationToken cancellationToken = default);

    /// <summary>Commits pending changes in the run's checkout. Reports <c>NoChanges</c> when there is nothing to commit.</summary>
    Task<GitRemoteCommitResult> CommitAsync(GitRemoteCommitRequest request, CancellationToken cancellationToken = default);

    /// <summary>Pushes the run's branch to the remote's remote branch. Reports <c>NoChanges</c> when there is nothing new to publish.</summary>
    Task<GitRemotePushResult> PushAsync(CancellationToken cancellationToken = default);

    /// <summary>Diffs against the MR's target branch (recent-changes view).</summary>
    Task<GitRemoteTargetDiffResult> GetTargetDiffAsync(GitRemoteTargetDiffRequest request, CancellationToken cancellationToken = default);

    /// <summary>Fetches and pulls the target branch into the run's branch. Files may land in a conflicted state for the agent to resolve.</summary>
    Task<GitRemoteUpdateResult> UpdateFromTargetAsync(CancellationToken cancellationToken = default);

    /// <summary>Completes a merge the agent has resolved after a pull reported conflicts.</summary>
    Task<GitRemoteCompleteMergeResult> CompleteMergeAsync(CancellationToken cancellationToken = default);

    /// <summary>Aborts an in-progress pull-with-merge, restoring the pre-pull tree.</summary>
    Task<GitRemoteAbortMergeResult> AbortMergeAsync(CancellationToken cancellationToken = default);

    /// <summary>Registers or updates a submodule on the run's branch, preserving history.</summary>
    Task<GitRemoteSubmoduleResult> AddSubmoduleAsync(GitRemoteAddSubmoduleRequest request, CancellationToken cancellationToken = default);

    /// <summary>Syncs submodule URLs from .gitmodules into the agent's clone. Reports <c>NoChanges</c> when nothing synced.</summary>
    Task<GitRemoteSubmoduleResult> SyncSubmodulesAsync(CancellationToken cancellationToken = default);

    /// <summary>Pulls the latest remote content into all initialized submodules.</summary>
    Task<GitRemoteSubmoduleResult> UpdateSubmodulesRemoteAsync(CancellationToken cancellationToken = default);
}
