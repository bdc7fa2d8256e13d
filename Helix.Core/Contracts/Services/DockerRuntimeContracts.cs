/*
 * Defines the runtime handle and the manager that produces it; the handle StartAsync returns is
 * the one StopAsync and RecreateAsync take back, and it also feeds agent session startup.
 */
namespace Helix.Core.Contracts.Services;

/// <summary>
/// Optional fields default to null or false, so callers may omit them.
/// </summary>
public sealed record DockerRuntimeHandle(
    string RuntimeId,
    string RunId,
    string HostWorkspacePath,
    string? SandboxBuildError = null,
    string? SubmoduleError = null,
    bool HasSubmodules = false);

public interface IDockerRuntimeManager
{
    Task<DockerRuntimeHandle> StartAsync(Types.WorkItem workItem, string runId, string branchName, CancellationToken cancellationToken = default);
    Task StopAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default);
    Task<string?> RecreateAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<long>> DiscoverRunningRuntimeRepoIdsAsync(CancellationToken cancellationToken = default);
}
