using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Read-only access to a project's wiki (list, read), exposed to the model via the
/// Helix wiki MCP server.
/// </summary>
public interface IGitLabWikiMcpService
{
    /// <summary>Lists the project's wiki pages in a compact summary shape.</summary>
    Task<IReadOnlyList<GitLabWikiPageSummary>> ListPagesAsync(
        long projectId, CancellationToken cancellationToken = default);

    /// <summary>Reads a single wiki page (including content) by slug.</summary>
    Task<GitLabWikiPage> ReadPageAsync(
        long projectId, string slug, CancellationToken cancellationToken = default);

    /// <summary>Searches the wiki's content via the GitLab wiki search API.</summary>
    Task<IReadOnlyList<GitLabWikiSearchHit>> SearchAsync(
        long projectId, string query, CancellationToken cancellationToken = default);

    /// <summary>Creates or updates the wiki page stored at the given slug path.</summary>
    Task<GitLabWikiPage> UpsertPageAsync(
        long projectId, string slug, string title, string content, string format,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes the wiki page stored at the given slug path.</summary>
    Task DeletePageAsync(
        long projectId, string slug, CancellationToken cancellationToken = default);
}
