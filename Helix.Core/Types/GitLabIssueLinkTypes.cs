/*
 * Immutable records for listing an issue's links: a request keyed by project ID and issue IID, and
 * a result that holds a read-only list of link summaries.
 */
using System.Collections.Generic;

namespace Helix.Core.Types;

public sealed record GitLabListIssueLinksRequest(long ProjectId, long IssueIid);

public sealed record GitLabIssueLinkSummary(
    long ProjectId,
    long IssueIid,
    string LinkType,
    string State,
    string Title);

public sealed record GitLabListIssueLinksResult(IReadOnlyList<GitLabIssueLinkSummary> Links);
