namespace Helix.Core.Contracts.Services;

/// <summary>
/// Per-merge-request review state (last reviewed SHA and the current review-issue iteration),
/// persisted so the polled review loop can tell "still unresolved after N reviews" from a
/// new iteration and detect an unchanged output SHA
/// without re-running the review.
/// </summary>
public interface IReviewStateStore
{
    /// <summary>
    /// mergeRequestKey must be built the same way for GetAsync and SetAsync. Otherwise the saved
    /// SHA and iteration count are never found again.
    /// </summary>
    Task<ReviewStateSnapshot> GetAsync(string mergeRequestKey, CancellationToken cancellationToken = default);

    /// <summary>Records the SHA the output was produced/reviewed against and the current review-issue iteration.</summary>
    Task SetAsync(string mergeRequestKey, string lastReviewedSha, int iterations, CancellationToken cancellationToken = default);
}
