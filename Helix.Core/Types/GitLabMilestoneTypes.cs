namespace Helix.Core.Types;

/// <summary>
/// Fields after MilestoneId default to null, so callers pass only what they set.
/// </summary>
public sealed record GitLabUpdateMilestoneRequest(
	long ProjectId,
	long MilestoneId,
	string? Title = null,
	string? Description = null,
	string? StateEvent = null,
	string? DueDate = null,
	string? StartDate = null);

public sealed record GitLabMilestoneResult(long Id, string Title, string State, string WebUrl);

public sealed record GitLabSetIssueMilestoneRequest(long ProjectId, long IssueIid, long MilestoneId);
