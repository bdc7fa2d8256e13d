using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Starts the per-run MCP HTTP servers (issue/repository/wiki/remote/helix) for a coder run, wires
/// their scope, and returns the per-run handle carrying their
/// prebuilt stdio MCP commands.
/// </summary>
public interface IMcpGenerationManager
{
    /// <summary>
    /// This is the coder profile. runContext pins the git-remote server to this run's clone and
    /// target branch.
    /// </summary>
    Task<McpGenerationHandle> GenerateAsync(
        WorkItem workItem, string runId, DockerRuntimeHandle runtimeHandle, GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default);

    /// <summary>Chat profile: only the issue MCP server (post results to the originating issue).</summary>
    Task<McpGenerationHandle> GenerateChatAsync(WorkItem workItem, string runId, CancellationToken cancellationToken = default);

    /// <summary>Review profile: issue, repository and review MCP servers (no persistent clone).</summary>
    Task<McpGenerationHandle> GenerateReviewAsync(
        WorkItem workItem, string runId, DockerRuntimeHandle runtimeHandle, GitRemoteRunContext runContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every handle from any Generate method, chat included, must reach this method, because each
    /// one starts per-run servers.
    /// </summary>
    Task CleanupAsync(McpGenerationHandle handle, CancellationToken cancellationToken = default);
}
