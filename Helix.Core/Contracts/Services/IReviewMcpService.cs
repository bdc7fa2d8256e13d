using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Tools permitted to a <c>code_review</c> run (read-only tree): it flags findings with the
/// shared authoring methods and submits a single summary review. The current merge request
/// comes from a static run context set before the SDK launches; the diff basis for anchoring is resolved from
/// GitLab itself, so the model cannot spoof it.
/// </summary>
public interface IReviewMcpService
{
    /// <summary>Binds the run to a merge request and its diff basis and resets the per-run batch state.</summary>
    Task SetRunContextAsync(
        string runId, long projectId, long mergeRequestIid, MergeRequestDiffRefs diffRefs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages a review comment as a pending draft (<c>bulk_publish:false</c>) anchored to a changed line on the
    /// merge request’s HEAD (the source line, or both lines for context). No issue text is echoed back — only a
    /// one-line <c>Finding: &lt;file&gt;:&lt;line&gt;</c> plus the 7-character commit SHA it was anchored against.
    /// Nothing is published to GitLab Discussions until the review is submitted; a line outside the diff hunk is
    /// skipped as unanchorable (pruned during batch validation) instead of failing the run.
    /// </summary>
    Task<string> FlagCodeAsync(string filePath, int startLine, int endLine, string note, CancellationToken cancellationToken = default);

    /// <summary>Stages a general (unanchored) finding as a pending draft review note. No issue text is echoed back.</summary>
    Task<string> AddGeneralNoteAsync(string note, CancellationToken cancellationToken = default);

    /// <summary>Edits a staged review finding: the text and/or the <c>Finding: &lt;file&gt;:&lt;line&gt;</c> metadata
    /// ((re)anchoring it to a changed line on the current SHA). Identifies the comment by its <c>index:</c> (as echoed
    /// by <c>list_pending_review</c>, or the <c>index:</c> returned when it was staged). Affects the pending draft only.</summary>
    Task<string> AmendGeneralNoteAsync(string note, CancellationToken cancellationToken = default);

    /// <summary>The review’s staged review findings — each with its <c>index:</c> (review order) and full text — so the
    /// model can address the exact comment to edit after a reply-thread of comments.</summary>
    Task<string> ListPendingReviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Submits the review: publishes the staged review findings as one visible review, then posts the summary/verdict.
    /// A line-anchored finding that still can’t be placed on the current diff hunk is dropped (an orchestrator prompt
    /// still aborts on a mid-loop change or unmergeable verdict before publishing). The summary is posted first; only
    /// once it succeeds does a <c>RequestChanges</c>/<c>Approve</c> submit record the run’s outcome — otherwise no
    /// outcome is recorded, a failure record keeps the underlying cause, and the run exits non-zero without touching
    /// the terminal label (fail/retry handles it). A failure after publish keeps the prior recorded outcome.
    /// </summary>
    Task SubmitReviewAsync(ReviewVerdict verdict, string summary, CancellationToken cancellationToken = default);
}
