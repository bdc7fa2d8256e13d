using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NGitLab.Models;
using System.Text.RegularExpressions;

namespace Helix.Core.Services;

internal sealed partial class GitLabPollingWorker : BackgroundService
{
    /// <summary>
    /// An issue carrying this label is skipped until a newer note mentions the current user;
    /// HasLabel compares it case-insensitively.
    /// </summary>
    private const string InteractionRequiredLabel = "Helix::Interaction Required";

    private readonly ILogger<GitLabPollingWorker> _logger;
    private readonly IConfigService _configService;
    private readonly IGitService _gitService;
    private readonly IReadMessageStore _readMessageStore;
    private readonly IAutopilotService _autopilot;
    private readonly IReviewDiscoveryService _reviewDiscovery;
    private readonly IWorkSchedulerService _scheduler;
    private static readonly TimeSpan AutopilotInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Earliest time RunAutopilotAsync acts again; only the polling loop touches it, and that loop
    /// awaits one cycle before starting the next.
    /// </summary>
    private DateTimeOffset _nextAutopilotRun;

    public GitLabPollingWorker(
        ILogger<GitLabPollingWorker> logger,
        IConfigService configService,
        IGitService gitService,
        IReadMessageStore readMessageStore,
        IAutopilotService autopilot,
        IReviewDiscoveryService reviewDiscovery,
        IWorkSchedulerService scheduler)
    {
        _logger = logger;
        _configService = configService;
        _gitService = gitService;
        _readMessageStore = readMessageStore;
        _autopilot = autopilot;
        _reviewDiscovery = reviewDiscovery;
        _scheduler = scheduler;
        // MinValue makes the very first cycle run autopilot and review discovery at once.
        _nextAutopilotRun = DateTimeOffset.MinValue;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The exception filter lets errors raised after cancellation escape, so shutdown ends
            // the loop instead of being logged as a failed poll.
            try
            {
                await PollAsync(stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // A failed poll is logged and the next poll tries again after the interval.
                LogPollingCycleFailed(exception);
            }

            // The interval is reread from config on each pass, so a change applies to the next
            // wait; values below 1, such as 0, are raised to one second. Cancellation during the
            // wait throws and ends the service.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _configService.Config.Orchestrator.PollInterval)), stoppingToken);
        }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        // A failure here or in any step outside the per-item try blocks aborts the whole cycle,
        // which ExecuteAsync logs.
        Session currentUser = await _gitService.GetCurrentUserAsync(cancellationToken);
        await RunAutopilotAsync(currentUser, cancellationToken);
        List<Issue> assignedIssues = await _gitService.GetAssignedOpenIssuesAsync(currentUser.Id, cancellationToken);
        // Later lookups build keys as "{projectId}:{issueIid}", so they only find entries if
        // WorkItem.Key uses the same form.
        Dictionary<string, WorkItem> assignedItems = new(StringComparer.Ordinal);
        List<(Issue Issue, WorkItem WorkItem)> qualifiedIssues = [];

        foreach (Issue issue in assignedIssues)
        {
            // A null description is stored as an empty string, so the item always carries a
            // string.
            WorkItem workItem = new(issue.ProjectId, issue.Id, issue.IssueId, issue.Title, 0)
            {
                Description = issue.Description ?? string.Empty,
            };

            // The indexer overwrites a duplicate key instead of throwing, while qualifiedIssues
            // keeps every issue.
            assignedItems[workItem.Key] = workItem;
            qualifiedIssues.Add((issue, workItem));
        }

        // Runs before the issue loop, so a change-request item can be enqueued ahead of the plain
        // item for the same issue in this cycle.
        await DiscoverMergeRequestReviewsAsync(assignedItems, currentUser, cancellationToken);

        foreach ((Issue issue, WorkItem workItem) in qualifiedIssues)
        {
            try
            {
                // The && short-circuits, so issue comments are fetched only for labeled issues.
                if (HasLabel(issue, InteractionRequiredLabel) &&
                    !await HasUnreadMentionAsync(workItem, currentUser, cancellationToken))
                {
                    continue;
                }

                // Blocked issues are rechecked every cycle and enqueued once nothing blocks them.
                if (await _gitService.IsBlockedByOpenIssueAsync(workItem.ProjectId, workItem.IssueIid, cancellationToken))
                {
                    LogIssueBlockedSkipped(workItem.Key);
                    continue;
                }

                await _scheduler.EnqueueAsync(workItem, cancellationToken);
            }
            catch (Exception exception)
            {
                LogFailedToProcessPolledIssue(issue.ProjectId, issue.IssueId, exception);
            }
        }

        await DiscoverChatMentionsAsync(assignedItems, cancellationToken);

        // The counts show scheduler state after this cycle's enqueues.
        LogPollingCompleted(
            _scheduler.GetQueuedCount(),
            _scheduler.GetActiveWorkerCount());
    }

