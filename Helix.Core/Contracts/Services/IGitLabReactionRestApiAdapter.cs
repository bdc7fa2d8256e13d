namespace Helix.Core.Contracts.Services;

/// <summary>
/// The reactions API surface used by the planning/webhook flow: the triage reaction on a new
/// issue and the ack reaction on an issue note. Both are POST reaction endpoints called directly
/// against the configured GitLab base URL.
/// </summary>
internal interface IGitLabReactionRestApiAdapter
{
    /// <summary>
    /// reaction is an award-emoji name such as eyes.
    /// </summary>
    Task AddIssueReactionAsync(long projectId, long issueIid, string reaction, CancellationToken cancellationToken = default);
    /// <summary>
    /// noteId addresses the comment within the issue.
    /// </summary>
    Task AddIssueCommentReactionAsync(long projectId, long issueIid, long noteId, string reaction, CancellationToken cancellationToken = default);
}
