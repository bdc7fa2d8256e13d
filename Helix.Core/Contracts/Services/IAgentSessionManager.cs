/*
 * Starts an agent session on a Docker runtime handle and returns a session handle that
 * SendPromptAsync and StopAsync then take; prompt, endpoint and tool exclusions default to null.
 */
namespace Helix.Core.Contracts.Services;

public interface IAgentSessionManager
{
    Task<AgentSessionHandle> StartAsync(Types.WorkItem workItem, string runId, DockerRuntimeHandle runtimeHandle,
        string? systemPrompt = null, string? mcpEndpoint = null, IReadOnlyList<string>? excludedBuiltInTools = null,
        CancellationToken cancellationToken = default);
    Task StopAsync(AgentSessionHandle handle, CancellationToken cancellationToken = default);
    Task<AgentSessionResponse> SendPromptAsync(AgentSessionHandle handle, string prompt, CancellationToken cancellationToken = default);
}
