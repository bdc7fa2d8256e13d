using Helix.Core.Types;

using NGitLab.Models;

namespace Helix.Core.Contracts.Services;

/// <summary>
/// CLEAR: Thin facade over repository/forge interactions (GitLab + workspace). Read ops return
/// repository/issue state; write ops change issue/MR state.
/// All methods are async-only.
/// </summary>
public interface IGitService
{
    /// <summary>
    /// Returns the session of the user behind the token. Its id is the kind of value the assigneeId
    /// and helixUserId parameters elsewhere expect.
    /// </summary>
    Task<Session> GetCurrentUserAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// There are no paging parameters, so the whole result is built into one List in memory. The
    /// cost grows with the number of projects returned.
    /// </summary>
    Task<List<Project>> GetProjectsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// This takes NGitLab's ProjectId, which accepts either a numeric id or a path. Most later
    /// members take a plain long project id.
    /// </summary>
    Task<List<Milestone>> GetMilestonesAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is the project-scoped overload of GetIssuesAsync, and it takes a ProjectId. The
    /// parameterless overload below is not project-scoped.
    /// </summary>
    Task<List<Issue>> GetIssuesAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// There is no project or assignee filter. For one user's open issues, use
    /// GetAssignedOpenIssuesAsync, and add GetEligibleAssignedIssuesAsync when excluded or blocked
    /// issues must be dropped.
    /// </summary>
    Task<List<Issue>> GetOpenIssuesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A call with no arguments, or with only a cancellation token, binds to this overload and not
    /// to the ProjectId one. Check which scope is meant before relying on the result.
    /// </summary>
    Task<List<Issue>> GetIssuesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters by assignee and open state only. The exclusion-label and open-blocker checks are not
    /// applied here; GetEligibleAssignedIssuesAsync adds both on a live per-issue fetch. Do not
    /// treat this list as ready to dispatch.
    /// </summary>
    Task<List<Issue>> GetAssignedOpenIssuesAsync(
        long assigneeId, CancellationToken cancellationToken = default);
    /// <summary>Open issues assigned to <paramref name="assigneeId"/> that are eligible for work.
    /// Each issue is checked via <see cref="GetIssueAsync"/> (the authoritative live fetch): an issue
    /// still carrying <paramref name="excludedLabel"/> or blocked by another open issue is dropped.
    /// Both exclusions are re-checked per issue so a move into a different excluded state — applied
    /// after the open-issues read but before dispatch — is caught rather than silently missed.</summary>
    Task<List<Issue>> GetEligibleAssignedIssuesAsync(
        long assigneeId, string excludedLabel, CancellationToken cancellationToken = default);
    /// <summary>Returns a single issue by project and issue iid.</summary>
    Task<Issue> GetIssueAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    /// <summary>Returns the comments (notes) on <paramref name="issueIid"/>, including system notes.</summary>
    Task<List<ProjectIssueNote>> GetIssueCommentsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    /// <summary>Returns the state-change events (open/close) on <paramref name="issueIid"/>.</summary>
    Task<List<ResourceStateEvent>> GetIssueStateEventsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    /// <summary>Returns the label add/remove events on <paramref name="issueIid"/>.</summary>
    Task<List<ResourceLabelEvent>> GetIssueLabelEventsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    /// <summary>
    /// This takes a ProjectId and applies no open-state filter in its signature.
    /// GetOpenMergeRequestsAsync takes a long id and returns only currently-open merge requests,
    /// which is the set review discovery depends on.
    /// </summary>
    Task<List<MergeRequest>> GetMergeRequestsAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>Open merge requests assigned to <paramref name="assigneeId"/> across the default
    /// (all-projects) scope: the work-discovery complement to <see cref="GetAssignedOpenIssuesAsync"/>
    /// for a reviewer-only token that can neither authenticate nor author any MR.</summary>
    Task<List<MergeRequest>> GetAssignedOpenMergeRequestsAsync(
        long assigneeId, CancellationToken cancellationToken = default);
    /// <summary>Returns the resolvable diff discussions of a merge request.</summary>
    Task<IReadOnlyList<MergeRequestReviewThread>> GetMergeRequestReviewThreadsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);
    /// <summary>Replies on an existing discussion; returns the new note's id.</summary>
    Task<long> ReplyToMergeRequestDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, string body, CancellationToken cancellationToken = default);
    /// <summary>Marks a merge request discussion resolved.</summary>
    Task ResolveMergeRequestDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, CancellationToken cancellationToken = default);
    /// <summary>Opens a merge request (no reviewers, default work-item label), or returns the existing open MR for the branch pair; idempotent.</summary>
    Task<MergeRequest> EnsureMergeRequestAsync(
        long projectId, string sourceBranch, string title, string description, string? targetBranch = null,
        CancellationToken cancellationToken = default);

    /// <summary>Every currently-open merge request in a project — the candidate set for
    /// orchestrator-triggered review runs (upstream change pushes / base-branch moves). A failure in
    /// that review-discovery path bubbles out so the caller can retry; it is never silently
    /// truncated into "no merge requests".</summary>
    Task<List<MergeRequest>> GetOpenMergeRequestsAsync(
        long projectId, CancellationToken cancellationToken = default);

    /// <summary>A single merge request by project and iid, fetched live.</summary>
    Task<MergeRequest> GetMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>Opens a new diff thread on an existing open MR (general comment, no specific file/line) and returns its
    /// opaque discussion id — the same domain as GitHub-style review threads. Used by community-contributor triage to
    /// post the onboarding welcome note before the search-agent runs.</summary>
    Task<string> CreateMergeRequestReviewThreadAsync(long projectId, long mergeRequestIid, string body, CancellationToken cancellationToken = default);

    /// <summary>Adds and/or removes labels on a merge request (read-modify-write), the MR analog of
    /// <see cref="UpdateLabelsAsync"/>.</summary>
    Task UpdateMergeRequestLabelsAsync(
        long projectId, long mergeRequestIid,
        IReadOnlyList<string> addLabels, IReadOnlyList<string> removeLabels,
        CancellationToken cancellationToken = default);

    /// <summary>Adds <paramref name="reviewerUserId"/> as a reviewer on the MR if not already present
    /// (mirrors GitHub's review-requested event), so the human gets the review notification. Idempotent.</summary>
    Task EnsureMergeRequestReviewerAsync(
        long projectId, long mergeRequestIid, long reviewerUserId, CancellationToken cancellationToken = default);

    /// <summary>Approves the MR (optional per environment).</summary>
    Task<bool> ApproveMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>Attempts an MWPS (merge-when-pipeline-succeeds) merge.</summary>
    Task<bool> TryMergeMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>GitLab's coarse <c>detailed_merge_status</c> for an MR (<c>mergeable</c>,
    /// <c>ci_must_pass</c>, <c>conflict</c>, …), or <c>null</c> when GitLab hasn't computed it.</summary>
    Task<string?> GetMergeRequestDetailedMergeStatusAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>The MR's diff refs needed to anchor inline review comments, or <c>null</c> when unavailable.</summary>
    Task<MergeRequestDiffRefs?> GetMergeRequestDiffRefsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>The MR's changed files (with their aggregated diff) for the reviewer snapshot.</summary>
    Task<IReadOnlyList<MergeRequestFileDiff>> GetMergeRequestDiffsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>Stages a pending review comment (draft note, <c>bulk_publish:false</c>) anchored to a change line; returns its id.</summary>
    Task<long> CreateMergeRequestDraftNoteAsync(
        long projectId, long mergeRequestIid, string note, MergeRequestDraftNotePosition position,
        CancellationToken cancellationToken = default);

    /// <summary>Draft notes staged on the MR by the token owner — the authoritative pending-review list.</summary>
    Task<IReadOnlyList<MergeRequestDraftNote>> GetMergeRequestDraftNotesAsync(
        long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>Edits a staged draft note's text or amends its metadata.</summary>
    Task UpdateMergeRequestDraftNoteAsync(
        long projectId, long mergeRequestIid, long draftNoteId, string note, CancellationToken cancellationToken = default);

    /// <summary>Deletes a staged draft note (prunes one rejected anchor or discards the batch).</summary>
    Task DeleteMergeRequestDraftNoteAsync(
        long projectId, long mergeRequestIid, long draftNoteId, CancellationToken cancellationToken = default);

    /// <summary>Bulk-publishes all private draft notes owned by the token as one visible review.
    /// Called exactly once per run, after the SDK exits.</summary>
    Task PublishMergeRequestDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default);

    /// <summary>Submits the reviewer's verdict after publishing pending comments: posts the optional summary note and
    /// requests changes (<see cref="ReviewVerdict.RequestChanges"/>) or approves (<see cref="ReviewVerdict.Approve"/>).
    /// Each verdict step is skipped when the token already holds that verdict; a failure propagates to the caller's scope.</summary>
    Task SubmitMergeRequestReviewAsync(long projectId, long mergeRequestIid, ReviewVerdict verdict, CancellationToken cancellationToken = default);

    /// <summary>Posts a comment on an issue as the token's identity.</summary>
    Task<ProjectIssueNote> AddIssueCommentAsync(long projectId, long issueIid, string message, CancellationToken cancellationToken = default);

    /// <summary>Replies in reply to the issue comment with id <paramref name="noteId" />.</summary>
    Task<long> ReplyToIssueCommentAsync(long projectId, long issueIid, long noteId, string message, CancellationToken cancellationToken = default);

    /// <summary>Fully replaces an issue's body (no merge).</summary>
    Task UpdateIssueDescriptionAsync(long projectId, long issueIid, string description, CancellationToken cancellationToken = default);

    /// <summary>Replaces an issue's title (no merge).</summary>
    Task UpdateIssueTitleAsync(long projectId, long issueIid, string title, CancellationToken cancellationToken = default);

    /// <summary>Triggers a GitLab award emoji on an issue (e.g. "eyes").</summary>
    Task AddIssueReactionAsync(long projectId, long issueIid, string reaction, CancellationToken cancellationToken = default);

    /// <summary>Triggers a GitLab award emoji on an issue comment (e.g. "eyes").</summary>
    Task AddIssueCommentReactionAsync(long projectId, long issueIid, long noteId, string reaction, CancellationToken cancellationToken = default);

    /// <summary>Applies a label to an issue.</summary>
    Task AddLabelAsync(long projectId, long issueIid, string label, CancellationToken cancellationToken = default);

    /// <summary>Ensures a project-scope label exists (create when missing; idempotent). Separate from <see cref="AddLabelAsync"/>, which only attaches a label to the issue.</summary>
    Task EnsureProjectLabelAsync(long projectId, string label, string color, CancellationToken cancellationToken = default);

    /// <summary>Removes a label from an issue.</summary>
    Task RemoveLabelAsync(long projectId, long issueIid, string label, CancellationToken cancellationToken = default);

    /// <summary>Read-modify-write of issue labels: applies every addition and removal in one update.</summary>
    Task UpdateLabelsAsync(
        long projectId, long issueIid,
        IReadOnlyList<string> addLabels, IReadOnlyList<string> removeLabels,
        CancellationToken cancellationToken = default);

    /// <summary>Creates an issue in a project, optionally with labels and at confidential visibility.</summary>
    Task<Issue> CreateIssueAsync(
        long projectId, string title, string description,
        IReadOnlyList<string> labels, bool confidential,
        CancellationToken cancellationToken = default);

    /// <summary>HTTPS clone URL without embedded credentials, used by the orchestrator to materialize the repo locally.</summary>
    Task<string> GetProjectCloneUrlAsync(long projectId, CancellationToken cancellationToken = default);
    /// <summary>Pending <c>mentioned</c> todos for the token's user (use-case feed source). Project/issue/comment are resolved by the caller.</summary>
    Task<IReadOnlyList<GitLabTodo>> GetPendingMentionTodosAsync(CancellationToken cancellationToken = default);

    /// <summary>Marks a todo done once its mention has been turned into Helix state (issue selection/creation).</summary>
    Task MarkTodoDoneAsync(long todoId, CancellationToken cancellationToken = default);

    /// <summary>Issue links for dependency reads and duplicate creation.</summary>
    Task<IReadOnlyList<GitLabIssueLink>> GetIssueLinksAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);
    /// <summary>
    /// The link may cross projects because the target is addressed by its own project id and iid.
    /// The source is always projectId/issueIid. linkType is passed through as a string, for example
    /// the duplicate link that IsBlockedByOpenIssueAsync looks at when deciding whether an issue
    /// can be claimed.
    /// </summary>
    Task CreateIssueLinkAsync(
        long projectId, long issueIid, long targetProjectId, long targetIssueIid, string linkType, CancellationToken cancellationToken = default);
    /// <summary>Whether the issue has an unresolved, open blocker (e.g. a <c>duplicate</c> link whose
    /// target is still open) — so it should not be claimed for work.</summary>
    Task<bool> IsBlockedByOpenIssueAsync(long projectId, long issueIid, CancellationToken cancellationToken = default);

    /// <summary>Assigns an issue to a user.</summary>
    Task AssignIssueAsync(long projectId, long issueIid, long assigneeId, CancellationToken cancellationToken = default);

    /// <summary>Assigns an issue to a milestone.</summary>
    Task SetIssueMilestoneAsync(long projectId, long issueIid, long milestoneId, CancellationToken cancellationToken = default);

    /// <summary>Creates a project milestone and returns its numeric id (for a later issue assignment).</summary>
    Task<GitLabMilestoneInfo> CreateMilestoneAsync(
        long projectId, string title, string description, string? dueDate, string? startDate,
        CancellationToken cancellationToken = default);

    /// <summary>Updates a project milestone: edit fields and/or move its state (<c>close</c>/<c>activate</c>).</summary>
    Task<GitLabMilestoneInfo> UpdateMilestoneAsync(
        long projectId, long milestoneId, string? title, string? description, string? stateEvent,
        string? dueDate, string? startDate, CancellationToken cancellationToken = default);

    /// <summary>Branches of a project's repository, including the default branch.</summary>
    Task<IReadOnlyList<GitLabRepoBranch>> ListRepositoryBranchesAsync(
        long projectId, CancellationToken cancellationToken = default);

    /// <summary>Resolves a numeric project id or a URL-decoded full path to the compact public shape.</summary>
    Task<GitLabProjectRef> GetProjectRefAsync(string idOrPath, CancellationToken cancellationToken = default);

    /// <summary>Directory/file entries under a path at a ref (default branch when <paramref name="reference"/> is blank).</summary>
    Task<IReadOnlyList<GitLabRepoTreeEntry>> ListRepositoryTreeAsync(
        long projectId, string reference, string path, bool recursive, CancellationToken cancellationToken = default);

    /// <summary>A single file's decoded text content at a ref.</summary>
    Task<GitLabRepoFile> ReadRepositoryFileAsync(
        long projectId, string filePath, string reference, CancellationToken cancellationToken = default);

    /// <summary>Blob search via the projects blobs API at a ref.</summary>
    Task<IReadOnlyList<GitLabRepoSearchHit>> SearchRepositoryAsync(
        long projectId, string query, string reference, CancellationToken cancellationToken = default);

    /// <summary>Commits of a project, optionally scoped to a path and a ref.</summary>
    Task<IReadOnlyList<GitLabRepoCommit>> ListRepositoryCommitsAsync(
        long projectId, string reference, string? path, int perPage, int page, CancellationToken cancellationToken = default);

    /// <summary>Metadata, parents and message of a single commit.</summary>
    Task<GitLabRepoCommitDetail> GetRepositoryCommitAsync(long projectId, string sha, CancellationToken cancellationToken = default);

    /// <summary>The diff introduced by a single commit. Truncated commits fall back to GitLab's
    /// aggregated per-commit diff endpoint, which carries a file-count cap but no byte-size cap.</summary>
    Task<IReadOnlyList<GitLabRepoDiff>> GetRepositoryCommitDiffAsync(long projectId, string sha, CancellationToken cancellationToken = default);

    /// <summary>Commits between two refs plus the aggregate diff. Every diff is flagged when the
    /// aggregate diff endpoint truncated the response; callers must treat them as incomplete.</summary>
    Task<GitLabRepoCompare> CompareRepositoryRefsAsync(long projectId, string from, string to, CancellationToken cancellationToken = default);

    /// <summary>Blame ranges of a file at a ref, narrowed to the requested 1-based inclusive line window.</summary>
    Task<IReadOnlyList<GitLabRepoBlameRange>> BlameRepositoryFileAsync(
        long projectId, string filePath, int startLine, int endLine, string? reference, CancellationToken cancellationToken = default);

    /// <summary>Project wiki pages in summary shape, with content omitted.</summary>
    Task<IReadOnlyList<GitLabWikiPageSummary>> ListWikiPagesAsync(long projectId, CancellationToken cancellationToken = default);

    /// <summary>A single wiki page by slug, including its content.</summary>
    Task<GitLabWikiPage> ReadWikiPageAsync(long projectId, string slug, CancellationToken cancellationToken = default);

    /// <summary>Wiki search via GitLab's search API scoped to <c>wiki_blobs</c>.</summary>
    Task<IReadOnlyList<GitLabWikiSearchHit>> SearchWikiAsync(long projectId, string query, CancellationToken cancellationToken = default);

    /// <summary>Creates a new wiki page when the slug does not exist yet, otherwise updates the
    /// existing page; either way the canonical write lands on the default branch.</summary>
    Task<GitLabWikiPage> UpsertWikiPageAsync(
        long projectId, string slug, string title, string content, string format, CancellationToken cancellationToken = default);

    /// <summary>Deletes the wiki page stored at the given slug path.</summary>
    Task DeleteWikiPageAsync(long projectId, string slug, CancellationToken cancellationToken = default);
}
