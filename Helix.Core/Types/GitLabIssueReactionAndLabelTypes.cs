namespace Helix.Core.Types;

public sealed record GitLabAddIssueReactionRequest(long ProjectId, long IssueIid, string Reaction);

public sealed record GitLabAddIssueCommentReactionRequest(long ProjectId, long IssueIid, long NoteId, string Reaction);

/// <summary>
/// Color is optional and null when the caller passes none.
/// </summary>
public sealed record GitLabAddIssueLabelRequest(long ProjectId, long IssueIid, string Label, string? Color = null);

public sealed record GitLabRemoveIssueLabelRequest(long ProjectId, long IssueIid, string Label);
