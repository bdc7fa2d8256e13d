using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// The repository-tier subset of the GitLab REST API surface (branches, tree, file reads,
/// blob search, commits, diffs, compare, blame), called directly against the configured
/// GitLab base URL. Kept separate from IGitLabPlanningRestApiAdapter so the planning and
/// repository adapter types stay single-responsibility.
/// </summary>
internal interface IGitLabRepositoryRestApiAdapter
{
    /// <summary>
    /// Branch listing takes no ref.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoBranch>> ListBranchesAsync(
        long projectId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabRepoTreeEntry>> ListTreeAsync(
        long projectId, string reference, string path, bool recursive, CancellationToken cancellationToken = default);

    Task<GitLabRepoFile> ReadFileAsync(
        long projectId, string filePath, string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// This backs SearchAsync on the MCP service. reference picks the ref whose blobs are searched.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoSearchHit>> SearchBlobsAsync(
        long projectId, string query, string reference, CancellationToken cancellationToken = default);

    /// <summary>
    /// path and reference are non-nullable here, while IGitService.ListRepositoryCommitsAsync takes
    /// a nullable path.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoCommit>> ListCommitsAsync(
        long projectId, string reference, string path, int perPage, int page,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// sha names a single commit, not a range. Use CompareAsync for two refs.
    /// </summary>
    Task<GitLabRepoCommitDetail> GetCommitAsync(
        long projectId, string sha, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabRepoDiff>> GetCommitDiffAsync(
        long projectId, string sha, CancellationToken cancellationToken = default);

    /// <summary>
    /// The diff runs from the from ref to the to ref, so argument order matters.
    /// </summary>
    Task<GitLabRepoCompare> CompareAsync(
        long projectId, string from, string to, CancellationToken cancellationToken = default);

    /// <summary>
    /// reference is non-nullable here, while IGitService.BlameRepositoryFileAsync takes a nullable
    /// reference.
    /// </summary>
    Task<IReadOnlyList<GitLabRepoBlameRange>> BlameAsync(
        long projectId, string filePath, int startLine, int endLine, string reference,
        CancellationToken cancellationToken = default);
}
