using System.Diagnostics;

namespace Helix.Core.Services;

/// <summary>Runs the git submodule commands for a repository's working copy, passing embedded access tokens.</summary>
/// <remarks>This helper derives one <c>url.&lt;credentialed&gt;.insteadOf</c> rewrite from the remote named <c>origin</c>,
/// so only submodule HTTPS URLs that match the <c>origin</c> remote's scheme and host receive its credentials.</remarks>
internal static class GitSubmodules
{
    private const int MaxErrorCharacters = 4000;

    /// <summary>Recursively initializes and updates every submodule; returns <see langword="null"/> when successful or a trimmed error message.</summary>
    public static async Task<string?> UpdateAsync(string repositoryRoot, CancellationToken cancellationToken = default)
    {
        string gitmodulesPath = Path.Combine(repositoryRoot, ".gitmodules");
        if (!File.Exists(gitmodulesPath))
        {
            // A repository without .gitmodules counts as success with nothing to report.
            return null;
        }

        IReadOnlyList<string> authArgs = await BuildAuthArgsAsync(repositoryRoot, cancellationToken);
        // Sync copies URLs from .gitmodules into the local config before update, so changed
        // submodule URLs take effect; its result is ignored and only the update decides success.
        _ = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "sync", "--recursive"], cancellationToken);
        (int exitCode, _, string error) = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "update", "--init", "--recursive"], cancellationToken);
        if (exitCode == 0)
        {
            return null;
        }

        string trimmed = error.Trim();
        // Long messages keep only their first 4000 characters.
        return trimmed.Length <= MaxErrorCharacters ? trimmed : trimmed[..MaxErrorCharacters];
    }

    /// <summary>Adds a new submodule at the given path using the given HTTPS clone URL; returns whether it succeeded and the command output.</summary>
    public static async Task<(bool Success, string Details)> AddAsync(string repositoryRoot, string url, string relativePath, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> authArgs = await BuildAuthArgsAsync(repositoryRoot, cancellationToken);
        (int exitCode, string output, string error) = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "add", "--", url, relativePath], cancellationToken);
        return (exitCode == 0, CombineDetails(output, error));
    }

    /// <summary>Checks each submodule out to the exact commit the superproject records, discarding local changes; a missing .gitmodules is treated as nothing to do.</summary>
    public static async Task<(bool Success, string Details)> SyncAsync(string repositoryRoot, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path.Combine(repositoryRoot, ".gitmodules")))
        {
            return (true, "No submodules are configured.");
        }

        IReadOnlyList<string> authArgs = await BuildAuthArgsAsync(repositoryRoot, cancellationToken);
        _ = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "sync", "--recursive"], cancellationToken);
        (int exitCode, string output, string error) = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "update", "--init", "--recursive", "--force"], cancellationToken);
        string details = CombineDetails(output, error);
        // Empty output on success is replaced by a fixed message so callers always get text.
        return (exitCode == 0, string.IsNullOrEmpty(details) ? "Submodules synchronized to their recorded commits." : details);
    }

    /// <summary>Advances each submodule to its latest upstream commit and records the new pointers; a missing .gitmodules is treated as nothing to do.</summary>
    public static async Task<(bool Success, string Details)> UpdateRemoteAsync(string repositoryRoot, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path.Combine(repositoryRoot, ".gitmodules")))
        {
            return (true, "No submodules are configured.");
        }

        IReadOnlyList<string> authArgs = await BuildAuthArgsAsync(repositoryRoot, cancellationToken);
        _ = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "sync", "--recursive"], cancellationToken);
        (int exitCode, string output, string error) = await RunAsync(repositoryRoot, [.. authArgs, "submodule", "update", "--init", "--remote", "--recursive"], cancellationToken);
        string details = CombineDetails(output, error);
        return (exitCode == 0, string.IsNullOrEmpty(details) ? "Submodules updated to their latest upstream commits." : details);
    }

    private static string CombineDetails(string output, string error)
    {
        // Error text wins whenever it has non-whitespace content, even when the command succeeded;
        // standard output is used otherwise.
        string trimmed = (string.IsNullOrWhiteSpace(error) ? output : error).Trim();
        return trimmed.Length <= MaxErrorCharacters ? trimmed : trimmed[..MaxErrorCharacters];
    }

    /// <summary>Returns the working-directory paths configured in <c>.gitmodules</c>, in file order.</summary>
    public static async Task<IReadOnlyList<string>> GetPathsAsync(string repositoryRoot, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path.Combine(repositoryRoot, ".gitmodules")))
        {
            return [];
        }

        (int exitCode, string output, _) = await RunAsync(repositoryRoot, ["config", "--file", ".gitmodules", "--get-regexp", @"^submodule\..*\.path$"], cancellationToken);
        if (exitCode != 0)
        {
            return [];
        }

        var paths = new List<string>();
        // Each line reads "key value"; splitting at the first space keeps paths that contain
        // spaces intact.
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = line.IndexOf(' ', StringComparison.Ordinal);
            // Lines with no space, or with nothing after it, are skipped.
            if (separator > 0 && separator < line.Length - 1)
            {
                paths.Add(line[(separator + 1)..].Trim());
            }
        }

        return paths;
    }

    /// <summary>Builds a <c>git -c url.&lt;credentialed&gt;.insteadOf=&lt;https-url&gt;</c> argument pair from the repository's <c>origin</c> remote URL.</summary>
    private static async Task<IReadOnlyList<string>> BuildAuthArgsAsync(string repositoryRoot, CancellationToken cancellationToken)
    {
        // Returns no arguments when the remote can't be read or its URL doesn't carry embedded credentials.
        (int remoteExitCode, string remoteUrl, _) = await RunAsync(repositoryRoot, ["remote", "get-url", "origin"], cancellationToken);
        if (remoteExitCode != 0 || !Uri.TryCreate(remoteUrl.Trim(), UriKind.Absolute, out Uri? origin))
        {
            return [];
        }

        // Non-HTTPS remotes and HTTPS remotes without user info get no rewrite, and submodules are
        // then fetched with whatever access git has on its own.
        if (origin.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(origin.UserInfo))
        {
            return [];
        }

        // Rewrite every HTTPS request to this host to carry the same credentials; submodule URLs from .gitmodules then receive the token too.
        string httpsPrefix = origin.Scheme + "://" + origin.Authority + "/";
        string credentialedPrefix = $"{origin.Scheme}://{origin.UserInfo}@{origin.Authority}/";
        // These "-c" arguments are spread before the subcommand in every call, because git only
        // reads them in that position.
        return ["-c", "url." + credentialedPrefix + ".insteadOf=" + httpsPrefix];
    }

    internal static async Task<(int ExitCode, string Output, string Error)> RunAsync(string workingDirectory, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (string argument in arguments)
        {
            // ArgumentList passes each value as one argument, so URLs and paths with spaces are
            // not split.
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = new() { StartInfo = startInfo };
        process.Start();
        // Both pipes are drained before waiting for exit, so git cannot block on a full output
        // buffer while this waits for it to finish.
        Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        Task<string> errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled command is killed with its children, so it holds no locks afterwards.
            process.Kill(entireProcessTree: true);
            throw;
        }

        return (process.ExitCode, await outputTask, await errorTask);
    }
}
