/*
 * Runs git as a child process in the host workspace path from the Docker runtime handle to commit
 * chosen paths, push the configured branch, diff and merge against a target branch, and maintain
 * submodules. Every public operation except SetRunContextAsync reads the run context that call
 * stores and throws if it is unset, so it must be called first. All git invocations go through
 * RunGitAsync, which retries rate-limited failures with capped exponential backoff and can turn a
 * nonzero exit into an exception. A merge that UpdateFromTargetAsync stops on conflicts stays in
 * progress for CompleteMergeAsync or AbortMergeAsync to finish or undo.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Helix.Core.Services;

/// <summary>
/// Runs constrained git operations (commits, pushes, merges from the target branch
/// and submodule maintenance) on the workspace of the configured run context.
/// </summary>
internal sealed class GitRemoteMcpService(
    DockerRuntimeHandle dockerRuntimeHandle,
    ILogger<GitRemoteMcpService> logger) : IGitRemoteMcpService
{
    /// <summary>
    /// Cap on the patch text returned by GetTargetDiffAsync; TrimToLimit keeps only the first
    /// 60,000 characters, so a longer patch is cut wherever that count falls, possibly mid-line.
    /// </summary>
    private const int MaxPatchCharacters = 60_000;

    /// <summary>
    /// Maximum number of automatic retries when a git command is rate limited.
    /// </summary>
    private const int MaxRateLimitRetries = 5;

    /// <summary>
    /// Base (minimum) backoff before a rate-limited git command is retried.
    /// The delay grows exponentially (base * 2^attempt) with jitter,
    /// capped at <see cref="RateLimitMaxBackoffSeconds"/>.
    /// </summary>
    private const double RateLimitBaseBackoffSeconds = 2;

    /// <summary>
    /// Maximum backoff before a rate-limited git command is retried.
    /// Keeps each retry reasonably short without giving up too early.
    /// </summary>
    private const double RateLimitMaxBackoffSeconds = 30;
    /// <summary>
    /// Single context shared by every operation; null until SetRunContextAsync runs, then replaced
    /// as a whole by each later call.
    /// </summary>
    private GitRemoteRunContext? _context;

    /// <summary>
    /// Only Remote and Branch are required; TargetBranch may be blank because
    /// ResolveTargetBranchAsync falls back to the remote's default branch. The method completes
    /// synchronously.
    /// </summary>
    public Task SetRunContextAsync(GitRemoteRunContext context, CancellationToken cancellationToken = default)
    {
        // Checked before validation, so a cancelled token leaves the previous context in place
        // even when the new one is valid.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(context.Remote))
        {
            throw new ArgumentException("Remote must not be empty.", nameof(context));
        }

        if (string.IsNullOrWhiteSpace(context.Branch))
        {
            throw new ArgumentException("Branch must not be empty.", nameof(context));
        }

        // Stored as given: Remote and Branch are not trimmed here, while TargetBranch is trimmed
        // when it is resolved.
        _context = context;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stages and commits only the requested paths and returns the resulting HEAD; when those paths
    /// have no staged differences, no commit is made and the current HEAD is returned instead.
    /// </summary>
    public async Task<GitRemoteCommitResult> CommitAsync(
        GitRemoteCommitRequest request,
        CancellationToken cancellationToken = default)
    {
        var context = _context ?? throw new InvalidOperationException("Run context is not configured.");
        if (request.RelativePaths.Count == 0)
        {
            throw new ArgumentException("At least one path must be provided.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw new ArgumentException("Commit message must not be empty.", nameof(request));
        }

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        // The LINQ query below is only run by ToList, so the submodule reset happens even when a
        // path later fails validation.
        await ResetSubmodulesAsync(repositoryRoot, cancellationToken);

        // Example: "src\\a.cs", " src/a.cs " and "src//a.cs" all normalize to "src/a.cs" and
        // collapse to one entry; the ordinal comparison keeps "Src/a.cs" separate.
        var normalizedPaths = request.RelativePaths
            .Select(NormalizeAndValidateRelativePath)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The "--" separator makes git read every following argument as a pathspec, even one that
        // starts with a dash.
        var addArguments = new List<string> { "add", "--" };
        addArguments.AddRange(normalizedPaths);
        await RunGitAsync(repositoryRoot, addArguments, cancellationToken, throwOnError: true);

        var diffCheck = new List<string> { "diff", "--cached", "--quiet", "--" };
        diffCheck.AddRange(normalizedPaths);
        // With --quiet, git exits 0 when the staged content of these paths matches HEAD and 1 when
        // it differs, so a nonzero exit here means there is something to commit rather than an
        // error.
        var diff = await RunGitAsync(repositoryRoot, diffCheck, cancellationToken, throwOnError: false);

        if (diff.ExitCode == 0)
        {
            // The result still lists the normalized paths even though nothing new was committed.
            var existingHead = await RunGitAsync(repositoryRoot, ["rev-parse", "HEAD"], cancellationToken, throwOnError: true);
            logger.LogInformation(
                "No staged changes for {PathCount} paths; returning existing HEAD {CommitSha}",
                normalizedPaths.Count,
                existingHead.Output.Trim());
            return new GitRemoteCommitResult(existingHead.Output.Trim(), normalizedPaths);
        }

        // A commit with pathspecs records only those paths, so other changes already staged in the
        // index stay out of this commit. The message is passed as one argument, so no shell
        // quoting applies.
        var commitArguments = new List<string> { "commit", "-m", request.Message, "--" };
        commitArguments.AddRange(normalizedPaths);
        await RunGitAsync(repositoryRoot, commitArguments, cancellationToken, throwOnError: true);

        var head = await RunGitAsync(repositoryRoot, ["rev-parse", "HEAD"], cancellationToken, throwOnError: true);
        var commitSha = head.Output.Trim();

        logger.LogInformation("Created constrained commit {CommitSha} for {PathCount} paths", commitSha, normalizedPaths.Count);
        return new GitRemoteCommitResult(commitSha, normalizedPaths);
    }

    /// <summary>
    /// Pushes whatever the local branch currently holds; it does not commit first.
    /// </summary>
    public async Task<GitRemotePushResult> PushAsync(CancellationToken cancellationToken = default)
    {
        var context = _context ?? throw new InvalidOperationException("Run context is not configured.");

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        await ResetSubmodulesAsync(repositoryRoot, cancellationToken);
        var pushResult = await PushBranchAsync(repositoryRoot, context, cancellationToken);

        logger.LogInformation("Pushed constrained branch {Branch} to {Remote}", context.Branch, context.Remote);
        return new GitRemotePushResult(context.Remote, context.Branch, pushResult);
    }

    /// <summary>
    /// Describes what merging the target would bring in: the triple-dot range compares the merge
    /// base of HEAD and the target with the target tip. Apart from the fetch in
    /// ResolveTargetBranchAsync, it does not change the repository.
    /// </summary>
    public async Task<GitRemoteTargetDiffResult> GetTargetDiffAsync(
        GitRemoteTargetDiffRequest request,
        CancellationToken cancellationToken = default)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Run context is not configured.");
        }

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        var (targetBranch, targetRef) = await ResolveTargetBranchAsync(repositoryRoot, cancellationToken);

        var mergeBase = await RunGitAsync(repositoryRoot, ["merge-base", "HEAD", targetRef], cancellationToken, throwOnError: true);
        var changedFilesResult = await RunGitAsync(repositoryRoot, ["diff", "--name-only", $"HEAD...{targetRef}"], cancellationToken, throwOnError: true);
        var statResult = await RunGitAsync(repositoryRoot, ["diff", "--stat", $"HEAD...{targetRef}"], cancellationToken, throwOnError: true);

        string? patch = null;
        if (request.IncludePatch)
        {
            var patchResult = await RunGitAsync(repositoryRoot, ["diff", $"HEAD...{targetRef}"], cancellationToken, throwOnError: true);
            // Only the patch is truncated; the file list and stat output are returned whole.
            patch = TrimToLimit(patchResult.Output);
        }

        // Each line is trimmed and blank lines dropped, so an empty diff gives an empty list.
        var changedFiles = SplitLines(changedFilesResult.Output);

        logger.LogInformation(
            "Computed incoming diff from {Target} with {FileCount} changed files",
            targetBranch,
            changedFiles.Count);

        return new GitRemoteTargetDiffResult(
            targetBranch,
            mergeBase.Output.Trim(),
            changedFiles,
            statResult.Output,
            patch);
    }

    /// <summary>
    /// Merges the resolved target into the current branch. A clean merge is pushed and followed by
    /// a submodule update. A conflicted merge is left in progress and its files returned. Any other
    /// failure is aborted and thrown.
    /// </summary>
    public async Task<GitRemoteUpdateResult> UpdateFromTargetAsync(CancellationToken cancellationToken = default)
    {
        var context = _context ?? throw new InvalidOperationException("Run context is not configured.");
        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;

        var (targetBranch, targetRef) = await ResolveTargetBranchAsync(repositoryRoot, cancellationToken);
        // throwOnError is false because a conflicted merge exits nonzero and is handled below.
        // --no-edit accepts git's default merge message. An already up-to-date merge also exits 0
        // and still leads to a push.
        var merge = await RunGitAsync(repositoryRoot, ["merge", "--no-edit", targetRef], cancellationToken, throwOnError: false);

        if (merge.ExitCode == 0)
        {
            var head = await RunGitAsync(repositoryRoot, ["rev-parse", "HEAD"], cancellationToken, throwOnError: true);
            // The push comes before the submodule update, and a submodule update failure is only
            // logged, so it cannot undo or fail the reported push.
            var pushOutput = await PushBranchAsync(repositoryRoot, context, cancellationToken);
            await UpdateSubmodulesAsync(repositoryRoot, cancellationToken);
            logger.LogInformation(
                "Merged {Target} into {Branch} cleanly and pushed",
                targetBranch,
                context.Branch);
            return new GitRemoteUpdateResult(
                targetBranch,
                true,
                [],
                head.Output.Trim(),
                Pushed: true,
                Combine(merge) + pushOutput);
        }

        // --diff-filter=U lists only unmerged paths, which are the files still in conflict.
        var conflictResult = await RunGitAsync(repositoryRoot, ["diff", "--name-only", "--diff-filter=U"], cancellationToken, throwOnError: false);
        var conflictFiles = SplitLines(conflictResult.Output);

        if (conflictFiles.Count == 0)
        {
            // A failure with no conflicted files is rolled back so no half-done merge remains; a
            // failure of the abort itself is ignored before throwing.
            await RunGitAsync(repositoryRoot, ["merge", "--abort"], cancellationToken, throwOnError: false);
            throw new InvalidOperationException($"Merge of {targetBranch} failed without conflicts: {Combine(merge)}");
        }

        logger.LogInformation(
            "Merge of {Target} into {Branch} produced {Count} conflicted files",
            targetBranch,
            context.Branch,
            conflictFiles.Count);

        // The merge stays in progress with MERGE_HEAD set, which is what CompleteMergeAsync and
        // AbortMergeAsync require. No HEAD is reported because no commit was made.
        return new GitRemoteUpdateResult(targetBranch, false, conflictFiles, null, Pushed: false, Combine(merge));
    }

    /// <summary>
    /// Finishes a merge left by UpdateFromTargetAsync: it requires MERGE_HEAD, refuses while git
    /// still records unmerged paths, stages everything, rejects the result if the staged diff check
    /// fails, commits, pushes and updates submodules.
    /// </summary>
    public async Task<GitRemoteCompleteMergeResult> CompleteMergeAsync(CancellationToken cancellationToken = default)
    {
        var context = _context ?? throw new InvalidOperationException("Run context is not configured.");
        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        await EnsureMergeInProgressAsync(repositoryRoot, cancellationToken);

        var conflictResult = await RunGitAsync(repositoryRoot, ["diff", "--name-only", "--diff-filter=U"], cancellationToken, throwOnError: false);
        var unresolved = SplitLines(conflictResult.Output);
        if (unresolved.Count > 0)
        {
            throw new InvalidOperationException(
                $"Cannot complete merge; unresolved conflicts remain: {string.Join(", ", unresolved)}");
        }

        // "add -A" stages every change in the work tree, including deletions and files outside the
        // merge, so any other edits also go into the merge commit.
        await RunGitAsync(repositoryRoot, ["add", "-A"], cancellationToken, throwOnError: true);

        // git diff --check exits nonzero for leftover conflict markers and also for whitespace
        // errors such as trailing spaces; either one stops the commit with this message.
        var check = await RunGitAsync(repositoryRoot, ["diff", "--cached", "--check"], cancellationToken, throwOnError: false);
        if (check.ExitCode != 0)
        {
            throw new InvalidOperationException($"Conflict markers remain in staged changes: {Combine(check)}");
        }

        // --no-edit reuses the merge message git prepared when the merge started.
        await RunGitAsync(repositoryRoot, ["commit", "--no-edit"], cancellationToken, throwOnError: true);

        var head = await RunGitAsync(repositoryRoot, ["rev-parse", "HEAD"], cancellationToken, throwOnError: true);
        var pushOutput = await PushBranchAsync(repositoryRoot, context, cancellationToken);
        await UpdateSubmodulesAsync(repositoryRoot, cancellationToken);

        logger.LogInformation("Completed merge commit {CommitSha} on {Branch} and pushed", head.Output.Trim(), context.Branch);
        return new GitRemoteCompleteMergeResult(head.Output.Trim(), Pushed: true, pushOutput);
    }

    /// <summary>
    /// Throws unless a merge is in progress, then lets git restore the pre-merge state. A failing
    /// abort throws through RunGitAsync.
    /// </summary>
    public async Task<GitRemoteAbortMergeResult> AbortMergeAsync(CancellationToken cancellationToken = default)
    {
        var context = _context ?? throw new InvalidOperationException("Run context is not configured.");
        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        await EnsureMergeInProgressAsync(repositoryRoot, cancellationToken);

        var result = await RunGitAsync(repositoryRoot, ["merge", "--abort"], cancellationToken, throwOnError: true);
        logger.LogInformation("Aborted in-progress merge on {Branch}", context.Branch);
        return new GitRemoteAbortMergeResult(Combine(result));
    }

    /// <summary>
    /// The path goes through the same normalization as commit paths, so rooted or ".." paths are
    /// rejected before git runs. The URL is trimmed before use and logging.
    /// </summary>
    public async Task<GitRemoteSubmoduleResult> AddSubmoduleAsync(GitRemoteAddSubmoduleRequest request, CancellationToken cancellationToken = default)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Run context is not configured.");
        }

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            throw new ArgumentException("Submodule URL must not be empty.", nameof(request));
        }

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        var normalizedPath = NormalizeAndValidateRelativePath(request.Path);
        // Failure does not throw here; the success flag and details from GitSubmodules are
        // returned to the caller as they are.
        var (success, details) = await GitSubmodules.AddAsync(repositoryRoot, request.Url.Trim(), normalizedPath, cancellationToken);

        if (success)
        {
            logger.LogInformation("Added submodule {Path} from {Url}", normalizedPath, request.Url.Trim());
        }
        else
        {
            logger.LogWarning("Failed to add submodule {Path} from {Url}: {Details}", normalizedPath, request.Url.Trim(), details);
        }

        return new GitRemoteSubmoduleResult(success, details);
    }

    public async Task<GitRemoteSubmoduleResult> SyncSubmodulesAsync(CancellationToken cancellationToken = default)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Run context is not configured.");
        }

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        var (success, details) = await GitSubmodules.SyncAsync(repositoryRoot, cancellationToken);

        if (success)
        {
            logger.LogInformation("Synchronized submodules to their recorded commits");
        }
        else
        {
            logger.LogWarning("Failed to synchronize submodules: {Details}", details);
        }

        return new GitRemoteSubmoduleResult(success, details);
    }

    public async Task<GitRemoteSubmoduleResult> UpdateSubmodulesRemoteAsync(CancellationToken cancellationToken = default)
    {
        if (_context is null)
        {
            throw new InvalidOperationException("Run context is not configured.");
        }

        var repositoryRoot = dockerRuntimeHandle.HostWorkspacePath;
        var (success, details) = await GitSubmodules.UpdateRemoteAsync(repositoryRoot, cancellationToken);

        if (success)
        {
            logger.LogInformation("Updated submodules to their latest upstream commits");
        }
        else
        {
            logger.LogWarning("Failed to update submodules to upstream: {Details}", details);
        }

        return new GitRemoteSubmoduleResult(success, details);
    }

    /// <summary>
    /// The explicit refspec pushes only the local branch, under the same name on the remote,
    /// whatever upstream is configured. Without a force flag, a non-fast-forward push fails and
    /// throws once the rate-limit retries end.
    /// </summary>
    private async Task<string> PushBranchAsync(string repositoryRoot, GitRemoteRunContext context, CancellationToken cancellationToken)
    {
        var push = await RunGitAsync(
            repositoryRoot,
            ["push", context.Remote, $"refs/heads/{context.Branch}:refs/heads/{context.Branch}"],
            cancellationToken,
            throwOnError: true);
        return push.Output;
    }

    /// <summary>
    /// Updates (or initializes) the workspace's submodules to the commits they are
    /// recorded at. That keeps submodules in step with a branch merged from the target branch;
    /// an update failure is logged but does not fail the merge operation itself.
    /// </summary>
    private async Task UpdateSubmodulesAsync(string repositoryRoot, CancellationToken cancellationToken)
    {
        // A non-null return is treated as an error message; it is logged, and the caller's merge
        // result still counts as successful.
        var error = await GitSubmodules.UpdateAsync(repositoryRoot, cancellationToken);
        if (error is not null)
        {
            logger.LogWarning("Submodule update after merge failed: {Error}", error);
        }
    }

    /// <summary>
    /// Resets submodule work trees so extraneous/locally modified submodule files do not break local git operations.
    /// </summary>
    private async Task ResetSubmodulesAsync(string repositoryRoot, CancellationToken cancellationToken)
    {
        // Without a .gitmodules file the repository has no submodules, so no git processes are
        // started.
        if (!File.Exists(Path.Combine(repositoryRoot, ".gitmodules")))
        {
            return;
        }

        // Both commands run in every nested submodule; their failures are ignored so a broken
        // submodule cannot block the commit or push that follows.
        await RunGitAsync(
            repositoryRoot,
            ["submodule", "foreach", "--recursive", "git", "reset", "--hard"],
            cancellationToken,
            throwOnError: false);

        // -fd removes untracked files and directories; without -x, ignored files are kept.
        await RunGitAsync(
            repositoryRoot,
            ["submodule", "foreach", "--recursive", "git", "clean", "-fd"],
            cancellationToken,
            throwOnError: false);
    }

    /// <summary>
    /// Fetches refs and resolves the remote-qualified target ref.
    /// Tries the configured target branch first, then falls back to the remote's HEAD.
    /// Returns both the short branch name and the fully qualified ref (remote/branch).
    /// </summary>
    private async Task<(string Branch, string Ref)> ResolveTargetBranchAsync(string repositoryRoot, CancellationToken cancellationToken)
    {
        // Callers check _context before calling this method, which is why the null-forgiving
        // operator is used.
        var context = _context!;
        // --prune drops remote-tracking refs for deleted branches, so a target branch removed on
        // the remote fails the check below and falls back to the remote HEAD.
        await RunGitAsync(
            repositoryRoot,
            ["fetch", "--prune", context.Remote],
            cancellationToken,
            throwOnError: true);

        // Example: Remote "origin" and TargetBranch " develop " give the candidate "develop",
        // checked against refs/remotes/origin/develop and returned as ("develop",
        // "origin/develop").
        if (!string.IsNullOrWhiteSpace(context.TargetBranch))
        {
            var candidateBranch = context.TargetBranch.Trim();
            var configuredRef = $"{context.Remote}/{candidateBranch}";
            var verifyConfigured = await RunGitAsync(
                repositoryRoot,
                ["show-ref", "--verify", "--quiet", $"refs/remotes/{configuredRef}"],
                cancellationToken,
                throwOnError: false);

            if (verifyConfigured.ExitCode == 0)
            {
                return (candidateBranch, configuredRef);
            }
        }

        // When the remote HEAD symbolic ref exists, this prints the tracking name of the default
        // branch, for example "origin/main".
        var originHead = await RunGitAsync(
            repositoryRoot,
            ["rev-parse", "--abbrev-ref", $"{context.Remote}/HEAD"],
            cancellationToken,
            throwOnError: false);

        var resolvedRef = originHead.ExitCode == 0 ? originHead.Output.Trim() : string.Empty;
        if (string.IsNullOrEmpty(resolvedRef))
        {
            // set-head --auto asks the remote for its default branch and records it locally, so
            // the second rev-parse can succeed when the first one could not.
            await RunGitAsync(
                repositoryRoot,
                ["remote", "set-head", context.Remote, "--auto"],
                cancellationToken,
                throwOnError: false);

            var retry = await RunGitAsync(
                repositoryRoot,
                ["rev-parse", "--abbrev-ref", $"{context.Remote}/HEAD"],
                cancellationToken,
                throwOnError: false);

            // If the remote HEAD still cannot be resolved, "<remote>/main" is used; whether that
            // ref exists is not checked here.
            resolvedRef = retry.ExitCode == 0 ? retry.Output.Trim() : $"{context.Remote}/main";
        }

        // Example: "origin/main" becomes the bare name "main"; a ref without the remote prefix is
        // returned unchanged as both values.
        var prefix = $"{context.Remote}/";
        var bareBranch = resolvedRef.StartsWith(prefix, StringComparison.Ordinal)
            ? resolvedRef[prefix.Length..]
            : resolvedRef;

        return (bareBranch, resolvedRef);
    }

    /// <summary>
    /// MERGE_HEAD exists only while a merge is unfinished, so its absence means there is nothing to
    /// complete or abort.
    /// </summary>
    private async Task EnsureMergeInProgressAsync(string repositoryRoot, CancellationToken cancellationToken)
    {
        var mergeHead = await RunGitAsync(
            repositoryRoot,
            ["rev-parse", "--verify", "--quiet", "MERGE_HEAD"],
            cancellationToken,
            throwOnError: false);

        if (mergeHead.ExitCode != 0)
        {
            throw new InvalidOperationException("No merge is in progress.");
        }
    }

    /// <summary>
    /// Splitting on '\n' plus TrimEntries also strips the '\r' of CRLF output.
    /// </summary>
    private static List<string> SplitLines(string value)
    {
        return value
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    private static string TrimToLimit(string value)
    {
        return value.Length <= MaxPatchCharacters
            ? value
            : value[..MaxPatchCharacters];
    }

    /// <summary>
    /// Output and Error are joined with no separator; stderr is added only when it holds
    /// non-whitespace text.
    /// </summary>
    private static string Combine(CommandResult result)
    {
        return string.IsNullOrWhiteSpace(result.Error)
            ? result.Output
            : result.Output + result.Error;
    }

    /// <summary>
    /// Example: "..\\lib" becomes "../lib" and is rejected for its ".." segment, while "/etc/x" is
    /// rejected as rooted. Empty segments are dropped, and "." segments are kept as written.
    /// </summary>
    private static string NormalizeAndValidateRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Path must not be empty.", nameof(value));
        }

        var normalized = value.Replace('\\', '/').Trim();
        if (Path.IsPathRooted(normalized))
        {
            throw new ArgumentException($"Path must be relative: {value}", nameof(value));
        }

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment == ".."))
        {
            throw new ArgumentException($"Path traversal is not allowed: {value}", nameof(value));
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Runs git until it succeeds, fails for a reason other than rate limiting, or uses up its
    /// retries; at most six runs in total.
    /// </summary>
    private async Task<CommandResult> RunGitAsync(
        string workingDirectory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        bool throwOnError)
    {
        var attempt = 0;

        while (true)
        {
            var result = await RunGitOnceAsync(workingDirectory, arguments, cancellationToken);

            // A rate-limited failure on the last allowed attempt ends up here as well, so it
            // throws or is returned like any other failure.
            if (result.ExitCode == 0 || !IsRateLimited(result) || attempt >= MaxRateLimitRetries)
            {
                if (result.ExitCode != 0 && throwOnError)
                {
                    // stderr is preferred in the message because git writes its errors there;
                    // stdout is used only when stderr is blank.
                    var details = string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error;
                    throw new InvalidOperationException($"Git command failed ({string.Join(' ', arguments)}): {details}");
                }

                return result;
            }

            attempt++;
            // Attempts 1 to 5 wait about 2, 4, 8, 16 and 30 seconds, or about 60 seconds plus up
            // to 5 seconds of jitter in all.
            var delay = GetRateLimitBackoff(attempt);
            logger.LogWarning(
                "Git command ({Command}) was rate limited by the remote; retrying in {DelaySeconds:F1}s (attempt {Attempt}/{MaxAttempts})",
                string.Join(' ', arguments),
                delay.TotalSeconds,
                attempt,
                MaxRateLimitRetries);
            // Cancellation during the wait ends the loop with an exception instead of running git
            // again.
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Arguments go through ArgumentList one by one, so git gets each value unchanged and no shell
    /// parsing occurs.
    /// </summary>
    private static async Task<CommandResult> RunGitOnceAsync(
        string workingDirectory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Both streams are read at the same time as the process runs, so a full stdout or stderr
        // pipe cannot block git before it exits.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled command is killed with its children, so it holds no repository locks.
            process.Kill(entireProcessTree: true);
            throw;
        }

        // After the process exits, the read tasks finish with the complete text of each stream.
        var output = await outputTask;
        var error = await errorTask;

        return new CommandResult(process.ExitCode, output, error);
    }

    /// <summary>
    /// Detects a rate-limited (HTTP 429 retry) response from git/libcurl.
    /// Matches the known libcurl message "The requested URL returned error: 429 Retry later".
    /// </summary>
    private static bool IsRateLimited(CommandResult result) =>
        result.Error.Contains("Retry later", StringComparison.OrdinalIgnoreCase)
        || result.Error.Contains("error: 429", StringComparison.OrdinalIgnoreCase)
        || result.Error.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exponential backoff with jitter: 2s, 4s, 8s, 16s, 30s (capped), plus up to 1s random jitter.
    /// </summary>
    private static TimeSpan GetRateLimitBackoff(int attempt)
    {
        // Example: attempt 3 gives min(30, 2 * 2^2) = 8 seconds; attempt 5 gives min(30, 32) = 30.
        var seconds = Math.Min(
            RateLimitMaxBackoffSeconds,
            RateLimitBaseBackoffSeconds * Math.Pow(2, attempt - 1));
        // NextDouble returns a value in [0, 1), so each delay rises by under one second, which
        // spreads out retries that start at the same moment.
        var jitter = Random.Shared.NextDouble();
        return TimeSpan.FromSeconds(seconds + jitter);
    }

    /// <summary>
    /// Output and Error hold the raw stream text; callers trim it where they need a bare value such
    /// as a commit SHA.
    /// </summary>
    private sealed record CommandResult(int ExitCode, string Output, string Error);
}
