using System.Net;
using System.Net.Sockets;
using Helix.Core.Services;
using Helix.Core.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Helix.Tests;

/// <summary>The poller against the GitLab stand-in, with the dispatcher left stopped.</summary>
public class PollingTests
{
    private static async Task<List<string>> QueuedKeysAsync(TestHost testHost, StandIn standIn, int expected)
    {
        // Starts two hosted services; the second one is stopped below as the poller.
        var host = await testHost.StartAsync(count: 2);
        var scheduler = host.Services.GetRequiredService<WorkSchedulerService>();
        await Wait.UntilAsync(() => Task.FromResult(scheduler.GetQueuedCount() >= expected), $"{expected} queued items");
        // A few more polls: what was skipped stays skipped, and nothing is queued twice.
        await Task.Delay(2500);
        // The poller stops first, so a released item is not queued again while the queue drains.
        await host.Services.GetServices<IHostedService>().ElementAt(1).StopAsync(CancellationToken.None);
        var keys = new List<string>();
        while (scheduler.GetQueuedCount() > 0)
        {
            WorkItem item = await scheduler.DequeueAsync(CancellationToken.None);
            keys.Add(item.Key);
            // Each dequeued item's slot is released the way a finished run would release it, so
            // the next dequeue is not held back.
            scheduler.ReleaseWorkerSlot(item);
        }

        return keys;
    }

    [Fact]
    public async Task Assigned_issue_is_queued_unless_waiting_for_a_mention_or_blocked()
    {
        using var testHost = new TestHost(maxJobs: 10);
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        // Plain is queued; waiting has the label and a comment without a mention, so it stays
        // skipped; resumed has the label and a mention, so it is queued again.
        long plain = await standIn.CreateIssueAsync("Plain", assignees: [StandIn.Bot]);
        long waiting = await standIn.CreateIssueAsync("Waiting", assignees: [StandIn.Bot], labels: "Helix::Interaction Required");
        long resumed = await standIn.CreateIssueAsync("Resumed", assignees: [StandIn.Bot], labels: "Helix::Interaction Required");
        await standIn.CommentAsync(resumed, "@helix-bot please go on");
        await standIn.CommentAsync(waiting, "a note that does not mention the bot");
        long blocked = await standIn.CreateIssueAsync("Blocked", assignees: [StandIn.Bot]);
        long blocker = await standIn.CreateIssueAsync("Blocker");
        // Links the blocked issue to an open blocker, so it is skipped.
        await standIn.SendAsync(HttpMethod.Post, $"projects/1/issues/{blocked}/links?target_project_id=1&target_issue_iid={blocker}&link_type=is_blocked_by");

        var keys = await QueuedKeysAsync(testHost, standIn, 2);

        // Sorted because the queue order of the two items is not fixed.
        Assert.Equal([$"1:{plain}", $"1:{resumed}"], keys.Order());
    }

    [Fact]
    public async Task A_failed_poll_is_tried_again_on_the_next_interval()
    {
        using var testHost = new TestHost(maxJobs: 10);
        // Binds a free port and releases it at once, so the first polls hit a port where nothing
        // listens.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        testHost.PointAt(url);
        var host = await testHost.StartAsync(count: 2);
        // Nothing answers yet, so the first polls fail.
        await Task.Delay(1500);
        await using var standIn = await StandIn.StartAsync(testHost.Folder, url: url);
        await standIn.CreateIssueAsync("Plain", assignees: [StandIn.Bot]);

        var scheduler = host.Services.GetRequiredService<WorkSchedulerService>();
        await Wait.UntilAsync(() => Task.FromResult(scheduler.GetQueuedCount() == 1), "the issue queued once GitLab answers", 20);
    }

    [Fact]
    public async Task Mention_on_an_unassigned_issue_becomes_a_chat_item_and_its_todo_is_done()
    {
        using var testHost = new TestHost(maxJobs: 10);
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        long iid = await standIn.CreateIssueAsync("Question");
        await standIn.CommentAsync(iid, "@helix-bot what do you think?");

        var keys = await QueuedKeysAsync(testHost, standIn, 1);

        Assert.Equal([$"chat:1:{iid}"], keys);
        var todos = await StandIn.SendAsync(standIn.BotClient, HttpMethod.Get, "todos?state=pending&type=Issue");
        Assert.Equal(0, todos.GetArrayLength());
    }

    [Fact]
    public async Task Autopilot_claims_unassigned_unblocked_issues_but_not_the_definition_issue()
    {
        using var testHost = new TestHost(maxJobs: 10);
        // With partial autopilot, the unassigned open issue is claimed; the definition issue and
        // the blocked one must stay unassigned.
        await using var standIn = await StandIn.StartAsync(testHost.Folder, autopilot: "partial");
        testHost.PointAt(standIn.Url);
        long definition = await standIn.CreateIssueAsync("Vision", labels: "definition");
        long open = await standIn.CreateIssueAsync("Open work");
        long blocked = await standIn.CreateIssueAsync("Blocked work");
        await standIn.SendAsync(HttpMethod.Post, $"projects/1/issues/{blocked}/links?target_project_id=1&target_issue_iid={open}&link_type=is_blocked_by");

        var keys = await QueuedKeysAsync(testHost, standIn, 1);

        Assert.Equal([$"1:{open}"], keys);
        foreach (long iid in new[] { definition, blocked })
        {
            Assert.Equal(0, (await standIn.GetAsync($"projects/1/issues/{iid}")).GetProperty("assignees").GetArrayLength());
        }
    }

    [Fact]
    public async Task Merge_request_of_an_issue_waiting_for_the_user_becomes_a_review_item()
    {
        using var testHost = new TestHost(maxJobs: 10);
        await using var standIn = await StandIn.StartAsync(testHost.Folder, autopilot: "full");
        testHost.PointAt(standIn.Url);
        long iid = await standIn.CreateIssueAsync("Feature", assignees: [StandIn.Bot], labels: "Helix::Interaction Required");
        // The branch "{iid}-feature" and the merge request are created as the bot, tying the merge
        // request to the waiting issue.
        await StandIn.SendAsync(standIn.BotClient, HttpMethod.Post, "projects/1/repository/branches", new { branch = $"{iid}-feature", @ref = "main" });
        var mr = await StandIn.SendAsync(standIn.BotClient, HttpMethod.Post, "projects/1/merge_requests", new { source_branch = $"{iid}-feature", target_branch = "main", title = "Feature" });

        var keys = await QueuedKeysAsync(testHost, standIn, 1);

        // The review key uses the merge request's iid, not the issue's.
        Assert.Equal([$"review:1:{mr.GetProperty("iid").GetInt64()}"], keys);
    }
}
