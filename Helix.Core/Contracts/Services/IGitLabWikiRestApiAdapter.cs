using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// The project-wiki subset of the GitLab REST API surface, kept separate from
/// <see cref="IGitLabRepositoryRestApiAdapter"/> so that read-only-tree repository calls stay
/// structurally unable to mutate project content (the wiki is a write surface).
/// This is the REST fallback implementation; NGitLab only exposes the wiki API's GET
/// list-pages-without-content, so article-body reads/search/writes go through this adapter.
/// </summary>
public interface IGitLabWikiRestApiAdapter
{
    Task<IReadOnlyList<GitLabWikiPageSummary>> ListPagesAsync(
        long projectId, CancellationToken cancellationToken = default);

    Task<GitLabWikiPage> GetPageAsync(
        long projectId, string slug, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitLabWikiSearchHit>> SearchAsync(
        long projectId, string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// There is no slug parameter because GitLab derives the new page's slug from the title. The
    /// resulting slug can differ from the one a caller passed to an upsert.
    /// </summary>
    Task<GitLabWikiPage> CreatePageAsync(
        long projectId, string title, string content, string format, CancellationToken cancellationToken = default);

    /// <summary>
    /// slug locates the existing page. title and content are sent along with it, and format selects
    /// the markup.
    /// </summary>
    Task<GitLabWikiPage> UpdatePageAsync(
        long projectId, string slug, string title, string content, string format,
        CancellationToken cancellationToken = default);

    Task DeletePageAsync(long projectId, string slug, CancellationToken cancellationToken = default);
}
