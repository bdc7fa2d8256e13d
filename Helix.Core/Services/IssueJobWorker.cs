/*
 * Runs one automated agent job for a GitLab issue: it checks the issue is open, sets the working
 * label, acquires a Docker runtime, generates MCP tooling and starts an agent session, ensures a
 * merge request for a branch derived from the issue, then sends the agent a single prompt built
 * from the issue conversation and the merge request's review threads. RunAsync stores the runtime
 * scope in a field, and only DisposeAsync tears it down, so the caller must dispose the worker
 * after running it. Read markers for issue comments and review notes move forward only after a
 * completed run, so a retryable failure leaves the same messages unread for the next run. Labels
 * are reconciled in a finally block once the working label has been applied, and status comments
 * are posted only while the orchestrator's SystemMessages setting is on.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Helix.Core;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;

internal sealed partial class IssueJobWorker : IJobWorker, IAsyncDisposable
{
    private WorkItem _workItem;
    private ILogger<IssueJobWorker> _logger;
    private IGitService _gitService;
    private IReadMessageStore _readMessageStore;
    private IRepoRuntimePool _repoRuntimePool;
    private IAgentSessionManager _agentSessionManager;
    private IMcpGenerationManager _mcpGenerationManager;
    private IHelixProjectConfigProvider _projectConfigProvider;
    private IConfigService _configService;

    /// <summary>
    /// Set by RunAsync once SetupRuntimeAsync succeeds, read by ExecuteAsync, and cleared by
    /// TeardownRuntimeAsync. It stays null when setup throws, because SetupRuntimeAsync releases
    /// its own partial resources before rethrowing.
    /// </summary>
    private WorkerRuntimeScope? _runtimeScope;

    /// <summary>
    /// The prompt joins these names with commas to tell the agent which Helix MCP tools it may
    /// call. Nothing in this class checks calls against the list, so editing it only changes what
    /// the agent is told.
    /// </summary>
    private static readonly string[] AllowedMcpToolNames =
    [
        "git_remote_commit",
        "git_remote_push",
        "git_remote_target_diff",
        "git_remote_update_from_main",
        "git_remote_complete_merge",
        "git_remote_abort_merge",
        "git_submodule_add",
        "git_submodule_sync",
        "git_submodule_update_remote",
        "gitlab_get_issue_context",
        "gitlab_list_project_issues",
        "gitlab_add_issue_comment",
        "gitlab_reply_to_comment",
        "gitlab_update_issue_description",
        "gitlab_update_issue_title",
        "gitlab_search_issue_comments",
        "gitlab_read_issue_comments",
        "gitlab_add_issue_reaction",
        "gitlab_add_issue_comment_reaction",
        "gitlab_add_issue_label",
        "gitlab_remove_issue_label",
        "gitlab_create_draft_issue",
        "gitlab_list_mr_review_threads",
        "gitlab_reply_to_mr_thread",
        "gitlab_resolve_mr_thread",
        "gitlab_wiki_list",
        "gitlab_wiki_read",
        "gitlab_wiki_search",
        "gitlab_wiki_upsert",
        "gitlab_wiki_delete",
        "bash",
        "read_bash",
        "write_bash",
        "stop_bash",
        "docker_status",
        "docker_restart",
        "docker_recreate",
        "helix_config_options",
        "helix_config_validate",
    ];

    public IssueJobWorker(
        WorkItem workItem,
        ILogger<IssueJobWorker> logger,
        IGitService gitService,
        IReadMessageStore readMessageStore,
        IRepoRuntimePool repoRuntimePool,
        IAgentSessionManager agentSessionManager,
        IMcpGenerationManager mcpGenerationManager,
        IHelixProjectConfigProvider projectConfigProvider,
        IConfigService configService)
    {
        _workItem = workItem;
        _logger = logger;
        _gitService = gitService;
        _readMessageStore = readMessageStore;
        _repoRuntimePool = repoRuntimePool;
        _agentSessionManager = agentSessionManager;
        _mcpGenerationManager = mcpGenerationManager;
        _projectConfigProvider = projectConfigProvider;
        _configService = configService;
    }

    /// <summary>
    /// Never lets an exception escape; every outcome becomes a JobWorkerResult.
    /// OperationCanceledException maps to Cancelled, HttpRequestException to FailedRetryable, and
    /// any other exception to FailedTerminal. The catch for OperationCanceledException comes first,
    /// so its subclasses are also reported as Cancelled.
    /// </summary>
    public async Task<JobWorkerResult> RunAsync(
        CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits with no hyphens. This id appears in every status
        // comment and log line of the run, so they can be matched up.
        var runId = Guid.NewGuid().ToString("N");
        // Computed before any network call from the IID and title alone, so rerunning an issue
        // whose title has not changed yields the same branch name.
        var branchName = BuildBranchName();
        LogStartingWorkItem(_workItem.Key, _workItem.Title, runId);

        // hasWorkingLabel records whether the label update succeeded, so the finally block only
        // touches labels this run changed. shouldHaveWorkingLabel is passed to FinalizeLabelsAsync
        // as restoreInteractionLabel. It stays true on completion and terminal failure, and is set
        // false on retryable failure and cancellation.
        var hasWorkingLabel = false;
        var shouldHaveWorkingLabel = true;

        try
        {
            var issue = await _gitService.GetIssueAsync(
                _workItem.ProjectId,
                _workItem.IssueIid,
                cancellationToken);

            // A closed issue returns Cancelled before any label or runtime change, so the finally
            // block has nothing to undo.
            if (!IsIssueOpen(issue))
            {
                var issueState = issue.State ?? "unknown";
                LogSkippingWorkItem(_workItem.Key, issueState, runId);
                return new JobWorkerResult(JobWorkerTerminalState.Cancelled, $"Issue not open: {issueState}.");
            }

            // Adding Working and removing Interaction Required happen in one call. If the call
            // throws, hasWorkingLabel stays false, and the finally block skips label finalization.
            await _gitService.UpdateLabelsAsync(
                _workItem.ProjectId,
                _workItem.IssueIid,
                addLabels: [WorkingLabel],
                removeLabels: [InteractionRequiredLabel],
                cancellationToken);
            hasWorkingLabel = true;

            // The project's default branch becomes both the merge request target and the
            // TargetBranch handed to the MCP tooling.
            var projectConfig = await _projectConfigProvider.GetAsync(_workItem.ProjectId, cancellationToken);
            var targetBranch = projectConfig.DefaultBranch;

            // If this throws, setup has already released whatever it acquired. The exception
            // reaches the catch blocks below with _runtimeScope still null.
            _runtimeScope = await SetupRuntimeAsync(
                runId, branchName, targetBranch, cancellationToken);

            // The description contains "Closes #iid", which GitLab treats as a closing reference,
            // so merging into the default branch closes the issue.
            NGitLab.Models.MergeRequest mergeRequest = await _gitService.EnsureMergeRequestAsync(
                _workItem.ProjectId,
                branchName,
                $"Issue #{_workItem.IssueIid}: {_workItem.Title}",
                $"Automated work for issue #{_workItem.IssueIid}.\n\nCloses #{_workItem.IssueIid}",
                targetBranch,
                cancellationToken);

            LogEnsuredMergeRequest(_workItem.Key, mergeRequest.WebUrl ?? "<no-url>", runId);

            // Uses PostSystemMessageAsync, which does not swallow errors. A failure to post here
            // therefore ends the job through the catch blocks below.
            await PostSystemMessageAsync(
                $"Helix job started. Run: {runId}. Branch: {branchName}. Merge request: {mergeRequest.WebUrl ?? "created"}.",
                cancellationToken);

            // Read after the start message is posted. That message belongs to the current user, so
            // it shows in the transcript but is never counted as unread.
            ReadCommentsResult readResult = await ReadIssueConversationAsync(cancellationToken);
            ReadReviewsResult reviewResult = await ReadMergeRequestReviewsAsync(
                mergeRequest,
                cancellationToken);
            // ExecuteAsync yields only Completed or FailedRetryable. Any other exception from it
            // propagates to the catch blocks here.
            JobWorkerResult result = await ExecuteAsync(
                readResult.Transcript,
                readResult.NewNoteIds,
                reviewResult.Threads,
                branchName,
                mergeRequest,
                cancellationToken);

            // Returns before MarkProcessedNotesAsync, so the same notes are still unread next
            // time. The working label is removed without restoring Interaction Required.
            if (result.State == JobWorkerTerminalState.FailedRetryable)
            {
                shouldHaveWorkingLabel = false;
                await TryAddCommentAsync(
                    $"Helix job encountered a retryable failure. Run: {runId}. Reason: {result.Message}",
                    cancellationToken);
                return result;
            }

            // Runs only after a completed run. Both markers jump to the highest unread note id,
            // including blank-body notes that were never listed to the agent as new.
            await MarkProcessedNotesAsync(readResult.PendingNoteId, reviewResult, cancellationToken);
            await PostSystemMessageAsync(
                $"Helix job completed. Run: {runId}. Merge request: {mergeRequest.WebUrl ?? "created"}.",
                cancellationToken);

            return new JobWorkerResult(JobWorkerTerminalState.Completed, null);
        }
        catch (OperationCanceledException)
        {
            shouldHaveWorkingLabel = false;
            // The job's token is already cancelled, so the notice is posted without it.
            await TryAddCommentAsync($"Helix job cancelled. Run: {runId}.", CancellationToken.None);
            return new JobWorkerResult(JobWorkerTerminalState.Cancelled, null);
        }
        catch (HttpRequestException ex)
        {
            // Any HttpRequestException escaping the steps above is treated as transient. It yields
            // a retryable result and leaves the read markers untouched.
            shouldHaveWorkingLabel = false;
            await TryAddCommentAsync(
                $"Helix job encountered a retryable failure. Run: {runId}. Reason: {ex.Message}",
                cancellationToken);
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, ex.Message);
        }
        catch (Exception ex)
        {
            // shouldHaveWorkingLabel is still true here, so the finally block re-adds Interaction
            // Required. TryAddCommentAsync swallows its own failure, so the original error message
            // is what gets returned.
            await TryAddCommentAsync(
                $"Helix job failed with a terminal error. Run: {runId}. Reason: {ex.Message}",
                cancellationToken);
            return new JobWorkerResult(JobWorkerTerminalState.FailedTerminal, ex.Message);
        }
        finally
        {
            // FinalizeLabelsAsync uses CancellationToken.None internally, so labels are reconciled
            // even when the job token has been cancelled.
            if (hasWorkingLabel)
            {
                await FinalizeLabelsAsync(shouldHaveWorkingLabel);
            }
        }
    }

    /// <summary>
    /// Accepts "opened" or "open" in any letter case. A null state or any other value counts as not
    /// open.
    /// </summary>
    private static bool IsIssueOpen(NGitLab.Models.Issue issue)
    {
        var state = issue.State;
        return string.Equals(state, "opened", StringComparison.OrdinalIgnoreCase)
               || string.Equals(state, "open", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Steps run in dependency order: the runtime first, then MCP generation (which needs the
    /// runtime handle and git context), then the agent session (which needs the MCP endpoint). On
    /// failure the completed steps are undone newest first and the exception is rethrown.
    /// </summary>
    private async Task<WorkerRuntimeScope> SetupRuntimeAsync(
        string runId,
        string branchName,
        string targetBranch,
        CancellationToken cancellationToken)
    {
        DockerRuntimeHandle? runtimeHandle = null;
        McpGenerationHandle? mcpHandle = null;
        AgentSessionHandle? agentSessionHandle = null;

        try
        {
            runtimeHandle = await _repoRuntimePool.AcquireAsync(
                _workItem, runId, branchName, cancellationToken);

            // The remote is fixed to "origin". Branch is the work branch and TargetBranch is the
            // default branch, and both are passed to MCP generation.
            var gitRemoteContext = new GitRemoteRunContext(
                Remote: "origin",
                Branch: branchName,
                TargetBranch: targetBranch);
            mcpHandle = await _mcpGenerationManager.GenerateAsync(
                _workItem, runId, runtimeHandle, gitRemoteContext, cancellationToken);

            agentSessionHandle = await _agentSessionManager.StartAsync(
                _workItem, runId, runtimeHandle, systemPrompt: null, mcpHandle.Endpoint,
                excludedBuiltInTools: null, cancellationToken);

            LogWorkerRuntimeSetupCompleted(_workItem.Key, runId);

            return new WorkerRuntimeScope(runtimeHandle, agentSessionHandle, mcpHandle, runId);
        }
        catch
        {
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
                // Release is keyed by the work item's project id, not by the handle.
                await TryReleaseRuntimeAsync();
            }

            throw;
        }
    }

    /// <summary>
    /// Clears the field before any await, so a second call finds it null and returns at once. Each
    /// Try helper logs and swallows its own failure, so one failed step never skips the later ones.
    /// The order here is MCP cleanup, agent stop, runtime release.
    /// </summary>
    private async Task TeardownRuntimeAsync()
    {
        var scope = _runtimeScope;
        _runtimeScope = null;

        if (scope is null)
        {
            return;
        }

        await TryCleanupMcpAsync(scope.McpHandle);
        await TryStopAgentSessionAsync(scope.AgentSessionHandle);
        await TryReleaseRuntimeAsync();

        LogWorkerRuntimeDisposed(_workItem.Key, scope.RunId);
    }

    /// <summary>
    /// The Try helpers pass CancellationToken.None so cleanup still runs after the job was
    /// cancelled. Any exception is logged as a warning and not rethrown.
    /// </summary>
    private async Task TryCleanupMcpAsync(McpGenerationHandle handle)
    {
        try
        {
            await _mcpGenerationManager.CleanupAsync(handle, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogFailedToCleanupMcpArtifacts(_workItem.Key, exception);
        }
    }

    private async Task TryStopAgentSessionAsync(AgentSessionHandle handle)
    {
        try
        {
            await _agentSessionManager.StopAsync(handle, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogFailedToStopAgentSession(_workItem.Key, exception);
        }
    }

    /// <summary>
    /// The pool is released per project id, matching the project-scoped runtime the job acquired.
    /// </summary>
    private async Task TryReleaseRuntimeAsync()
    {
        try
        {
            await _repoRuntimePool.ReleaseAsync(_workItem.ProjectId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            LogFailedToStopDockerRuntime(_workItem.Key, exception);
        }
    }

    private Task<ReadCommentsResult> ReadIssueConversationAsync(CancellationToken cancellationToken) =>
        ReadConversationAsync(_gitService, _readMessageStore, _workItem, cancellationToken);

    /// <summary>
    /// Reads the issue's conversation against the work item's read marker. The chat worker reads
    /// its issue the same way.
    /// </summary>
    internal static async Task<ReadCommentsResult> ReadConversationAsync(
        IGitService gitService,
        IReadMessageStore readMessageStore,
        WorkItem workItem,
        CancellationToken cancellationToken)
    {
        // The current user's id decides which notes are the agent's own. Those notes are labelled
        // differently and are never counted as unread.
        NGitLab.Models.Session currentUser = await gitService.GetCurrentUserAsync(cancellationToken);
        List<NGitLab.Models.ProjectIssueNote> notes = await gitService.GetIssueCommentsAsync(
            workItem.ProjectId,
            workItem.IssueIid,
            cancellationToken);

        long lastProcessedNoteId = await readMessageStore.GetLastProcessedNoteIdAsync(
            workItem.Key, cancellationToken);

        // System notes and notes without an author are dropped. Sorting by CreatedAt then NoteId
        // gives a stable order when two notes share a timestamp.
        List<NGitLab.Models.ProjectIssueNote> conversation = notes
            .Where(note => !note.System)
            .Where(note => note.Author is not null)
            .OrderBy(note => note.CreatedAt)
            .ThenBy(note => note.NoteId)
            .ToList();

        // The transcript keeps every remaining note, including the agent's own.
        // FormatTranscriptEntry decides per note whether to add the unread tag.
        List<ConversationMessage> transcript = conversation.Select(note => FormatTranscriptEntry(note, currentUser, lastProcessedNoteId))
            .ToList();

        // Unread means written by someone else and newer than the stored marker. For example, with
        // marker 120 and notes 118 (human), 121 (agent) and 125 (human), only 125 is unread.
        var unreadMessages = conversation
            .Where(note => note.Author.Id != currentUser.Id)
            .Where(note => note.NoteId > lastProcessedNoteId)
            .ToList();

        // Notes with blank bodies still count toward the marker but are not listed to the agent as
        // new messages.
        var newNoteIds = unreadMessages
            .Where(note => !string.IsNullOrWhiteSpace(note.Body))
            .Select(note => note.NoteId)
            .ToList();

        // Continuing the example, the pending id is 125. When nothing is unread it is null, and
        // MarkProcessedNotesAsync then leaves the issue marker unchanged.
        long? pendingNoteId = unreadMessages.Count > 0
            ? unreadMessages.Max(note => note.NoteId)
            : null;

        return new ReadCommentsResult(transcript, newNoteIds, pendingNoteId);
    }

    private static ConversationMessage FormatTranscriptEntry(NGitLab.Models.ProjectIssueNote note, NGitLab.Models.Session currentUser, long lastProcessedNoteId)
    {
        var isAgent = note.Author.Id == currentUser.Id;
        var authorLabel = isAgent ? "Helix (you)" : $"@{note.Author.Username} ({note.Author.Name})";
        string body = note.Body ?? string.Empty;
        if (isAgent)
        {
            // Agent comments embed a marker for their own bookkeeping; strip it from the prompt.
            body = body.Replace(HelixCommentMarkers.AgentAuthored, string.Empty, StringComparison.Ordinal).Trim();
        }
        // The tag uses the same test as the unread filter in ReadConversationAsync, so tagged
        // lines match the ids listed as new.
        var unreadMarker = !isAgent && note.NoteId > lastProcessedNoteId ? " [UNREAD]" : string.Empty;
        return new ConversationMessage(note.NoteId, $"[#{note.NoteId}] {authorLabel} at {note.CreatedAt:u}{unreadMarker}: {body}");
    }

    /// <summary>
    /// Builds one prompt line per thread that has a human note and at least one resolvable,
    /// unresolved note. The pending id is taken from every non-system, non-agent note in all
    /// threads, whether or not it is resolved. Agent notes are recognised by the body marker, not
    /// by author id.
    /// </summary>
    private async Task<ReadReviewsResult> ReadMergeRequestReviewsAsync(
        NGitLab.Models.MergeRequest mergeRequest,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<MergeRequestReviewThread> threads = await _gitService.GetMergeRequestReviewThreadsAsync(
            mergeRequest.ProjectId,
            mergeRequest.Iid,
            cancellationToken);

        // Review notes get their own marker per merge request, for example "mr:7:3", kept in the
        // same store as the issue's marker.
        string markerKey = $"mr:{mergeRequest.ProjectId}:{mergeRequest.Iid}";

        var unresolvedHumanNotes = threads
            .SelectMany(thread => thread.Notes)
            .Where(note => !note.System && !IsAgentAuthored(note))
            .ToList();

        var threadPrompts = new List<string>();
        foreach (MergeRequestReviewThread thread in threads)
        {
            var hasHumanNote = thread.Notes.Any(note => !note.System && !IsAgentAuthored(note));
            var hasUnresolvedNote = thread.Notes.Any(note => note.Resolvable && !note.Resolved);

            if (!hasHumanNote || !hasUnresolvedNote)
            {
                continue;
            }

            // Picks the human note with the highest NoteId. The location prefers NewLine and falls
            // back to OldLine, and the body is cut to 1000 characters.
            var rootNote = thread.Notes.Where(note => !note.System && !IsAgentAuthored(note)).OrderBy(note => note.NoteId).Last();
            var location = rootNote.FilePath is not null
                ? $"{rootNote.FilePath}:{rootNote.NewLine ?? rootNote.OldLine}"
                : "general discussion";
            threadPrompts.Add(
                $"thread {thread.DiscussionId} ({location}) by {rootNote.AuthorUsername}: {Truncate(rootNote.Body, 1000)}");
        }

        if (unresolvedHumanNotes.Count > 0)
        {
            var pendingNoteId = unresolvedHumanNotes.Max(note => note.NoteId);
            return new ReadReviewsResult(threadPrompts, markerKey, pendingNoteId);
        }

        return new ReadReviewsResult(threadPrompts, markerKey, null);
    }

    /// <summary>
    /// The two markers are independent, and a null id skips its marker. Only the issue marker
    /// update is logged.
    /// </summary>
    private async Task MarkProcessedNotesAsync(
        long? pendingCommentNoteId,
        ReadReviewsResult reviewResult,
        CancellationToken cancellationToken)
    {
        if (pendingCommentNoteId is long noteId)
        {
            await _readMessageStore.MarkProcessedAsync(
                _workItem.Key, noteId, cancellationToken);
            LogMarkedIssueCommentRead(noteId, _workItem.Key);
        }

        if (reviewResult.PendingNoteId is long reviewNoteId)
        {
            await _readMessageStore.MarkProcessedAsync(
                reviewResult.MarkerKey, reviewNoteId, cancellationToken);
        }
    }

    /// <summary>
    /// Internal because the static ReadConversationAsync returns it to other workers.
    /// </summary>
    internal sealed record ReadCommentsResult(
        IReadOnlyList<ConversationMessage> Transcript,
        IReadOnlyList<long> NewNoteIds,
        long? PendingNoteId);

    private sealed record ReadReviewsResult(
        IReadOnlyList<string> Threads,
        string MarkerKey,
        long? PendingNoteId);

    /// <summary>
    /// Builds one prompt and sends it once. A successful return from SendPromptAsync counts as
    /// Completed, whatever the agent did.
    /// </summary>
    private async Task<JobWorkerResult> ExecuteAsync(
        IReadOnlyList<ConversationMessage> transcript,
        IReadOnlyList<long> newNoteIds,
        IReadOnlyList<string> reviewThreads,
        string branchName,
        NGitLab.Models.MergeRequest mergeRequest,
        CancellationToken cancellationToken)
    {
        // Reached only if RunAsync's setup did not store a scope, and reported as retryable rather
        // than thrown.
        if (_runtimeScope is null)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, "Agent runtime not initialized.");
        }

        // The builder may drop older entries to fit the 100000 limit. HasOmissions and
        // OmittedCount then let the prompt say how many were left out and which tools can find
        // them.
        var context = ConversationContextBuilder.Build(transcript, 100000);
        var history = string.IsNullOrEmpty(context.History) ? "<none>" : context.History;
        var newMessages = newNoteIds.Count == 0 ? "<none>" : string.Join(", ", newNoteIds.Select(noteId => $"#{noteId}"));
        var reviews = reviewThreads.Count == 0 ? "<none>" : string.Join("\n---\n", reviewThreads);
        // The fixed text is followed by up to three optional warnings, taken from the runtime
        // handle: a sandbox build error, a submodule initialization error, and whether the
        // repository has submodules.
        var prompt =
            $"Work on issue {_workItem.Key}. " +
            $"Project ID: {_workItem.ProjectId}. " +
            $"Issue IID: {_workItem.IssueIid}. " +
            $"Title: {_workItem.Title}. " +
            $"Description: {(string.IsNullOrWhiteSpace(_workItem.Description) ? "<none>" : _workItem.Description)}. " +
            $"Full conversation on this issue (chronological, oldest first; each line is '[#noteId] author at time: body', where 'Helix (you)' marks your own messages and all other authors are collaborators; '[UNREAD]' marks messages posted since your last run): {history}. " +
            (context.HasOmissions
                ? $"NOTE: {context.OmittedCount} older message(s) were omitted because the conversation is large; only the most recent messages are shown above. Use gitlab_search_issue_comments (case-insensitive regex) to find older messages and gitlab_read_issue_comments to read any note and the messages around it in full. "
                : string.Empty) +
            "New messages you have not yet addressed, which are the most recent and authoritative input: " +
            newMessages + ". " +
            "Read the whole conversation in order to understand who said what and who is replying to whom, then act on the new messages. Reply to a specific message in its thread with gitlab_reply_to_comment using that message's note id. " +
            $"Always pass projectId={_workItem.ProjectId} and issueIid={_workItem.IssueIid} to every GitLab tool that requires them. " +
            $"Before acting, call gitlab_get_issue_context with projectId={_workItem.ProjectId} and issueIid={_workItem.IssueIid} to confirm the current issue state. " +
            "Branch: " + branchName + ". " +
            $"Merge request IID: {mergeRequest.Iid}. " +
            "Merge request: " + (mergeRequest.WebUrl ?? "created") + ". " +
            "Unresolved merge request review threads requesting changes (address each on the branch, then reply in-thread with gitlab_reply_to_mr_thread and resolve it with gitlab_resolve_mr_thread): " + reviews + ". " +
            $"Use gitlab_list_mr_review_threads with projectId={_workItem.ProjectId} and mergeRequestIid={mergeRequest.Iid} to re-read review threads when needed. " +
            "MCP loopback endpoint: " + _runtimeScope.McpHandle.Endpoint + ". " +
            "Helix MCP tools available over the loopback endpoint: " + string.Join(", ", AllowedMcpToolNames) + ". " +
            "Edit code with your built-in file tools (view, create, edit), which operate on the run's checked-out workspace, and research with the built-in web_fetch. Run every shell command through the sandboxed bash tool (with read_bash, write_bash, and stop_bash for long-running commands); never run host shell commands. To bring the branch up to date with the default branch, call git_remote_update_from_main: a clean merge is committed and pushed automatically, while conflicts are returned as a file list for you to resolve with the file tools before calling git_remote_complete_merge (or git_remote_abort_merge to back out). Use git_remote_target_diff to inspect what is incoming from the default branch. Manage git submodules only through the dedicated tools: git_submodule_add(url, path) adds a new submodule (afterwards commit .gitmodules and the submodule path with git_remote_commit), git_submodule_sync initializes, updates, and resets submodules to their recorded commits, discarding any accidental local changes, and git_submodule_update_remote bumps submodules to the latest commit on their tracked upstream branch (afterwards commit the changed submodule paths with git_remote_commit). Never edit files inside a submodule directory and never run git submodule commands through bash." +
            (_runtimeScope.DockerRuntimeHandle.SandboxBuildError is string sandboxError
                ? $" IMPORTANT: the project sandbox image (.helix/sandbox Dockerfile) failed to build, so the bash sandbox is currently running on a bare ubuntu:24.04 image without the project toolchain; build or test commands may fail for that reason. Fix the .helix/sandbox Dockerfile, then call docker_recreate to rebuild the sandbox; if the build still fails, docker_recreate returns the new build error and keeps the bare fallback so you can keep working. Sandbox build error: {sandboxError}"
                : string.Empty) +
            (_runtimeScope.DockerRuntimeHandle.SubmoduleError is string submoduleError
                ? $" IMPORTANT: one or more git submodules failed to initialize during clone, so their directories in the workspace are empty; builds or tests that depend on submodule contents may fail for that reason. Submodule error: {submoduleError}"
                : string.Empty) +
            (_runtimeScope.DockerRuntimeHandle.HasSubmodules
                ? " IMPORTANT: this repository already contains git submodules. Treat their contents as read-only external dependencies: never edit, create, delete, stage, or commit files inside a submodule directory, and never hand-edit a submodule's checked-out commit. You may read and build against submodule code. Any accidental change inside a submodule is discarded on commit; if a submodule ends up modified by mistake, call git_submodule_sync to restore it. If a code fix seems to require changing a submodule's own source, do not attempt it here; explain in an issue comment that it belongs in the submodule's own repository."
                : string.Empty);

        // Timeouts and InvalidOperationException become retryable results. Any other exception
        // propagates to RunAsync's catch blocks.
        try
        {
            await _agentSessionManager.SendPromptAsync(
                _runtimeScope.AgentSessionHandle, prompt, cancellationToken);
        }
        catch (TimeoutException ex)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, $"Agent prompt timed out: {ex.Message}");
        }
        catch (InvalidOperationException ex)
        {
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, $"Agent session unavailable: {ex.Message}");
        }

        return new JobWorkerResult(JobWorkerTerminalState.Completed, null);
    }

    /// <summary>
    /// Counts UTF-16 chars, so a 1500-char body keeps its first 1000. Shorter values are returned
    /// unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        return value[..maxLength];
    }

    /// <summary>
    /// Holds everything TeardownRuntimeAsync must release, plus the run id for its log line.
    /// ExecuteAsync also reads it for the MCP endpoint and sandbox status.
    /// </summary>
    private sealed record WorkerRuntimeScope(
        DockerRuntimeHandle DockerRuntimeHandle,
        AgentSessionHandle AgentSessionHandle,
        McpGenerationHandle McpHandle,
        string RunId);

    /// <summary>
    /// An ordinal substring test for the agent's embedded marker. This is the only way review notes
    /// are attributed to the agent here.
    /// </summary>
    private static bool IsAgentAuthored(MergeRequestReviewNote note)
    {
        return note.Body.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal);
    }

    /// <summary>
    /// Used on failure and cancellation paths, so a failed comment cannot replace the job's
    /// outcome. Errors are logged, and nothing is posted while SystemMessages is off.
    /// </summary>
    private async Task TryAddCommentAsync(string message, CancellationToken cancellationToken)
    {
        if (!_configService.Config.Orchestrator.SystemMessages)
        {
            return;
        }

        try
        {
            await _gitService.AddIssueCommentAsync(
                _workItem.ProjectId,
                _workItem.IssueIid,
                message,
                cancellationToken);
        }
        catch (Exception ex)
        {
            LogFailedToAddIssueComment(_workItem.Key, ex);
        }
    }

    /// <summary>
    /// Unlike TryAddCommentAsync, this lets GitLab errors propagate, so a failed start or
    /// completion message affects the result.
    /// </summary>
    private async Task PostSystemMessageAsync(string message, CancellationToken cancellationToken)
    {
        if (!_configService.Config.Orchestrator.SystemMessages)
        {
            return;
        }

        await _gitService.AddIssueCommentAsync(
            _workItem.ProjectId,
            _workItem.IssueIid,
            message,
            cancellationToken);
    }

    private const string WorkingLabel = "Helix::Working";
    private const string InteractionRequiredLabel = "Helix::Interaction Required";

    /// <summary>
    /// Always removes Working, and adds Interaction Required only when the flag is true. It uses
    /// CancellationToken.None and logs failures instead of throwing.
    /// </summary>
    private async Task FinalizeLabelsAsync(bool restoreInteractionLabel)
    {
        string[] addLabels = restoreInteractionLabel ? [InteractionRequiredLabel] : Array.Empty<string>();

        try
        {
            await _gitService.UpdateLabelsAsync(
                _workItem.ProjectId,
                _workItem.IssueIid,
                addLabels: addLabels,
                removeLabels: [WorkingLabel],
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            LogFailedToFinalizeLabels(_workItem.Key, ex);
        }
    }

    /// <summary>
    /// For title "Fix: Login  bug!" and IID 42, mapping gives "fix--login--bug-", collapsing gives
    /// "fix-login-bug-", trimming gives "fix-login-bug", and the result is "42-fix-login-bug".
    /// char.IsLetterOrDigit also keeps non-ASCII letters.
    /// </summary>
    private string BuildBranchName()
    {
        var slug = new string(_workItem.Title.Trim().ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());

        // A single Replace turns "---" into "--", so it repeats until no doubled hyphen is left.
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }

        slug = slug.Trim('-');

        // A title made only of punctuation or spaces becomes "work".
        if (string.IsNullOrWhiteSpace(slug))
        {
            slug = "work";
        }

        // Keep branch names safely within GitLab's 255-char limit.
        var iidPrefix = $"{_workItem.IssueIid}-";
        // For IID 42 the prefix "42-" is 3 chars, so the slug may keep 252 and the whole name
        // stays at or under 255. Math.Max keeps at least one char.
        var maxSlug = Math.Max(1, 255 - iidPrefix.Length);
        if (slug.Length > maxSlug)
        {
            slug = slug[..maxSlug];
        }

        return iidPrefix + slug;
    }

    /// <summary>
    /// Only teardown happens here. Because the field is cleared first, a second dispose does
    /// nothing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return new ValueTask(TeardownRuntimeAsync());
    }

    /// <summary>
    /// The LoggerMessage attribute lets the source generator implement these partial methods. Each
    /// placeholder binds to the parameter of the same name, and a trailing Exception parameter is
    /// attached to the log entry as its exception.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Starting work item {WorkItemKey} ({Title}) run={RunId}")]
    private partial void LogStartingWorkItem(
        string workItemKey,
        string title,
        string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Ensured merge request for {WorkItemKey}: {MergeRequestUrl} run={RunId}")]
    private partial void LogEnsuredMergeRequest(
        string workItemKey,
        string mergeRequestUrl,
        string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Skipping work item {WorkItemKey} because issue state is {State} run={RunId}")]
    private partial void LogSkippingWorkItem(
        string workItemKey,
        string state,
        string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Marked issue comment {NoteId} as read on {WorkItemKey}")]
    private partial void LogMarkedIssueCommentRead(long noteId, string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to add issue comment for {WorkItemKey}")]
    private partial void LogFailedToAddIssueComment(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to finalize labels for {WorkItemKey}")]
    private partial void LogFailedToFinalizeLabels(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Worker runtime setup completed for {WorkItemKey} run={RunId}")]
    private partial void LogWorkerRuntimeSetupCompleted(string workItemKey,
        string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Worker runtime disposed for {WorkItemKey} run={RunId}")]
    private partial void LogWorkerRuntimeDisposed(string workItemKey,
        string runId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to cleanup MCP artifacts for {WorkItemKey}")]
    private partial void LogFailedToCleanupMcpArtifacts(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to stop agent session for {WorkItemKey}")]
    private partial void LogFailedToStopAgentSession(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to stop Docker runtime for {WorkItemKey}")]
    private partial void LogFailedToStopDockerRuntime(string workItemKey, Exception exception);
}
