namespace Helix.Core.Types;

/// <summary>Lexical match snippet from a repo-backed GitLab wiki page.</summary>
public sealed record GitLabWikiSearchHit(
    string Slug,
    long StartLine,
    string Data);
