/*
 * Maps each project id to a folder under the configured workspace directory that holds the
 * project's git clone and its logs, and drives git through GitSubmodules.RunAsync to create and
 * refresh those clones. EnsureRepoCloneAsync asks the git service for the clone URL, clones or
 * fetches, puts the branch in place, then updates submodules and reports the outcome.
 * DiscoverRepoCloneIds and RemoveRepoCloneAsync read and delete the layout that GetRepoClonePath
 * builds. Steps that must work throw on failure, while probe steps only yield a boolean.
 */
using System.Globalization;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Lays out the workspace as <c>&lt;workspace_dir&gt;/&lt;projectId&gt;/repo</c> (the clone) and
/// <c>&lt;workspace_dir&gt;/&lt;projectId&gt;/logs</c>, and keeps each clone on the run's branch.
/// </summary>
internal sealed class WorkspaceRootProvider(IConfigService configService, IGitService gitService) : IWorkspaceRootProvider
{
    private const string RepoFolder = "repo";
    private const string LogsFolder = "logs";

    /// <summary>
    /// Resolved once, at construction, so a relative WorkspaceDir is taken against the current
    /// directory of that moment.
    /// </summary>
    public string WorkspaceRoot { get; } = Path.GetFullPath(configService.Config.Orchestrator.WorkspaceDir);

    public string GetRepoClonePath(long projectId) => Path.Combine(ProjectFolder(projectId), RepoFolder);

    public string GetLogsDirectoryPath(long projectId) => Path.Combine(ProjectFolder(projectId), LogsFolder);

    public IReadOnlyCollection<long> DiscoverRepoCloneIds()
    {
        // A workspace that was never created gives an empty list rather than an exception from
        // EnumerateDirectories.
        if (!Directory.Exists(WorkspaceRoot))
        {
            return [];
        }

        // Only folders named by a plain unsigned decimal count, since NumberStyles.None admits no
        // sign or whitespace: "42" gives 42, while "-3", " 42" or "tmp" are dropped. A project
        // folder without repo/.git, such as one holding only logs, is also left out.
        return Directory.EnumerateDirectories(WorkspaceRoot)
            .Select(folder => long.TryParse(Path.GetFileName(folder), NumberStyles.None, CultureInfo.InvariantCulture, out long id) ? id : (long?)null)
            .OfType<long>()
            .Where(id => Directory.Exists(Path.Combine(GetRepoClonePath(id), ".git")))
            .ToList();
    }

    public Task RemoveRepoCloneAsync(long projectId, CancellationToken cancellationToken = default)
    {
        string clonePath = GetRepoClonePath(projectId);
        if (Directory.Exists(clonePath))
        {
            // Only the repo folder goes; the logs folder beside it is kept. The work is
            // synchronous, so the token is never consulted and the task returned is already
            // complete.
            Directory.Delete(clonePath, recursive: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clones the project when it has no clone yet, else fetches; then checks out
    /// <paramref name="branchName"/>, cutting it from <c>origin/HEAD</c> when the remote has no such branch.
    /// </summary>
    public async Task<RepoCloneResult> EnsureRepoCloneAsync(WorkItem workItem, string branchName, CancellationToken cancellationToken = default)
    {
        string clonePath = GetRepoClonePath(workItem.ProjectId);
        string cloneUrl = await gitService.GetProjectCloneUrlAsync(workItem.ProjectId, cancellationToken);
        // Whether repo/.git exists decides between a fresh clone and a fetch.
        if (!Directory.Exists(Path.Combine(clonePath, ".git")))
        {
            // The clone runs from the project folder and names repo as its target, so that parent
            // must exist first.
            Directory.CreateDirectory(ProjectFolder(workItem.ProjectId));
            await GitAsync(ProjectFolder(workItem.ProjectId), cancellationToken, "clone", cloneUrl, RepoFolder);
            // A clone-local identity lets commits made here succeed without any global git
            // configuration.
            await GitAsync(clonePath, cancellationToken, "config", "user.name", "Helix");
            await GitAsync(clonePath, cancellationToken, "config", "user.email", "helix@localhost");
        }
        else
        {
            // Resetting origin first makes the fetch use the URL just obtained; --prune drops
            // remote-tracking refs of branches deleted upstream, so the remote check below does
            // not see stale ones.
            await GitAsync(clonePath, cancellationToken, "remote", "set-url", "origin", cloneUrl);
            await GitAsync(clonePath, cancellationToken, "fetch", "--prune", "origin");
        }

        // rev-parse --verify --quiet exits non-zero without output when the ref is missing, which
        // SucceedsAsync turns into false rather than an exception; both checks see the refs as
        // they are after the fetch.
        bool localExists = await SucceedsAsync(clonePath, cancellationToken, "rev-parse", "--verify", "--quiet", "refs/heads/" + branchName);
        bool remoteExists = await SucceedsAsync(clonePath, cancellationToken, "rev-parse", "--verify", "--quiet", "refs/remotes/origin/" + branchName);
        if (localExists)
        {
            await GitAsync(clonePath, cancellationToken, "checkout", branchName);
            if (remoteExists)
            {
                // Takes what others pushed when the local branch has nothing of its own on top.
                _ = await SucceedsAsync(clonePath, cancellationToken, "merge", "--ff-only", "origin/" + branchName);
            }
        }
        else
        {
            // When origin has the branch, the new local branch starts at its tip, so work already
            // pushed under that name is kept.
            await GitAsync(clonePath, cancellationToken, "checkout", "-b", branchName, remoteExists ? "origin/" + branchName : "origin/HEAD");
        }

        // A submodule problem that UpdateAsync reports as text is passed on in the result instead
        // of failing the call.
        string? submoduleError = await GitSubmodules.UpdateAsync(clonePath, cancellationToken);
        return new RepoCloneResult(clonePath, submoduleError, File.Exists(Path.Combine(clonePath, ".gitmodules")));
    }

    private string ProjectFolder(long projectId) =>
        Path.Combine(WorkspaceRoot, projectId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Used for steps that must succeed; any non-zero exit throws InvalidOperationException.
    /// </summary>
    private static async Task GitAsync(string workingDirectory, CancellationToken cancellationToken, params string[] arguments)
    {
        (int exitCode, _, string error) = await GitSubmodules.RunAsync(workingDirectory, arguments, cancellationToken);
        if (exitCode != 0)
        {
            // The clone URL carries the token, so the failing command is named by its verb only.
            throw new InvalidOperationException($"git {arguments[0]} failed with exit code {exitCode}: {error.Trim()}");
        }
    }

    /// <summary>
    /// Used for probes whose failure is itself the answer; stderr and stdout are ignored.
    /// </summary>
    private static async Task<bool> SucceedsAsync(string workingDirectory, CancellationToken cancellationToken, params string[] arguments) =>
        (await GitSubmodules.RunAsync(workingDirectory, arguments, cancellationToken)).ExitCode == 0;
}
