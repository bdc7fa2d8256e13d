using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Polls GitLab (NGitLab) for review candidates and reports each one's state — actionable, cold
/// (awaiting contributor / unresponsive), or resolved — so callers can tell "nothing to do" from
/// "unresponsive". Complements the push-driven triggers in the Helix Relay webhook handler,
/// which react immediately to a human's GitLab activity and carry the human's identity.
/// </summary>
public interface IReviewDiscoveryService
{
    /// <summary>
    /// Polls for reviewable merge requests and reports each one's state. Changed merge
    /// requests that are actionable (Ready / ReReview) are returned as work items configured
    /// for code review; cold and resolved candidates are returned with their state so the caller
    /// can report "Unresponsive" when nothing was actionable. <paramref name="helixUserId"/> is
    /// the single source of identity truth: it identifies "my" merge requests (assigned
    /// merge requests) and classifies review state without any username resolution.
    /// </summary>
    Task<IReadOnlyList<WorkItem>> DiscoverReviewableMergeRequestsAsync(
        long helixUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Centralized review-eligibility gate for webhook-driven review triggers.
    /// Re-fetches the merge request named by an issue's label timeline (not a paginated issue
    /// listing) and decides from its current label set, review assignment, and head SHA. Returns
    /// a configured work item when the merge request is actionable (Ready / ReReview) — exactly
    /// the set <see cref="DiscoverReviewableMergeRequestsAsync"/>'s sweep returns — or null when
    /// it should be skipped; decisions are debug-logged.
    /// </summary>
    Task<WorkItem?> DiscoverReviewForIssueAsync(
        long projectId, long issueIid, long helixUserId,
        CancellationToken cancellationToken = default);
}
