namespace Helix.Core.Contracts.Services;

/// <summary>
/// Carries the review outcome across the MCP process hop. Two files under the configured
/// state dir: the verdict <c>{runId}</c> file (which also carries the summary text as its line 2 for
/// the coder loop's stale-clear copy), written by SubmitReview and read exactly once by
/// the host after the SDK exits; and the feedback <c>{runId}.feedback</c> file (the staged review
/// findings, written as <c>path:line&lt;TAB&gt;note&lt;record-sep&gt;nextpath:nextline&lt;TAB&gt;note</c> text — no tabs or
/// record separators in the notes — a newline in one legacy MCP record also terminates it, the separator
/// being the encoding contract), read by the first continuation prompt after a changed-SHA
/// RequestChanges verdict. The env var <c>HELIX_REVIEW_VERDICT_STATE_DIR</c> is mandatory: the control
/// plane sets it through <c>McpGenerationHandle.AddHelixMcpEntry</c> for every MCP server that
/// needs a per-run state dir (the review and coder-loop servers) along with the run id as <c>HELIX_RUN_ID</c>,
/// where the MCP child inherits both — neither may be passed via the MCP entry's env block.
/// Same mandate for the now-orchestrator-side verdict writer.
/// </summary>
public interface IReviewVerdictStore
{
    /// <summary>
    /// Written on the MCP side by SubmitReview. runId must match the HELIX_RUN_ID that the host
    /// later passes to Take.
    /// </summary>
    void Record(string runId, ReviewVerdict verdict, string summary);

    /// <summary>
    /// The host reads this exactly once per run, after the SDK exits. Do not call it twice for the
    /// same runId.
    /// </summary>
    ReviewOutcome Take(string runId);
}
