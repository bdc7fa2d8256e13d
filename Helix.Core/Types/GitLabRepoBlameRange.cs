/*
 * Immutable record that ties one commit's id, short id, author and string date to the text lines
 * it carries.
 */
namespace Helix.Core.Types;

public sealed record GitLabRepoBlameRange(
    string CommitId,
    string CommitShortId,
    string AuthorName,
    string AuthoredDate,
    IReadOnlyList<string> Lines);
