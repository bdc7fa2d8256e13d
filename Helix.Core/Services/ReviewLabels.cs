namespace Helix.Core.Services;

/// <summary>
/// Labels an orchestrator applies to an issue while its merge request is in the review lifecycle.
/// </summary>
internal static class ReviewLabels
{
    /// <summary>
    /// The shared Helix:: prefix makes these GitLab scoped labels, so an issue holds at most one of
    /// them at a time.
    /// </summary>
    public const string Reviewing = "Helix::Reviewing";
    public const string ReadyForMerge = "Helix::Ready for Merge";
    public const string InteractionRequired = "Helix::Interaction Required";

    /// <summary>Accent color used when creating any review-lifecycle label.</summary>
    public const string Color = "#1f75cb";
}
