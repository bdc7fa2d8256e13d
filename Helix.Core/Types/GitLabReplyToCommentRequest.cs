/*
 * Names the note to reply to by project, issue IID and note ID, along with the reply text.
 */
namespace Helix.Core.Types;

public sealed record GitLabReplyToCommentRequest(
    long ProjectId,
    long IssueIid,
    long NoteId,
    string Message);
