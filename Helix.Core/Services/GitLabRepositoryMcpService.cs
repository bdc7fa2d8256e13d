/*
 * Exposes read-only repository queries for a numeric project id, mostly by checking arguments and
 * forwarding them to the injected `IGitService`, which is the only state the class holds.
 * Submodule listing is the one composite flow. It reads `.gitmodules` at the requested reference
 * and parses it into declarations. It then fetches the superproject once, resolves pinned SHAs
 * from tree listings, and maps each submodule URL to a project path so the child project's details
 * can be looked up. Each declaration makes its own child lookup, so the cost grows with the number
 * of submodules.
 */
using System.Globalization;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed class GitLabRepositoryMcpService : IGitLabRepositoryMcpService
{
    private readonly IGitService _gitService;

    public GitLabRepositoryMcpService(IGitService gitService)
    {
        _gitService = gitService;
    }

    public Task<IReadOnlyList<GitLabRepoBranch>> ListBranchesAsync(
        long projectId,
        CancellationToken cancellationToken = default)
        => _gitService.ListRepositoryBranchesAsync(projectId, cancellationToken);

    /// <summary>
    /// The result keeps the declaration order of `.gitmodules`, and any value that cannot be
    /// resolved comes back null instead of failing the whole call.
    /// </summary>
    public async Task<IReadOnlyList<GitLabRepoSubmodule>> ListSubmodulesAsync(
        long projectId,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        string content;
        try
        {
            var file = await _gitService.ReadRepositoryFileAsync(
                projectId, ".gitmodules", reference, cancellationToken);
            content = file.Content;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Only a missing .gitmodules makes the listing empty, so a repository without the file
            // reports no submodules; any other failure is thrown to the caller.
            return [];
        }

        // Returning early when nothing parses skips the superproject and tree requests entirely.
        var declarations = ParseGitmodules(content);
        if (declarations.Count == 0)
            return [];

        // The superproject path is needed only to resolve relative submodule URLs such as
        // `../lib.git`; if this lookup yields null, those submodules get no child details.
        var superproject = await _gitService.GetProjectRefAsync(
            projectId.ToString(CultureInfo.InvariantCulture), cancellationToken);
        // Pins are resolved once for all declarations before the loop, so each parent directory is
        // listed at most once.
        var pinnedShas = await ResolvePinnedShasAsync(projectId, reference, declarations, cancellationToken);

        var submodules = new List<GitLabRepoSubmodule>();
        foreach (var (path, url, branch) in declarations)
        {
            var childProjectPath = ResolveProjectPath(url, superproject?.PathWithNamespace);
            // An unresolvable URL skips the lookup, and the child id, path, web URL and default
            // branch are then all null.
            var child = childProjectPath is null
                ? null
                : await _gitService.GetProjectRefAsync(childProjectPath, cancellationToken);
            // If no gitlink matched this path, `pinned` stays null.
            pinnedShas.TryGetValue(path, out var pinned);
            submodules.Add(new GitLabRepoSubmodule(
                path, url, branch, child?.Id, child?.PathWithNamespace, child?.WebUrl, pinned, child?.DefaultBranch));
        }

        return submodules;
    }

    public Task<IReadOnlyList<GitLabRepoTreeEntry>> ListTreeAsync(
        long projectId,
        string? reference,
        string? path,
        bool recursive,
        CancellationToken cancellationToken = default)
        => _gitService.ListRepositoryTreeAsync(projectId, reference, path, recursive, cancellationToken);

    public Task<GitLabRepoFile> ReadFileAsync(
        long projectId,
        string filePath,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path must not be empty.", nameof(filePath));

        return _gitService.ReadRepositoryFileAsync(projectId, filePath, reference, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoSearchHit>> SearchAsync(
        long projectId,
        string query,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("Search query must not be empty.", nameof(query));

        return _gitService.SearchRepositoryAsync(projectId, query, reference, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoCommit>> ListCommitsAsync(
        long projectId,
        string? reference,
        string? path,
        int perPage,
        int page,
        CancellationToken cancellationToken = default)
    {
        // Example: perPage 0 becomes 20 and page -3 becomes 1; positive values pass unchanged with
        // no upper cap here.
        var normalizedPerPage = perPage <= 0 ? 20 : perPage;
        var normalizedPage = page <= 0 ? 1 : page;
        return _gitService.ListRepositoryCommitsAsync(
            projectId, reference, path, normalizedPerPage, normalizedPage, cancellationToken);
    }

    public Task<GitLabRepoCommitDetail> GetCommitAsync(
        long projectId,
        string sha,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sha))
            throw new ArgumentException("Commit SHA must not be empty.", nameof(sha));

        return _gitService.GetRepositoryCommitAsync(projectId, sha, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoDiff>> GetCommitDiffAsync(
        long projectId,
        string sha,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sha))
            throw new ArgumentException("Commit SHA must not be empty.", nameof(sha));

        return _gitService.GetRepositoryCommitDiffAsync(projectId, sha, cancellationToken);
    }

    public Task<GitLabRepoCompare> CompareAsync(
        long projectId,
        string from,
        string to,
        CancellationToken cancellationToken = default)
    {
        // No parameter name is given because either ref may be the blank one.
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            throw new ArgumentException("Both refs must be provided for a comparison.");

        return _gitService.CompareRepositoryRefsAsync(projectId, from, to, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoBlameRange>> BlameAsync(
        long projectId,
        string filePath,
        int startLine,
        int endLine,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path must not be empty.", nameof(filePath));

        // The line range is passed on without any checks here.
        return _gitService.BlameRepositoryFileAsync(projectId, filePath, startLine, endLine, reference, cancellationToken);
    }

    /// <summary>Resolves the pinned SHA of each submodule by listing every distinct parent directory once.</summary>
    private async Task<IReadOnlyDictionary<string, string>> ResolvePinnedShasAsync(
        long projectId,
        string? reference,
        IReadOnlyList<(string Path, string Url, string? Branch)> declarations,
        CancellationToken cancellationToken)
    {
        // For `libs/core` the parent is `libs`; a top-level path like `vendor` yields null.
        // `Distinct` folds every top-level submodule into a single null entry, which is passed as
        // the tree path.
        var parentDirectories = declarations
            .Select(declaration => declaration.Path.Contains('/', StringComparison.Ordinal)
                ? declaration.Path[..declaration.Path.LastIndexOf('/')]
                : null)
            .Distinct()
            .ToList();

        var pins = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parent in parentDirectories)
        {
            // A non-recursive listing suffices because each submodule sits directly in its parent
            // directory.
            var entries = await _gitService.ListRepositoryTreeAsync(projectId, reference, parent, false, cancellationToken);
            foreach (var entry in entries)
            {
                // Gitlink entries carry type `commit`, and their SHA is the commit the
                // superproject pins. Keys are the tree's full paths, so a match needs the trimmed
                // `.gitmodules` path to be exactly equal under ordinal comparison.
                if (string.Equals(entry.Type, "commit", StringComparison.Ordinal) && entry.Sha is not null)
                    pins[entry.Path] = entry.Sha;
            }
        }

        return pins;
    }

    /// <summary>Parses <c>.gitmodules</c> into (path, url, branch) without the full INI grammar — the format is a strict subset.</summary>
    private static List<(string Path, string Url, string? Branch)> ParseGitmodules(string content)
    {
        var declarations = new List<(string Path, string Url, string? Branch)>();
        // These hold the fields of the section currently being read and are cleared at each new
        // header.
        string? path = null;
        string? url = null;
        string? branch = null;

        // A section is kept only when both path and url are non-blank; a blank branch is stored as
        // null.
        void Flush()
        {
            if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(url))
                declarations.Add((path!.Trim(), url!.Trim(), string.IsNullOrWhiteSpace(branch) ? null : branch.Trim()));
        }

        // Splitting on `\n` and then trimming also drops a trailing `\r`, so CRLF files parse the
        // same way.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            // A new header closes the previous section, so its fields must be flushed before they
            // are reset.
            if (line.StartsWith("[submodule", StringComparison.Ordinal))
            {
                Flush();
                path = url = branch = null;
                continue;
            }

            var equalsIndex = line.IndexOf('=', StringComparison.Ordinal);
            // This skips lines without `=` as well as lines that start with `=`, since they have
            // no key.
            if (equalsIndex <= 0)
                continue;

            var key = line[..equalsIndex].Trim();
            // Only the first `=` splits the line, so a value that itself contains `=` stays whole.
            var value = line[(equalsIndex + 1)..].Trim();
            // Keys match case-sensitively, and any other key is ignored.
            switch (key)
            {
                case "path":
                    path = value;
                    break;
                case "url":
                    url = value;
                    break;
                case "branch":
                    branch = value;
                    break;
            }
        }

        // The last section has no following header, so it is flushed here.
        Flush();
        return declarations;
    }

    /// <summary>Reduces a submodule URL to an instance-relative project path (<c>group/project</c>).</summary>
    private static string? ResolveProjectPath(string url, string? superprojectPath)
    {
        var trimmed = url.Trim();
        if (trimmed.Length == 0)
            return null;

        // Relative URLs resolve against the superproject path, for example `../lib.git` from
        // `group/app` gives `group/lib`.
        if (trimmed.StartsWith("./", StringComparison.Ordinal) ||
            trimmed.StartsWith("../", StringComparison.Ordinal))
        {
            if (superprojectPath is null)
                return null;

            return ResolveRelativePath(trimmed, superprojectPath);
        }

        string rawPath;
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase))
        {
            // If the URI fails to parse, the whole string, scheme included, goes on to
            // normalization.
            rawPath = Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ? uri.AbsolutePath : trimmed;
        }
        else if (trimmed.Contains('@', StringComparison.Ordinal) && trimmed.Contains(':', StringComparison.Ordinal))
        {
            // For scp-like `user@host:path` forms, everything after the first colon is the path.
            rawPath = trimmed[(trimmed.IndexOf(':', StringComparison.Ordinal) + 1)..];
        }
        else
        {
            rawPath = trimmed;
        }

        return NormalizeProjectPath(rawPath);
    }

    private static string? ResolveRelativePath(string relativeUrl, string superprojectPath)
    {
        // The superproject segments act as a stack: `..` pops one and any other segment is pushed.
        var segments = superprojectPath.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

        foreach (var segment in relativeUrl.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                // More `..` segments than the superproject has leaves nothing to resolve to, so no
                // child lookup happens.
                if (segments.Count == 0)
                    return null;
                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(segment);
        }

        return NormalizeProjectPath(string.Join('/', segments));
    }

    private static string? NormalizeProjectPath(string path)
    {
        // Leading and trailing slashes are removed before stripping a case-insensitive `.git`
        // suffix, for example `/group/proj.GIT/` becomes `group/proj`.
        var normalized = path.Trim().Trim('/');
        if (normalized.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];

        // A path that is empty after normalization yields null, so callers skip the project
        // lookup.
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
