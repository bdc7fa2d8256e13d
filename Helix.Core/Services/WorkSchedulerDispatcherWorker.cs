/*
 * A hosted loop takes work items from the scheduler and starts each run without awaiting it, so
 * dispatch goes straight back to dequeuing. The outcome of a run decides what follows: retryable
 * results and thrown exceptions raise a per-key attempt count and may start a delayed re-enqueue
 * with exponential backoff; exhausted retries post an issue notice and label; terminal failures
 * and exhaustion mark the issue's latest note processed; and completed issues try to enqueue a
 * follow-up review. Run and retry tasks sit in an in-flight map until they finish, so StopAsync
 * can wait for them after the loop stops.
 */
using Helix.Core.Contracts.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NGitLab.Models;
using System.Collections.Concurrent;
using System.Linq;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed partial class WorkSchedulerDispatcherWorker : BackgroundService
{
    private readonly ILogger<WorkSchedulerDispatcherWorker> logger;
    private readonly WorkSchedulerService scheduler;
    private readonly IJobWorkerFactory workerFactory;
    private readonly IGitService gitService;
    private readonly IReviewDiscoveryService reviewDiscovery;
    private readonly IReadMessageStore readMessageStore;
    /// <summary>
    /// Added to the issue once its retries are exhausted.
    /// </summary>
    private const string InteractionRequiredLabel = "Helix::Interaction Required";
    private readonly int _maxRetryAttempts;
    private readonly int _baseRetryDelaySeconds;
    /// <summary>
    /// Attempt count per work item key. It is shared by retryable results and thrown exceptions,
    /// and removed on any other outcome or on exhaustion.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _retryAttempts;
    /// <summary>
    /// Tasks still running, each under a fresh Guid; each entry removes itself when its task ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _inflight;

    public WorkSchedulerDispatcherWorker(
        ILogger<WorkSchedulerDispatcherWorker> logger,
        WorkSchedulerService scheduler,
        IJobWorkerFactory workerFactory,
        IGitService gitService,
        IReviewDiscoveryService reviewDiscovery,
        IReadMessageStore readMessageStore,
        IConfigService configService)
    {
        this.logger = logger;
        this.scheduler = scheduler;
        this.workerFactory = workerFactory;
        this.gitService = gitService;
        this.reviewDiscovery = reviewDiscovery;
        this.readMessageStore = readMessageStore;
        // Clamped at zero. With zero, the first failure gives attempt 1 > 0, so it is already
        // exhausted and never retried.
        this._maxRetryAttempts = Math.Max(0, configService.Config.Orchestrator.MaxRetryAttempts);
        // At least one second, so the backoff in ScheduleRetryAsync is never zero.
        this._baseRetryDelaySeconds = Math.Max(1, configService.Config.Orchestrator.RetryBaseDelay);
        this._retryAttempts = new ConcurrentDictionary<string, int>();
        this._inflight = new ConcurrentDictionary<Guid, Task>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var workItem = await scheduler.DequeueAsync(stoppingToken);
            // The run is tracked rather than awaited, so several items can run at once.
            TrackInflight(RunWorkItemAsync(workItem, stoppingToken));
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels stoppingToken and waits for the dequeue loop to end before
        // in-flight work is awaited.
        await base.StopAsync(cancellationToken);

        try
        {
            // Values is a snapshot, so a retry tracked after this point is not awaited.
            // Cancellation from runs that saw the stopping token is expected and ignored.
            await Task.WhenAll(_inflight.Values);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            this.LogInflightDrainFailed(exception);
        }
    }

    private void TrackInflight(Task task)
    {
        var id = Guid.NewGuid();
        _inflight[id] = task;
        // The entry is added before the continuation is attached, so the removal always finds it
        // even if the task has already finished.
        _ = task.ContinueWith(_ => _inflight.TryRemove(id, out _), TaskScheduler.Default);
    }

    private async Task RunWorkItemAsync(WorkItem workItem, CancellationToken stoppingToken)
    {
        var shouldRetry = false;
        var retryAttempt = 0;
        var retryReason = string.Empty;
        try
        {
            // A blocked issue returns without counting an attempt or scheduling a retry; the
            // finally block still frees its slot.
            if (workItem.Kind == WorkItemKind.Issue &&
                await gitService.IsBlockedByOpenIssueAsync(
                    workItem.ProjectId,
                    workItem.IssueIid,
                    stoppingToken))
            {
                this.LogWorkItemBlockedDeferred(workItem.Key);
                return;
            }

            // The worker is disposed when the try block exits, before the finally block runs.
            await using var worker = await workerFactory.CreateAsync(workItem, stoppingToken);
            var result = await worker.RunAsync(stoppingToken);
            this.LogWorkItemFinished(workItem.Key, result.State);
            if (result.State == JobWorkerTerminalState.FailedRetryable)
            {
                // With a maximum of 3, attempts 1 to 3 retry and the fourth is exhausted.
                retryAttempt = _retryAttempts.AddOrUpdate(workItem.Key, 1, (_, current) => current + 1);
                shouldRetry = retryAttempt <= _maxRetryAttempts;
                // A blank worker message falls back to a fixed reason, so the notices never show
                // an empty reason.
                retryReason = string.IsNullOrWhiteSpace(result.Message) ? "retryable worker result" : result.Message;
                if (!shouldRetry)
                {
                    _retryAttempts.TryRemove(workItem.Key, out _);
                    await this.NotifyRetryExhaustedAsync(workItem, retryReason, stoppingToken);
                }
            }
            else if (result.State == JobWorkerTerminalState.FailedTerminal)
            {
                // A terminal failure resets the count and posts nothing to the issue; it only
                // marks notes and logs.
                _retryAttempts.TryRemove(workItem.Key, out _);
                await this.MarkOutstandingNotesProcessedAsync(workItem, stoppingToken);
                this.LogWorkItemFailedTerminal(workItem.Key, result.Message ?? string.Empty);
            }
            else
            {
                // Any other state resets the count, but only a completed issue looks for a
                // follow-up review.
                _retryAttempts.TryRemove(workItem.Key, out _);
                if (result.State == JobWorkerTerminalState.Completed &&
                    workItem.Kind == WorkItemKind.Issue)
                {
                    await this.TryEnqueueFollowUpReviewAsync(workItem, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts no attempt and schedules no retry, whatever token raised it.
            this.LogWorkItemCancelled(workItem.Key);
        }
        catch (Exception exception)
        {
            this.LogWorkItemFailed(workItem.Key, exception);
            // Uses the same counter as retryable results, so exceptions and retryable results draw
            // on one budget.
            retryAttempt = _retryAttempts.AddOrUpdate(workItem.Key, 1, (_, current) => current + 1);
            shouldRetry = retryAttempt <= _maxRetryAttempts;
            retryReason = exception.Message;
            if (!shouldRetry)
            {
                _retryAttempts.TryRemove(workItem.Key, out _);
                await this.NotifyRetryExhaustedAsync(workItem, retryReason, stoppingToken);
            }
        }
        finally
        {
            // The slot is freed first, and the retry then waits outside it, so a backoff does not
            // hold a slot.
            scheduler.ReleaseWorkerSlot(workItem);
            if (shouldRetry)
            {
                TrackInflight(ScheduleRetryAsync(workItem, retryAttempt, retryReason, stoppingToken));
            }
        }
    }

    private async Task ScheduleRetryAsync(
        WorkItem workItem,
        int retryAttempt,
        string retryReason,
        CancellationToken cancellationToken)
    {
        try
        {
            // The delay doubles per attempt: with a base of 5 seconds, attempt 1 waits 5s, attempt
            // 2 waits 10s and attempt 3 waits 20s.
            var retryDelay = TimeSpan.FromSeconds(_baseRetryDelaySeconds * Math.Pow(2, retryAttempt - 1d));
            try
            {
                // The notice goes out before the wait, so the issue shows the retry while it is
                // pending.
                await this.NotifyRetryScheduledAsync(workItem, retryAttempt, retryDelay, retryReason, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A notice that cannot be posted does not drop the retry.
                this.LogRetryNoticeFailed(workItem.Key, exception);
            }

            // Cancellation here or in the enqueue drops the retry and leaves the attempt count as
            // it is.
            await Task.Delay(retryDelay, cancellationToken);
            // A refused enqueue is only logged as queued=false and is not tried again.
            var accepted = await scheduler.EnqueueAsync(workItem, cancellationToken);
            this.LogRetryScheduled(workItem.Key, retryAttempt, accepted);
        }
        catch (OperationCanceledException)
        {
            this.LogRetrySchedulingCancelled(workItem.Key);
        }
    }

    private async Task NotifyRetryScheduledAsync(
        WorkItem workItem,
        int retryAttempt,
        TimeSpan retryDelay,
        string retryReason,
        CancellationToken cancellationToken)
    {
        // Reviews have no issue to comment on, so they get no retry notice.
        if (workItem.Kind == WorkItemKind.Review)
        {
            return;
        }

        // For example, "Attempt 2/3. Backoff: 10s." The delay is rounded to whole seconds.
        var message = $"Helix retry scheduled. Attempt {retryAttempt}/{_maxRetryAttempts}. " +
                      $"Backoff: {retryDelay.TotalSeconds:0}s. Reason: {retryReason}.";
        await gitService.AddIssueCommentAsync(
            workItem.ProjectId,
            workItem.IssueIid,
            message,
            cancellationToken);
        this.LogRetryNoticePosted(workItem.Key, retryAttempt);
    }

    private async Task NotifyRetryExhaustedAsync(
        WorkItem workItem,
        string retryReason,
        CancellationToken cancellationToken)
    {
        // A review is only logged: it gets no comment, no label and no note marking.
        if (workItem.Kind == WorkItemKind.Review)
        {
            this.LogRetryExhausted(workItem.Key);
            return;
        }

        var message = $"Helix retries exhausted after {_maxRetryAttempts} attempts. " +
                      $"Reason: {retryReason}.";
        // A failure here is only logged: thrown, it would count as a new failure and start the
        // retries of the exhausted item again.
        try
        {
            await gitService.AddIssueCommentAsync(
                workItem.ProjectId,
                workItem.IssueIid,
                message,
                cancellationToken);

            // Runs only if the comment was posted; a comment failure skips the label as well.
            await gitService.AddLabelAsync(
                workItem.ProjectId,
                workItem.IssueIid,
                InteractionRequiredLabel,
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.LogRetryNoticeFailed(workItem.Key, exception);
        }

        // Runs even when the comment or label failed, since that failure was caught above.
        await this.MarkOutstandingNotesProcessedAsync(workItem, cancellationToken);
        this.LogRetryExhausted(workItem.Key);
    }

    private async Task MarkOutstandingNotesProcessedAsync(WorkItem workItem, CancellationToken cancellationToken)
    {
        // Reviews have no issue notes to mark.
        if (workItem.Kind == WorkItemKind.Review)
        {
            return;
        }

        try
        {
            var notes = await gitService.GetIssueCommentsAsync(
                workItem.ProjectId,
                workItem.IssueIid,
                cancellationToken);
            // With no notes, nothing is stored for the key.
            if (notes.Count == 0)
            {
                return;
            }

            // Only the highest NoteId is stored, as the processed marker for the work item key.
            var latestNoteId = notes.Max(note => note.NoteId);
            await readMessageStore.MarkProcessedAsync(workItem.Key, latestNoteId, cancellationToken);
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, is only logged here, so callers go on with
            // their own handling.
            this.LogFailedToMarkOutstandingNotes(workItem.Key, exception);
        }
    }

    private async Task TryEnqueueFollowUpReviewAsync(WorkItem workItem, CancellationToken cancellationToken)
    {
        try
        {
            // The current user's id is passed to discovery to look up this issue's review.
            var currentUser = await gitService.GetCurrentUserAsync(cancellationToken);
            var reviewItem = await reviewDiscovery.DiscoverReviewForIssueAsync(
                workItem.ProjectId,
                workItem.IssueIid,
                currentUser.Id,
                cancellationToken);
            // No review was found, so nothing is enqueued.
            if (reviewItem is null)
            {
                return;
            }

            await scheduler.EnqueueAsync(reviewItem, cancellationToken);
            this.LogFollowUpReviewEnqueued(workItem.Key, reviewItem.Key);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to RunWorkItemAsync, where it is logged as a cancelled
            // item; the attempt count was already removed before this call.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is only logged, so the completed issue is not counted as failed.
            this.LogFollowUpReviewFailed(workItem.Key, exception);
        }
    }

    /// <summary>
    /// These logging methods are generated from the LoggerMessage attributes; each placeholder
    /// binds to the parameter of the same name.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Work item {WorkItemKey} finished with state {State}")]
    private partial void LogWorkItemFinished(
        string workItemKey,
        JobWorkerTerminalState state);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Work item {WorkItemKey} is blocked by an open issue; deferring start until the blocker closes")]
    private partial void LogWorkItemBlockedDeferred(string workItemKey);

    [LoggerMessage(Level = LogLevel.Information, Message = "Work item {WorkItemKey} cancelled")]
    private partial void LogWorkItemCancelled(string workItemKey);

    [LoggerMessage(Level = LogLevel.Error, Message = "Work item {WorkItemKey} failed")]
    private partial void LogWorkItemFailed(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Work item {WorkItemKey} failed with terminal state: {Reason}")]
    private partial void LogWorkItemFailedTerminal(string workItemKey, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to mark outstanding notes processed for {WorkItemKey}")]
    private partial void LogFailedToMarkOutstandingNotes(string workItemKey, Exception exception);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Enqueued follow-up review {ReviewKey} after completing {WorkItemKey}")]
    private partial void LogFollowUpReviewEnqueued(string workItemKey, string reviewKey);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Failed to enqueue follow-up review after completing {WorkItemKey}")]
    private partial void LogFollowUpReviewFailed(string workItemKey, Exception exception);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Retry notice posted for {WorkItemKey} attempt {Attempt}")]
    private partial void LogRetryNoticePosted(string workItemKey, int attempt);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Retry scheduling for {WorkItemKey} attempt {Attempt} queued={Queued}")]
    private partial void LogRetryScheduled(string workItemKey, int attempt, bool queued);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to post the retry notice for {WorkItemKey}")]
    private partial void LogRetryNoticeFailed(string workItemKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Retry scheduling cancelled for {WorkItemKey}")]
    private partial void LogRetrySchedulingCancelled(string workItemKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Retry attempts exhausted for {WorkItemKey}")]
    private partial void LogRetryExhausted(string workItemKey);

    /// <summary>
    /// Logged only for a non-cancellation exception from the in-flight tasks awaited in StopAsync.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Failed to drain in-flight work items during shutdown")]
    private partial void LogInflightDrainFailed(Exception exception);
}
