/*
 * Adapts agent tool requests to IGitService calls for issues and merge requests, and reshapes the
 * results into request-specific records. The comment, reply and thread-creation paths append the
 * agent marker unless the text already contains it. Issue conversation reads go through
 * LoadConversationAsync, which filters and orders the notes, turns the marker into an author label
 * and removes it from the body. Comment search and windowed reading both work on that same ordered
 * list, so a NoteId returned by search can be passed as the anchor to ReadIssueCommentsAsync.
 */
using System.Text.RegularExpressions;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Maps agent tool requests onto IGitService calls. Every outgoing comment, reply or thread body is
/// tagged with HelixCommentMarkers.AgentAuthored so later reads can tell agent messages apart.
/// </summary>
internal sealed class GitLabIssueMrMcpService : IGitLabIssueMrMcpService
{
    /// <summary>
    /// Bounds each individual Match call; a longer evaluation raises RegexMatchTimeoutException,
    /// which SearchIssueCommentsAsync turns into an InvalidOperationException.
    /// </summary>
    private static readonly TimeSpan RegexSearchTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Used when MaxResults is zero or negative; positive requests are capped at MaxSearchResults.
    /// </summary>
    private const int DefaultSearchResults = 20;
    private const int MaxSearchResults = 50;
    /// <summary>
    /// Characters kept on each side of a match when building a search snippet.
    /// </summary>
    private const int SnippetRadius = 160;
    /// <summary>
    /// Caps Before and After separately, so one read returns at most 51 comments: 25 before, the
    /// anchor and 25 after.
    /// </summary>
    private const int MaxReadWindow = 25;
    /// <summary>
    /// Longest body returned by ReadIssueCommentsAsync before CapBody cuts it and adds a truncation
    /// suffix.
    /// </summary>
    private const int MaxBodyCharacters = 20_000;
    private IGitService gitService;

    public GitLabIssueMrMcpService(IGitService gitService)
    {
        this.gitService = gitService;
    }

    public async Task<GitLabListProjectIssuesResult> ListProjectIssuesAsync(
        GitLabListProjectIssuesRequest request,
        CancellationToken cancellationToken = default)
    {
        // Summaries are ordered most recently updated first; a null State becomes "unknown" and
        // null Labels become an empty list.
        var issues = await gitService.GetIssuesAsync(request.ProjectId, cancellationToken);
        var mapped = issues
            .OrderByDescending(issue => issue.UpdatedAt)
            .Select(issue => new GitLabProjectIssueSummary(
                IssueIid: issue.IssueId,
                Title: issue.Title,
                State: issue.State ?? "unknown",
                Labels: issue.Labels?.ToList() ?? [],
                WebUrl: issue.WebUrl))
            .ToList();

        return new GitLabListProjectIssuesResult(mapped);
    }

    public async Task<GitLabIssueContextResult> GetIssueContextAsync(
        GitLabIssueContextRequest request,
        CancellationToken cancellationToken = default)
    {
        var issue = await gitService.GetIssueAsync(request.ProjectId, request.IssueIid, cancellationToken);
        // Merge requests are looked up under the ProjectId of the fetched issue, not the one in
        // the request.
        var mergeRequests = await gitService.GetMergeRequestsAsync(issue.ProjectId, cancellationToken);
        // Picks the first opened merge request whose title contains "Issue #<iid>" not followed by
        // another digit, ignoring case, so issue 1 does not match "Issue #12". MrUrl is null when
        // none matches.
        var linkedMr = mergeRequests.FirstOrDefault(mr =>
            string.Equals(mr.State, "opened", StringComparison.OrdinalIgnoreCase)
            && mr.Title is not null
            && Regex.IsMatch(mr.Title, $@"Issue #{request.IssueIid}(?!\d)", RegexOptions.IgnoreCase));

        return new GitLabIssueContextResult(
            IssueTitle: issue.Title,
            IssueState: issue.State ?? "unknown",
            Labels: issue.Labels?.ToList() ?? [],
            MergeRequestUrl: linkedMr?.WebUrl);
    }

    public async Task<GitLabAddIssueCommentResult> AddIssueCommentAsync(
        GitLabAddIssueCommentRequest request,
        CancellationToken cancellationToken = default)
    {
        // A message that already carries the marker is sent unchanged, so the marker is never
        // doubled; otherwise it is appended after a blank line, which BuildCommentView later
        // strips.
        string message = request.Message.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal)
            ? request.Message
            : request.Message + $"\n\n{HelixCommentMarkers.AgentAuthored}";

