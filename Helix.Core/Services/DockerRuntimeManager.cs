/*
 * Keeps one long-lived Docker container per project, named from the project id, with that
 * project's repository clone bind-mounted read-write at /workspace. StartAsync first asks the
 * workspace provider for the clone. It then reuses a running container only if its /workspace
 * mount and image tag still match what a fresh start would use; otherwise it force-removes any
 * container with that name and runs a new one. The image is either the shared Ubuntu base or a
 * per-project image built from a sandbox Dockerfile in the repository and tagged by a hash of that
 * file, and a failed build falls back to the base image with the error carried on the handle.
 * Every docker and stat call goes through RunProcessAsync, which returns the exit code with the
 * captured stdout and stderr.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;
/// <summary>
/// Manages per-project Docker development runtimes that contain the repository and
/// allow agents to run shell commands inside the containerized workspace.
/// </summary>
internal sealed class DockerRuntimeManager : IDockerRuntimeManager
{
    private readonly ILogger<DockerRuntimeManager> _logger;
    private readonly IWorkspaceRootProvider _workspaceRootProvider;
    /// <summary>
    /// This is both the fallback image and the image used when no sandbox Dockerfile exists; image
    /// selection and the reuse check compare against this exact string.
    /// </summary>
    private const string WorkerImage = "ubuntu:24.04";
    /// <summary>
    /// Container names are this prefix plus the project id. DiscoverRunningRuntimeRepoIdsAsync
    /// parses the id back out of the name, and ComputeDesiredImageTag strips the prefix when naming
    /// sandbox images.
    /// </summary>
    private const string RuntimePrefix = "helix-worker-repo-";
    private const string SandboxImagePrefix = "helix-sandbox-";
    /// <summary>
    /// Combined under the workspace root, these segments give .helix/sandbox, the file treated as
    /// the project's sandbox Dockerfile.
    /// </summary>
    private static readonly string[] SandboxDockerfileSegments = { ".helix", "sandbox" };
    /// <summary>
    /// Caps the build error kept on the handle and in the log; longer text is cut to its first
    /// 8,000 characters after trimming.
    /// </summary>
    private const int MaxBuildErrorCharacters = 8_000;

    /// <summary>
    /// Creates a new manager.
    /// </summary>
    public DockerRuntimeManager(
        ILogger<DockerRuntimeManager> logger,
        IWorkspaceRootProvider workspaceRootProvider)
    {
        _logger = logger;
        _workspaceRootProvider = workspaceRootProvider;
    }

    public async Task<DockerRuntimeHandle> StartAsync(
        WorkItem workItem,
        string runId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        // The id depends only on the project, so every run of one project shares one container
        // name, e.g. project 42 gives helix-worker-repo-42.
        var runtimeId = BuildRuntimeId(workItem.ProjectId);
        // The clone must exist before the reuse check, because both the mount comparison and the
        // image tag are computed from its path.
        var clone = await _workspaceRootProvider.EnsureRepoCloneAsync(workItem, branchName, cancellationToken);
        var workspaceRoot = clone.ClonePath;

        if (await IsReusableAsync(runtimeId, workspaceRoot, cancellationToken))
        {
            _logger.LogInformation(
                "Reusing docker runtime for run={RunId} id={RuntimeId} workspace={Workspace}",
                runId,
                runtimeId,
                workspaceRoot);
            // The build error is null because a reused container is not rebuilt, but the submodule
            // details still come from this call's clone.
            return new DockerRuntimeHandle(
                runtimeId,
                runId,
                workspaceRoot,
                null,
                clone.SubmoduleError,
                clone.HasSubmodules);
        }

        // Force removal clears a stopped or mismatched container that holds the same name, since
        // docker run would reject a duplicate name; any failure here is only logged.
        await TryRemoveRuntimeAsync(runtimeId, cancellationToken);
        // A sandbox build failure comes back as text rather than an exception, while a failing
        // docker run throws.
        var buildError = await CreateContainerAsync(runtimeId, workspaceRoot, cancellationToken);

        _logger.LogInformation(
            "Docker runtime started for run={RunId} id={RuntimeId} workspace={Workspace}",
            runId,
            runtimeId,
            workspaceRoot);

        return new DockerRuntimeHandle(
            runtimeId,
            runId,
            workspaceRoot,
            buildError,
            clone.SubmoduleError,
            clone.HasSubmodules);
    }

    public async Task StopAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default)
    {
        // Removal errors are logged, not thrown, so stopping a runtime that is already gone still
        // completes.
        await TryRemoveRuntimeAsync(handle.RuntimeId, cancellationToken);
        _logger.LogInformation("Docker runtime stopped id={RuntimeId}", handle.RuntimeId);
    }

    public async Task<string?> RecreateAsync(DockerRuntimeHandle handle, CancellationToken cancellationToken = default)
    {
        // Recreates under the same name and workspace path without cloning again or checking
        // reusability; the image tag is recomputed, so an edited sandbox Dockerfile takes effect
        // here.
        await TryRemoveRuntimeAsync(handle.RuntimeId, cancellationToken);
        var buildError = await CreateContainerAsync(handle.RuntimeId, handle.HostWorkspacePath, cancellationToken);
        _logger.LogInformation(
            "Docker runtime recreated id={RuntimeId} workspace={Workspace}",
            handle.RuntimeId,
            handle.HostWorkspacePath);
        return buildError;
    }

    private async Task<string?> CreateContainerAsync(string runtimeId, string workspaceRoot, CancellationToken cancellationToken)
    {
        // /workspace is both the working directory and HOME, so tools that write to the home
        // directory write into the mounted repository.
        var arguments = new List<string>
        {
            "run",
            "-d",
            "--init",
            "--name",
            runtimeId,
            "--workdir",
            "/workspace",
            "-v",
            $"{workspaceRoot}:/workspace:rw",
            "-e",
            "HOME=/workspace"
        };

        // The user option is added here because docker run options must come before the image
        // name, which is appended next.
        var userSpec = await ResolveWorkspaceUserSpecAsync(workspaceRoot, cancellationToken);
        if (userSpec is not null)
        {
            arguments.Add("--user");
            arguments.Add(userSpec);
        }

        var (image, buildError) = await EnsureImageAsync(runtimeId, workspaceRoot, cancellationToken);
        arguments.Add(image);
        // tail -f /dev/null never exits, which keeps the detached container running so later
        // commands can execute inside it.
        arguments.Add("tail");
        arguments.Add("-f");
        arguments.Add("/dev/null");

        // A failed docker run throws InvalidOperationException carrying docker's stderr.
        await RunDockerAsync(arguments, cancellationToken, "start runtime");
        return buildError;
    }

    /// <summary>
    /// Returns the sandbox Dockerfile path if the project defines one.
    /// </summary>
    private static string GetSandboxDockerfilePath(string workspaceRoot)
        => Path.Combine(workspaceRoot, Path.Combine(SandboxDockerfileSegments));

    /// <summary>
    /// Computes the image tag that should back this project's runtime. Without a sandbox Dockerfile the
    /// shared base image is used. With one, the tag embeds a content hash of the Dockerfile so editing it
    /// produces a distinct cached image.
    /// </summary>
    private static string ComputeDesiredImageTag(string runtimeId, string workspaceRoot)
    {
        var dockerfile = GetSandboxDockerfilePath(workspaceRoot);
        if (!File.Exists(dockerfile))
        {
            return WorkerImage;
        }

        // Uses the first 12 lowercase hex characters of the SHA-256 of the Dockerfile bytes, so
        // any edit yields a new tag and an unchanged file maps to the already built image.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dockerfile))).Substring(0, 12).ToLowerInvariant();
        // Ids without the prefix are used whole as the suffix; for helix-worker-repo-42 the tag
        // becomes helix-sandbox-42 followed by a colon and the 12-character hash.
        var suffix = runtimeId.StartsWith(RuntimePrefix, StringComparison.Ordinal)
            ? runtimeId.Substring(RuntimePrefix.Length)
            : runtimeId;
        return $"{SandboxImagePrefix}{suffix}:{hash}";
    }

    /// <summary>
    /// Ensures the image the container should run exists. Returns the tag to run plus any Docker build error surfaced
    /// when falling back to the shared base image.
    /// </summary>
    private async Task<(string Image, string? Error)> EnsureImageAsync(
        string runtimeId,
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        var tag = ComputeDesiredImageTag(runtimeId, workspaceRoot);
        // The base image needs no inspect or build step; docker run pulls it when it is absent
        // locally.
        if (tag == WorkerImage)
        {
            return new(WorkerImage, null);
        }

        // Exit code 0 from image inspect means a local image with this tag exists, so a build runs
        // only the first time a given Dockerfile content is seen.
        var inspect = await RunProcessAsync("docker", new[] { "image", "inspect", tag }, cancellationToken);
        if (inspect.ExitCode == 0)
        {
            return new(tag, null);
        }

        var dockerfile = GetSandboxDockerfilePath(workspaceRoot);
        _logger.LogInformation("Building sandbox image {Tag} from {Dockerfile}", tag, dockerfile);

        // The workspace root is the build context, so COPY paths in the Dockerfile resolve from
        // the repository root, while -f points at .helix/sandbox.
        var build = await RunProcessAsync("docker", new[] { "build", "-t", tag, "-f", dockerfile, workspaceRoot }, cancellationToken);
        if (build.ExitCode == 0)
        {
            return new(tag, null);
        }

        // Stderr is preferred, but stdout is used when stderr is blank, since build failure text
        // may appear on either stream.
        var error = TrimBuildError(string.IsNullOrWhiteSpace(build.Error) ? build.Output : build.Error);
        _logger.LogWarning(
            "Sandbox image build failed for {Tag}; falling back to {Fallback}. Build error: {BuildError}",
            tag,
            WorkerImage,
            error);
        return new(WorkerImage, error);
    }

    private static string TrimBuildError(string error)
    {
        var trimmed = error.Trim();
        // Example: a 10,000-character message keeps its first 8,000 characters, and a
        // whitespace-only message becomes empty.
        return trimmed.Length <= MaxBuildErrorCharacters ? trimmed : trimmed[..MaxBuildErrorCharacters];
    }

    /// <summary>
    /// Runs the container as the owner of the host workspace.
    ///
    /// The workspace bind mount is writable and shared with the host dev environment, so the container must
    /// match whoever owns it: setgid repos carry that identity on new files, and a worker writing as
    /// agenthost would both fail on non-traversable dirs and leave files the human repo owner can't edit.
    /// Returns null on failure and lets the image default apply.
    /// </summary>
    private async Task<string?> ResolveWorkspaceUserSpecAsync(string workspaceRoot, CancellationToken cancellationToken)
    {
        // The owner is only looked up on Linux; on other systems no --user option is passed.
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        try
        {
            // stat -c %u:%g prints numeric ids such as 1000:1000, a form docker --user accepts
            // without a matching user name existing in the image.
            var result = await RunProcessAsync("stat", new[] { "-c", "%u:%g", workspaceRoot }, cancellationToken);
            var spec = result.Output.Trim();
            // A non-zero exit or empty output also yields null, but without the warning that the
            // catch block logs.
            return result.ExitCode == 0 && spec.Length > 0 ? spec : null;
        }
        catch
        {
            _logger.LogWarning("Failed to resolve workspace owner for {Workspace}; container will run as image default", workspaceRoot);
            return null;
        }
    }

    public async Task<IReadOnlyCollection<long>> DiscoverRunningRuntimeRepoIdsAsync(
        CancellationToken cancellationToken = default)
    {
        // Docker's name filter matches anywhere in the name, so the prefix check below drops names
        // that merely contain it.
        var result = await RunProcessAsync(
            "docker",
            new[] { "ps", "--filter", $"name={RuntimePrefix}", "--format", "{{.Names}}" },
            cancellationToken);

        // A failing docker ps is treated as no running runtimes rather than as an error.
        if (result.ExitCode != 0)
        {
            return Array.Empty<long>();
        }

        var repoIds = new List<long>();
        foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!line.StartsWith(RuntimePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Names whose remainder is not a whole number, such as helix-worker-repo-abc, are
            // skipped.
            if (long.TryParse(line.Substring(RuntimePrefix.Length), out var repoId))
            {
                repoIds.Add(repoId);
            }
        }

        return repoIds;
    }

    private async Task<bool> IsReusableAsync(string runtimeId, string workspaceRoot, CancellationToken cancellationToken)
    {
        var running = await RunProcessAsync(
            "docker",
            new[] { "inspect", "--format", "{{.State.Running}}", runtimeId },
            cancellationToken);

        // A missing container makes inspect fail and a stopped one prints false, so neither is
        // reusable.
        if (running.ExitCode != 0 || !running.Output.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The template prints each mount as destination=source followed by a semicolon, e.g.
        // "/workspace=/srv/clones/42;".
        var mounts = await RunProcessAsync(
            "docker",
            new[] { "inspect", "--format", "{{range .Mounts}}{{.Destination}}={{.Source}};{{end}}", runtimeId },
            cancellationToken);

        if (mounts.ExitCode != 0)
        {
            return false;
        }

        var desired = NormalizePath(workspaceRoot);
        var hasExpectedMount = false;
        foreach (var pair in mounts.Output.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separatorIndex = pair.IndexOf('=', StringComparison.Ordinal);
            // An index of -1 (no '=') or 0 (empty destination) leaves no usable pair, so the entry
            // is skipped.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var destination = pair.Substring(0, separatorIndex);
            if (!destination.Equals("/workspace", StringComparison.Ordinal))
            {
                continue;
            }

            var source = pair.Substring(separatorIndex + 1);
            // Only the first /workspace mount is compared, and the loop stops there whether or not
            // it matches.
            hasExpectedMount = NormalizePath(source) == desired;
            break;
        }

        if (!hasExpectedMount)
        {
            return false;
        }

        var image = await RunProcessAsync(
            "docker",
            new[] { "inspect", "--format", "{{.Config.Image}}", runtimeId },
            cancellationToken);

        if (image.ExitCode != 0)
        {
            return false;
        }

        // Comparing with the tag a fresh start would use means an added, edited or removed sandbox
        // Dockerfile forces recreation, and a container that fell back to the base image after a
        // failed build is not reused, so the next start retries the build.
        return image.Output.Trim() == ComputeDesiredImageTag(runtimeId, workspaceRoot);
    }

    /// <summary>
    /// Only surrounding whitespace and trailing slashes are removed, so /a/b/ equals /a/b but no
    /// symlinks or relative segments are resolved.
    /// </summary>
    private static string NormalizePath(string path)
        => path.Trim().TrimEnd('/');

    private async Task TryRemoveRuntimeAsync(string runtimeId, CancellationToken cancellationToken)
    {
        try
        {
            // rm -f stops and removes a running container; the non-zero exit for a missing
            // container is ignored because throwOnError is false.
            await RunDockerAsync(new[] { "rm", "-f", runtimeId }, cancellationToken, "remove runtime", throwOnError: false);
        }
        catch
        {
            _logger.LogWarning("Failed to remove docker runtime id={RuntimeId}", runtimeId);
        }
    }

    private async Task RunDockerAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        string operation,
        bool throwOnError = true)
    {
        var result = await RunProcessAsync("docker", arguments, cancellationToken);

        if (result.ExitCode == 0)
        {
            return;
        }

        if (!throwOnError)
        {
            return;
        }

        // Only stderr goes into the message; stdout is dropped.
        throw new InvalidOperationException($"Docker {operation} failed with code {result.ExitCode}: {result.Error}");
    }

    internal static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        // Arguments are added to ArgumentList one by one and passed without shell parsing, so
        // paths containing spaces need no quoting.
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process
        {
            StartInfo = startInfo
        };

        process.Start();
        // Both streams are read while the process runs, not after it exits, so a full pipe buffer
        // cannot stall the child while it is being awaited.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled command is killed with its children rather than left running.
            process.Kill(entireProcessTree: true);
            throw;
        }

        var output = await outputTask;
        var error = await errorTask;

        // The exit code is read only after both streams have been fully drained.
        return new ProcessResult(process.ExitCode, output, error);
    }

    private static string BuildRuntimeId(long projectId)
        => $"{RuntimePrefix}{projectId}";

    /// <summary>
    /// Output and Error hold the complete stdout and stderr text of the finished process.
    /// </summary>
    internal sealed record ProcessResult(int ExitCode, string Output, string Error);
}
