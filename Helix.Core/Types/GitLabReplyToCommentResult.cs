/*
 * Holds only the long note ID returned for a posted reply.
 */
namespace Helix.Core.Types;

public sealed record GitLabReplyToCommentResult(long NoteId);
