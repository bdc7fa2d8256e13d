namespace Helix.Core.Types;

/// <summary>Raw page contract from a GitLab repo-backed wiki file.</summary>
public sealed record GitLabWikiPage(
    string Slug,
    string Title,
    string Content,
    string Format);
