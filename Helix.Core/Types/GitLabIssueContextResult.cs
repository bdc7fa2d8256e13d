/*
 * Issue title, state and labels; MergeRequestUrl is nullable. Record equality compares Labels by
 * reference, not by content.
 */
namespace Helix.Core.Types;

public sealed record GitLabIssueContextResult(
    string IssueTitle,
    string IssueState,
    IReadOnlyList<string> Labels,
    string? MergeRequestUrl);
