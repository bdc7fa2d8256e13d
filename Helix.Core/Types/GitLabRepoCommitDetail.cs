/*
 * Immutable record with a commit's ids, title, message, author, string timestamp, change counts,
 * parent ids and web URL; Total is stored as given, not computed from Additions and Deletions.
 */
namespace Helix.Core.Types;

public sealed record GitLabRepoCommitDetail(
    string Id,
    string ShortId,
    string Title,
    string Message,
    string AuthorName,
    string CreatedAt,
    int Additions,
    int Deletions,
    int Total,
    IReadOnlyList<string> ParentIds,
    string WebUrl);
