/*
 * Declares issue and merge-request operations at two levels. The public service interface takes
 * one request record per call and returns a result record or a plain Task. The two internal
 * adapters work on raw ids instead: long values for projects, issues, merge requests, notes and
 * draft notes, and strings for discussions. Because the adapters are internal, only code in this
 * assembly can implement or call them. Code outside the assembly sees only the request-record
 * interface.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// Every member takes a single request record and an optional cancellation token. Updates,
/// reactions, label changes and thread resolution return a plain Task with no result.
/// </summary>
public interface IGitLabIssueMrMcpService
{
    Task<GitLabListProjectIssuesResult> ListProjectIssuesAsync(GitLabListProjectIssuesRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabIssueContextResult> GetIssueContextAsync(GitLabIssueContextRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabAddIssueCommentResult> AddIssueCommentAsync(GitLabAddIssueCommentRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabReplyToCommentResult> ReplyToCommentAsync(GitLabReplyToCommentRequest request,
        CancellationToken cancellationToken = default);

    Task UpdateIssueDescriptionAsync(GitLabUpdateIssueDescriptionRequest request,
        CancellationToken cancellationToken = default);

    Task UpdateIssueTitleAsync(GitLabUpdateIssueTitleRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabSearchIssueCommentsResult> SearchIssueCommentsAsync(GitLabSearchIssueCommentsRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabReadIssueCommentsResult> ReadIssueCommentsAsync(GitLabReadIssueCommentsRequest request,
        CancellationToken cancellationToken = default);

    Task AddIssueReactionAsync(GitLabAddIssueReactionRequest request,
        CancellationToken cancellationToken = default);

    Task AddIssueCommentReactionAsync(GitLabAddIssueCommentReactionRequest request,
        CancellationToken cancellationToken = default);

    Task AddIssueLabelAsync(GitLabAddIssueLabelRequest request, CancellationToken cancellationToken = default);

    Task RemoveIssueLabelAsync(GitLabRemoveIssueLabelRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabCreateDraftIssueResult> CreateDraftIssueAsync(GitLabCreateDraftIssueRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabListMergeRequestReviewThreadsResult> ListMergeRequestReviewThreadsAsync(
        GitLabListMergeRequestReviewThreadsRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabReplyToMergeRequestThreadResult> ReplyToMergeRequestThreadAsync(
        GitLabReplyToMergeRequestThreadRequest request,
        CancellationToken cancellationToken = default);

    Task ResolveMergeRequestThreadAsync(GitLabResolveMergeRequestThreadRequest request,
        CancellationToken cancellationToken = default);

    Task<GitLabCreateMergeRequestThreadResult> CreateMergeRequestThreadAsync(
        GitLabCreateMergeRequestThreadRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Addresses an issue note by project id, issue iid and note id, all as long values.
/// </summary>
internal interface IGitLabDiscussionRestApiAdapter
{
    /// <summary>
    /// Posts the body as a reply to the given note and returns a long value.
    /// </summary>
    Task<long> ReplyToIssueCommentAsync(long projectId, long issueIid, long noteId, string body,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Merge-request adapter keyed by project id and merge-request iid. Discussion ids here are
/// strings, unlike the long draft-note ids.
/// </summary>
internal interface IGitLabMergeRequestRestApiAdapter
{
    Task<IReadOnlyList<MergeRequestReviewThread>> GetReviewThreadsAsync(long projectId, long mergeRequestIid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a nullable string, so callers must handle a null result.
    /// </summary>
    Task<string?> CreateDiscussionAsync(long projectId, long mergeRequestIid, string body,
        CancellationToken cancellationToken = default);

    Task<long> ReplyToDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, string body,
        CancellationToken cancellationToken = default);

    Task ResolveDiscussionAsync(long projectId, long mergeRequestIid, string discussionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The diff refs may be null, so callers must check before using them.
    /// </summary>
    Task<MergeRequestDiffRefs?> GetDiffRefsAsync(long projectId, long mergeRequestIid,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MergeRequestFileDiff>> GetDiffsAsync(long projectId, long mergeRequestIid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creating a draft note needs a position as well as the text. The long value returned has the
    /// same type as the draftNoteId that UpdateDraftNoteAsync and DeleteDraftNoteAsync take.
    /// </summary>
    Task<long> CreateDraftNoteAsync(long projectId, long mergeRequestIid, string note,
        MergeRequestDraftNotePosition position, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MergeRequestDraftNote>> GetDraftNotesAsync(long projectId, long mergeRequestIid,
        CancellationToken cancellationToken = default);

    Task UpdateDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId, string note,
        CancellationToken cancellationToken = default);

    Task DeleteDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no draft id, so it acts on the merge request as a whole rather than on a single draft
    /// note.
    /// </summary>
    Task PublishDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>
    /// The verdict is passed as a free-form string with no enum constraint at this level.
    /// </summary>
    Task SubmitReviewAsync(long projectId, long mergeRequestIid, string verdict,
        CancellationToken cancellationToken = default);

    Task ApproveAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the status as a nullable string, so a null result must be handled.
    /// </summary>
    Task<string?> GetDetailedMergeStatusAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);
}
