/*
 * Read-only repository queries for one project: branches, submodules, tree listings, file reads,
 * search, commit history and detail, diffs, ref comparisons and blame. Each of the ten methods
 * takes a numeric project id, and six of them also take a reference string naming where to read.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Read-only access to project repositories (branches + files), exposed to the model via the
/// Helix repository MCP server. Defaults to the project's default branch when no reference is given.
/// </summary>
public interface IGitLabRepositoryMcpService
{
    Task<IReadOnlyList<GitLabRepoBranch>> ListBranchesAsync(long projectId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabRepoSubmodule>> ListSubmodulesAsync(
        long projectId, string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// path names the directory to list, and recursive chooses whether entries beneath it are
    /// included or only its direct children.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoTreeEntry>> ListTreeAsync(
        long projectId, string reference, string path, bool recursive, CancellationToken cancellationToken = default);

    Task<GitLabRepoFile> ReadFileAsync(
        long projectId, string filePath, string reference, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabRepoSearchHit>> SearchAsync(
        long projectId, string query, string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// perPage and page step through the history in pages, and path narrows it to commits touching
    /// that path.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoCommit>> ListCommitsAsync(
        long projectId, string reference, string path, int perPage, int page, CancellationToken cancellationToken = default);

    /// <summary>
    /// Commit detail and commit diff are addressed by sha rather than by a reference, so a caller
    /// must already know the commit.
    /// </summary>
    Task<GitLabRepoCommitDetail> GetCommitAsync(long projectId, string sha, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabRepoDiff>> GetCommitDiffAsync(long projectId, string sha, CancellationToken cancellationToken = default);

    /// <summary>
    /// from and to are the two refs compared, and the result carries the commits between them with
    /// their aggregate diff.
    /// </summary>
    Task<GitLabRepoCompare> CompareAsync(long projectId, string from, string to, CancellationToken cancellationToken = default);

    /// <summary>
    /// startLine and endLine bound the window of lines to blame, which IGitService documents as
    /// 1-based and inclusive.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoBlameRange>> BlameAsync(
        long projectId, string filePath, int startLine, int endLine, string reference,
        CancellationToken cancellationToken = default);
}
