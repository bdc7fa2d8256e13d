/*
 * Wraps the GitLab REST API v4 repository endpoints behind async methods that return the program's
 * own record types: branches, tree, file contents, blob search, commits, diffs, compare and blame.
 * The constructor configures the injected HttpClient once with the base address, a JSON accept
 * header and the access token. After that, each method builds a relative route under
 * projects/{id}, deserializes the JSON into private nullable DTO records, and maps them to
 * results, filling defaults for missing fields. ReadFileAsync and BlameAsync first pass through
 * ResolveRefAsync, which can cost an extra project request. AppendQuery adds optional parameters
 * only when they are non-blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Stateless apart from the configured HttpClient. GetFromJsonAsync and GetStreamAsync throw
/// HttpRequestException on non-success status codes, so errors surface as exceptions rather than
/// empty results.
/// </summary>
internal sealed class GitLabRepositoryRestApiAdapter : IGitLabRepositoryRestApiAdapter
{
    /// <summary>
    /// Used as per_page for branches, tree and commit diffs, and as the upper bound for commit
    /// listing. Blob search uses its own fixed 50.
    /// </summary>
    private const int MaxPageSize = 100;

    private readonly HttpClient _httpClient;

    public GitLabRepositoryRestApiAdapter(HttpClient httpClient, IConfigService configService)
    {
        // The settings below are applied to the passed client itself, so they affect any other
        // code holding the same instance.
        _httpClient = httpClient;

        var host = configService.Config.GitConfig.Host.TrimEnd('/');
        _httpClient.BaseAddress = new Uri($"{host}/api/v4/");
        // Clearing first removes any default headers already on the client, so only the two
        // headers below are sent by default.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", configService.Config.GitConfig.AccessToken);
    }

    public async Task<IReadOnlyList<GitLabRepoBranch>> ListBranchesAsync(long projectId, CancellationToken cancellationToken = default)
    {
        // A single request, so at most the first 100 branches are returned; no further pages are
        // fetched.
        var branches = await _httpClient.GetFromJsonAsync<List<BranchDto>>(
            $"projects/{projectId}/repository/branches?per_page={MaxPageSize}",
            cancellationToken: cancellationToken);
        // Null only when the response body is the JSON literal null.
        if (branches is null)
        {
            return Array.Empty<GitLabRepoBranch>();
        }

        // A missing name becomes an empty string, while the short commit id stays null when the
        // branch has no commit object.
        return branches.Select(item => new GitLabRepoBranch(
            item.Name ?? string.Empty,
            item.Default,
            item.Commit?.ShortId)).ToList();
    }

    public async Task<IReadOnlyList<GitLabRepoTreeEntry>> ListTreeAsync(
        long projectId,
        string? reference,
        string? path,
        bool recursive,
        CancellationToken cancellationToken = default)
    {
        // Pages are 1-based, and entries from every page accumulate here.
        var entries = new List<GitLabRepoTreeEntry>();
        var page = 1;

        while (true)
        {
            // The recursive flag is always sent explicitly, either true or false.
            var query = new StringBuilder($"projects/{projectId}/repository/tree?per_page={MaxPageSize}&page={page}&recursive={(recursive ? "true" : "false")}");
            // Null or blank ref and path are omitted, leaving the server to choose its default
            // branch and the repository root.
            AppendQuery(query, "ref", reference);
            AppendQuery(query, "path", path);

            var items = await _httpClient.GetFromJsonAsync<List<TreeEntryDto>>(query.ToString(), cancellationToken: cancellationToken);
            if (items is null || items.Count == 0)
            {
                break;
            }

            // An entry without a type is treated as a blob.
            entries.AddRange(items.Select(item => new GitLabRepoTreeEntry(
                item.Path ?? string.Empty,
                item.Name ?? string.Empty,
                item.Type ?? "blob",
                item.Id)));

            // A page shorter than MaxPageSize is the last one. With 250 entries, pages 1 and 2
            // are full and page 3 holds 50, so three requests. With exactly 200, page 3 comes back
            // empty and the check above ends the loop.
            if (items.Count < MaxPageSize)
            {
                break;
            }

            page++;
        }

        return entries;
    }

    public async Task<GitLabRepoFile> ReadFileAsync(
        long projectId,
        string filePath,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        // The route always carries an explicit ref, so a blank reference is first turned into the
        // project's default branch.
        var resolvedRef = await ResolveRefAsync(projectId, reference, cancellationToken);
        // EscapeDataString also encodes '/', so "src/app/main.cs" becomes the single path segment
        // "src%2Fapp%2Fmain.cs" that the files endpoint takes.
        var encodedPath = Uri.EscapeDataString(filePath);
        var encodedRef = Uri.EscapeDataString(resolvedRef);
        var route = $"projects/{projectId}/repository/files/{encodedPath}?ref={encodedRef}";
        // An empty body is an error here, not an empty file.
        var dto = await _httpClient.GetFromJsonAsync<FileDto>(route, cancellationToken)
                  ?? throw new HttpRequestException($"GitLab file read returned no content for {filePath}.");

        // Base64 content is decoded as UTF-8 text; any other encoding is returned as-is. Malformed
        // base64 makes Convert.FromBase64String throw FormatException.
        var content = string.Equals(dto.Encoding, "base64", StringComparison.OrdinalIgnoreCase)
            && dto.Content is not null
            ? Encoding.UTF8.GetString(Convert.FromBase64String(dto.Content))
            : dto.Content ?? string.Empty;

        // Prefers the path and ref echoed by the server, falling back to the requested path and
        // the resolved ref.
        return new GitLabRepoFile(dto.FilePath ?? filePath, dto.Ref ?? resolvedRef, content);
    }

    public async Task<IReadOnlyList<GitLabRepoSearchHit>> SearchBlobsAsync(
        long projectId,
        string query,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        // Only one page of up to 50 hits is requested. The search text is escaped so characters
        // such as '&' or spaces stay inside the parameter.
        var route = new StringBuilder($"projects/{projectId}/search?scope=blobs&per_page=50&search={Uri.EscapeDataString(query)}");
        AppendQuery(route, "ref", reference);

        var hits = await _httpClient.GetFromJsonAsync<List<SearchHitDto>>(route.ToString(), cancellationToken: cancellationToken);
        if (hits is null)
        {
            return Array.Empty<GitLabRepoSearchHit>();
        }

        // The hit path falls back to the filename, and the ref falls back to the requested
        // reference and then to an empty string.
        return hits.Select(item => new GitLabRepoSearchHit(
            item.Path ?? item.Filename ?? string.Empty,
            item.StartLine,
            item.Data ?? string.Empty,
            item.Ref ?? reference ?? string.Empty)).ToList();
    }

    public async Task<IReadOnlyList<GitLabRepoCommit>> ListCommitsAsync(
        long projectId,
        string? reference,
        string? path,
        int perPage,
        int page,
        CancellationToken cancellationToken = default)
    {
        // Page size is kept within 1..MaxPageSize, so 0 becomes 1 and 500 becomes 100. Pages
        // below 1 become 1.
        var pageSize = Math.Clamp(perPage, 1, MaxPageSize);
        // Unlike the tree endpoint, commit listing filters the branch through ref_name.
        var pageIndex = Math.Max(1, page);
        var route = new StringBuilder($"projects/{projectId}/repository/commits?per_page={pageSize}&page={pageIndex}");
        AppendQuery(route, "ref_name", reference);
        AppendQuery(route, "path", path);

        var commits = await _httpClient.GetFromJsonAsync<List<CommitDto>>(route.ToString(), cancellationToken: cancellationToken);
        if (commits is null)
        {
            return Array.Empty<GitLabRepoCommit>();
        }

        // MapCommit ignores parent ids and stats; only GetCommitAsync returns those.
        return commits.Select(MapCommit).ToList();
    }

    public async Task<GitLabRepoCommitDetail> GetCommitAsync(
        long projectId,
        string sha,
        CancellationToken cancellationToken = default)
    {
        // The sha is escaped so a ref name containing '/' stays one path segment.
        var route = $"projects/{projectId}/repository/commits/{Uri.EscapeDataString(sha)}";
        var commit = await _httpClient.GetFromJsonAsync<CommitDto>(route, cancellationToken)
                     ?? throw new HttpRequestException($"GitLab commit {sha} was not found.");

        // Missing stats become 0 for all three counts, and missing parents become an empty list.
        return new GitLabRepoCommitDetail(
            commit.Id ?? sha,
            commit.ShortId ?? string.Empty,
            commit.Title ?? string.Empty,
            commit.Message ?? string.Empty,
            commit.AuthorName ?? string.Empty,
            commit.CreatedAt ?? string.Empty,
            commit.Stats?.Additions ?? 0,
            commit.Stats?.Deletions ?? 0,
            commit.Stats?.Total ?? 0,
            commit.ParentIds ?? new List<string>(),
            commit.WebUrl);
    }

    public async Task<IReadOnlyList<GitLabRepoDiff>> GetCommitDiffAsync(
        long projectId,
        string sha,
        CancellationToken cancellationToken = default)
    {
        // Only the first 100 file diffs of the commit are returned.
        var route = $"projects/{projectId}/repository/commits/{Uri.EscapeDataString(sha)}/diff?per_page={MaxPageSize}";
        var diffs = await _httpClient.GetFromJsonAsync<List<DiffDto>>(route, cancellationToken: cancellationToken);
        if (diffs is null)
        {
            return Array.Empty<GitLabRepoDiff>();
        }

        return diffs.Select(MapDiff).ToList();
    }

    public async Task<GitLabRepoCompare> CompareAsync(
        long projectId,
        string from,
        string to,
        CancellationToken cancellationToken = default)
    {
        var route = $"projects/{projectId}/repository/compare?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}";
        // A null body throws, while missing commits or diffs lists below are treated as empty.
        var compare = await _httpClient.GetFromJsonAsync<CompareDto>(route, cancellationToken: cancellationToken);
        if (compare is null)
        {
            throw new HttpRequestException($"GitLab compare between {from} and {to} returned no content.");
        }

        var commits = (compare.Commits ?? new List<CommitDto>()).Select(MapCommit).ToList();
        var diffs = (compare.Diffs ?? new List<DiffDto>()).Select(MapDiff).ToList();
        return new GitLabRepoCompare(commits, diffs);
    }

    public async Task<IReadOnlyList<GitLabRepoBlameRange>> BlameAsync(
        long projectId,
        string filePath,
        int startLine,
        int endLine,
        string? reference,
        CancellationToken cancellationToken = default)
    {
        // Resolved before building the route because the blame URL always includes ref.
        var resolvedRef = await ResolveRefAsync(projectId, reference, cancellationToken);
        var encodedPath = Uri.EscapeDataString(filePath);
        // Normalizes the range so the end is never before the start: (0, -5) becomes 1..1, and
        // (10, 3) becomes 10..10.
        var safeStart = Math.Max(1, startLine);
        var safeEnd = Math.Max(safeStart, endLine);
        // %5B and %5D are the encoded brackets of range[start] and range[end].
        var route = $"projects/{projectId}/repository/files/{encodedPath}/blame?ref={Uri.EscapeDataString(resolvedRef)}&range%5Bstart%5D={safeStart}&range%5Bend%5D={safeEnd}";
        var ranges = await _httpClient.GetFromJsonAsync<List<BlameDto>>(route, cancellationToken: cancellationToken);
        if (ranges is null)
        {
            return Array.Empty<GitLabRepoBlameRange>();
        }

        // Each range keeps its lines in the order the server returned them; a missing commit
        // yields empty strings.
        return ranges.Select(item => new GitLabRepoBlameRange(
            item.Commit?.Id ?? string.Empty,
            item.Commit?.ShortId ?? string.Empty,
            item.Commit?.AuthorName ?? string.Empty,
            item.Commit?.AuthoredDate ?? string.Empty,
            item.Lines ?? new List<string>())).ToList();
    }

    /// <summary>
    /// A non-blank reference is returned unchanged and not validated. Otherwise the project
    /// resource is fetched and its default_branch read, with "main" used when the field is absent
    /// or not a JSON string.
    /// </summary>
    private async Task<string> ResolveRefAsync(long projectId, string? reference, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(reference))
        {
            return reference;
        }

        // Parses the raw document instead of a DTO because only one property is read; both the
        // stream and the document are disposed at the end of the method.
        await using var stream = await _httpClient.GetStreamAsync($"projects/{projectId}", cancellationToken);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (doc.RootElement.TryGetProperty("default_branch", out var defaultBranch)
            && defaultBranch.ValueKind == JsonValueKind.String)
        {
            return defaultBranch.GetString() ?? "main";
        }

        return "main";
    }

    /// <summary>
    /// Shared by ListCommitsAsync and CompareAsync, mapping missing text fields to empty strings
    /// while WebUrl may stay null.
    /// </summary>
    private static GitLabRepoCommit MapCommit(CommitDto dto) => new(
        dto.Id ?? string.Empty,
        dto.ShortId ?? string.Empty,
        dto.Title ?? string.Empty,
        dto.Message ?? string.Empty,
        dto.AuthorName ?? string.Empty,
        dto.CreatedAt ?? string.Empty,
        dto.WebUrl);

    /// <summary>
    /// Shared by GetCommitDiffAsync and CompareAsync; absent flags deserialize as false.
    /// </summary>
    private static GitLabRepoDiff MapDiff(DiffDto dto) => new(
        dto.OldPath ?? string.Empty,
        dto.NewPath ?? string.Empty,
        dto.NewFile,
        dto.RenamedFile,
        dto.DeletedFile,
        dto.Diff ?? string.Empty);

    /// <summary>
    /// Always prefixes '&amp;', so the builder must already contain a '?' query. Every caller
    /// starts its route with one before calling this.
    /// </summary>
    private static void AppendQuery(StringBuilder builder, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));
        }
    }

    /// <summary>
    /// Nullable members let missing JSON fields deserialize as null, while bool and numeric members
    /// default to false or 0.
    /// </summary>
    private sealed record BranchDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("default")] bool Default,
        [property: JsonPropertyName("commit")] BranchCommitDto? Commit);

    private sealed record BranchCommitDto(
        [property: JsonPropertyName("short_id")] string? ShortId);

    private sealed record TreeEntryDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("type")] string? Type,
        [property: JsonPropertyName("path")] string? Path,
        [property: JsonPropertyName("id")] string? Id);

    private sealed record FileDto(
        [property: JsonPropertyName("file_path")] string? FilePath,
        [property: JsonPropertyName("ref")] string? Ref,
        [property: JsonPropertyName("encoding")] string? Encoding,
        [property: JsonPropertyName("content")] string? Content);

    /// <summary>
    /// The start line is a long, copied as-is into the search hit.
    /// </summary>
    private sealed record SearchHitDto(
        [property: JsonPropertyName("path")] string? Path,
        [property: JsonPropertyName("filename")] string? Filename,
        [property: JsonPropertyName("startline")] long StartLine,
        [property: JsonPropertyName("data")] string? Data,
        [property: JsonPropertyName("ref")] string? Ref);

    /// <summary>
    /// Used by commit listing, single commit detail and compare. Only the detail path reads
    /// ParentIds and Stats.
    /// </summary>
    private sealed record CommitDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("short_id")] string? ShortId,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("author_name")] string? AuthorName,
        [property: JsonPropertyName("created_at")] string? CreatedAt,
        [property: JsonPropertyName("parent_ids")] List<string>? ParentIds,
        [property: JsonPropertyName("stats")] CommitStatsDto? Stats,
        [property: JsonPropertyName("web_url")] string? WebUrl);

    private sealed record CommitStatsDto(
        [property: JsonPropertyName("additions")] int Additions,
        [property: JsonPropertyName("deletions")] int Deletions,
        [property: JsonPropertyName("total")] int Total);

    private sealed record DiffDto(
        [property: JsonPropertyName("old_path")] string? OldPath,
        [property: JsonPropertyName("new_path")] string? NewPath,
        [property: JsonPropertyName("new_file")] bool NewFile,
        [property: JsonPropertyName("renamed_file")] bool RenamedFile,
        [property: JsonPropertyName("deleted_file")] bool DeletedFile,
        [property: JsonPropertyName("diff")] string? Diff);

    private sealed record CompareDto(
        [property: JsonPropertyName("commits")] List<CommitDto>? Commits,
        [property: JsonPropertyName("diffs")] List<DiffDto>? Diffs);

    /// <summary>
    /// One blame range: the commit that last touched a run of consecutive lines, plus those lines.
    /// </summary>
    private sealed record BlameDto(
        [property: JsonPropertyName("commit")] BlameCommitDto? Commit,
        [property: JsonPropertyName("lines")] List<string>? Lines);

    private sealed record BlameCommitDto(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("short_id")] string? ShortId,
        [property: JsonPropertyName("author_name")] string? AuthorName,
        [property: JsonPropertyName("authored_date")] string? AuthoredDate);
}
