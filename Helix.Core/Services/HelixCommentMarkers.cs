namespace Helix.Core.Services;

/// <summary>
/// Markers that distinguish Helix-authored content on GitLab from genuine user input.
/// </summary>
internal static class HelixCommentMarkers
{
    /// <summary>Appended to comments and descriptions Helix writes as itself.</summary>
    public const string AgentAuthored = "<!-- helix:agent-message -->";
}
