using System.Diagnostics;
using Helix.Core.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Helix.Tests;

/// <summary>
/// Review runs on a merge request that the bot opened for an issue waiting for the user, in a
/// project with <c>autopilot = "full"</c>; the review agent's tool calls come from the merge
/// request's description.
/// </summary>
public class ReviewTests
{
    private static async Task<(TestHost TestHost, StandIn StandIn, long MergeRequestIid)> OpenMergeRequestAsync(string description)
    {
        var testHost = new TestHost(extraOrchestrator: "system_messages = true");
        var standIn = await StandIn.StartAsync(testHost.Folder, autopilot: "full");
        testHost.PointAt(standIn.Url);
        testHost.UseDockerStandIn();
        long iid = await standIn.CreateIssueAsync("Feature", assignees: [StandIn.Bot], labels: "Helix::Interaction Required");
        string branch = $"{iid}-feature";
        string work = Path.Combine(testHost.Folder, "alice");
        // Puts the second user's credentials into the clone URL, so the push comes from a user
        // other than the bot.
        string remote = standIn.Url.Replace("http://", "http://alice:alice-token@") + "/demo/app.git";
        Git(testHost.Folder, "clone", "-q", remote, work);
        await File.WriteAllTextAsync(Path.Combine(work, "feature.txt"), "one\ntwo\n");
        Git(work, "add", "feature.txt");
        Git(work, "-c", "user.name=Alice", "-c", "user.email=alice@localhost", "commit", "-q", "-m", "Feature");
        Git(work, "push", "-q", "origin", "HEAD:refs/heads/" + branch);
        var mr = await StandIn.SendAsync(standIn.BotClient, HttpMethod.Post, "projects/1/merge_requests", new { source_branch = branch, target_branch = "main", title = "Feature", description });
        return (testHost, standIn, mr.GetProperty("iid").GetInt64());
    }

    /// <summary>
    /// Reads stderr to the end before waiting for exit, so a full pipe cannot block git, then
    /// asserts exit code 0 with stderr as the message.
    /// </summary>
    internal static void Git(string folder, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardError = true };
        // Each argument goes into ArgumentList on its own, so values with spaces need no quoting.
        arguments.ToList().ForEach(startInfo.ArgumentList.Add);
        using var process = Process.Start(startInfo)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    [Fact]
    public async Task Approved_review_publishes_its_notes_and_merges_into_the_target()
    {
        var (testHost, standIn, mrIid) = await OpenMergeRequestAsync("""
            /call flag_code {"filePath": "feature.txt", "startLine": 2, "endLine": 2, "note": "Nit: name it better"}
            /call submit_review {"verdict": "approve", "summary": "Good"}
            """);
        using var _ = testHost;
        await using var __ = standIn;

        await testHost.StartAsync();
        await Wait.UntilAsync(async () => (await standIn.GetAsync($"projects/1/merge_requests/{mrIid}")).GetProperty("state").GetString() == "merged", "the merge");

        // main now holds the branch's content, so the merge reached the target.
        Assert.Equal("one\ntwo\n", await ReadFileAsync(standIn, "feature.txt", "main"));
        var discussions = await standIn.GetAsync($"projects/1/merge_requests/{mrIid}/discussions");
        Assert.Contains(discussions.EnumerateArray(), discussion => discussion.GetProperty("notes")[0].GetProperty("body").GetString()!.Contains("Nit: name it better"));
    }

    [Fact]
    public async Task Requested_changes_publish_the_pending_notes_as_one_review_and_count_the_cycle()
    {
        // Leaves a general note, then asks for changes, so the merge request must stay open.
        var (testHost, standIn, mrIid) = await OpenMergeRequestAsync("""
            /call add_general_note {"note": "Please add tests"}
            /call submit_review {"verdict": "request_changes", "summary": "Needs tests"}
            """);
        using var _ = testHost;
        await using var __ = standIn;

        var host = await testHost.StartAsync();
        var states = host.Services.GetRequiredService<IReviewStateStore>();
        // Review state is keyed "project:mrIid", and one request for changes counts one cycle.
        await Wait.UntilAsync(async () => (await states.GetAsync($"1:{mrIid}"))?.Iterations == 1, "the counted review cycle");

        var mr = await standIn.GetAsync($"projects/1/merge_requests/{mrIid}");
        Assert.Equal("opened", mr.GetProperty("state").GetString());
        // No draft notes remain: the pending note was published as part of the review.
        Assert.Equal(0, (await standIn.GetAsync($"projects/1/merge_requests/{mrIid}/draft_notes")).GetArrayLength());
        var discussions = await standIn.GetAsync($"projects/1/merge_requests/{mrIid}/discussions");
        Assert.Contains(discussions.EnumerateArray(), discussion => discussion.GetProperty("notes")[0].GetProperty("body").GetString()!.Contains("Please add tests"));
        // The stored SHA equals the merge request's head, which marks that commit as reviewed.
        Assert.Equal(mr.GetProperty("sha").GetString(), (await states.GetAsync($"1:{mrIid}"))!.LastReviewedSha);
    }

    [Fact]
    public async Task Review_without_a_verdict_is_escalated_to_a_human()
    {
        // Only lists pending notes and never calls submit_review, so no verdict is given.
        var (testHost, standIn, mrIid) = await OpenMergeRequestAsync("""/call list_pending_review {}""");
        using var _ = testHost;
        await using var __ = standIn;

        await testHost.StartAsync();
        await Wait.UntilAsync(async () => (await standIn.GetAsync($"projects/1/merge_requests/{mrIid}")).GetProperty("labels").EnumerateArray().Any(label => label.GetString() == "Helix::Interaction Required"), "the escalation label");

        var notes = await standIn.GetAsync($"projects/1/merge_requests/{mrIid}/notes");
        Assert.Contains(notes.EnumerateArray(), note => note.GetProperty("body").GetString()!.Contains("did not submit a verdict"));
        // Escalation leaves the merge request open.
        Assert.Equal("opened", (await standIn.GetAsync($"projects/1/merge_requests/{mrIid}")).GetProperty("state").GetString());
    }

    private static async Task<string> ReadFileAsync(StandIn standIn, string path, string reference)
    {
        // The path is URL-escaped and the file's base64 content is decoded as UTF-8.
        var file = await standIn.GetAsync($"projects/1/repository/files/{Uri.EscapeDataString(path)}?ref={reference}");
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(file.GetProperty("content").GetString()!));
    }
}
