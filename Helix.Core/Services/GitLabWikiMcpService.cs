/*
 * Validates wiki arguments and forwards each call to the injected git service, keeping no state of
 * its own. Blank slugs, titles and search queries are rejected with ArgumentException before the
 * service is called. Listing is passed through without checks, and a missing page on read becomes
 * a KeyNotFoundException rather than a null result.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed class GitLabWikiMcpService(IGitService gitService) : IGitLabWikiMcpService
{
    public Task<IReadOnlyList<GitLabWikiPageSummary>> ListPagesAsync(long projectId, CancellationToken cancellationToken = default)
    {
        return gitService.ListWikiPagesAsync(projectId, cancellationToken);
    }

    /// <summary>
    /// A null page from the git service is turned into KeyNotFoundException, so callers get a page
    /// or an exception and never null.
    /// </summary>
    public async Task<GitLabWikiPage> ReadPageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(slug))
            throw new ArgumentException("Wiki page slug must not be empty.", nameof(slug));

        return await gitService.ReadWikiPageAsync(projectId, slug, cancellationToken)
            ?? throw new KeyNotFoundException($"Wiki page '{slug}' was not found.");
    }

    public Task<IReadOnlyList<GitLabWikiSearchHit>> SearchAsync(long projectId, string query, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("Search query must not be empty.", nameof(query));

        return gitService.SearchWikiAsync(projectId, query, cancellationToken);
    }

    /// <summary>
    /// Content may be null and is sent as an empty string, while a null format is forwarded
    /// unchanged for the lower layer to default.
    /// </summary>
    public Task<GitLabWikiPage> UpsertPageAsync(long projectId, string slug, string title, string content, string? format, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(slug))
            throw new ArgumentException("Wiki page slug must not be empty.", nameof(slug));

        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Wiki page title must not be empty.", nameof(title));

        return gitService.UpsertWikiPageAsync(projectId, slug, title, content ?? string.Empty, format, cancellationToken);
    }

    /// <summary>
    /// Only the slug is checked here; what happens for a page that does not exist is left to the
    /// git service.
    /// </summary>
    public Task DeletePageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(slug))
            throw new ArgumentException("Wiki page slug must not be empty.", nameof(slug));

        return gitService.DeleteWikiPageAsync(projectId, slug, cancellationToken);
    }
}
