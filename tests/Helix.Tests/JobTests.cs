using System.Text.Json;
using Helix.Core.Contracts.Services;
using Helix.Core.Services;
using Helix.Core.Types;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Helix.Tests;

/// <summary>
/// Whole jobs as the program runs them: the poller, the dispatcher and the workers against the
/// GitLab stand-in, with the docker stand-in first on PATH and the Copilot stand-in acting on the
/// <c>/call</c> lines of the prompt.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Passed as extra orchestrator settings; the tests that wait for "Helix job started",
    /// "completed" or retry notes all set it.
    /// </summary>
    private const string SystemMessages = "system_messages = true";

    /// <summary>
    /// Every test here works in project 1; notes come back oldest first, so the bodies are in
    /// posting order.
    /// </summary>
    private static async Task<List<string>> NoteBodiesAsync(StandIn standIn, long iid) =>
        (await standIn.GetAsync($"projects/1/issues/{iid}/notes?sort=asc")).EnumerateArray().Select(note => note.GetProperty("body").GetString()!).ToList();

    /// <summary>
    /// Works for any object with a labels array, so it serves both issues and merge requests.
    /// </summary>
    private static async Task<List<string>> LabelsAsync(StandIn standIn, string path) =>
        (await standIn.GetAsync(path)).GetProperty("labels").EnumerateArray().Select(label => label.GetString()!).ToList();

    [Fact]
    public async Task Issue_job_labels_comments_and_pushes_the_agents_commit_to_its_merge_request()
    {
        using var testHost = new TestHost(extraOrchestrator: SystemMessages);
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        testHost.UseDockerStandIn();
        // Assigned to the bot, so the poller queues it as an issue job; the three calls write
        // hello.txt in the clone, commit it and push the branch.
        long iid = await standIn.CreateIssueAsync("Add hello", """
            Please add a file.
            /call bash {"command": "echo hello > hello.txt"}
            /call git_remote_commit {"relativePaths": ["hello.txt"], "message": "Add hello"}
            /call git_remote_push {}
            """, assignees: [StandIn.Bot]);
        // The comment's id is kept to check later that the job marked this comment as read.
        long noteId = (await standIn.CommentAsync(iid, "Thanks in advance")).GetProperty("id").GetInt64();

        var host = await testHost.StartAsync();
        await Wait.UntilAsync(async () => (await NoteBodiesAsync(standIn, iid)).Any(body => body.StartsWith("Helix job completed")), "the completion comment");

        Assert.Contains(await NoteBodiesAsync(standIn, iid), body => body.StartsWith("Helix job started"));
        // After completion the issue carries this label alone, since the job leaves the issue
        // waiting for the user.
        Assert.Equal(["Helix::Interaction Required"], await LabelsAsync(standIn, $"projects/1/issues/{iid}"));
        var mr = (await standIn.GetAsync("projects/1/merge_requests?state=opened")).EnumerateArray().Single();
        // The branch is the iid followed by the title, lowercased and hyphenated: issue 1 "Add
        // hello" gives "1-add-hello".
        Assert.Equal($"{iid}-add-hello", mr.GetProperty("source_branch").GetString());
        Assert.Contains($"Closes #{iid}", mr.GetProperty("description").GetString());
        // Reads hello.txt at that branch, which exists there only if the agent's commit was
        // pushed.
        await standIn.GetAsync($"projects/1/repository/files/hello.txt?ref={iid}-add-hello");
        // The read marker key is "project:iid", here "1:{iid}", and it must equal the last
        // comment's id.
        Assert.Equal(noteId, await host.Services.GetRequiredService<IReadMessageStore>().GetLastProcessedNoteIdAsync($"1:{iid}"));
        Assert.True(Directory.Exists(Path.Combine(testHost.Folder, "docker", "containers", "helix-worker-repo-1")));
        // The run log lies under workspace/{project}/logs/{iid}.jsonl and must record tool
        // results.
        Assert.Contains("\"tool_result\"", await File.ReadAllTextAsync(Path.Combine(testHost.Folder, "workspace", "1", "logs", $"{iid}.jsonl")));
    }

    [Fact]
    public async Task Timed_out_issue_job_is_retried_after_its_backoff_then_flagged_for_the_user()
    {
        using var testHost = new TestHost(extraOrchestrator: SystemMessages, promptTimeout: 1);
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        testHost.UseDockerStandIn();
        // The test expects a timeout: the bash call sleeps 5 seconds and waits up to 10, against a
        // prompt timeout of 1.
        long iid = await standIn.CreateIssueAsync("Slow", """/call bash {"command": "sleep 5", "waitSeconds": 10}""", assignees: [StandIn.Bot]);

        await testHost.StartAsync();
        // Waits up to 90 because the run, its backoff and the retried run must all time out before
        // exhaustion.
        await Wait.UntilAsync(async () => (await NoteBodiesAsync(standIn, iid)).Any(body => body.StartsWith("Helix retries exhausted")), "retry exhaustion", 90);

        var notes = await NoteBodiesAsync(standIn, iid);
        // "Attempt 1/1" means one retry is allowed, so the second timed-out run exhausts them.
        Assert.Contains(notes, body => body.StartsWith("Helix retry scheduled. Attempt 1/1. Backoff: 1s."));
        // At least two start notes: the first run and the retry.
        Assert.True(notes.Count(body => body.StartsWith("Helix job started")) >= 2);
        Assert.Equal(["Helix::Interaction Required"], await LabelsAsync(standIn, $"projects/1/issues/{iid}"));
    }

    [Fact]
    public async Task Retries_go_on_when_the_retry_notice_cannot_be_posted_and_stop_once_exhausted()
    {
        // The default git host refuses every call, so each retry notice fails.
        using var testHost = new TestHost(extraOrchestrator: SystemMessages);
        // Built but not started, so no poller runs; only the dispatcher below processes the
        // hand-queued item.
        var host = testHost.Build();
        var factory = new RetryableWorkerFactory();
        // ActivatorUtilities takes the fake factory in place of the registered one and resolves
        // the dispatcher's other arguments from the container.
        var dispatcher = ActivatorUtilities.CreateInstance<WorkSchedulerDispatcherWorker>(host.Services, factory);
        await dispatcher.StartAsync(CancellationToken.None);
        await host.Services.GetRequiredService<WorkSchedulerService>().EnqueueAsync(new WorkItem(1, 1, 1, "Chat", 0) { Kind = WorkItemKind.Chat });

        await Wait.UntilAsync(() => Task.FromResult(factory.Runs == 2), "the retry", 20);
        // Four more seconds show that no third run follows: retries stop at exhaustion even though
        // each retry notice failed to post.
        await Task.Delay(4000);
        await dispatcher.StopAsync(CancellationToken.None);

        Assert.Equal(2, factory.Runs);
    }

    /// <summary>
    /// One object serves as both factory and worker, so every run is counted on the same instance
    /// and each reports a retryable failure.
    /// </summary>
    private sealed class RetryableWorkerFactory : IJobWorkerFactory, IJobWorker
    {
        /// <summary>
        /// Incremented with Interlocked because runs may happen on dispatcher threads while the
        /// test reads the count.
        /// </summary>
        public int Runs;

        public ValueTask<IJobWorker> CreateAsync(WorkItem workItem, CancellationToken cancellationToken = default) => ValueTask.FromResult<IJobWorker>(this);

        public Task<JobWorkerResult> RunAsync(CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Runs);
            return Task.FromResult(new JobWorkerResult(JobWorkerTerminalState.FailedRetryable, "flaky"));
        }

        /// <summary>
        /// Disposing does nothing, so the same instance can be handed out again for the retry.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Issue_context_names_the_merge_request_of_that_issue_only()
    {
        using var testHost = new TestHost();
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        long iid = await standIn.CreateIssueAsync("First");
        // Creates the branch from main and opens a merge request for it, returning its web URL for
        // comparison.
        async Task<string> OpenMergeRequestAsync(string branch, string title)
        {
            await standIn.SendAsync(HttpMethod.Post, "projects/1/repository/branches", new { branch, @ref = "main" });
            return (await standIn.SendAsync(HttpMethod.Post, "projects/1/merge_requests", new { source_branch = branch, target_branch = "main", title })).GetProperty("web_url").GetString()!;
        }

        var mcpManager = testHost.Build().Services.GetRequiredService<IMcpGenerationManager>();
        var mcp = await mcpManager.GenerateAsync(new WorkItem(1, iid, iid, "First", 0), "run", new DockerRuntimeHandle("r", "run", testHost.Folder), new GitRemoteRunContext("origin", $"{iid}-first"));
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(mcp.Endpoint) }));
        async Task<string> ContextAsync() => string.Join("\n", (await client.CallToolAsync("gitlab_get_issue_context", new Dictionary<string, object?> { ["projectId"] = 1, ["issueIid"] = iid })).Content.OfType<TextContentBlock>().Select(block => block.Text));

        // The title "Issue #{iid}2" names another issue whose number begins with this iid, for
        // example "#12" when iid is 1, and the context must not pick it up.
        await OpenMergeRequestAsync("other", $"Issue #{iid}2: Other work");
        Assert.DoesNotContain("merge_requests", await ContextAsync());
        // This merge request matches both on branch "{iid}-first" and on title, so the context
        // must name it.
        string own = await OpenMergeRequestAsync($"{iid}-first", $"Issue #{iid}: First");
        Assert.Contains($"\"mergeRequestUrl\":\"{own}\"", await ContextAsync());
        await mcpManager.CleanupAsync(mcp);
    }

    [Fact]
    public async Task Sandbox_bash_runs_in_the_clone_and_a_long_command_is_read_back()
    {
        using var testHost = new TestHost();
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        testHost.UseDockerStandIn();
        var host = testHost.Build();
        var workItem = new WorkItem(1, 1, 1, "Shell", 0);
        // Acquires the sandbox for the work item on branch "1-shell"; its host workspace path is
        // the clone the bash tool runs in.
        var runtime = await host.Services.GetRequiredService<IRepoRuntimePool>().AcquireAsync(workItem, "run", "1-shell");
        var mcp = await host.Services.GetRequiredService<IMcpGenerationManager>().GenerateAsync(workItem, "run", runtime, new GitRemoteRunContext("origin", "1-shell"));
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(mcp.Endpoint) }));
        async Task<string> CallAsync(string tool, object arguments)
        {
            // The anonymous object round-trips through JSON to become the argument dictionary the
            // MCP client takes.
            var result = await client.CallToolAsync(tool, JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments)));
            return string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text));
        }

        // README.md holds "# Demo" and pwd prints the clone's host path, showing the command runs
        // in the clone.
        string quick = await CallAsync("bash", new { command = "cat README.md; pwd" });
        // waitSeconds 0 returns at once, before "late" is printed, so the reply names a shell to
        // read back.
        string started = await CallAsync("bash", new { command = "sleep 1; echo late", waitSeconds = 0 });
        // Takes what follows "shell_id: " (10 characters) up to the closing bracket, which it
        // strips.
        string shellId = started[(started.IndexOf("shell_id: ", StringComparison.Ordinal) + 10)..].TrimEnd(']');
        // read_bash waits up to 10 seconds and returns only the command's remaining output and its
        // exit code.
        string late = await CallAsync("read_bash", new { shell_id = shellId, waitSeconds = 10 });

        Assert.Equal($"# Demo\n{runtime.HostWorkspacePath}\n[exit code: 0]", quick);
        Assert.Contains("[still running; shell_id: ", started);
        Assert.Equal("late\n[exit code: 0]", late);
        Assert.EndsWith("running", await CallAsync("docker_status", new { }));
        Assert.EndsWith("recreated.", await CallAsync("docker_recreate", new { }));
        Assert.EndsWith("restarted.", await CallAsync("docker_restart", new { }));
        await host.Services.GetRequiredService<IMcpGenerationManager>().CleanupAsync(mcp);
    }

    [Fact]
    public async Task Chat_run_answers_a_mention_with_the_chat_tools_and_labels_the_definition_issue()
    {
        using var testHost = new TestHost();
        await using var standIn = await StandIn.StartAsync(testHost.Folder);
        testHost.PointAt(standIn.Url);
        // The vision issue is created first and without labels; the chat run must add "definition"
        // to it.
        long vision = await standIn.CreateIssueAsync("Vision");
        long iid = await standIn.CreateIssueAsync("Plan the work");
        // The issue is unassigned and the comment mentions the bot, so it becomes a chat item, and
        // its /call creates a new issue.
        long noteId = (await standIn.CommentAsync(iid, """
            @helix-bot please split this.
            /call gitlab_create_issue {"projectId": 1, "title": "Split part", "description": "From chat"}
            """)).GetProperty("id").GetInt64();

        var host = await testHost.StartAsync();
        var store = host.Services.GetRequiredService<IReadMessageStore>();
        // Chat items keep their read marker under "chat:project:iid", apart from issue jobs.
        await Wait.UntilAsync(async () => await store.GetLastProcessedNoteIdAsync($"chat:1:{iid}") == noteId, "the chat's read marker");

        Assert.Contains("definition", await LabelsAsync(standIn, $"projects/1/issues/{vision}"));
        Assert.Contains((await standIn.GetAsync("projects/1/issues")).EnumerateArray(), issue => issue.GetProperty("title").GetString() == "Split part");
        // A chat run creates issues but opens no merge request.
        Assert.Equal(0, (await standIn.GetAsync("projects/1/merge_requests?state=all")).GetArrayLength());
    }
}
