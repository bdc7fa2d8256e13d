/*
 * Hosts per-run Model Context Protocol servers over HTTP on the loopback interface, one small
 * ASP.NET Core app per call, in three flavours: a work run with GitLab and Docker sandbox tools, a
 * review run that adds the verdict store and a filtered set of chat read tools, and a chat run
 * with GitLab services only. Each Generate method builds its own DI container, starts the app on
 * an OS-chosen port, seeds run state into its singletons, records the app in _servers and returns
 * an id plus endpoint. CleanupAsync is the only path that stops and disposes a recorded app.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace Helix.Core.Services;

internal sealed class McpCsharpGenerationManager : IMcpGenerationManager
{
    private readonly IGitService _gitService;
    private readonly IDockerRuntimeManager _dockerRuntimeManager;
    private readonly IReviewVerdictStore _reviewVerdictStore;
    private readonly ILogger<McpCsharpGenerationManager> _logger;

    /// <summary>
    /// Running apps keyed by server id; an entry is added only after a successful start and removed
    /// by CleanupAsync, and the concurrent map lets different runs start and end from separate
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebApplication> _servers = new();

    public McpCsharpGenerationManager(
        IGitService gitService,
        IDockerRuntimeManager dockerRuntimeManager,
        IReviewVerdictStore reviewVerdictStore,
        ILogger<McpCsharpGenerationManager> logger)
    {
        _gitService = gitService;
        _dockerRuntimeManager = dockerRuntimeManager;
        _reviewVerdictStore = reviewVerdictStore;
        _logger = logger;
    }

    /// <summary>
    /// Tools here resolve the outer git service and Docker manager as shared instances, but
    /// DockerShellSessionManager and the MCP services are singletons of this app's own container,
    /// so each server gets its own.
    /// </summary>
    public async Task<McpGenerationHandle> GenerateAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default)
    {
        // The GUID suffix keeps ids distinct when one run id gets several servers, e.g. runId "42"
        // yields "mcp-42-" followed by 32 hex digits.
        string serverId = $"mcp-{runId}-{Guid.NewGuid():N}";

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            EnvironmentName = "Production",
        });
        // Port 0 lets the OS pick a free port; the actual one shows up in app.Urls only after
        // StartAsync, which is why ResolveEndpoint runs after the start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");

        // Instances registered this way are shared with the outer program and are not disposed
        // when this app is disposed.
        builder.Services.AddSingleton(_gitService);
        builder.Services.AddSingleton(runtimeHandle);
        builder.Services.AddSingleton(_dockerRuntimeManager);
        builder.Services.AddSingleton<DockerShellSessionManager>();
        builder.Services.AddSingleton<IGitRemoteMcpService, GitRemoteMcpService>();
        builder.Services.AddSingleton<IGitLabIssueMrMcpService, GitLabIssueMrMcpService>();
        builder.Services.AddSingleton<IGitLabWikiMcpService, GitLabWikiMcpService>();
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<HelixMcpTools>()
            .WithTools<HelixSandboxMcpTools>();

        var app = builder.Build();

        try
        {
            app.MapMcp();
            await app.StartAsync(cancellationToken);

            // Configure per-run context
            var gitRemoteService = app.Services.GetRequiredService<IGitRemoteMcpService>();
            // This is the same singleton instance the tools receive, so the run context stored
            // here is what later tool calls on this server see.
            await gitRemoteService.SetRunContextAsync(runContext, cancellationToken);

            string endpoint = ResolveEndpoint(app.Urls);
            // Recorded only after every earlier step succeeded; a failure above leaves nothing in
            // _servers and lands in the catch.
            _servers[serverId] = app;

            _logger.LogInformation(
                "MCP loopback server started for workItem={WorkItemKey} run={RunId} server={ServerId} endpoint={Endpoint}",
                workItem.Key,
                runId,
                serverId,
                endpoint);

            return new McpGenerationHandle(serverId, endpoint);
        }
        catch
        {
            // The app was never recorded, so this is the only release of its port and services
            // before the exception propagates.
            await app.DisposeAsync();
            throw;
        }
    }

    public async Task CleanupAsync(McpGenerationHandle handle, CancellationToken cancellationToken = default)
    {
        // TryRemove makes cleanup one-shot: an unknown id or a second call with the same handle
        // does nothing.
        if (_servers.TryRemove(handle.ServerId, out WebApplication? app))
        {
            // The app is disposed even when stopping it throws, since nothing else holds it now.
            try
            {
                await app.StopAsync(cancellationToken);
            }
            finally
            {
                await app.DisposeAsync();
            }
        }
    }

    // ── Review MCP ───────────────────────────────────────────────────────

    public async Task<McpGenerationHandle> GenerateReviewAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default)
    {
        string serverId = $"mcp-review-{runId}-{Guid.NewGuid():N}";

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            EnvironmentName = "Production",
        });
        builder.WebHost.UseUrls("http://127.0.0.1:0");

        builder.Services.AddSingleton(_gitService);
        builder.Services.AddSingleton(runtimeHandle);
        builder.Services.AddSingleton(_dockerRuntimeManager);
        builder.Services.AddSingleton(_reviewVerdictStore);
        builder.Services.AddSingleton<DockerShellSessionManager>();
        builder.Services.AddSingleton<IGitLabIssueMrMcpService, GitLabIssueMrMcpService>();
        builder.Services.AddSingleton<IGitLabRepositoryMcpService, GitLabRepositoryMcpService>();
        builder.Services.AddSingleton<IGitLabWikiMcpService, GitLabWikiMcpService>();
        builder.Services.AddSingleton<IGitLabPlanningMcpService, GitLabPlanningMcpService>();
        builder.Services.AddSingleton<IReviewMcpService, ReviewMcpService>();
        // The chat read tools from ReviewReadTools are built per request with ActivatorUtilities
        // from the request's services, so this container must register whatever the
        // HelixChatMcpTools constructor asks for.
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<HelixReviewMcpTools>()
            .WithTools(ReviewReadTools())
            .WithTools<HelixSandboxMcpTools>();

        var app = builder.Build();

        try
        {
            app.MapMcp();
            await app.StartAsync(cancellationToken);

            // Diff refs are optional: any exception from the fetch, cancellation included, is
            // logged and leaves diffRefs null, and the server still starts.
            MergeRequestDiffRefs? diffRefs = null;
            try
            {
                diffRefs = await _gitService.GetMergeRequestDiffRefsAsync(
                    workItem.ProjectId,
                    workItem.MergeRequestIid,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to read merge request diff refs for review run={RunId}; code flags will be recorded as unanchored notes",
                    runId);
            }

            var reviewService = app.Services.GetRequiredService<IReviewMcpService>();
            // The review service gets the merge request identity and the possibly null diff refs
            // before the endpoint is handed out.
            await reviewService.SetRunContextAsync(
                runId,
                workItem.ProjectId,
                workItem.MergeRequestIid,
                diffRefs,
                cancellationToken);

            string endpoint = ResolveEndpoint(app.Urls);
            _servers[serverId] = app;

            _logger.LogInformation(
                "Review MCP loopback server started for workItem={WorkItemKey} run={RunId} server={ServerId} endpoint={Endpoint}",
                workItem.Key,
                runId,
                serverId,
                endpoint);

            return new McpGenerationHandle(serverId, endpoint);
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The tools of <see cref="HelixChatMcpTools"/> that the review prompt names: the read-only
    /// repository, issue and wiki tools, so a review reads GitLab through the chat's own tools.
    /// </summary>
    private static IEnumerable<McpServerTool> ReviewReadTools() =>
        typeof(HelixChatMcpTools).GetMethods()
            .Where(method => method.GetCustomAttribute<McpServerToolAttribute>() is { Name: { } name } && ReviewJobWorker.AllowedMcpToolNames.Contains(name))
            .Select(method => McpServerTool.Create(method, request => ActivatorUtilities.CreateInstance<HelixChatMcpTools>(request.Services!)));

    /// <summary>
    /// Chat servers take no Docker runtime or run context: only the git service and GitLab services
    /// are registered, and only HelixChatMcpTools is exposed.
    /// </summary>
    public async Task<McpGenerationHandle> GenerateChatAsync(
        WorkItem workItem,
        string runId,
        CancellationToken cancellationToken = default)
    {
        string serverId = $"mcp-chat-{runId}-{Guid.NewGuid():N}";

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            EnvironmentName = "Production",
        });
        builder.WebHost.UseUrls("http://127.0.0.1:0");

        builder.Services.AddSingleton(_gitService);
        builder.Services.AddSingleton<IGitLabIssueMrMcpService, GitLabIssueMrMcpService>();
        builder.Services.AddSingleton<IGitLabPlanningMcpService, GitLabPlanningMcpService>();
        builder.Services.AddSingleton<IGitLabRepositoryMcpService, GitLabRepositoryMcpService>();
        builder.Services.AddSingleton<IGitLabWikiMcpService, GitLabWikiMcpService>();
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<HelixChatMcpTools>();

        var app = builder.Build();

        try
        {
            app.MapMcp();
            await app.StartAsync(cancellationToken);

            string endpoint = ResolveEndpoint(app.Urls);
            _servers[serverId] = app;

            _logger.LogInformation(
                "Chat MCP loopback server started for workItem={WorkItemKey} run={RunId} server={ServerId} endpoint={Endpoint}",
                workItem.Key,
                runId,
                serverId,
                endpoint);

            return new McpGenerationHandle(serverId, endpoint);
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    private static string ResolveEndpoint(IEnumerable<string> urls)
    {
        string? endpoint = urls.FirstOrDefault(url =>
            url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase));

        // No match means no loopback binding was reported; the exception lands in the caller's
        // catch, which disposes the app.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new InvalidOperationException("MCP loopback endpoint was not assigned.");
        }

        return endpoint;
    }
}
