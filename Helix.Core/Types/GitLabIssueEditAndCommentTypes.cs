/*
 * Immutable records that carry requests and results for changing a GitLab issue's title or
 * description and for searching or reading its comments; they hold data only, with no behaviour or
 * validation.
 */
namespace Helix.Core.Types;

public sealed record GitLabUpdateIssueDescriptionRequest(long ProjectId, long IssueIid, string Description);

public sealed record GitLabUpdateIssueTitleRequest(long ProjectId, long IssueIid, string Title);

public sealed record GitLabSearchIssueCommentsRequest(long ProjectId, long IssueIid, string Pattern, int MaxResults);

public sealed record GitLabSearchIssueCommentMatch(long NoteId, string Author, DateTime CreatedAt, string Snippet);

/// <summary>
/// TotalComments and MatchCount are stored apart from Matches, and nothing here ties either count
/// to the list's length.
/// </summary>
public sealed record GitLabSearchIssueCommentsResult(
    IReadOnlyList<GitLabSearchIssueCommentMatch> Matches,
    int TotalComments,
    int MatchCount);

/// <summary>
/// Before and After are plain integers; any range or sign checks rest with the code that builds or
/// consumes this record.
/// </summary>
public sealed record GitLabReadIssueCommentsRequest(
    long ProjectId,
    long IssueIid,
    long NoteId,
    int Before,
    int After);

public sealed record GitLabIssueCommentEntry(
    long NoteId,
    string Author,
    DateTime CreatedAt,
    string Body);

public sealed record GitLabReadIssueCommentsResult(IReadOnlyList<GitLabIssueCommentEntry> Comments);
