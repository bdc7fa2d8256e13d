namespace Helix.Core.Types;

public sealed record GitLabCreateIssueRequest(
    long ProjectId,
    string Title,
    string? Description,
    IReadOnlyList<string> Labels,
    long? MilestoneId);

public sealed record GitLabCreateIssueResult(long IssueIid, string Title, string WebUrl);

public sealed record GitLabAssignIssueToHelixRequest(long ProjectId, long IssueIid);

/// <summary>
/// The blocking issue carries its own project id, so it may sit in another project.
/// </summary>
public sealed record GitLabCreateBlockerLinkRequest(
    long ProjectId,
    long IssueIid,
    long BlockingProjectId,
    long BlockingIssueIid);

/// <summary>
/// Description and Labels have no defaults, so callers pass null explicitly. Null and an empty
/// Labels list are distinct values, and record equality compares the list by reference, not by
/// contents.
/// </summary>
public sealed record GitLabCreateDraftIssueRequest(long ProjectId, string Title, string? Description, IReadOnlyList<string>? Labels);

public sealed record GitLabCreateDraftIssueResult(long IssueIid, string Title, string WebUrl);
