namespace Helix.Core.Contracts.Services;

/// <summary>The verdict a review run submits on a merge request.</summary>
public enum ReviewVerdict
{
    /// <summary>
    /// The implicit values are 0 and 1, so reordering the members changes any stored numeric form.
    /// </summary>
    RequestChanges,
    Approve,
}

/// <summary>
/// Pairs the last reviewed commit SHA with the review iteration count.
/// </summary>
public sealed record ReviewStateSnapshot(string LastReviewedSha, int Iterations);

public sealed record ReviewOutcome(ReviewVerdict Verdict, string Summary);
