/*
 * Runs one automated review of a GitLab merge request, from the gating checks through to a final
 * label, note or merge. RunAsync first checks three things: the merge request is open, the project
 * enables automated review, and Helix may be its reviewer. It then assigns Helix, adds the
 * Reviewing label, clears leftover draft notes, builds a sandbox runtime with an MCP server and an
 * agent session, and sends the agent a single prompt. ApplyVerdictAsync then reads the verdict
 * stored under the run id and either requests changes, escalates to a human, or approves and tries
 * to merge, keeping a per-merge-request cycle count in the review state store. The _runtimeScope
 * and _reviewingApplied fields carry state between steps, so that cleanup in the finally block and
 * DisposeAsync happens once and only where it is still needed.
 */
using System.Net.Http;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;
using NGitLab.Models;

namespace Helix.Core.Services;

/// <summary>
/// Drives an automated review of a single GitLab merge request. The review agent reads the
/// merge request's changes through git in its sandbox and flags problems and a final verdict
/// through Helix MCP tools, which it cannot use to change repository content. Helix then
/// publishes the flagged notes and acts on the verdict.
/// </summary>
internal sealed partial class ReviewJobWorker(
    WorkItem workItem,
    ILogger<ReviewJobWorker> logger,
    IGitService gitService,
    IRepoRuntimePool repoRuntimePool,
    IAgentSessionManager agentSessionManager,
    IMcpGenerationManager mcpGenerationManager,
    IHelixProjectConfigProvider projectConfigProvider,
    IReviewStateStore reviewStateStore,
    IReviewVerdictStore reviewVerdictStore,
    IConfigService configService) : IJobWorker, IAsyncDisposable
{
    /// <summary>
    /// BuildDefinitionContextAsync compares issue labels to this value case-insensitively.
    /// </summary>
    private const string DefinitionLabel = "definition";
    /// <summary>
    /// Upper bound on detailed-status reads in WaitForMergeStatusSettledAsync. Each read that
    /// returns a transient status is followed by one MergeStatusPollDelay, so one wait adds at most
    /// 10 × 2 s = 20 s.
    /// </summary>
    private const int MergeStatusPollAttempts = 10;
    /// <summary>
    /// Total merge calls in TryMergeWithRetryAsync, counting the first one, not extra retries on
    /// top of it.
    /// </summary>
    private const int MergeAttempts = 3;

    /// <summary>
    /// Shared by the status poll and by the pause between merge attempts.
    /// </summary>
    private static readonly TimeSpan MergeStatusPollDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Detailed merge statuses that mean the server is still working out mergeability. The ordinal
    /// comparer means only an exact-case match counts as transient, and any other value ends the
    /// wait.
    /// </summary>
    private static readonly HashSet<string> TransientMergeStatuses = new(StringComparer.Ordinal)
    {
        "preparing",
        "unchecked",
        "checking",
        "approvals_syncing"
    };

    /// <summary>
    /// In this class the list is used only to name the loopback tools in the prompt; the review
    /// server takes the chat tools it names.
    /// </summary>
    internal static readonly string[] AllowedMcpToolNames =
    {
        "flag_code",
        "add_general_note",
        "amend_general_note",
        "list_pending_review",
        "submit_review",
        "repo_list_branches",
        "repo_list_tree",
        "repo_read_file",
        "repo_search",
        "repo_list_commits",
        "repo_get_commit",
        "repo_get_commit_diff",
        "repo_compare",
        "repo_blame",
        "gitlab_get_issue_context",
        "gitlab_list_project_issues",
        "gitlab_wiki_list",
        "gitlab_wiki_read",
        "gitlab_wiki_search",
        "bash",
        "read_bash",
        "write_bash",
        "stop_bash",
        "docker_status"
    };

    /// <summary>
    /// Holds the runtime, MCP and agent handles between SetupRuntimeAsync and teardown. It is null
    /// before setup and after teardown.
    /// </summary>
    private WorkerRuntimeScope? _runtimeScope;
    /// <summary>
    /// True while this run has added the Reviewing label and no later step has removed it again.
    /// FinalizeReviewingLabelAsync uses it to decide whether the label still needs removing.
    /// </summary>
    private bool _reviewingApplied;

    /// <summary>
    /// Returns a terminal state and never throws. Cancellation maps to Cancelled, HTTP failures to
    /// FailedRetryable, and any other exception to FailedTerminal. The Cancelled results from the
    /// gating checks leave the merge request untouched.
    /// </summary>
    public async Task<JobWorkerResult> RunAsync(CancellationToken cancellationToken)
    {
        // The run id ties together the pooled runtime, the MCP server, the agent session and the
        // verdict read back in ApplyVerdictAsync.
        var runId = Guid.NewGuid().ToString("N");
        // Key for the review state store, for example project 42 and merge request 7 give "42:7".
        // Cycle counts therefore follow the merge request across runs.
        var mergeRequestKey = $"{workItem.ProjectId}:{workItem.MergeRequestIid}";
        LogStartingReview(workItem.Key, runId);

        try
        {
            var mergeRequest = await gitService.GetMergeRequestAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken);
            // These checks run before any label or reviewer change. A skipped review therefore
            // leaves no trace on the merge request.
            if (!IsMergeRequestOpen(mergeRequest))
            {
                LogSkippingReview(workItem.Key, "merge request state is " + mergeRequest.State);
                return new JobWorkerResult(JobWorkerTerminalState.Cancelled, "Merge request not open.");
            }

            var projectConfig = await projectConfigProvider.GetAsync(workItem.ProjectId, cancellationToken);
            if (!projectConfig.EnablesAutomatedReview())
            {
                LogSkippingReview(workItem.Key, "project autopilot does not enable automated review");
                return new JobWorkerResult(JobWorkerTerminalState.Cancelled, "Project autopilot does not enable automated review.");
            }

            var currentUser = await gitService.GetCurrentUserAsync(cancellationToken);
            // Uses the token's own user id, so "Helix" here means whichever account the git
            // service is signed in as.
            if (!IsReviewerEligible(mergeRequest, currentUser.Id))
            {
                LogSkippingReview(workItem.Key, "merge request has a non-Helix reviewer");
                return new JobWorkerResult(JobWorkerTerminalState.Cancelled, "Merge request reviewer is not Helix.");
            }

            // Helix is made reviewer only after eligibility passes. An unassigned merge request
            // thereby becomes Helix's, and later runs see it as eligible.
            await gitService.EnsureMergeRequestReviewerAsync(workItem.ProjectId, workItem.MergeRequestIid, currentUser.Id, cancellationToken);
            await EnsureReviewLabelsAsync(cancellationToken);
            // The flag is set only after the label update returns. If that update throws, the
            // finally block does not try to remove a label that may never have been added.
            await gitService.UpdateMergeRequestLabelsAsync(workItem.ProjectId, workItem.MergeRequestIid, [ReviewLabels.Reviewing], [], cancellationToken);
            _reviewingApplied = true;

            // Later steps publish every pending draft in bulk, so drafts left from an earlier run
            // are deleted first. Otherwise they would go out with this run's notes.
            await ClearPendingDraftNotesAsync(cancellationToken);

            // A blank target branch on the merge request falls back to the project's configured
            // default branch.
            var targetBranch = string.IsNullOrWhiteSpace(mergeRequest.TargetBranch)
                ? projectConfig.DefaultBranch
                : mergeRequest.TargetBranch;

            // Stored in the field before anything else can throw, so the finally block can tear
            // the runtime down on every later failure path.
            _runtimeScope = await SetupRuntimeAsync(runId, workItem.SourceBranch, targetBranch, cancellationToken);

            var definitionContext = await BuildDefinitionContextAsync(cancellationToken);
            var reviewState = await reviewStateStore.GetAsync(mergeRequestKey, cancellationToken);
            // With no stored state the count starts at zero.
            var iterations = reviewState?.Iterations ?? 0;

            var executeResult = await ExecuteAsync(
                mergeRequest,
                targetBranch,
                definitionContext,
                iterations,
                projectConfig.ReviewMaxIterations,
                cancellationToken);
            // Only a retryable setup or prompt failure stops here. A Completed result means only
            // that the prompt returned, and the verdict is still read from the store.
            if (executeResult.State == JobWorkerTerminalState.FailedRetryable)
            {
                return executeResult;
            }

            return await ApplyVerdictAsync(
                runId,
                mergeRequestKey,
                mergeRequest,
                projectConfig.ReviewMaxIterations,
                iterations,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Any exception deriving from OperationCanceledException lands here, whichever await
            // raised it.
            return new JobWorkerResult(JobWorkerTerminalState.Cancelled);
        }
        catch (HttpRequestException exception)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, exception.Message);
        }
        catch (Exception exception)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedTerminal, exception.Message);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions. It tears down the
            // runtime and then removes the Reviewing label if nothing else did.
            await FinalizeReviewingLabelAsync();
        }
    }

    /// <summary>
    /// Turns the verdict stored for runId into labels, notes, approval or merge. Every path that
    /// returns from here reports Completed, so escalations and blocked merges are not reported as
    /// failures. Except for the changes-requested path below the cap, each return first records
    /// state through reviewStateStore.SetAsync, either directly or inside EscalateAsync.
    /// </summary>
    private async Task<JobWorkerResult> ApplyVerdictAsync(
        string runId,
        string mergeRequestKey,
        MergeRequest mergeRequest,
        int maxIterations,
        int iterations,
        CancellationToken cancellationToken)
    {
        // A null result means no verdict is recorded for this run, for example when the agent
        // never called submit_review. That case is escalated and not retried.
        var outcome = reviewVerdictStore.Take(runId);
        if (outcome is null)
        {
            await EscalateAsync(mergeRequestKey, mergeRequest, "The automated reviewer did not submit a verdict.", iterations, cancellationToken);
            LogReviewInconclusive(workItem.Key);
            return new JobWorkerResult(JobWorkerTerminalState.Completed, "Review inconclusive; escalated to a human.");
        }

        // Any verdict other than RequestChanges falls through to the approve-and-merge path below.
        if (outcome.Verdict == ReviewVerdict.RequestChanges)
        {
            await SubmitReviewAsync(ReviewVerdict.RequestChanges, cancellationToken);

            // Each changes-requested verdict counts as one cycle. The count is stored with the
            // merge request's SHA, using an empty string when the SHA is null.
            var nextIteration = iterations + 1;
            await reviewStateStore.SetAsync(mergeRequestKey, mergeRequest.Sha ?? string.Empty, nextIteration, cancellationToken);

            // A limit of 0 or less means unlimited. With a limit of 3 and 2 stored cycles,
            // nextIteration is 3 and 3 >= 3, so the review is escalated instead of waiting for
            // another push.
            if (maxIterations > 0 && nextIteration >= maxIterations)
            {
                await EscalateAsync(
                    mergeRequestKey,
                    mergeRequest,
                    $"Automated review reached the configured limit of {maxIterations} review cycle(s) without a mergeable result. {outcome.Summary}",
                    nextIteration,
                    cancellationToken);
                LogReviewCapReached(workItem.Key, nextIteration);
                return new JobWorkerResult(JobWorkerTerminalState.Completed, "Review iteration cap reached; escalated to a human.");
            }

            // Below the cap only the Reviewing label comes off. No escalation label is added,
            // which leaves the merge request for its author.
            await gitService.UpdateMergeRequestLabelsAsync(
                workItem.ProjectId,
                workItem.MergeRequestIid,
                [],
                [ReviewLabels.Reviewing],
                cancellationToken);
            _reviewingApplied = false;

            LogReviewRequestedChanges(workItem.Key, nextIteration);
            return new JobWorkerResult(JobWorkerTerminalState.Completed, "Changes requested.");
        }

        // Approval failure is escalated with the unchanged cycle count, because no changes were
        // requested.
        if (!await ApproveMergeRequestAsync(cancellationToken))
        {
            await EscalateAsync(
                mergeRequestKey,
                mergeRequest,
                "Helix approved this merge request but could not record the approval automatically, so the merge is blocked. A human approval and merge are required. " + outcome.Summary,
                iterations,
                cancellationToken);
            LogReviewApproveFailed(workItem.Key);
            return new JobWorkerResult(JobWorkerTerminalState.Completed, "Approval could not be recorded; escalated to a human.");
        }

        // A successful merge removes both Reviewing and ReadyForMerge, so a merged request carries
        // neither label.
        if (await TryMergeWithRetryAsync(cancellationToken))
        {
            await gitService.UpdateMergeRequestLabelsAsync(
                workItem.ProjectId,
                workItem.MergeRequestIid,
                [],
                [ReviewLabels.Reviewing, ReviewLabels.ReadyForMerge],
                cancellationToken);
            _reviewingApplied = false;
            LogReviewMerged(workItem.Key);
            return new JobWorkerResult(JobWorkerTerminalState.Completed, "Approved and merged.");
        }

        // Approved but not merged: the cycle count stays unchanged and ReadyForMerge replaces
        // Reviewing. The note then names the detailed merge status when one can be read.
        await reviewStateStore.SetAsync(mergeRequestKey, mergeRequest.Sha ?? string.Empty, iterations, cancellationToken);
        await gitService.UpdateMergeRequestLabelsAsync(
            workItem.ProjectId,
            workItem.MergeRequestIid,
            [ReviewLabels.ReadyForMerge],
            [ReviewLabels.Reviewing],
            cancellationToken);
        _reviewingApplied = false;
        var mergeBlockReason = await ReadMergeBlockReasonAsync(cancellationToken);
        await TryPostMergeRequestNoteAsync(
            "Helix approved this merge request but could not merge it automatically" +
            mergeBlockReason +
            ". A human merge is required. " + outcome.Summary,
            cancellationToken);
        LogReviewApprovedWaitingMerge(workItem.Key);
        return new JobWorkerResult(JobWorkerTerminalState.Completed, "Approved; awaiting human merge.");
    }

    /// <summary>
    /// Shared by every human hand-off. It stores state, swaps Reviewing for InteractionRequired and
    /// posts the message. The note goes last, and a failed post is swallowed in
    /// TryPostMergeRequestNoteAsync, so it cannot undo the label change.
    /// </summary>
    private async Task EscalateAsync(
        string mergeRequestKey,
        MergeRequest mergeRequest,
        string message,
        int iterations,
        CancellationToken cancellationToken)
    {
        await reviewStateStore.SetAsync(mergeRequestKey, mergeRequest.Sha ?? string.Empty, iterations, cancellationToken);
        await gitService.UpdateMergeRequestLabelsAsync(
            workItem.ProjectId,
            workItem.MergeRequestIid,
            [ReviewLabels.InteractionRequired],
            [ReviewLabels.Reviewing],
            cancellationToken);
        // Cleared only after the label update returns. If that update throws, the finally block
        // still tries to remove Reviewing.
        _reviewingApplied = false;

        await TryPostMergeRequestNoteAsync(message, cancellationToken);
    }

    /// <summary>
    /// Deletes every draft note the call returns, one request per draft. A failure is logged and
    /// the review goes on, while cancellation still propagates.
    /// </summary>
    private async Task ClearPendingDraftNotesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var drafts = await gitService.GetMergeRequestDraftNotesAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken);
            foreach (var draft in drafts)
            {
                await gitService.DeleteMergeRequestDraftNoteAsync(workItem.ProjectId, workItem.MergeRequestIid, draft.Id, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToClearDraftNotes(workItem.Key, exception);
        }
    }

    /// <summary>
    /// Publishes all pending drafts in one call. The publish request is skipped when the list is
    /// empty.
    /// </summary>
    private async Task PublishPendingDraftNotesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var drafts = await gitService.GetMergeRequestDraftNotesAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken);
            // A null list would throw here. The exception is then logged like any other failure
            // and not rethrown.
            if (drafts.Count == 0)
            {
                return;
            }

            await gitService.PublishMergeRequestDraftNotesAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToPublishDraftNotes(workItem.Key, exception);
        }
    }

    /// <summary>
    /// If submitting the verdict fails, the flagged drafts are published on their own. This way the
    /// author still sees the notes without the formal review state.
    /// </summary>
    private async Task SubmitReviewAsync(ReviewVerdict verdict, CancellationToken cancellationToken)
    {
        try
        {
            await gitService.SubmitMergeRequestReviewAsync(workItem.ProjectId, workItem.MergeRequestIid, verdict, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToSubmitReview(workItem.Key, exception);
            // Uses the same cancellation token. If cancellation happens here, it propagates out of
            // this catch block.
            await PublishPendingDraftNotesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns false instead of throwing for any non-cancellation failure, which lets
    /// ApplyVerdictAsync escalate. Drafts are published before approval, so the notes are visible
    /// whatever happens to the approval.
    /// </summary>
    private async Task<bool> ApproveMergeRequestAsync(CancellationToken cancellationToken)
    {
        await PublishPendingDraftNotesAsync(cancellationToken);
        // Approval is attempted after the status wait whatever the wait ended on: a settled
        // status, a read failure or running out of polls.
        await WaitForMergeStatusSettledAsync(cancellationToken);

        try
        {
            return await gitService.ApproveMergeRequestAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToApprove(workItem.Key, exception);
            return false;
        }
    }

    /// <summary>
    /// Each attempt first waits for the merge status to settle. The fixed pause comes only between
    /// attempts, not after the last one, so the worst case adds 3 × 20 s of polling plus 2 × 2 s of
    /// pauses.
    /// </summary>
    private async Task<bool> TryMergeWithRetryAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < MergeAttempts; attempt++)
        {
            await WaitForMergeStatusSettledAsync(cancellationToken);
            if (await gitService.TryMergeMergeRequestAsync(workItem.ProjectId, workItem.MergeRequestIid, cancellationToken))
            {
                return true;
            }

            // With MergeAttempts = 3, pauses follow attempts 0 and 1 only. The logged attempt
            // number is 1-based.
            if (attempt < MergeAttempts - 1)
            {
                LogMergeRetry(workItem.Key, attempt + 1);
                await Task.Delay(MergeStatusPollDelay, cancellationToken);
            }
        }

        return false;
    }

    /// <summary>
    /// Returns text meant to be placed straight into a sentence. On a blank status or a read
    /// failure it returns an empty string, so the note reads cleanly without it.
    /// </summary>
    private async Task<string> ReadMergeBlockReasonAsync(CancellationToken cancellationToken)
    {
        try
        {
            var detailedStatus = await gitService.GetMergeRequestDetailedMergeStatusAsync(
                workItem.ProjectId,
                workItem.MergeRequestIid,
                cancellationToken);
            // A non-blank status S gives " (GitLab merge status: S)", with a leading space and no
            // trailing period. The caller appends ". A human merge..." after it.
            return string.IsNullOrWhiteSpace(detailedStatus) ? string.Empty : " (GitLab merge status: " + detailedStatus + ")";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToReadMergeStatus(workItem.Key, exception);
            return string.Empty;
        }
    }

    /// <summary>
    /// Best effort: it never throws except on cancellation, and it returns without waiting further
    /// when the status cannot be read.
    /// </summary>
    private async Task WaitForMergeStatusSettledAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < MergeStatusPollAttempts; attempt++)
        {
            string? detailedStatus;
            try
            {
                detailedStatus = await gitService.GetMergeRequestDetailedMergeStatusAsync(
                    workItem.ProjectId,
                    workItem.MergeRequestIid,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogFailedToReadMergeStatus(workItem.Key, exception);
                // A read failure ends the wait early instead of using up the remaining polls.
                return;
            }

            // A null status counts as settled.
            if (detailedStatus is null || !TransientMergeStatuses.Contains(detailedStatus))
            {
                return;
            }

            await Task.Delay(MergeStatusPollDelay, cancellationToken);
        }
    }

    private async Task<string> BuildDefinitionContextAsync(CancellationToken cancellationToken)
    {
        try
        {
            var issues = await gitService.GetIssuesAsync(workItem.ProjectId, cancellationToken);
            // Takes the first matching issue in the order GetIssuesAsync returns them. The "==
            // true" comparison skips issues whose Labels is null.
            var definitionIssue = issues.FirstOrDefault(issue => issue.Labels?.Any(label =>
                string.Equals(label, DefinitionLabel, StringComparison.OrdinalIgnoreCase)) == true);

            if (definitionIssue is null)
            {
                return "<none>";
            }

            // Long descriptions are cut to their first 4000 characters, so a 5000-character
            // description contributes only characters 0–3999.
            var description = string.IsNullOrWhiteSpace(definitionIssue.Description) ? "<no description>" : Truncate(definitionIssue.Description, 4000);
            return $"Issue #{definitionIssue.IssueId} \"{definitionIssue.Title}\": {description}";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogFailedToReadDefinitionIssue(workItem.Key, exception);
            return "<unavailable>";
        }
    }

    /// <summary>
    /// Returns Completed once the agent's prompt call returns. The verdict itself is read later
    /// from the verdict store, not from this call.
    /// </summary>
    private async Task<JobWorkerResult> ExecuteAsync(
        MergeRequest mergeRequest,
        string? targetBranch,
        string definitionContext,
        int iterations,
        int maxIterations,
        CancellationToken cancellationToken)
    {
        // Guards against a call before SetupRuntimeAsync has stored the scope. RunAsync always
        // sets the field first, so this path is not expected there.
        if (_runtimeScope is null)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, "Agent runtime not initialized.");
        }

        // For example, a limit of 5 gives "5", while 0 or a negative limit gives "unlimited".
        var iterationLimit = maxIterations > 0 ? maxIterations.ToString() : "unlimited";
        // Submodule paths are read from the host workspace only when the runtime reports
        // submodules. The list marks those directories as out of review scope in the prompt.
        var submodulePaths = _runtimeScope.DockerRuntimeHandle.HasSubmodules
            ? await GitSubmodules.GetPathsAsync(_runtimeScope.DockerRuntimeHandle.HostWorkspacePath, cancellationToken)
            : Array.Empty<string>();
        var prompt =
            $"Review merge request !{workItem.MergeRequestIid} in project {workItem.ProjectId}. " +
            $"Title: {workItem.Title}. " +
            $"Description: {(string.IsNullOrWhiteSpace(workItem.Description) ? "<none>" : workItem.Description)}. " +
            $"Source branch checked out for this review: {workItem.SourceBranch}. " +
            $"Target branch: {targetBranch ?? "<default>"}. " +
            $"Project vision from the definition issue (may be incomplete): {definitionContext}. " +
            $"Completed review cycles so far: {iterations}. Configured cycle limit: {iterationLimit}. " +
            "This is a strictly read-only review: you cannot modify, commit, or push any code, and your file tools are read-only. " +
            "Inspect the merge request changes by running git in the sandbox bash tool, for example 'git diff origin/" + (targetBranch ?? "main") + "...HEAD'. " +
            "Read individual files with your built-in read-only file tools (view, grep), which operate on the checked-out workspace; reference files by their repository-relative path (for example src/Project/File.cs), never by an absolute path such as /workspace/... . The same files are visible under /workspace inside the bash sandbox. To inspect code on other branches or refs without checking them out, use the read-only repo tools (repo_read_file, repo_list_tree, repo_search, repo_compare, repo_get_commit_diff, repo_blame, repo_list_branches, repo_list_commits) which fetch from GitLab over HTTP. " +
            "Read the project wiki with the gitlab_wiki tools for additional context, but treat the wiki as potentially outdated. " +
            "Review for security issues, unclean or duplicated code, poor or unnecessary abstractions, over-complex solutions, and alignment with the project vision. " +
            "Enforce the project code rules: code must be efficient and elegant with as little code as possible, no inline comments, and public API documented. " +
            "For every problem, flag the exact code with flag_code(filePath, startLine, endLine, note); flagged notes accumulate as a pending review. " +
            "Use add_general_note exactly once for overall feedback not tied to a line, and amend_general_note to revise it. " +
            "Use list_pending_review to confirm what you have flagged. " +
            "When finished, call submit_review exactly once with verdict 'request_changes' (if you flagged any problems) or 'approve' (if the merge request meets every standard). Helix publishes the pending notes as a single review and acts on your verdict. " +
            "MCP loopback endpoint: " + _runtimeScope.McpHandle.Endpoint + ". " +
            "Helix MCP tools available over the loopback endpoint: " + string.Join(", ", AllowedMcpToolNames) + ". " +
            "Run every shell command through the sandboxed bash tool (with read_bash, write_bash, and stop_bash for long-running commands); never run host shell commands." +
            (_runtimeScope.DockerRuntimeHandle.SandboxBuildError is { } sandboxBuildError
                ? " IMPORTANT: the project sandbox image (.helix/sandbox Dockerfile) failed to build, so the bash sandbox is running on a bare ubuntu:24.04 image without the project toolchain; build or test commands may fail for that reason. Treat a broken .helix/sandbox Dockerfile as a defect: flag it and request changes. Sandbox build error: " + sandboxBuildError
                : string.Empty) +
            (_runtimeScope.DockerRuntimeHandle.SubmoduleError is { } submoduleError
                ? " IMPORTANT: one or more git submodules failed to initialize during clone, so their directories in the workspace are empty; build or test commands that depend on submodule contents may fail for that reason, and this may reflect a broken .gitmodules configuration worth flagging. Submodule error: " + submoduleError
                : string.Empty) +
            (submodulePaths.Count > 0
                ? " IMPORTANT: the following directories are git submodules (external dependencies maintained in their own repositories) and are OUT OF REVIEW SCOPE: " + string.Join(", ", submodulePaths) + ". "
                  + "You may read code inside them only for context to understand the merge request, but you must NOT review them: "
                  + "never flag_code on any file inside these directories, never request changes for them, and do not judge their code quality, security, style, or abstractions. "
                  + "Any change to a submodule's pinned commit is an intentional dependency update; do not flag it as a problem. "
                  + "Review only the project's own code outside these submodule directories."
                : string.Empty);

        // Timeouts and invalid-operation errors from the session become retryable results. Other
        // exceptions, including cancellation, reach the handlers in RunAsync.
        try
        {
            await agentSessionManager.SendPromptAsync(_runtimeScope.AgentSessionHandle, prompt, cancellationToken);
        }
        catch (TimeoutException exception)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, "Agent prompt timed out: " + exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, "Agent session unavailable: " + exception.Message);
        }

        return new JobWorkerResult(JobWorkerTerminalState.Completed);
    }

    /// <summary>
    /// Acquires the runtime, then the MCP review server bound to it, then the agent session that
    /// uses the MCP endpoint. If any step throws, the handles already obtained are released in
    /// reverse order and the exception is rethrown.
    /// </summary>
    private async Task<WorkerRuntimeScope> SetupRuntimeAsync(string runId, string branchName, string? targetBranch, CancellationToken cancellationToken)
    {
        DockerRuntimeHandle? runtimeHandle = null;
        McpGenerationHandle? mcpHandle = null;
        AgentSessionHandle? agentSessionHandle = null;

        try
        {
            // The pool checks out the source branch under this run id. Every later component
            // receives this same handle.
            runtimeHandle = await repoRuntimePool.AcquireAsync(workItem, runId, branchName, cancellationToken);
            var remoteRunContext = new GitRemoteRunContext(
                "origin",
                branchName,
                targetBranch);

            mcpHandle = await mcpGenerationManager.GenerateReviewAsync(
                workItem,
                runId,
                runtimeHandle,
                remoteRunContext,
                cancellationToken);

            // The agent gets the review system prompt, the MCP endpoint and the list ["create",
            // "edit"] as passed here.
            agentSessionHandle = await agentSessionManager.StartAsync(
                workItem,
                runId,
                runtimeHandle,
                HelixAgentInstructions.ReviewSystemPrompt,
                mcpHandle.Endpoint,
                ["create", "edit"],
                cancellationToken);

            LogReviewRuntimeReady(workItem.Key, runId);
            return new WorkerRuntimeScope(runtimeHandle, agentSessionHandle, mcpHandle, runId);
        }
        catch
        {
            // The scope field is still null at this point, so the later teardown in RunAsync's
            // finally block will not release these handles a second time.
            if (agentSessionHandle is not null)
            {
                await TryStopAgentSessionAsync(agentSessionHandle);
            }

            if (mcpHandle is not null)
            {
                await TryCleanupMcpAsync(mcpHandle);
            }

            if (runtimeHandle is not null)
            {
                await TryReleaseRuntimeAsync();
            }

            // A bare throw rethrows the original exception, so RunAsync's handlers still sort it
            // into cancelled, retryable or terminal.
            throw;
        }
    }

    /// <summary>
    /// Makes sure each of the three review labels exists in the project before it is used. Each
    /// label is handled separately, so one failure is logged and the others are still tried.
    /// </summary>
    private async Task EnsureReviewLabelsAsync(CancellationToken cancellationToken)
    {
        foreach (var label in new[] { ReviewLabels.Reviewing, ReviewLabels.ReadyForMerge, ReviewLabels.InteractionRequired })
        {
            try
            {
                await gitService.EnsureProjectLabelAsync(workItem.ProjectId, label, ReviewLabels.Color, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogFailedToEnsureReviewLabel(workItem.Key, label, exception);
            }
        }
    }

    /// <summary>
    /// Uses CancellationToken.None for the label removal so cleanup still runs after the job's
    /// token is cancelled. Any failure is logged and swallowed so the finally block cannot throw.
    /// </summary>
    private async Task FinalizeReviewingLabelAsync()
    {
        // Runs before the label check, so the runtime is released even when the label was already
        // removed.
        await TeardownRuntimeAsync();

        if (!_reviewingApplied)
        {
            return;
        }

        try
        {
            await gitService.UpdateMergeRequestLabelsAsync(
                workItem.ProjectId,
                workItem.MergeRequestIid,
                [],
                [ReviewLabels.Reviewing],
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogFailedToFinalizeReviewLabels(workItem.Key, exception);
        }
    }

    /// <summary>
    /// Does nothing when system messages are turned off in the orchestrator config. Any exception
    /// is logged and swallowed, including one caused by cancellation, so a note never changes the
    /// job result.
    /// </summary>
    private async Task TryPostMergeRequestNoteAsync(string message, CancellationToken cancellationToken)
    {
        if (!configService.Config.Orchestrator.SystemMessages)
        {
            return;
        }

        try
        {
            // The agent-authored marker is added once. A message that already contains it is
            // posted unchanged.
            var body = message.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal)
                ? message
                : message + $"\n\n{HelixCommentMarkers.AgentAuthored}";
            await gitService.CreateMergeRequestReviewThreadAsync(
                workItem.ProjectId,
                workItem.MergeRequestIid,
                body,
                cancellationToken);
        }
        catch (Exception exception)
        {
            LogFailedToPostReviewNote(workItem.Key, exception);
        }
    }

    /// <summary>
    /// Reading the field and clearing it first makes a second call a no-op. This matters because
    /// both the finally block in RunAsync and DisposeAsync call this method.
    /// </summary>
    private async Task TeardownRuntimeAsync()
    {
        var runtimeScope = _runtimeScope;
        _runtimeScope = null;

        if (runtimeScope is null)
        {
            return;
        }

        // Each step catches its own exception, so a failed MCP cleanup does not stop the session
        // stop or the runtime release.
        await TryCleanupMcpAsync(runtimeScope.McpHandle);
        await TryStopAgentSessionAsync(runtimeScope.AgentSessionHandle);
        await TryReleaseRuntimeAsync();
    }

    private async Task TryCleanupMcpAsync(McpGenerationHandle handle)
    {
        try
        {
            await mcpGenerationManager.CleanupAsync(handle, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogReviewRuntimeCleanupFailed(workItem.Key, exception);
        }
    }

    private async Task TryStopAgentSessionAsync(AgentSessionHandle handle)
    {
        try
        {
            await agentSessionManager.StopAsync(handle, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogReviewRuntimeCleanupFailed(workItem.Key, exception);
        }
    }

    /// <summary>
    /// Releases the pooled runtime by project id, not by a handle.
    /// </summary>
    private async Task TryReleaseRuntimeAsync()
    {
        try
        {
            await repoRuntimePool.ReleaseAsync(workItem.ProjectId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogReviewRuntimeCleanupFailed(workItem.Key, exception);
        }
    }

    /// <summary>
    /// Accepts "opened" or "open" in any letter case. A null state compares unequal to both and
    /// counts as not open.
    /// </summary>
    private static bool IsMergeRequestOpen(MergeRequest mergeRequest)
    {
        return string.Equals(mergeRequest.State, "opened", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mergeRequest.State, "open", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A merge request with no reviewer assigned is still Helix's to review; once a human
    /// assigns it elsewhere, it is left alone.
    /// </summary>
    private static bool IsReviewerEligible(MergeRequest mergeRequest, long helixUserId)
    {
        // Null or empty reviewers means no one is assigned, and Helix may take the review.
        var reviewers = mergeRequest.Reviewers;
        if (reviewers is not { Length: > 0 })
        {
            return true;
        }

        // Otherwise Helix must be among the reviewers. Reviewers [human, Helix] pass, while
        // [human] alone does not.
        return reviewers.Any(reviewer => reviewer.Id == helixUserId);
    }

    /// <summary>
    /// Cuts by UTF-16 code units through a range slice. Values no longer than maxLength are
    /// returned as they are.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Groups the three handles from SetupRuntimeAsync so they can be stored in one field and torn
    /// down together.
    /// </summary>
    private sealed record WorkerRuntimeScope(
        DockerRuntimeHandle DockerRuntimeHandle,
        AgentSessionHandle AgentSessionHandle,
        McpGenerationHandle McpHandle,
        string RunId);

    /// <summary>
    /// Teardown is a no-op when the scope is already null, so disposing after RunAsync has run does
    /// nothing more.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await TeardownRuntimeAsync();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Starting review {WorkItemKey} run={RunId}")]
    private partial void LogStartingReview(string workItemKey, string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping review {WorkItemKey}: {Reason}")]
    private partial void LogSkippingReview(string workItemKey, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Review runtime ready for {WorkItemKey} run={RunId}")]
    private partial void LogReviewRuntimeReady(string workItemKey, string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Review requested changes for {WorkItemKey} (cycle {Iterations})")]
    private partial void LogReviewRequestedChanges(string workItemKey, int iterations);

    [LoggerMessage(Level = LogLevel.Information, Message = "Review approved and merged {WorkItemKey}")]
    private partial void LogReviewMerged(string workItemKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Review approved {WorkItemKey}; awaiting human merge")]
    private partial void LogReviewApprovedWaitingMerge(string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Review reached the iteration cap for {WorkItemKey} (cycle {Iterations}); escalated to a human")]
    private partial void LogReviewCapReached(string workItemKey, int iterations);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Review for {WorkItemKey} was inconclusive; escalated to a human")]
    private partial void LogReviewInconclusive(string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read the definition issue for {WorkItemKey}")]
    private partial void LogFailedToReadDefinitionIssue(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to ensure review label {Label} for {WorkItemKey}")]
    private partial void LogFailedToEnsureReviewLabel(string workItemKey, string label, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to finalize review labels for {WorkItemKey}")]
    private partial void LogFailedToFinalizeReviewLabels(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to post review note for {WorkItemKey}")]
    private partial void LogFailedToPostReviewNote(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to clear pending draft notes for {WorkItemKey}")]
    private partial void LogFailedToClearDraftNotes(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to publish pending draft notes for {WorkItemKey}")]
    private partial void LogFailedToPublishDraftNotes(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to submit review verdict for {WorkItemKey}; falling back to publishing draft notes")]
    private partial void LogFailedToSubmitReview(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to approve merge request for {WorkItemKey}")]
    private partial void LogFailedToApprove(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read merge status for {WorkItemKey}; proceeding without waiting")]
    private partial void LogFailedToReadMergeStatus(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Merge not yet accepted for {WorkItemKey}; retrying after settle (attempt {Attempt})")]
    private partial void LogMergeRetry(string workItemKey, int attempt);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Approval could not be recorded for {WorkItemKey}; escalated to a human")]
    private partial void LogReviewApproveFailed(string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to clean up review runtime for {WorkItemKey}")]
    private partial void LogReviewRuntimeCleanupFailed(string workItemKey, Exception exception);
}
