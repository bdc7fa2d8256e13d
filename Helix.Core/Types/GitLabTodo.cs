/*
 * Immutable record for one to-do item, tied to a project's issue and to an author ID.
 */
namespace Helix.Core.Types;

public sealed record GitLabTodo(long Id, long ProjectId, long IssueIid, string IssueTitle, long AuthorId);
