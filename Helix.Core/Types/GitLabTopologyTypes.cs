/*
 * Immutable records for an issue link, a milestone and a repository branch; because they are
 * records, two instances are equal when all their fields are equal.
 */
namespace Helix.Core.Types;

public sealed record GitLabIssueLink(
    long ProjectId,
    long IssueIid,
    string LinkType,
    string State,
    string Title);

public sealed record GitLabMilestoneInfo(long Id, string Title, string State, string WebUrl);

public sealed record GitLabRepoBranch(string Name, bool IsDefault, string CommitShortId);
