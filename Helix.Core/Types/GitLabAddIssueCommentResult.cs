/*
 * Holds only the long note ID returned for an added issue comment.
 */
namespace Helix.Core.Types;

public sealed record GitLabAddIssueCommentResult(long NoteId);
