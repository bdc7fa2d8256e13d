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
