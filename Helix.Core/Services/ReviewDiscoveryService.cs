/*
 * Finds open merge requests that should receive an automated review and turns each one that passes
 * a fixed chain of checks into a review work item. The bulk method walks every project from the
 * git service. It skips projects whose config does not enable automated review and sends each open
 * merge request through EvaluateAsync. The single-issue method does the same for one project but
 * evaluates only the first merge request whose source branch maps to the given issue number.
 * EvaluateAsync runs the cheap merge-request checks first, then fetches the linked issue, and
 * consults the review state store last. Errors are logged and swallowed per project or per merge
 * request, while cancellation exceptions are rethrown.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;
using NGitLab.Models;

namespace Helix.Core.Services;

/// <summary>
/// Evaluates Helix-authored open merge requests against the criteria for spawning an
/// automated-review workflow.
/// </summary>
internal sealed partial class ReviewDiscoveryService(
    ILogger<ReviewDiscoveryService> logger,
    IGitService gitService,
    IHelixProjectConfigProvider projectConfigProvider,
    IReviewStateStore reviewStateStore) : IReviewDiscoveryService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkItem>> DiscoverReviewableMergeRequestsAsync(long helixUserId, CancellationToken cancellationToken = default)
    {
        var reviewable = new List<WorkItem>();
        var projects = await gitService.GetProjectsAsync(cancellationToken);
        foreach (var project in projects)
        {
            // Checks for cancellation between projects, so a long scan stops before the next
            // project's config fetch.
            cancellationToken.ThrowIfCancellationRequested();
            // The try covers a single project, so a config or listing failure in one project is
            // logged and the scan continues. Items already added from earlier merge requests stay
            // in the result.
            try
            {
                var projectConfig = await projectConfigProvider.GetAsync(project.Id, cancellationToken);
                if (!projectConfig.EnablesAutomatedReview())
                {
                    continue;
                }

                var openMergeRequests = await gitService.GetOpenMergeRequestsAsync(project.Id, cancellationToken);
                foreach (var mergeRequest in openMergeRequests)
                {
                    // EvaluateAsync returns null both for skipped merge requests and for its own
                    // caught failures, so only eligible ones reach the list.
                    var workItem = await EvaluateAsync(project.Id, mergeRequest, helixUserId, cancellationToken);
                    if (workItem != null)
                    {
                        reviewable.Add(workItem);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general catch, which would otherwise log cancellation as a
                // project failure and keep scanning.
                throw;
            }
            catch (Exception exception)
            {
                LogReviewDiscoveryProjectFailed(project.Id, exception);
            }
        }

        // Results follow project order, then merge request order. The list is empty when nothing
        // qualifies.
        return reviewable;
    }

    /// <inheritdoc />
    public async Task<WorkItem?> DiscoverReviewForIssueAsync(long projectId, long issueIid, long helixUserId, CancellationToken cancellationToken = default)
    {
        try
        {
            var projectConfig = await projectConfigProvider.GetAsync(projectId, cancellationToken);
            if (!projectConfig.EnablesAutomatedReview())
            {
                return null;
            }

            var openMergeRequests = await gitService.GetOpenMergeRequestsAsync(projectId, cancellationToken);
            foreach (var mergeRequest in openMergeRequests)
            {
                // Matches on the number before the first hyphen of the branch, so branch
                // "42-fix-login" matches issueIid 42. The first match is returned even if its
                // evaluation yields null, and later matches are not tried.
                if (ParseIssueIidFromBranch(mergeRequest.SourceBranch) == issueIid)
                {
                    return await EvaluateAsync(projectId, mergeRequest, helixUserId, cancellationToken);
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Reuses the project-level failure message and returns null, so callers see the same
            // result as "no matching merge request".
            LogReviewDiscoveryProjectFailed(projectId, exception);
            return null;
        }
    }

    private async Task<WorkItem?> EvaluateAsync(long projectId, MergeRequest mergeRequest, long helixUserId, CancellationToken cancellationToken)
    {
        try
        {
            // Author null is treated as not authored by Helix and is logged with author id 0.
            if (!IsAuthoredByHelix(mergeRequest, helixUserId))
            {
                LogSkippedNotAuthoredByHelix(projectId, mergeRequest.Iid, mergeRequest.Author?.Id ?? 0, helixUserId);
                return null;
            }

            // Either label ends evaluation. Matching ignores case through HasLabel.
            if (HasLabel(mergeRequest.Labels, ReviewLabels.ReadyForMerge)
                || HasLabel(mergeRequest.Labels, ReviewLabels.Reviewing))
            {
                LogSkippedTerminalLabel(projectId, mergeRequest.Iid);
                return null;
            }

            // A merge request with only non-Helix reviewers is skipped; one with no reviewers at
            // all still qualifies.
            if (!IsReviewerEligible(mergeRequest, helixUserId))
            {
                LogSkippedNonHelixReviewer(projectId, mergeRequest.Iid);
                return null;
            }

            var issueIid = ParseIssueIidFromBranch(mergeRequest.SourceBranch);
            if (issueIid is null)
            {
                LogSkippedNoIssueBranch(projectId, mergeRequest.Iid, mergeRequest.SourceBranch ?? string.Empty);
                return null;
            }

            // The issue is fetched only after every merge-request-level check has passed. A fetch
            // failure is caught below and skips just this merge request.
            var issue = await gitService.GetIssueAsync(projectId, issueIid.Value, cancellationToken);
            if (!IsAssignedToHelix(issue, helixUserId))
            {
                LogSkippedIssueNotAssignedToHelix(projectId, mergeRequest.Iid, issueIid.Value);
                return null;
            }

            if (!HasLabel(issue.Labels, ReviewLabels.InteractionRequired))
            {
                LogSkippedIssueNotFlagged(projectId, mergeRequest.Iid, issueIid.Value);
                return null;
            }

            // Keyed by project and merge request number, e.g. project 7, merge request 15 gives
            // "7:15".
            var stateKey = $"{projectId}:{mergeRequest.Iid}";
            var state = await reviewStateStore.GetAsync(stateKey, cancellationToken);
            // Skips only when the stored SHA equals the current head SHA with exact ordinal
            // comparison, so a new commit changes Sha and makes the merge request reviewable
            // again.
            if (state != null && string.Equals(state.LastReviewedSha, mergeRequest.Sha, StringComparison.Ordinal))
            {
                LogSkippedAlreadyReviewed(projectId, mergeRequest.Iid, mergeRequest.Sha ?? string.Empty);
                return null;
            }

            LogMergeRequestEligible(projectId, mergeRequest.Iid, issueIid.Value);
            // Title falls back to an empty string. The other positional arguments are passed as 0,
            // and the review-specific fields are set in the initializer.
            return new WorkItem(projectId, 0, 0, mergeRequest.Title ?? string.Empty, 0)
            {
                Kind = WorkItemKind.Review,
                MergeRequestIid = mergeRequest.Iid,
                SourceBranch = mergeRequest.SourceBranch ?? string.Empty,
                Description = mergeRequest.Description ?? string.Empty
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogReviewDiscoveryMergeRequestFailed(projectId, mergeRequest.Iid, exception);
            return null;
        }
    }

    private static bool IsAuthoredByHelix(MergeRequest mergeRequest, long helixUserId)
    {
        return mergeRequest.Author?.Id == helixUserId;
    }

    /// <summary>
    /// Checks the single Assignee first, then the Assignees collection. A null collection counts as
    /// not assigned.
    /// </summary>
    private static bool IsAssignedToHelix(Issue issue, long helixUserId)
    {
        if (issue.Assignee?.Id == helixUserId)
        {
            return true;
        }

        return issue.Assignees?.Any(assignee => assignee.Id == helixUserId) is true;
    }

    private static bool IsReviewerEligible(MergeRequest mergeRequest, long helixUserId)
    {
        var reviewers = mergeRequest.Reviewers;
        // Eligible when there are no reviewers or Helix is among them. Reviewers [Helix, other]
        // passes; [other] alone fails.
        return reviewers is null || reviewers.Length == 0 || reviewers.Any(reviewer => reviewer.Id == helixUserId);
    }

    /// <summary>
    /// Takes the text before the first hyphen, or the whole branch if there is no hyphen, and
    /// parses it as a long. Examples: "42-fix" gives 42, "42" gives 42, and "feature-42" gives null
    /// because "feature" is not a number. A leading hyphen leaves an empty prefix, which also gives
    /// null.
    /// </summary>
    private static long? ParseIssueIidFromBranch(string? sourceBranch)
    {
        if (string.IsNullOrWhiteSpace(sourceBranch))
        {
            return null;
        }

        var hyphenIndex = sourceBranch.IndexOf('-');
        var prefix = hyphenIndex >= 0 ? sourceBranch[..hyphenIndex] : sourceBranch;
        return long.TryParse(prefix, out var iid) ? iid : null;
    }

    private static bool HasLabel(string[]? labels, string label)
    {
        // Comparison ignores case, and a null label array counts as not having the label.
        return labels?.Any(existing => string.Equals(existing, label, StringComparison.OrdinalIgnoreCase)) is true;
    }

    /// <summary>
    /// These partial methods are implemented by the LoggerMessage source generator. Failures log at
    /// Warning, routine skips at Debug, and skips a person may need to act on at Information.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Review discovery failed for project {ProjectId}")]
    private partial void LogReviewDiscoveryProjectFailed(long projectId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Review discovery failed for merge request !{MergeRequestIid} in project {ProjectId}")]
    private partial void LogReviewDiscoveryMergeRequestFailed(long projectId, long mergeRequestIid, Exception exception);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: authored by user {AuthorId}, not Helix user {HelixUserId}")]
    private partial void LogSkippedNotAuthoredByHelix(long projectId, long mergeRequestIid, long authorId, long helixUserId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: already carries a terminal review label")]
    private partial void LogSkippedTerminalLabel(long projectId, long mergeRequestIid);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: a non-Helix reviewer is assigned")]
    private partial void LogSkippedNonHelixReviewer(long projectId, long mergeRequestIid);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: source branch '{SourceBranch}' does not map to an issue")]
    private partial void LogSkippedNoIssueBranch(long projectId, long mergeRequestIid, string sourceBranch);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: issue #{IssueIid} is not assigned to the Helix user")]
    private partial void LogSkippedIssueNotAssignedToHelix(long projectId, long mergeRequestIid, long issueIid);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: issue #{IssueIid} is not flagged with the interaction-required label")]
    private partial void LogSkippedIssueNotFlagged(long projectId, long mergeRequestIid, long issueIid);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Skipping review of merge request !{MergeRequestIid} in project {ProjectId}: already reviewed at SHA {Sha}")]
    private partial void LogSkippedAlreadyReviewed(long projectId, long mergeRequestIid, string sha);

    [LoggerMessage(Level = LogLevel.Information, Message = "Merge request !{MergeRequestIid} in project {ProjectId} (issue #{IssueIid}) is eligible for automated review")]
    private partial void LogMergeRequestEligible(long projectId, long mergeRequestIid, long issueIid);
}
