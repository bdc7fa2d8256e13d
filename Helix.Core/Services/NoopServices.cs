/*
 * Placeholder implementations of the Docker runtime, runtime pool, agent session and MCP
 * generation contracts that do no real work: each method only checks its cancellation token and
 * returns a fixed or run-derived value. These methods are not async, so a token that is already
 * cancelled makes the call itself throw OperationCanceledException instead of returning a faulted
 * task.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Hands out a handle whose id is "docker-" plus the run id and whose workspace is the system temp
/// directory; no container is created behind it.
/// </summary>
internal sealed class NoopDockerRuntimeManager : IDockerRuntimeManager
{
    public Task<DockerRuntimeHandle> StartAsync(
        WorkItem workItem,
        string runId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(new DockerRuntimeHandle(
            RuntimeId: $"docker-{runId}",
            RunId: runId,
            HostWorkspacePath: Path.GetTempPath()));
    }

    public Task StopAsync(
        DockerRuntimeHandle handle,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task<string?> RecreateAsync(
        DockerRuntimeHandle handle,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Recreation always completes with null here.
        return Task.FromResult<string?>(null);
    }

    public Task<IReadOnlyCollection<long>> DiscoverRunningRuntimeRepoIdsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Always reports an empty set, so a scan for repositories with running runtimes finds
        // none.
        return Task.FromResult<IReadOnlyCollection<long>>([]);
    }
}

/// <summary>
/// Acquire builds the same handle shape as NoopDockerRuntimeManager.StartAsync, e.g. runId "7"
/// gives RuntimeId "docker-7"; Release ignores the project id.
/// </summary>
internal sealed class NoopRepoRuntimePool : IRepoRuntimePool
{
    public Task<DockerRuntimeHandle> AcquireAsync(
        WorkItem workItem,
        string runId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(new DockerRuntimeHandle(
            RuntimeId: $"docker-{runId}",
            RunId: runId,
            HostWorkspacePath: Path.GetTempPath()));
    }

    public Task ReleaseAsync(long projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Sessions are named "agent-" plus the run id; the system prompt, MCP endpoint and excluded tools
/// are ignored.
/// </summary>
internal sealed class NoopAgentSessionManager : IAgentSessionManager
{
    public Task<AgentSessionHandle> StartAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        string? systemPrompt = null,
        string? mcpEndpoint = null,
        IReadOnlyList<string>? excludedBuiltInTools = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AgentSessionHandle(SessionId: $"agent-{runId}"));
    }

    public Task StopAsync(
        AgentSessionHandle handle,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task<AgentSessionResponse> SendPromptAsync(
        AgentSessionHandle handle,
        string prompt,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The reply echoes only the session id, e.g. "noop response for agent-7", never the
        // prompt.
        return Task.FromResult(new AgentSessionResponse($"noop response for {handle.SessionId}"));
    }
}

/// <summary>
/// Unlike McpCsharpGenerationManager, ids carry no GUID suffix and the endpoint has no port, since
/// no server is started; so two calls with the same run id return equal ids, and CleanupAsync has
/// nothing to release.
/// </summary>
internal sealed class NoopMcpGenerationManager : IMcpGenerationManager
{
    public Task<McpGenerationHandle> GenerateAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new McpGenerationHandle(ServerId: $"mcp-{runId}", Endpoint: "http://127.0.0.1"));
    }

    public Task<McpGenerationHandle> GenerateReviewAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new McpGenerationHandle(ServerId: $"mcp-review-{runId}", Endpoint: "http://127.0.0.1"));
    }

    public Task<McpGenerationHandle> GenerateChatAsync(
        WorkItem workItem,
        string runId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new McpGenerationHandle(ServerId: $"mcp-chat-{runId}", Endpoint: "http://127.0.0.1"));
    }

    public Task CleanupAsync(McpGenerationHandle handle, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
