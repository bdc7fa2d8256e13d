/*
 * Runs one chat turn for a work item. It checks that the issue is still open, makes sure the
 * project has a definition issue, and reads the conversation. It then generates a chat MCP server,
 * starts an agent session in an empty scratch folder and sends one prompt. The pending note is
 * marked processed only after the prompt returns. Failures map to retryable, terminal or cancelled
 * results. The finally block always deletes the scratch folder, and it cleans up the server and
 * stops the session when they were created, so a run leaks neither.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;

/// <summary>
/// Answers a mention of Helix on an issue that is not assigned to it. The run gets the chat MCP
/// server (planning, issue, repository and wiki tools, no sandbox) and an agent session with the
/// chat system prompt. It makes no branch, merge request or commit.
/// </summary>
internal sealed partial class ChatJobWorker(
    WorkItem workItem,
    ILogger<ChatJobWorker> logger,
    IGitService gitService,
    IReadMessageStore readMessageStore,
    IAgentSessionManager agentSessionManager,
    IMcpGenerationManager mcpGenerationManager) : IJobWorker
{
    private const string DefinitionLabel = "definition";

    public async Task<JobWorkerResult> RunAsync(CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits with no hyphens; the same id tags the MCP server, the
        // session and the log line.
        var runId = Guid.NewGuid().ToString("N");
        LogStartingChat(workItem.Key, runId);
        McpGenerationHandle? mcpHandle = null;
        AgentSessionHandle? sessionHandle = null;
        // Chat has no container and no clone; the session's built-in file tools are scoped to an
        // empty folder of its own, removed with the run.
        var scratch = Directory.CreateTempSubdirectory("helix-chat-");
        try
        {
            var issue = await gitService.GetIssueAsync(workItem.ProjectId, workItem.IssueIid, cancellationToken);
            // A closed issue ends the run as Cancelled, not as a failure, so it is not retried.
            if (!string.Equals(issue.State, "opened", StringComparison.OrdinalIgnoreCase))
            {
                return new JobWorkerResult(JobWorkerTerminalState.Cancelled, $"Issue not open: {issue.State}.");
            }

            await EnsureDefinitionIssueAsync(cancellationToken);
            // The conversation is read after the labelling step, so a definition label added here
            // is already on the issue when the agent sees it.
            var conversation = await IssueJobWorker.ReadConversationAsync(gitService, readMessageStore, workItem, cancellationToken);

            mcpHandle = await mcpGenerationManager.GenerateChatAsync(workItem, runId, cancellationToken);
            // The runtime handle names no container and points the workspace at the scratch
            // folder, so the session's file tools see only that empty directory.
            sessionHandle = await agentSessionManager.StartAsync(
                workItem,
                runId,
                new DockerRuntimeHandle(RuntimeId: string.Empty, RunId: runId, HostWorkspacePath: scratch.FullName),
                systemPrompt: HelixAgentInstructions.ChatSystemPrompt,
                mcpEndpoint: mcpHandle.Endpoint,
                excludedBuiltInTools: null,
                cancellationToken);

            // These two catches cover only SendPromptAsync; an InvalidOperationException from
            // StartAsync reaches the general catch and ends the run as FailedTerminal.
            try
            {
                await agentSessionManager.SendPromptAsync(sessionHandle, BuildPrompt(issue, conversation), cancellationToken);
            }
            catch (TimeoutException ex)
            {
                // Returning here skips MarkProcessedAsync, so the pending note stays unread and
                // the retry answers it again.
                return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, $"Agent prompt timed out: {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, $"Agent session unavailable: {ex.Message}");
            }

            // Marked only after the prompt succeeded; any earlier return or exception leaves the
            // note to be picked up on the next run.
            if (conversation.PendingNoteId is long noteId)
            {
                await readMessageStore.MarkProcessedAsync(workItem.Key, noteId, cancellationToken);
            }

            return new JobWorkerResult(JobWorkerTerminalState.Completed, null);
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler, so a cancelled run reports Cancelled rather than
            // FailedTerminal.
            return new JobWorkerResult(JobWorkerTerminalState.Cancelled, null);
        }
        catch (HttpRequestException ex)
        {
            // Network failures from the GitLab calls are treated as transient and retried.
            return new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, ex.Message);
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged here; the other outcomes are left to the caller
            // to report.
            LogChatFailed(workItem.Key, ex);
            return new JobWorkerResult(JobWorkerTerminalState.FailedTerminal, ex.Message);
        }
        finally
        {
            // Every handle from any Generate method must reach CleanupAsync, and the session is
            // stopped whatever happened; CancellationToken.None lets both run after a cancellation.
            if (mcpHandle is not null)
            {
                // TryAsync keeps a failing cleanup from skipping the session stop or replacing the
                // result already chosen.
                await TryAsync(() => mcpGenerationManager.CleanupAsync(mcpHandle, CancellationToken.None));
            }

            if (sessionHandle is not null)
            {
                await TryAsync(() => agentSessionManager.StopAsync(sessionHandle, CancellationToken.None));
            }

            scratch.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Gives the project's first issue the definition label when no issue carries it yet, as the
    /// chat system prompt tells the agent the orchestrator does.
    /// </summary>
    private async Task EnsureDefinitionIssueAsync(CancellationToken cancellationToken)
    {
        var issues = await gitService.GetIssuesAsync(workItem.ProjectId, cancellationToken);
        // An issue whose Labels is null counts as unlabelled. An empty project has nothing to
        // label.
        if (issues.Count == 0 || issues.Any(issue => issue.Labels?.Any(label =>
                string.Equals(label, DefinitionLabel, StringComparison.OrdinalIgnoreCase)) == true))
        {
            return;
        }

        // The lowest IssueId is taken as the first issue; the null-forgiving operator holds
        // because Count is above zero.
        var first = issues.MinBy(issue => issue.IssueId)!;
        await gitService.AddLabelAsync(workItem.ProjectId, first.IssueId, DefinitionLabel, cancellationToken);
        LogDefinitionLabelled(workItem.ProjectId, first.IssueId);
    }

    private string BuildPrompt(NGitLab.Models.Issue issue, IssueJobWorker.ReadCommentsResult conversation)
    {
        // At most 100000 characters of history go into the prompt; older notes are dropped first
        // and reported as omitted.
        var context = ConversationContextBuilder.Build(conversation.Transcript, 100000);
        var history = string.IsNullOrEmpty(context.History) ? "<none>" : context.History;
        // For example, new note ids 12 and 15 give "#12, #15".
        var newMessages = conversation.NewNoteIds.Count == 0 ? "<none>" : string.Join(", ", conversation.NewNoteIds.Select(noteId => $"#{noteId}"));
        return
            $"You were mentioned on issue {workItem.ProjectId}:{workItem.IssueIid}. " +
            $"Project ID: {workItem.ProjectId}. " +
            $"Issue IID: {workItem.IssueIid}. " +
            $"Title: {issue.Title}. " +
            $"Description: {(string.IsNullOrWhiteSpace(issue.Description) ? "<none>" : issue.Description)}. " +
            $"Full conversation on this issue (chronological, oldest first; each line is '[#noteId] author at time: body', where 'Helix (you)' marks your own messages; '[UNREAD]' marks messages posted since your last turn): {history}. " +
            (context.HasOmissions
                ? $"NOTE: {context.OmittedCount} older message(s) were omitted because the conversation is large; use gitlab_search_issue_comments and gitlab_read_issue_comments to read them. "
                : string.Empty) +
            $"New messages you have not yet addressed: {newMessages}. " +
            $"Always pass projectId={workItem.ProjectId} and issueIid={workItem.IssueIid} to every GitLab tool that requires them.";
    }

    /// <summary>
    /// Runs one cleanup step and logs any exception instead of rethrowing it, so later steps still
    /// run.
    /// </summary>
    private async Task TryAsync(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            LogChatCleanupFailed(workItem.Key, ex);
        }
    }

    /// <summary>
    /// Nothing is held past RunAsync, whose finally block already frees the server, the session and
    /// the folder.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    [LoggerMessage(Level = LogLevel.Information, Message = "Starting chat {WorkItemKey} run={RunId}")]
    private partial void LogStartingChat(string workItemKey, string runId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Labelled issue {ProjectId}#{IssueIid} as the project's definition issue")]
    private partial void LogDefinitionLabelled(long projectId, long issueIid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chat {WorkItemKey} failed")]
    private partial void LogChatFailed(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chat cleanup step failed for {WorkItemKey}")]
    private partial void LogChatCleanupFailed(string workItemKey, Exception exception);
}
