/*
 * One listed issue with IID, title, state, labels and web URL. Record equality compares Labels by
 * reference.
 */
namespace Helix.Core.Types;

public sealed record GitLabProjectIssueSummary(
    long IssueIid,
    string Title,
    string State,
    IReadOnlyList<string> Labels,
    string WebUrl);
