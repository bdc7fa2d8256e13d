/*
 * Turns planning requests for milestones, issues, assignment and blocker links into calls on an
 * injected IGitService, then maps the returned models into result records. Each method reads its
 * request's fields and forwards them with the caller's cancellation token. List methods project
 * each returned item into a summary and keep the source order. The only state is the git service
 * reference. Issue creation runs in two steps: the issue is created first, and then, when a
 * milestone id is given, it is attached using the new issue's id.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed class GitLabPlanningMcpService : IGitLabPlanningMcpService
{
    private readonly IGitService _gitService;

    public GitLabPlanningMcpService(IGitService gitService)
    {
        _gitService = gitService;
    }

    public async Task<GitLabListMilestonesResult> ListMilestonesAsync(GitLabListMilestonesRequest request, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<NGitLab.Models.Milestone> milestones = await _gitService.GetMilestonesAsync(request.ProjectId, cancellationToken);
        // A null milestone title becomes an empty string, the state is rendered through ToString,
        // and the last summary field is passed as null for every milestone. An empty milestone
        // list yields an empty result.
        List<GitLabMilestoneSummary> summaries = milestones
            .Select(milestone => new GitLabMilestoneSummary(
                milestone.Id,
                milestone.Title ?? string.Empty,
                milestone.State.ToString(),
                null))
            .ToList();

        return new GitLabListMilestonesResult(summaries);
    }

    public async Task<GitLabMilestoneResult> CreateMilestoneAsync(GitLabCreateMilestoneRequest request, CancellationToken cancellationToken = default)
    {
        GitLabMilestoneInfo milestone = await _gitService.CreateMilestoneAsync(
            request.ProjectId,
            request.Title,
            request.Description,
            request.DueDate,
            request.StartDate,
            cancellationToken);

        return new GitLabMilestoneResult(
            milestone.Id,
            milestone.Title,
            milestone.State,
            milestone.WebUrl);
    }

    public async Task<GitLabMilestoneResult> UpdateMilestoneAsync(GitLabUpdateMilestoneRequest request, CancellationToken cancellationToken = default)
    {
        GitLabMilestoneInfo milestone = await _gitService.UpdateMilestoneAsync(
            request.ProjectId,
            request.MilestoneId,
            request.Title,
            request.Description,
            request.StateEvent,
            request.DueDate,
            request.StartDate,
            cancellationToken);

        return new GitLabMilestoneResult(
            milestone.Id,
            milestone.Title,
            milestone.State,
            milestone.WebUrl);
    }

    public Task SetIssueMilestoneAsync(GitLabSetIssueMilestoneRequest request, CancellationToken cancellationToken = default)
    {
        // The git service's task is returned without awaiting, so any failure surfaces only when
        // the caller awaits it.
        return _gitService.SetIssueMilestoneAsync(
            request.ProjectId,
            request.IssueIid,
            request.MilestoneId,
            cancellationToken);
    }

    public async Task<GitLabCreateIssueResult> CreateIssueAsync(GitLabCreateIssueRequest request, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only titles, such as "   ", throw before any remote call is
        // made, so no issue is created.
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("Issue title must not be empty.", nameof(request));
        }

        // The fifth argument is fixed to false whatever the request holds.
        NGitLab.Models.Issue issue = await _gitService.CreateIssueAsync(
            request.ProjectId,
            request.Title,
            request.Description,
            request.Labels,
            false,
            cancellationToken);

        // The milestone is attached only after creation succeeds. If this call fails, the issue
        // already exists, and the exception propagates without a result being returned.
        if (request.MilestoneId is long milestoneId)
        {
            await _gitService.SetIssueMilestoneAsync(request.ProjectId, issue.IssueId, milestoneId, cancellationToken);
        }

        // Title and URL come from the created issue as the service returned it, not from the
        // request.
        return new GitLabCreateIssueResult(issue.IssueId, issue.Title, issue.WebUrl);
    }

    public async Task AssignIssueToHelixAsync(GitLabAssignIssueToHelixRequest request, CancellationToken cancellationToken = default)
    {
        // Looks up the user the git service is acting as and assigns the issue to that user's id.
        // The assignment runs only if this lookup succeeds.
        NGitLab.Models.Session session = await _gitService.GetCurrentUserAsync(cancellationToken);
        await _gitService.AssignIssueAsync(
            request.ProjectId,
            request.IssueIid,
            session.Id,
            cancellationToken);
    }

    public Task CreateBlockerLinkAsync(GitLabCreateBlockerLinkRequest request, CancellationToken cancellationToken = default)
    {
        // The link type is fixed, so the request's issue is recorded as blocked by the other
        // issue, which may be in a different project.
        return _gitService.CreateIssueLinkAsync(
            request.ProjectId,
            request.IssueIid,
            request.BlockingProjectId,
            request.BlockingIssueIid,
            "is_blocked_by",
            cancellationToken);
    }

    public async Task<GitLabListIssueLinksResult> ListIssueLinksAsync(GitLabListIssueLinksRequest request, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GitLabIssueLink> links = await _gitService.GetIssueLinksAsync(request.ProjectId, request.IssueIid, cancellationToken);
        List<GitLabIssueLinkSummary> summaries = links
            .Select(link => new GitLabIssueLinkSummary(
                link.ProjectId,
                link.IssueIid,
                link.LinkType,
                link.State,
                link.Title))
            .ToList();

        return new GitLabListIssueLinksResult(summaries);
    }
}
