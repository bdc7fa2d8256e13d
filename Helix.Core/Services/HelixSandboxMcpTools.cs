/*
 * Gives an agent run MCP tools for its sandbox container. The four bash tools go through the
 * shared shell manager, which keeps long-running commands under a shell_id between calls. The
 * docker tools inspect, restart or recreate the container named by the run's runtime handle.
 * Restart and recreate first reset the shell manager, which ends every open shell, because its
 * processes belong to the old container state.
 */
using System.ComponentModel;
using Helix.Core.Contracts.Services;
using ModelContextProtocol.Server;

namespace Helix.Core.Services;

/// <summary>
/// The sandbox tools of a run: shell commands in the run's container, and its status, restart and
/// recreation. The names replace the agent's built-in shell tools, which the session excludes.
/// </summary>
[McpServerToolType]
internal sealed class HelixSandboxMcpTools(
    DockerShellSessionManager shellSessionManager,
    IDockerRuntimeManager dockerRuntimeManager,
    DockerRuntimeHandle runtimeHandle)
{
    /// <summary>
    /// Shared with the other tool calls of this run, so a shell_id from bash stays valid for
    /// read_bash, write_bash and stop_bash.
    /// </summary>
    private readonly DockerShellSessionManager _shellSessionManager = shellSessionManager;
    private readonly IDockerRuntimeManager _dockerRuntimeManager = dockerRuntimeManager;
    private readonly DockerRuntimeHandle _runtimeHandle = runtimeHandle;

    /// <summary>
    /// Negative waits are clamped to zero. A wait of -5 becomes TimeSpan.Zero: the wait is
    /// cancelled at once, and the call returns whatever output exists plus a shell_id if the
    /// command still runs.
    /// </summary>
    [McpServerTool(Name = "bash"), Description("Runs a bash command in the run's Docker sandbox, in the workspace. Returns the output and exit code, or a shell_id when the command is still running after waitSeconds; continue with read_bash, write_bash and stop_bash using that shell_id.")]
    public Task<string> BashAsync(
        [Description("Required. The bash command to run.")] string command,
        [Description("Seconds to wait for the command to finish before returning its shell_id.")] int waitSeconds = 30,
        CancellationToken cancellationToken = default)
        => _shellSessionManager.StartAsync(command, TimeSpan.FromSeconds(Math.Max(0, waitSeconds)), cancellationToken);

    /// <summary>
    /// Uses a shorter default wait than bash, 5 seconds instead of 30; the output returned is only
    /// what arrived since the last read.
    /// </summary>
    [McpServerTool(Name = "read_bash"), Description("Reads the new output of a running shell, waiting up to waitSeconds for it to finish. Requires shell_id.")]
    public Task<string> ReadBashAsync(
        [Description("Required. The shell_id that bash returned.")] string shell_id,
        [Description("Seconds to wait for the command to finish.")] int waitSeconds = 5,
        CancellationToken cancellationToken = default)
        => _shellSessionManager.ReadAsync(shell_id, TimeSpan.FromSeconds(Math.Max(0, waitSeconds)), cancellationToken);

    /// <summary>
    /// The input is written as given, with no newline added, so a line is not submitted unless the
    /// agent includes one.
    /// </summary>
    [McpServerTool(Name = "write_bash"), Description("Writes input to a running shell's standard input. Include a trailing newline to submit a line. Requires shell_id and input.")]
    public Task<string> WriteBashAsync(
        [Description("Required. The shell_id that bash returned.")] string shell_id,
        [Description("Required. The text to write.")] string input,
        CancellationToken cancellationToken)
        => _shellSessionManager.WriteAsync(shell_id, input, cancellationToken);

    /// <summary>
    /// An unknown or already finished shell_id throws InvalidOperationException from the manager.
    /// </summary>
    [McpServerTool(Name = "stop_bash"), Description("Stops a running shell and returns its last output. Requires shell_id.")]
    public string StopBash([Description("Required. The shell_id that bash returned.")] string shell_id)
        => _shellSessionManager.Stop(shell_id);

    [McpServerTool(Name = "docker_status"), Description("Reports the state of the run's sandbox container, for example running or exited.")]
    public async Task<string> DockerStatusAsync(CancellationToken cancellationToken)
    {
        // The format prints only the state string. A nonzero exit, for example when the container
        // no longer exists, returns docker's error text instead of throwing.
        var result = await DockerRuntimeManager.RunProcessAsync("docker", ["inspect", "--format", "{{.State.Status}}", _runtimeHandle.RuntimeId], cancellationToken);
        return result.ExitCode == 0
            ? $"Container {_runtimeHandle.RuntimeId}: {result.Output.Trim()}"
            : $"Container {_runtimeHandle.RuntimeId} could not be inspected: {result.Error.Trim()}";
    }

    [McpServerTool(Name = "docker_restart"), Description("Restarts the run's sandbox container. Running shells end. Returns the error text when the restart fails.")]
    public async Task<string> DockerRestartAsync(CancellationToken cancellationToken)
    {
        // Shells are ended before the restart and stay ended even when the restart fails, so their
        // ids become unknown either way.
        _shellSessionManager.Reset();
        var result = await DockerRuntimeManager.RunProcessAsync("docker", ["restart", _runtimeHandle.RuntimeId], cancellationToken);
        return result.ExitCode == 0
            ? $"Container {_runtimeHandle.RuntimeId} restarted."
            : $"Restart of {_runtimeHandle.RuntimeId} failed: {result.Error.Trim()}";
    }

    /// <summary>
    /// Like docker_restart, ends every shell first, because the exec processes would not survive
    /// the new container.
    /// </summary>
    [McpServerTool(Name = "docker_recreate"), Description("Rebuilds the sandbox image from .helix/sandbox and starts a fresh container with a fresh workspace mount. Running shells end. When the image fails to build, returns the build error and keeps the bare fallback image.")]
    public async Task<string> DockerRecreateAsync(CancellationToken cancellationToken)
    {
        _shellSessionManager.Reset();
        // A null result means the sandbox image built; a string is the build error, and the
        // container was still recreated on the fallback image.
        string? buildError = await _dockerRuntimeManager.RecreateAsync(_runtimeHandle, cancellationToken);
        return buildError is null
            ? $"Container {_runtimeHandle.RuntimeId} recreated."
            : $"Container {_runtimeHandle.RuntimeId} recreated on the bare fallback image; the sandbox image failed to build: {buildError}";
    }
}
