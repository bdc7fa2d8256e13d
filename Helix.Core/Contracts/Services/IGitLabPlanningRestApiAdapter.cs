using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// The token-authenticated subset of the GitLab REST API surface behind the orchestrator's
/// planning/webhook flow (mention todos, issue links, assignment, milestones), called directly
/// against the configured GitLab base URL. The repository-tier calls (branches, tree, files,
/// blob search, commits, diffs, compare, blame) are on
/// <see cref="IGitLabRepositoryRestApiAdapter"/>.
/// </summary>
internal interface IGitLabPlanningRestApiAdapter
{
    Task<IReadOnlyList<GitLabTodo>> GetPendingMentionTodosAsync(CancellationToken cancellationToken = default);
    Task MarkTodoDoneAsync(long todoId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GitLabIssueLink>> GetIssueLinksAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    Task CreateIssueLinkAsync(
        long projectId, long issueIid, long targetProjectId, long targetIssueIid, string linkType, CancellationToken cancellationToken = default);
    Task AssignIssueAsync(long projectId, long issueIid, long assigneeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// milestoneId is the numeric milestone id, as returned by CreateMilestoneAsync, not a
    /// per-project iid.
    /// </summary>
    Task SetIssueMilestoneAsync(long projectId, long issueIid, long milestoneId, CancellationToken cancellationToken = default);
    Task<GitLabMilestoneInfo> CreateMilestoneAsync(
        long projectId, string title, string description, string? dueDate, string? startDate,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// stateEvent takes close or activate. The nullable parameters are optional, so a call may
    /// change the state, the fields, or both.
    /// </summary>
    Task<GitLabMilestoneInfo> UpdateMilestoneAsync(
        long projectId, long milestoneId, string? title, string? description, string? stateEvent,
        string? dueDate, string? startDate, CancellationToken cancellationToken = default);
}