    private async Task RunAutopilotAsync(Session currentUser, CancellationToken cancellationToken)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now < _nextAutopilotRun)
        {
            return;
        }

        // The next run time is set before the calls, so even a failing cycle waits a full
        // interval. For example, a run at time t skips every poll before t + 60 s.
        _nextAutopilotRun = now + AutopilotInterval;
        try
        {
            int assigned = await _autopilot.AssignUnclaimedIssuesAsync(currentUser.Id, cancellationToken);
            if (assigned > 0)
            {
                LogAutopilotAssignedIssues(assigned);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so shutdown isn't logged as an autopilot failure.
            throw;
        }
        catch (Exception exception)
        {
            // Other errors are logged, and review discovery below still runs.
            LogAutopilotCycleFailed(exception);
        }

        try
        {
            IReadOnlyList<WorkItem> reviewItems = await _reviewDiscovery.DiscoverReviewableMergeRequestsAsync(
                currentUser.Id, cancellationToken);

            foreach (WorkItem reviewItem in reviewItems)
            {
                // If one enqueue throws, the remaining review items are skipped until the next
                // autopilot run.
                await _scheduler.EnqueueAsync(reviewItem, cancellationToken);
                LogReviewEnqueued(reviewItem.Key);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            LogReviewDiscoveryCycleFailed(exception);
        }
    }

    private async Task DiscoverMergeRequestReviewsAsync(
        IReadOnlyDictionary<string, WorkItem> assignedItems,
        Session currentUser,
        CancellationToken cancellationToken)
    {
        List<MergeRequest> mergeRequests = await _gitService.GetAssignedOpenMergeRequestsAsync(
            currentUser.Id, cancellationToken);

        foreach (MergeRequest mergeRequest in mergeRequests)
        {
            try
            {
                // Only merge requests whose branch names an issue present in assignedItems go
                // further; others are ignored.
                long? issueIid = ParseIssueIidFromBranch(mergeRequest.SourceBranch);
                if (issueIid is null)
                {
                    continue;
                }

                // For example, project 7 with branch "42-fix-login" gives key "7:42".
                string workItemKey = $"{mergeRequest.ProjectId}:{issueIid.Value}";
                if (!assignedItems.TryGetValue(workItemKey, out WorkItem? workItem))
                {
                    continue;
                }

                // A separate "mr:" consumer id keeps the read position for review notes apart from
                // the issue's own note position. This method only reads that position; it never
                // advances it.
                string consumerId = $"mr:{mergeRequest.ProjectId}:{mergeRequest.Iid}";
                long lastProcessedNoteId = await _readMessageStore.GetLastProcessedNoteIdAsync(
                    consumerId, cancellationToken);

                // A note counts as unread if it isn't a system note, lacks the agent marker, and
                // has an id above the stored position. This keeps the agent's own replies from
                // retriggering work.
                bool hasUnreadReview = (await _gitService.GetMergeRequestReviewThreadsAsync(
                    mergeRequest.ProjectId, mergeRequest.Iid, cancellationToken))
                    .SelectMany(thread => thread.Notes)
                    .Any(note => !note.System
                        && !IsAgentAuthored(note)
                        && note.NoteId > lastProcessedNoteId);

                if (!hasUnreadReview)
                {
                    continue;
                }

                // The with expression enqueues a copy flagged as a change request and leaves the
                // dictionary entry unchanged.
                await _scheduler.EnqueueAsync(workItem with { IsChangeRequest = true }, cancellationToken);
                LogMergeRequestReviewEnqueued(workItem.Key, mergeRequest.Iid);
            }
            catch (Exception exception)
            {
                LogFailedToProcessPolledMergeRequest(mergeRequest.ProjectId, mergeRequest.Iid, exception);
            }
        }
    }

    /// <summary>
    /// Extracts the issue IID from a Helix-created branch name (&lt;issueIid&gt;-&lt;slug&gt;).
    /// </summary>
    private static long? ParseIssueIidFromBranch(string sourceBranch)
    {
        if (string.IsNullOrWhiteSpace(sourceBranch))
        {
            return null;
        }

        // Only the text before the first hyphen is parsed. For example, "42-fix-login" and "42"
        // give 42, while "feature-x" and "-5-x" give null.
        int separatorIndex = sourceBranch.IndexOf('-');
        string prefix = separatorIndex >= 0 ? sourceBranch[..separatorIndex] : sourceBranch;
        return long.TryParse(prefix, out long issueIid) ? issueIid : null;
    }

    /// <summary>
    /// The marker is matched ordinally, so case matters, and it may appear anywhere in the body.
    /// </summary>
    private static bool IsAgentAuthored(MergeRequestReviewNote note) =>
        note.Body.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal);

    private async Task DiscoverChatMentionsAsync(
        IReadOnlyDictionary<string, WorkItem> assignedItems,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<GitLabTodo> mentions = await _gitService.GetPendingMentionTodosAsync(cancellationToken);
        foreach (GitLabTodo todo in mentions)
        {
            try
            {
                // Mentions on assigned issues are marked done without a chat item.
                if (assignedItems.ContainsKey($"{todo.ProjectId}:{todo.IssueIid}"))
                {
                    // Assigned issues surface the mention through the issue polling path instead.
                    await _gitService.MarkTodoDoneAsync(todo.Id, cancellationToken);
                    continue;
                }

                WorkItem chatItem = new(todo.ProjectId, todo.IssueIid, todo.IssueIid, todo.IssueTitle, 0)
                {
                    Kind = WorkItemKind.Chat,
                };

                await _scheduler.EnqueueAsync(chatItem, cancellationToken);
                await _gitService.MarkTodoDoneAsync(todo.Id, cancellationToken);
                LogChatMentionEnqueued(chatItem.Key);
            }
            catch (Exception exception)
            {
                LogFailedToProcessPolledIssue(todo.ProjectId, todo.IssueIid, exception);
            }
        }
    }

    /// <summary>
    /// A null Labels collection gives null from ?.Any, which the == true comparison turns into
    /// false.
    /// </summary>
    private static bool HasLabel(Issue issue, string label) =>
        issue.Labels?.Any(existing => string.Equals(existing, label, StringComparison.OrdinalIgnoreCase)) == true;

    private async Task<bool> HasUnreadMentionAsync(WorkItem item, Session currentUser, CancellationToken cancellationToken)
    {
        // Without a username no mention can match, so a labeled issue stays paused.
        if (string.IsNullOrWhiteSpace(currentUser.Username))
        {
            return false;
        }

        string mention = "@" + currentUser.Username;

        List<ProjectIssueNote> notes = await _gitService.GetIssueCommentsAsync(
            item.ProjectId, item.IssueIid, cancellationToken);

        long lastProcessedNoteId = await _readMessageStore.GetLastProcessedNoteIdAsync(
            item.Key, cancellationToken);
        // This is a case-insensitive match of the whole username, so "@bot" is not found inside
        // "@bot2" or "@bot.x". Notes authored by the bot itself and system notes never count.
        bool hasUnreadMention = notes.Any(note =>
            !note.System &&
            note.Author is not null &&
            note.Author.Id != currentUser.Id &&
            note.NoteId > lastProcessedNoteId &&
            note.Body is not null &&
            Regex.IsMatch(note.Body, Regex.Escape(mention) + @"(?![\w-]|\.\w)", RegexOptions.IgnoreCase));

        if (hasUnreadMention)
        {
            LogIssueResumedFromMention(item.Key);
        }

        return hasUnreadMention;
    }

    /// <summary>
    /// These partial methods are generated from the LoggerMessage attributes, which is why the
    /// class is declared partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Polling completed. queued={QueuedCount} active={ActiveCount}")]
    private partial void LogPollingCompleted(int queuedCount, int activeCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Polling cycle failed")]
    private partial void LogPollingCycleFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Autopilot assigned {Count} issue(s) to Helix this cycle")]
    private partial void LogAutopilotAssignedIssues(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Autopilot discovery cycle failed")]
    private partial void LogAutopilotCycleFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Review enqueued for {WorkItemKey}")]
    private partial void LogReviewEnqueued(string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Review discovery cycle failed")]
    private partial void LogReviewDiscoveryCycleFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Issue {WorkItemKey} resumed from interaction-required state via bot mention")]
    private partial void LogIssueResumedFromMention(string workItemKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Issue {WorkItemKey} skipped because it is blocked by an open issue")]
    private partial void LogIssueBlockedSkipped(string workItemKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Chat session enqueued for {WorkItemKey} from a mention")]
    private partial void LogChatMentionEnqueued(string workItemKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Merge request review enqueued for {WorkItemKey} from merge request !{MergeRequestIid}")]
    private partial void LogMergeRequestReviewEnqueued(string workItemKey, long mergeRequestIid);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed processing polled merge request {ProjectId}/!{MergeRequestIid}")]
    private partial void LogFailedToProcessPolledMergeRequest(long projectId, long mergeRequestIid, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed processing polled issue {ProjectId}/{IssueIid}")]
    private partial void LogFailedToProcessPolledIssue(long projectId, long issueIid, Exception exception);
}
