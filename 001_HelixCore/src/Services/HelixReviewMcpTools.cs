using System.ComponentModel;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using ModelContextProtocol.Server;

namespace Helix.Core.Services;

/// <summary>
/// The review run's tools: the staged-review tools over <see cref="IReviewMcpService"/>, and the
/// read-only GitLab tools that <c>ReviewJobWorker</c> names, with the same names and arguments as in
/// <see cref="HelixChatMcpTools"/>. Nothing here changes repository content.
/// </summary>
[McpServerToolType]
internal sealed class HelixReviewMcpTools(
    IReviewMcpService reviewMcpService,
    IGitLabRepositoryMcpService gitLabRepositoryMcpService,
    IGitLabIssueMrMcpService gitLabIssueMrMcpService,
    IGitLabWikiMcpService gitLabWikiMcpService)
{
    private readonly IReviewMcpService _reviewMcpService = reviewMcpService;
    private readonly IGitLabRepositoryMcpService _gitLabRepositoryMcpService = gitLabRepositoryMcpService;
    private readonly IGitLabIssueMrMcpService _gitLabIssueMrMcpService = gitLabIssueMrMcpService;
    private readonly IGitLabWikiMcpService _gitLabWikiMcpService = gitLabWikiMcpService;

    [McpServerTool(Name = "flag_code"), Description("Stages a review finding anchored to changed lines of the merge request. Nothing is published until submit_review. Requires filePath, startLine, endLine and note.")]
    public Task<string> FlagCodeAsync(
        [Description("Required. The file path relative to the repository root.")] string filePath,
        [Description("Required. The one-based first changed line the finding is about.")] int startLine,
        [Description("Required. The one-based last changed line the finding is about.")] int endLine,
        [Description("Required. The finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.FlagCodeAsync(filePath, startLine, endLine, note, cancellationToken);

    [McpServerTool(Name = "add_general_note"), Description("Stages a general finding that is not anchored to a line. Nothing is published until submit_review. Requires note.")]
    public Task<string> AddGeneralNoteAsync(
        [Description("Required. The finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.AddGeneralNoteAsync(note, cancellationToken);

    [McpServerTool(Name = "amend_general_note"), Description("Replaces the text of the staged general note. Requires note.")]
    public Task<string> AmendGeneralNoteAsync(
        [Description("Required. The new finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.AmendGeneralNoteAsync(note, cancellationToken);

    [McpServerTool(Name = "list_pending_review"), Description("Lists the staged review findings with their index and full text.")]
    public Task<string> ListPendingReviewAsync(CancellationToken cancellationToken)
        => _reviewMcpService.ListPendingReviewAsync(cancellationToken);

    /// <summary>
    /// Any verdict other than 'request_changes' or 'approve' is refused, so a typo never submits a
    /// review with an outcome the model did not mean.
    /// </summary>
    [McpServerTool(Name = "submit_review"), Description("Publishes the staged findings as one review with a summary and the verdict. Call exactly once, last. Requires verdict ('request_changes' or 'approve') and summary.")]
    public async Task<string> SubmitReviewAsync(
        [Description("Required. 'request_changes' or 'approve'.")] string verdict,
        [Description("Required. The review summary.")] string summary,
        CancellationToken cancellationToken)
    {
        ReviewVerdict parsed = verdict?.Trim().ToLowerInvariant() switch
        {
            "request_changes" => ReviewVerdict.RequestChanges,
            "approve" => ReviewVerdict.Approve,
            _ => throw new ArgumentException("verdict must be 'request_changes' or 'approve'.", nameof(verdict)),
        };
        await _reviewMcpService.SubmitReviewAsync(parsed, summary, cancellationToken);
        return $"Review submitted: {verdict}.";
    }

    [McpServerTool(Name = "gitlab_get_issue_context"), Description("Gets issue context including labels and the current merge request URL when available. Requires projectId and issueIid.")]
    public Task<GitLabIssueContextResult> GitLabGetIssueContextAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.GetIssueContextAsync(new GitLabIssueContextRequest(projectId, issueIid), cancellationToken);

    [McpServerTool(Name = "gitlab_list_project_issues"), Description("Lists all issues for a GitLab project so you can plan and reference related work. Requires projectId.")]
    public Task<GitLabListProjectIssuesResult> GitLabListProjectIssuesAsync([Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId, CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.ListProjectIssuesAsync(new GitLabListProjectIssuesRequest(projectId), cancellationToken);

    [McpServerTool(Name = "repo_list_branches"), Description("Lists the branches of the project's repository, including which one is the default. Use this to discover refs before inspecting code. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoBranch>> RepoListBranchesAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.ListBranchesAsync(projectId, cancellationToken);

    [McpServerTool(Name = "repo_list_tree"), Description("Lists files and directories in the repository. Pass recursive=true to walk the whole tree. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoTreeEntry>> RepoListTreeAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        [Description("Optional directory path to list. Defaults to the repository root when omitted.")] string? path = null,
        [Description("Whether to list the tree recursively.")] bool recursive = false,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ListTreeAsync(projectId, reference, path, recursive, cancellationToken);

    [McpServerTool(Name = "repo_read_file"), Description("Reads the full contents of a repository file at a given ref. Requires projectId and filePath.")]
    public Task<GitLabRepoFile> RepoReadFileAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The file path relative to the repository root, for example src/Program.cs.")] string filePath,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ReadFileAsync(projectId, filePath, reference, cancellationToken);

    [McpServerTool(Name = "repo_search"), Description("Searches repository file contents for a keyword. This is keyword-based search, NOT regular expressions; it supports filters such as filename:, path:, and extension: within the query. Requires projectId and query.")]
    public Task<IReadOnlyList<GitLabRepoSearchHit>> RepoSearchAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The keyword query, optionally with filename:, path:, or extension: filters.")] string query,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.SearchAsync(projectId, query, reference, cancellationToken);

    [McpServerTool(Name = "repo_list_commits"), Description("Lists commit history, optionally restricted to a file path. Use page and perPage to page through history. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoCommit>> RepoListCommitsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        [Description("Optional file path to restrict the history to.")] string? path = null,
        [Description("Maximum number of commits to return, up to 100.")] int perPage = 20,
        [Description("One-based page number.")] int page = 1,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ListCommitsAsync(projectId, reference, path, perPage, page, cancellationToken);

    [McpServerTool(Name = "repo_get_commit"), Description("Gets details for a single commit, including author, message, and change statistics. Requires projectId and sha.")]
    public Task<GitLabRepoCommitDetail> RepoGetCommitAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The commit SHA or ref.")] string sha,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.GetCommitAsync(projectId, sha, cancellationToken);

    [McpServerTool(Name = "repo_get_commit_diff"), Description("Gets the per-file unified diffs introduced by a single commit. Requires projectId and sha.")]
    public Task<IReadOnlyList<GitLabRepoDiff>> RepoGetCommitDiffAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The commit SHA or ref.")] string sha,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.GetCommitDiffAsync(projectId, sha, cancellationToken);

    [McpServerTool(Name = "repo_compare"), Description("Compares two refs and returns the commits and file diffs between them. Use this to see what changed on a branch. Requires projectId, from, and to.")]
    public Task<GitLabRepoCompare> RepoCompareAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The base ref (branch, tag, or commit SHA).")] string from,
        [Description("Required. The target ref (branch, tag, or commit SHA).")] string to,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.CompareAsync(projectId, from, to, cancellationToken);

    [McpServerTool(Name = "repo_blame"), Description("Returns blame for a range of lines in a file, attributing each range to the commit that last changed it. Requires projectId, filePath, startLine, and endLine.")]
    public Task<IReadOnlyList<GitLabRepoBlameRange>> RepoBlameAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The file path relative to the repository root.")] string filePath,
        [Description("Required. The one-based first line of the range.")] int startLine,
        [Description("Required. The one-based last line of the range.")] int endLine,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.BlameAsync(projectId, filePath, startLine, endLine, reference, cancellationToken);

    [McpServerTool(Name = "gitlab_wiki_list"), Description("Lists the project's wiki pages (slug and title) without their content. Requires projectId.")]
    public Task<IReadOnlyList<GitLabWikiPageSummary>> GitLabWikiListAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.ListPagesAsync(projectId, cancellationToken);

    [McpServerTool(Name = "gitlab_wiki_read"), Description("Reads a single wiki page by slug, returning its title and full content. Requires projectId and slug.")]
    public Task<GitLabWikiPage> GitLabWikiReadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The wiki page slug, for example home or architecture/overview.")] string slug,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.ReadPageAsync(projectId, slug, cancellationToken);

    [McpServerTool(Name = "gitlab_wiki_search"), Description("Searches the project's wiki content for a keyword. This is keyword-based search, NOT regular expressions. Requires projectId and query.")]
    public Task<IReadOnlyList<GitLabWikiSearchHit>> GitLabWikiSearchAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The keyword query.")] string query,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.SearchAsync(projectId, query, cancellationToken);
}
