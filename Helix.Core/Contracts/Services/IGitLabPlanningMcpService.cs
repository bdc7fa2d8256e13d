/*
 * Declares GitLab planning operations over milestones, issues and issue links, each taking one
 * request record from Helix.Core.Types plus an optional cancellation token. Milestone creation and
 * update share one result type. Issue-milestone assignment, Helix assignment and blocker-link
 * creation return only a Task, so callers learn that the call completed but get no payload back.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IGitLabPlanningMcpService
{
    Task<GitLabListMilestonesResult> ListMilestonesAsync(GitLabListMilestonesRequest request, CancellationToken cancellationToken = default);
    Task<GitLabMilestoneResult> CreateMilestoneAsync(GitLabCreateMilestoneRequest request, CancellationToken cancellationToken = default);
    Task<GitLabMilestoneResult> UpdateMilestoneAsync(GitLabUpdateMilestoneRequest request, CancellationToken cancellationToken = default);
    Task SetIssueMilestoneAsync(GitLabSetIssueMilestoneRequest request, CancellationToken cancellationToken = default);
    Task<GitLabCreateIssueResult> CreateIssueAsync(GitLabCreateIssueRequest request, CancellationToken cancellationToken = default);
    Task AssignIssueToHelixAsync(GitLabAssignIssueToHelixRequest request, CancellationToken cancellationToken = default);
    Task CreateBlockerLinkAsync(GitLabCreateBlockerLinkRequest request, CancellationToken cancellationToken = default);
    Task<GitLabListIssueLinksResult> ListIssueLinksAsync(GitLabListIssueLinksRequest request, CancellationToken cancellationToken = default);
}
