/*
 * Assigns open issues to the Helix user, project by project. It fetches all open issues once,
 * groups them by project, reads the project config only where a project has open issues, and
 * assigns each issue that has no assignee, no definition label and no open blocker. The returned
 * count feeds the caller's reporting.
 */
using Helix.Core.Contracts.Services;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;

/// <summary>
/// Claims unassigned, unblocked open issues for Helix in every project whose .helix/config enables
/// issue auto-assignment. The definition issue is never claimed.
/// </summary>
internal sealed class AutopilotService(
    IGitService gitService,
    IHelixProjectConfigProvider projectConfigProvider,
    ILogger<AutopilotService> logger) : IAutopilotService
{
    private const string DefinitionLabel = "definition";

    public async Task<int> AssignUnclaimedIssuesAsync(long helixUserId, CancellationToken cancellationToken = default)
    {
        // One fetch for all projects; the lookup returns an empty sequence for a project with no
        // open issues instead of throwing.
        var openIssues = (await gitService.GetOpenIssuesAsync(cancellationToken)).ToLookup(issue => issue.ProjectId);
        int assigned = 0;
        foreach (var project in await gitService.GetProjectsAsync(cancellationToken))
        {
            // The config is read only after the cheap emptiness test, so projects with no open
            // issues cost no config read.
            if (!openIssues[project.Id].Any()
                || !(await projectConfigProvider.GetAsync(project.Id, cancellationToken)).EnablesIssueAutoAssignment())
            {
                continue;
            }

            foreach (var issue in openIssues[project.Id])
            {
                // Cheap checks come first; the blocker query is a request per issue and runs only
                // for issues that passed them. Null Labels makes the label test null, which is not
                // true, so such an issue is not skipped.
                if (issue.Assignee is not null
                    || issue.Assignees is { Length: > 0 }
                    || issue.Labels?.Any(label => string.Equals(label, DefinitionLabel, StringComparison.OrdinalIgnoreCase)) == true
                    || await gitService.IsBlockedByOpenIssueAsync(project.Id, issue.IssueId, cancellationToken))
                {
                    continue;
                }

                await gitService.AssignIssueAsync(project.Id, issue.IssueId, helixUserId, cancellationToken);
                logger.LogInformation("Autopilot assigned issue {ProjectId}#{IssueIid} to Helix", project.Id, issue.IssueId);
                assigned++;
            }
        }

        // Counts only the assignments made in this call.
        return assigned;
    }
}
