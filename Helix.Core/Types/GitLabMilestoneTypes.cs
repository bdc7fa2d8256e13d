/*
 * Immutable request and result records carry milestone data between callers and the code that
 * creates, lists, updates and assigns milestones.
 */
namespace Helix.Core.Types;

/// <summary>
/// Only ProjectId and MilestoneId are required; the other fields default to null, so callers can
/// pass just the ones they set.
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

public sealed record GitLabListMilestonesRequest(long ProjectId);

/// <summary>
/// Unlike GitLabMilestoneResult, WebUrl here may be null.
/// </summary>
public sealed record GitLabMilestoneSummary(
	long Id,
	string Title,
	string State,
	string? WebUrl);

public sealed record GitLabListMilestonesResult(
	IReadOnlyList<GitLabMilestoneSummary> Milestones);

/// <summary>
/// No defaults here, so callers must pass every nullable field, even as null.
/// </summary>
public sealed record GitLabCreateMilestoneRequest(
	long ProjectId,
	string Title,
	string? Description,
	string? DueDate,
	string? StartDate);
