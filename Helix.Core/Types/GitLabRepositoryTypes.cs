namespace Helix.Core.Types;

/// <summary>Single entry in a repository tree (blob or tree).</summary>
public sealed record GitLabRepoTreeEntry(
    string Path,
    string Name,
    /// <summary>GitLab object type (e.g. <c>blob</c> or <c>tree</c>).</summary>
    string Type,
    string? Sha = null);

/// <summary>Minimal project metadata returned by project resolution calls.</summary>
public sealed record GitLabProjectRef(
    long Id,
    string PathWithNamespace,
    string WebUrl,
    string DefaultBranch);

/// <summary>
/// Git submodule recorded at a path inside <c>.gitmodules</c>. The <paramref name="Url"/>
/// is the absolute URL the parent .gitmodules references — the resolver
/// cross-references this against the GitLab project index to fill in
/// <c>ProjectId</c>, <c>ProjectPath</c>, <c>DefaultBranch</c>, and <c>WebUrl</c>; submodules
/// living outside the indexed group keep these null and are surfaced as remote-URL hops.
/// </summary>
public sealed record GitLabRepoSubmodule(
    string Path,
    string Url,
    string? Branch,
    long? ProjectId,
    string? ProjectPath,
    string? WebUrl,
    /// <summary>Commit SHA the parent pins this submodule to (gitlink entry).</summary>
    string? PinnedSha,
    /// <summary>Default branch of the target project, when the submodule resolved to a project.</summary>
    string? DefaultBranch);

/// <summary>Raw file content together with the ref it was read at.</summary>
public sealed record GitLabRepoFile(string Path, string Ref, string Content);

/// <summary>Code-search hit reported by the GitLab project search API.</summary>
public sealed record GitLabRepoSearchHit(
    string Path,
    long StartLine,
    string Data,
    string Ref);

/// <summary>Single commit entry returned by
/// <c>GET /api/v4/projects/:id/repository/commits</c>. Field set
/// mirrors the upstream <c>Commit</c> schema with the subset
/// downstream callers need; full diff bodies stay out — pair with
/// <c>get_repo_diff</c> (or compare-with-ref) for patches.</summary>
public sealed record GitLabRepoCommit(
    string Id,
    string ShortId,
    string Title,
    string Message,
    string AuthorName,
    /// <summary>ISO 8601 timestamp as returned upstream (typically
    /// the commit's <c>authored_date</c>).</summary>
    string CreatedAt,
    string WebUrl);