        var result = await gitService.AddIssueCommentAsync(
            request.ProjectId,
            request.IssueIid,
            message,
            cancellationToken);

        return new GitLabAddIssueCommentResult(result.NoteId);
    }

    public async Task<GitLabReplyToCommentResult> ReplyToCommentAsync(
        GitLabReplyToCommentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Same marker rule as AddIssueCommentAsync, applied before replying to an existing note.
        string message = request.Message.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal)
            ? request.Message
            : request.Message + $"\n\n{HelixCommentMarkers.AgentAuthored}";

        var note = await gitService.ReplyToIssueCommentAsync(
            request.ProjectId,
            request.IssueIid,
            request.NoteId,
            message,
            cancellationToken);

        return new GitLabReplyToCommentResult(note);
    }

    /// <summary>
    /// The description and title are forwarded as given; unlike comments, they get no agent marker.
    /// </summary>
    public Task UpdateIssueDescriptionAsync(GitLabUpdateIssueDescriptionRequest request, CancellationToken cancellationToken = default)
        => gitService.UpdateIssueDescriptionAsync(request.ProjectId, request.IssueIid, request.Description, cancellationToken);
    
    public Task UpdateIssueTitleAsync(GitLabUpdateIssueTitleRequest request, CancellationToken cancellationToken = default)
        => gitService.UpdateIssueTitleAsync(request.ProjectId, request.IssueIid, request.Title, cancellationToken);

    public async Task<GitLabSearchIssueCommentsResult> SearchIssueCommentsAsync(
        GitLabSearchIssueCommentsRequest request,
        CancellationToken cancellationToken = default)
    {
        Regex regex;
        try
        {
            // Compiled case-insensitive and culture-invariant; invalid pattern syntax throws
            // ArgumentException, which is rewrapped with its message kept so the caller sees why
            // the pattern was rejected.
            regex = new Regex(
                request.Pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                RegexSearchTimeout);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidOperationException("Invalid search pattern: " + exception.Message, exception);
        }

        var comments = await LoadConversationAsync(request.ProjectId, request.IssueIid, cancellationToken);
        // For example, MaxResults 0 gives 20, 10 gives 10 and 80 gives 50.
        int limit = request.MaxResults <= 0
            ? DefaultSearchResults
            : Math.Min(request.MaxResults, MaxSearchResults);

        var matches = new List<GitLabSearchIssueCommentMatch>();
        foreach (var comment in comments)
        {
            // Matching is synchronous, so cancellation is checked once per comment.
            cancellationToken.ThrowIfCancellationRequested();

            Match regexMatch;
            try
            {
                // Only the first match in each comment is used, so a comment adds at most one
                // entry, with its snippet centred on that match; bodies here already have the
                // marker removed.
                regexMatch = regex.Match(comment.Body);
            }
            catch (RegexMatchTimeoutException)
            {
                throw new InvalidOperationException(
                    "Search pattern is too expensive to evaluate; simplify it and try again.");
            }

            if (!regexMatch.Success)
            {
                continue;
            }

            matches.Add(new GitLabSearchIssueCommentMatch(
                NoteId: comment.NoteId,
                Author: comment.Author,
                CreatedAt: comment.CreatedAt,
                Snippet: BuildSnippet(comment.Body, regexMatch.Index, regexMatch.Length)));
        }

        // Comments are oldest first, so this keeps the newest matches; with 30 matches and limit
        // 20, GetRange(10, 20) returns the last 20. MatchCount still reports all 30.
        var limited = matches.Count > limit
            ? matches.GetRange(matches.Count - limit, limit)
            : matches;

        return new GitLabSearchIssueCommentsResult(
            Matches: limited,
            TotalComments: comments.Count,
            MatchCount: matches.Count);
    }

    public async Task<GitLabReadIssueCommentsResult> ReadIssueCommentsAsync(
        GitLabReadIssueCommentsRequest request,
        CancellationToken cancellationToken = default)
    {
        var comments = await LoadConversationAsync(request.ProjectId, request.IssueIid, cancellationToken);
        // The search runs over the filtered list, so a system note, an authorless note or a
        // blank-bodied note is reported as not found.
        int anchorIndex = comments.FindIndex(comment => comment.NoteId == request.NoteId);

        if (anchorIndex < 0)
        {
            throw new InvalidOperationException(
                $"No comment with note id {request.NoteId} was found on issue {request.IssueIid}.");
        }

        // Negative values clamp to 0, so Before = After = 0 returns only the anchor.
        int before = Math.Clamp(request.Before, 0, MaxReadWindow);
        int after = Math.Clamp(request.After, 0, MaxReadWindow);
        // Example: anchor at index 3, Before 10, After 5 and 6 comments give start 0 and end 5, so
        // all 6 are returned.
        int startIndex = Math.Max(0, anchorIndex - before);
        int endIndex = Math.Min(comments.Count - 1, anchorIndex + after);

        // The capacity is at least 1 because startIndex never exceeds anchorIndex and endIndex is
        // never below it.
        var entries = new List<GitLabIssueCommentEntry>(endIndex - startIndex + 1);
        for (int index = startIndex; index <= endIndex; index++)
        {
            var comment = comments[index];
            entries.Add(new GitLabIssueCommentEntry(
                comment.NoteId,
                comment.Author,
                comment.CreatedAt,
                CapBody(comment.Body)));
        }

        return new GitLabReadIssueCommentsResult(entries);
    }

    private async Task<List<ConversationCommentView>> LoadConversationAsync(
        long projectId,
        long issueIid,
        CancellationToken cancellationToken)
    {
        var notes = await gitService.GetIssueCommentsAsync(projectId, issueIid, cancellationToken);
        // Ordering by CreatedAt and then NoteId puts notes with equal timestamps in a fixed order,
        // so indices agree between search and read calls over the same notes.
        return notes
            .Where(note => !note.System)
            .Where(note => note.Author is not null)
            .Where(note => !string.IsNullOrWhiteSpace(note.Body))
            .OrderBy(note => note.CreatedAt)
            .ThenBy(note => note.NoteId)
            .Select(BuildCommentView)
            .ToList();
    }

    /// <summary>
    /// Callers pass only notes with a non-null Author and a non-blank Body, as filtered in
    /// LoadConversationAsync.
    /// </summary>
    private static ConversationCommentView BuildCommentView(NGitLab.Models.ProjectIssueNote note)
    {
        // Agent authorship is decided only by the marker appearing in the body, not by the posting
        // account; such notes are labelled "Helix (@username)".
        bool isAi = note.Body.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal);
        string author = isAi ? $"Helix (@{note.Author.Username})" : $"@{note.Author.Username}";
        // Every occurrence of the marker is removed and the result trimmed, which also drops the
        // blank line that was added before it.
        string body = note.Body
            .Replace(HelixCommentMarkers.AgentAuthored, string.Empty, StringComparison.Ordinal)
            .Trim();

        return new ConversationCommentView(note.NoteId, author, note.CreatedAt, body);
    }

    private static string BuildSnippet(string body, int index, int length)
    {
        // Example: in a 1000-character body, a 10-character match at index 500 gives the window
        // 340..670, with an ellipsis on both sides. Line breaks become spaces so the snippet stays
        // on one line.
        int snippetStart = Math.Max(0, index - SnippetRadius);
        int snippetEnd = Math.Min(body.Length, index + length + SnippetRadius);
        string prefix = snippetStart > 0 ? "…" : string.Empty;
        string suffix = snippetEnd < body.Length ? "…" : string.Empty;
        string window = body[snippetStart..snippetEnd]
            .Replace('\r', ' ')
            .Replace('\n', ' ');

        return prefix + window + suffix;
    }

    private static string CapBody(string body)
    {
        if (body.Length <= MaxBodyCharacters)
        {
            return body;
        }

        // The returned string can be longer than MaxBodyCharacters by the length of the suffix.
        return body[..MaxBodyCharacters] + "… [truncated]";
    }

    public Task AddIssueReactionAsync(GitLabAddIssueReactionRequest request, CancellationToken cancellationToken = default)
        => gitService.AddIssueReactionAsync(request.ProjectId, request.IssueIid, request.Reaction, cancellationToken);

    public Task AddIssueCommentReactionAsync(GitLabAddIssueCommentReactionRequest request, CancellationToken cancellationToken = default)
        => gitService.AddIssueCommentReactionAsync(request.ProjectId, request.IssueIid, request.NoteId, request.Reaction, cancellationToken);

    public async Task AddIssueLabelAsync(GitLabAddIssueLabelRequest request, CancellationToken cancellationToken = default)
    {
        // When a colour is supplied, the project label is ensured with that colour before it is
        // attached; without one the label is attached directly.
        if (!string.IsNullOrWhiteSpace(request.Color))
        {
            await gitService.EnsureProjectLabelAsync(request.ProjectId, request.Label, request.Color, cancellationToken);
        }
        await gitService.AddLabelAsync(request.ProjectId, request.IssueIid, request.Label, cancellationToken);
    }

    public Task RemoveIssueLabelAsync(GitLabRemoveIssueLabelRequest request, CancellationToken cancellationToken = default)
        => gitService.RemoveLabelAsync(request.ProjectId, request.IssueIid, request.Label, cancellationToken);

    public async Task<GitLabCreateDraftIssueResult> CreateDraftIssueAsync(GitLabCreateDraftIssueRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("Draft issue title must not be empty.", nameof(request));
        }

        // The prefix check ignores case, so "draft: x" is kept as is, while "Fix login" becomes
        // "Draft: Fix login".
        string title = request.Title.StartsWith("Draft:", StringComparison.OrdinalIgnoreCase)
            ? request.Title
            : "Draft: " + request.Title;

        // Blank labels are dropped and Helix::Draft appended; Distinct ignores case and keeps the
        // first spelling, so a caller's "helix::draft" survives instead of the appended one.
        var labels = (request.Labels ?? Array.Empty<string>())
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Append("Helix::Draft")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var issue = await gitService.CreateIssueAsync(
            request.ProjectId,
            title,
            request.Description,
            labels,
            confidential: false,
            cancellationToken);

        return new GitLabCreateDraftIssueResult(issue.IssueId, issue.Title, issue.WebUrl);
    }

    public async Task<GitLabListMergeRequestReviewThreadsResult> ListMergeRequestReviewThreadsAsync(GitLabListMergeRequestReviewThreadsRequest request, CancellationToken cancellationToken = default)
    {
        var threads = await gitService.GetMergeRequestReviewThreadsAsync(request.ProjectId, request.MergeRequestIid, cancellationToken);
        var mapped = threads.Select(thread =>
        {
            // The first note with a file path supplies the position; its NewLine is preferred,
            // with OldLine as the fallback, and both stay null when no note is positioned.
            var positionedNote = thread.Notes.FirstOrDefault(note => note.FilePath is not null);
            // A thread counts as resolved only when at least one note is resolvable and resolved
            // and every resolvable note is resolved; a thread with no resolvable notes is reported
            // as unresolved.
            bool isResolved = thread.Notes.Any(note => note.Resolvable && note.Resolved) && thread.Notes.All(note => !note.Resolvable || note.Resolved);
            return new GitLabMergeRequestReviewThreadSummary(
                thread.DiscussionId,
                isResolved,
                positionedNote?.FilePath,
                positionedNote?.NewLine ?? positionedNote?.OldLine,
                thread.Notes.Select(note => new GitLabMergeRequestReviewNoteSummary(note.NoteId, note.AuthorUsername, note.Body, note.System)).ToList());
        }).ToList();

        return new GitLabListMergeRequestReviewThreadsResult(mapped);
    }

    public async Task<GitLabReplyToMergeRequestThreadResult> ReplyToMergeRequestThreadAsync(GitLabReplyToMergeRequestThreadRequest request, CancellationToken cancellationToken = default)
    {
        // Same marker rule as issue comments, applied before replying inside the discussion.
        string message = request.Message.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal)
            ? request.Message
            : request.Message + $"\n\n{HelixCommentMarkers.AgentAuthored}";

        var note = await gitService.ReplyToMergeRequestDiscussionAsync(request.ProjectId, request.MergeRequestIid, request.DiscussionId, message, cancellationToken);
        return new GitLabReplyToMergeRequestThreadResult(note);
    }

    public Task ResolveMergeRequestThreadAsync(GitLabResolveMergeRequestThreadRequest request, CancellationToken cancellationToken = default)
        => gitService.ResolveMergeRequestDiscussionAsync(request.ProjectId, request.MergeRequestIid, request.DiscussionId, cancellationToken);

    public async Task<GitLabCreateMergeRequestThreadResult> CreateMergeRequestThreadAsync(GitLabCreateMergeRequestThreadRequest request, CancellationToken cancellationToken = default)
    {
        // The marker goes on the new thread body, so reads of the thread can recognise it as
        // agent-authored.
        string body = request.Body.Contains(HelixCommentMarkers.AgentAuthored, StringComparison.Ordinal)
            ? request.Body
            : request.Body + $"\n\n{HelixCommentMarkers.AgentAuthored}";

        var thread = await gitService.CreateMergeRequestReviewThreadAsync(request.ProjectId, request.MergeRequestIid, body, cancellationToken);
        return new GitLabCreateMergeRequestThreadResult(thread);
    }

    /// <summary>
    /// Projection of a note after filtering: Author holds the display label and Body has the marker
    /// removed.
    /// </summary>
    private sealed record ConversationCommentView(
        long NoteId,
        string Author,
        DateTime CreatedAt,
        string Body);
}
