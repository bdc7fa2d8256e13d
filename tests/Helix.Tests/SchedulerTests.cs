/*
 * Tests for the work scheduler's admission rules, for the order in which the repository runtime
 * pool removes and starts runtimes, and for trimming a conversation to a size budget. Each
 * scheduler test builds its own host from a TestHost config and resolves the scheduler from that
 * host. The pool test uses RecordingSandbox as both its workspace provider and its runtime
 * manager, and holds clone removal back with a gate so that the order of events can be checked.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Services;
using Helix.Core.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Helix.Tests;

public class SchedulerTests
{
    /// <summary>
    /// Passes iid in both the second and third constructor positions and sets Kind through an
    /// initializer; the record is later copied with "with" to change only EnqueuedAtUtc.
    /// </summary>
    private static WorkItem Issue(long iid, int priority = 0, WorkItemKind kind = WorkItemKind.Issue, long project = 1) =>
        new(project, iid, iid, "issue " + iid, priority) { Kind = kind };

    /// <summary>
    /// Builds a new host on each call, so each test gets its scheduler from its own container.
    /// </summary>
    private static WorkSchedulerService Scheduler(TestHost testHost) =>
        testHost.Build().Services.GetRequiredService<WorkSchedulerService>();

    [Fact]
    public async Task A_key_queued_or_running_is_refused_until_released()
    {
        using var testHost = new TestHost();
        var scheduler = Scheduler(testHost);

        Assert.True(await scheduler.EnqueueAsync(Issue(1)));
        // A second copy of the same queued issue is refused, but a Chat item with the same iid is
        // accepted, so the refusal depends on the kind as well as the iid.
        Assert.False(await scheduler.EnqueueAsync(Issue(1)));
        Assert.True(await scheduler.EnqueueAsync(Issue(1, kind: WorkItemKind.Chat)));

        WorkItem running = await scheduler.DequeueAsync(CancellationToken.None);
        // Dequeuing does not release the key: the item still counts as running until
        // ReleaseWorkerSlot is called for it.
        Assert.False(await scheduler.EnqueueAsync(Issue(1)));

        scheduler.ReleaseWorkerSlot(running);
        Assert.True(await scheduler.EnqueueAsync(Issue(1)));
    }

    [Fact]
    public async Task Max_jobs_holds_back_a_dequeue_until_a_slot_is_released()
    {
        using var testHost = new TestHost(maxJobs: 1);
        var scheduler = Scheduler(testHost);
        await scheduler.EnqueueAsync(Issue(1));
        await scheduler.EnqueueAsync(Issue(2));

        WorkItem first = await scheduler.DequeueAsync(CancellationToken.None);
        // With maxJobs 1 this dequeue must wait. The 200 ms delay gives it time to complete
        // wrongly before the assertion checks that it is still pending.
        Task<WorkItem> second = scheduler.DequeueAsync(CancellationToken.None);
        await Task.Delay(200);
        Assert.False(second.IsCompleted);
        Assert.Equal(1, scheduler.GetActiveWorkerCount());

        scheduler.ReleaseWorkerSlot(first);
        // WaitAsync limits the wait to 5 seconds, so a dequeue that is never released fails the
        // test and does not hang it.
        Assert.Equal(2, (await second.WaitAsync(TimeSpan.FromSeconds(5))).IssueIid);
    }

    [Fact]
    public async Task A_running_issue_holds_back_its_projects_next_issue_or_review_but_not_others()
    {
        using var testHost = new TestHost(maxJobs: 4);
        var scheduler = Scheduler(testHost);
        await scheduler.EnqueueAsync(Issue(1));
        // Items 1, 2 and 4 are in project 1 and item 3 is in project 2. All have priority 0, and
        // maxJobs 4 leaves enough slots, so only the project rule can hold an item back.
        await scheduler.EnqueueAsync(Issue(2, kind: WorkItemKind.Review));
        await scheduler.EnqueueAsync(Issue(3, project: 2));
        await scheduler.EnqueueAsync(Issue(4, kind: WorkItemKind.Chat));

        WorkItem running = await scheduler.DequeueAsync(CancellationToken.None);
        WorkItem otherProject = await scheduler.DequeueAsync(CancellationToken.None);
        WorkItem chat = await scheduler.DequeueAsync(CancellationToken.None);
        // The review of project 1 is the only item left. It waits behind running issue 1, although
        // a slot is free.
        Task<WorkItem> held = scheduler.DequeueAsync(CancellationToken.None);
        Assert.Equal([1L, 3L, 4L], [running.IssueIid, otherProject.IssueIid, chat.IssueIid]);

        // Freeing the Chat item's slot is not enough, which shows that the hold comes from the
        // running issue and not from the job limit.
        scheduler.ReleaseWorkerSlot(chat);
        await Task.Delay(200);
        Assert.False(held.IsCompleted);

        scheduler.ReleaseWorkerSlot(running);
        Assert.Equal(WorkItemKind.Review, (await held.WaitAsync(TimeSpan.FromSeconds(5))).Kind);
    }

    [Fact]
    public async Task Higher_priority_leaves_first_then_the_oldest()
    {
        // maxJobs 3 lets all three dequeues finish at once, and each item is in a different
        // project, so only priority and age decide the order.
        using var testHost = new TestHost(maxJobs: 3);
        var scheduler = Scheduler(testHost);
        await scheduler.EnqueueAsync(Issue(1) with { EnqueuedAtUtc = DateTimeOffset.UtcNow.AddSeconds(-5) });
        await scheduler.EnqueueAsync(Issue(2, priority: 5, project: 2));
        await scheduler.EnqueueAsync(Issue(3, project: 3) with { EnqueuedAtUtc = DateTimeOffset.UtcNow.AddSeconds(-9) });

        long[] order =
        [
            (await scheduler.DequeueAsync(CancellationToken.None)).IssueIid,
            (await scheduler.DequeueAsync(CancellationToken.None)).IssueIid,
            (await scheduler.DequeueAsync(CancellationToken.None)).IssueIid,
        ];

        // Issue 2 has priority 5 and leaves first. Issues 3 and 1 both have priority 0, so age
        // decides: issue 3 was enqueued 9 seconds ago and issue 1 only 5 seconds ago.
        Assert.Equal([2L, 3L, 1L], order);
    }

    [Fact]
    public async Task A_project_acquired_while_its_runtime_is_evicted_starts_after_the_clone_is_removed()
    {
        using var testHost = new TestHost(maxJobs: 1, extraOrchestrator: "max_cloned_repositories = 1");
        var sandbox = new RecordingSandbox();
        // The host is built only to read the config with max_cloned_repositories = 1. The sandbox
        // is passed twice because it implements both interfaces.
        var pool = new RepoRuntimePool(NullLogger<RepoRuntimePool>.Instance, testHost.Build().Services.GetRequiredService<IConfigService>(), sandbox, sandbox);
        await pool.AcquireAsync(Issue(1), "r1", "1-a");
        await pool.ReleaseAsync(1);

        // Project 2 takes project 1's place; the removal of project 1's clone waits for the gate.
        Task other = pool.AcquireAsync(Issue(2, project: 2), "r2", "2-b");
        // Issue 3 is in project 1 by default, so project 1 is acquired again while its own clone
        // removal may still be waiting for the gate.
        Task again = pool.AcquireAsync(Issue(3), "r3", "3-c");
        // The gate opens only after both acquisitions have started, so any start of project 1 that
        // does not wait for the removal is recorded before "remove 1".
        sandbox.RemoveGate.SetResult();
        await Task.WhenAll(other, again);

        // LastIndexOf skips the first "start 1" from the initial acquire, and the assertion
        // message lists every event when the check fails.
        Assert.True(sandbox.Events.LastIndexOf("start 1") > sandbox.Events.IndexOf("remove 1"), string.Join(", ", sandbox.Events));
    }

    /// <summary>Records runtime starts and stops and clone removals; a removal waits for <see cref="RemoveGate"/>.</summary>
    private sealed class RecordingSandbox : IWorkspaceRootProvider, IDockerRuntimeManager
    {
        /// <summary>
        /// Reads in the test take no lock, so they happen only after the awaited tasks have
        /// finished.
        /// </summary>
        public List<string> Events { get; } = [];

        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the waiting removal inline
        /// on the test's thread.
        /// </summary>
        public TaskCompletionSource RemoveGate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string WorkspaceRoot => Path.GetTempPath();

        public Task<RepoCloneResult> EnsureRepoCloneAsync(WorkItem workItem, string branchName, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public async Task RemoveRepoCloneAsync(long projectId, CancellationToken cancellationToken = default)
        {
            // Every removal blocks here until the test calls SetResult, and it is recorded only
            // after that.
            await RemoveGate.Task;
            Record($"remove {projectId}");
        }

        public string GetRepoClonePath(long projectId) => Path.Combine(WorkspaceRoot, projectId.ToString());

        public string GetLogsDirectoryPath(long projectId) => throw new NotSupportedException();

        public IReadOnlyCollection<long> DiscoverRepoCloneIds() => [];

        public Task<DockerRuntimeHandle> StartAsync(WorkItem workItem, string runId, string branchName, CancellationToken cancellationToken = default)
        {
            Record($"start {workItem.ProjectId}");
            // The runtime id takes the form "runtime-{projectId}", so StopAsync records, for
            // example, "stop runtime-1".
            return Task.FromResult(new DockerRuntimeHandle($"runtime-{workItem.ProjectId}", runId, GetRepoClonePath(workItem.ProjectId)));
        }

        public Task StopAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default)
        {
            Record($"stop {handle.RuntimeId}");
            return Task.CompletedTask;
        }

        public Task<string?> RecreateAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<IReadOnlyCollection<long>> DiscoverRunningRuntimeRepoIdsAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyCollection<long>>([]);

        private void Record(string line)
        {
            // Pool operations can run on concurrent tasks, so the list is locked on every write.
            lock (Events)
            {
                Events.Add(line);
            }
        }
    }

    [Fact]
    public void Conversation_keeps_the_newest_messages_that_fit_and_counts_the_rest()
    {
        ConversationMessage[] messages = [new(1, "aaaa"), new(2, "bbbb"), new(3, "cccc")];

        // The joined text "aaaa\nbbbb\ncccc" is 4+1+4+1+4 = 14 characters. A budget of 14 keeps
        // all three messages, and a budget of 13 drops the oldest one, leaving "bbbb\ncccc" with
        // an omitted count of 1.
        var all = ConversationContextBuilder.Build(messages, 14);
        var recent = ConversationContextBuilder.Build(messages, 13);

        Assert.Equal(("aaaa\nbbbb\ncccc", false, 0), (all.History, all.HasOmissions, all.OmittedCount));
        Assert.Equal(("bbbb\ncccc", true, 1), (recent.History, recent.HasOmissions, recent.OmittedCount));
    }
}
