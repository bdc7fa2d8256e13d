/*
 * Wraps a project's issue summaries in one read-only list.
 */
namespace Helix.Core.Types;

public sealed record GitLabListProjectIssuesResult(IReadOnlyList<GitLabProjectIssueSummary> Issues);
