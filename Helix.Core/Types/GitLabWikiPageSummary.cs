/*
 * Immutable record holding a wiki page's slug, title and format, each kept as a plain string.
 */
namespace Helix.Core.Types;

public sealed record GitLabWikiPageSummary(
    string Slug,
    string Title,
    string Format);
