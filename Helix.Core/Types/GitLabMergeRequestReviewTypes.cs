/*
 * Immutable records carry merge request review threads for listing, replying to, resolving and
 * creating them. Every request identifies its merge request by ProjectId plus MergeRequestIid, and
 * the reply and resolve requests also target one existing thread by DiscussionId. Being records,
 * they compare by value.
 */
namespace Helix.Core.Types;

public sealed record GitLabMergeRequestReviewNoteSummary(
    long NoteId,
    string AuthorUsername,
    string Body,
    bool System);

/// <summary>
/// FilePath and Line are both nullable, so consumers must handle threads that carry no file
/// position.
/// </summary>
public sealed record GitLabMergeRequestReviewThreadSummary(
    string DiscussionId,
    bool Resolved,
    string? FilePath,
    int? Line,
    IReadOnlyList<GitLabMergeRequestReviewNoteSummary> Notes);

public sealed record GitLabListMergeRequestReviewThreadsRequest(long ProjectId, long MergeRequestIid);

public sealed record GitLabListMergeRequestReviewThreadsResult(
    IReadOnlyList<GitLabMergeRequestReviewThreadSummary> Threads);

public sealed record GitLabReplyToMergeRequestThreadRequest(
    long ProjectId,
    long MergeRequestIid,
    string DiscussionId,
    string Message);

public sealed record GitLabReplyToMergeRequestThreadResult(
    long NoteId);

public sealed record GitLabResolveMergeRequestThreadRequest(
    long ProjectId,
    long MergeRequestIid,
    string DiscussionId);

/// <summary>
/// Unlike a reply, creation takes no DiscussionId, since the result supplies the new one.
/// </summary>
public sealed record GitLabCreateMergeRequestThreadRequest(
    long ProjectId,
    long MergeRequestIid,
    string Body);

public sealed record GitLabCreateMergeRequestThreadResult(
    string DiscussionId);
