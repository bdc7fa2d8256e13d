/*
 * Exposes the review tools to the agent as MCP tools, each one a thin pass-through to the review
 * service, which holds the staged findings between calls. Findings are staged with flag_code and
 * add_general_note, edited with amend_general_note, checked with list_pending_review, and
 * published together by submit_review. Only submit_review does work of its own: it turns the
 * verdict text into a ReviewVerdict before the service is called.
 */
using System.ComponentModel;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using ModelContextProtocol.Server;

namespace Helix.Core.Services;

/// <summary>
/// The review run's staged-review tools over <see cref="IReviewMcpService"/>. The review server takes
/// its read-only GitLab tools from <see cref="HelixChatMcpTools"/>. Nothing here changes repository
/// content.
/// </summary>
[McpServerToolType]
internal sealed class HelixReviewMcpTools(IReviewMcpService reviewMcpService)
{
    /// <summary>
    /// The scoped review service that holds the staged findings of this run.
    /// </summary>
    private readonly IReviewMcpService _reviewMcpService = reviewMcpService;

    /// <summary>
    /// Passes the line range through unchanged; checking that the lines are changed lines is left
    /// to the service.
    /// </summary>
    [McpServerTool(Name = "flag_code"), Description("Stages a review finding anchored to changed lines of the merge request. Nothing is published until submit_review. Requires filePath, startLine, endLine and note.")]
    public Task<string> FlagCodeAsync(
        [Description("Required. The file path relative to the repository root.")] string filePath,
        [Description("Required. The one-based first changed line the finding is about.")] int startLine,
        [Description("Required. The one-based last changed line the finding is about.")] int endLine,
        [Description("Required. The finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.FlagCodeAsync(filePath, startLine, endLine, note, cancellationToken);

    /// <summary>
    /// Staged like flag_code, but with no file or line anchor.
    /// </summary>
    [McpServerTool(Name = "add_general_note"), Description("Stages a general finding that is not anchored to a line. Nothing is published until submit_review. Requires note.")]
    public Task<string> AddGeneralNoteAsync(
        [Description("Required. The finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.AddGeneralNoteAsync(note, cancellationToken);

    /// <summary>
    /// The description speaks of a single staged general note; the service decides which note is
    /// replaced.
    /// </summary>
    [McpServerTool(Name = "amend_general_note"), Description("Replaces the text of the staged general note. Requires note.")]
    public Task<string> AmendGeneralNoteAsync(
        [Description("Required. The new finding text.")] string note,
        CancellationToken cancellationToken)
        => _reviewMcpService.AmendGeneralNoteAsync(note, cancellationToken);

    /// <summary>
    /// Gives the agent a read-back of its staged findings before it submits.
    /// </summary>
    [McpServerTool(Name = "list_pending_review"), Description("Lists the staged review findings with their index and full text.")]
    public Task<string> ListPendingReviewAsync(CancellationToken cancellationToken)
        => _reviewMcpService.ListPendingReviewAsync(cancellationToken);

    /// <summary>
    /// Any verdict other than 'request_changes' or 'approve' is refused, so a typo never submits a
    /// review with an outcome the model did not mean.
    /// </summary>
    [McpServerTool(Name = "submit_review"), Description("Publishes the staged findings as one review with a summary and the verdict. Call exactly once, last. Requires verdict ('request_changes' or 'approve') and summary.")]
    public async Task<string> SubmitReviewAsync(
        [Description("Required. 'request_changes' or 'approve'.")] string verdict,
        [Description("Required. The review summary.")] string summary,
        CancellationToken cancellationToken)
    {
        // The text is trimmed and lowercased, so " Approve " maps to Approve. A null verdict makes
        // the switch value null, which hits the default arm and throws ArgumentException.
        ReviewVerdict parsed = verdict?.Trim().ToLowerInvariant() switch
        {
            "request_changes" => ReviewVerdict.RequestChanges,
            "approve" => ReviewVerdict.Approve,
            _ => throw new ArgumentException("verdict must be 'request_changes' or 'approve'.", nameof(verdict)),
        };
        // The service is called only after the verdict parsed, so a refused verdict publishes
        // nothing.
        await _reviewMcpService.SubmitReviewAsync(parsed, summary, cancellationToken);
        // Echoes the verdict as the agent sent it, not the normalized form: " APPROVE " is echoed
        // with its spaces and capitals.
        return $"Review submitted: {verdict}.";
    }
}
