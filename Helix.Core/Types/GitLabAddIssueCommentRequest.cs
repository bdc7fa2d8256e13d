/*
 * Immutable request holding the project, the issue IID and the comment text to post.
 */
namespace Helix.Core.Types;

public sealed record GitLabAddIssueCommentRequest(
    long ProjectId,
    long IssueIid,
    string Message);
