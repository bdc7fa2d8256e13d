/*
 * Starts a GitLabServer from a seed file written into the test folder, with two users and one
 * project. Alice and the bot each get an HttpClient that sends their own token. Every request
 * helper fails the test on a non-success status and returns the parsed JSON body. Wait.UntilAsync
 * polls a condition until a deadline. The assembly attribute turns off parallel test runs for the
 * whole test assembly.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GitLabStandIn;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Helix.Tests;

/// <summary>
/// The GitLab stand-in started on a free loopback port, with the bot and alice as users and one
/// project whose .helix/config sets <c>autopilot</c>; alice drives it through the REST paths.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Matches the id given to the helix-bot user in the seed.
    /// </summary>
    public const long Bot = 1;
    /// <summary>
    /// Held so that DisposeAsync can stop the server.
    /// </summary>
    private readonly WebApplication _app;

    private StandIn(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        // The trailing slash keeps "/api/v4/" when relative paths such as "projects/1/issues" are
        // resolved against the base address; without it, the last segment would be replaced.
        Alice = new HttpClient { BaseAddress = new Uri(url + "/api/v4/") };
        // Each token matches the token field of the same user in the seed, which decides which
        // user a request acts as.
        Alice.DefaultRequestHeaders.Add("PRIVATE-TOKEN", "alice-token");
        BotClient = new HttpClient { BaseAddress = new Uri(url + "/api/v4/") };
        BotClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", "helix-bot-token");
    }

    public string Url { get; }

    public HttpClient Alice { get; }

    public HttpClient BotClient { get; }

    /// <summary>
    /// Port 0 in the default URL lets the operating system pick a free port. The real address is
    /// read from app.Urls once the server has started.
    /// </summary>
    public static async Task<StandIn> StartAsync(string folder, string autopilot = "off", string url = "http://127.0.0.1:0")
    {
        string seed = Path.Combine(folder, "seed.json");
        await File.WriteAllTextAsync(seed, JsonSerializer.Serialize(new
        {
            users = new[]
            {
                new { id = Bot, username = "helix-bot", name = "Helix Bot", token = "helix-bot-token" },
                new { id = 2L, username = "alice", name = "Alice", token = "alice-token" },
            },
            projects = new[]
            {
                new
                {
                    // The helpers below hard-code "projects/1", which points at this project.
                    id = 1,
                    path = "demo/app",
                    default_branch = "main",
                    files = new Dictionary<string, string> { ["README.md"] = "# Demo\n", [".helix/config"] = $"autopilot = \"{autopilot}\"\n" },
                },
            },
        }));
        var app = await GitLabServer.BuildAsync(["--urls", url, "--seed", seed, "--data", Path.Combine(folder, "gitlab")]);
        await app.StartAsync();
        return new StandIn(app, app.Urls.First());
    }

    /// <summary>
    /// A null body sends a request without content; any other body is serialized as JSON.
    /// </summary>
    public static Task<JsonElement> SendAsync(HttpClient client, HttpMethod method, string path, object? body = null) =>
        SendCoreAsync(client, new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });

    public Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null) => SendAsync(Alice, method, path, body);

    public Task<JsonElement> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    /// <summary>Alice opens an issue in project 1; returns its iid.</summary>
    public async Task<long> CreateIssueAsync(string title, string description = "", long[]? assignees = null, string labels = "")
    {
        // A null assignees argument becomes an empty array, so assignee_ids is always present in
        // the request.
        var issue = await SendAsync(HttpMethod.Post, "projects/1/issues", new { title, description, assignee_ids = assignees ?? [], labels });
        return issue.GetProperty("iid").GetInt64();
    }

    public Task<JsonElement> CommentAsync(long iid, string body) => SendAsync(HttpMethod.Post, $"projects/1/issues/{iid}/notes", new { body });

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static async Task<JsonElement> SendCoreAsync(HttpClient client, HttpRequestMessage request)
    {
        using var response = await client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // The failure message includes the method, the URI, the numeric status and the response
        // text.
        Assert.True(response.IsSuccessStatusCode, $"{request.Method} {request.RequestUri} answered {(int)response.StatusCode}: {text}");
        // An empty body gives a default JsonElement. Clone returns an element that does not depend
        // on the parsed JsonDocument.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
}

internal static class Wait
{
    /// <summary>Polls <paramref name="condition"/> until it holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, string what, int seconds = 60)
    {
        // The condition is checked before any delay, so a condition that already holds returns at
        // once. After that it is polled about every 200 ms, which is roughly 300 checks with the
        // default of 60 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(200);
        }
    }
}
