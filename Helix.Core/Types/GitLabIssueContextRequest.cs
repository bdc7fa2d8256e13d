/*
 * Names one issue by project ID plus that issue's IID within the project.
 */
namespace Helix.Core.Types;

public sealed record GitLabIssueContextRequest(long ProjectId, long IssueIid);
