/*
 * Implements the program's Git hosting service against GitLab by two routes: direct NGitLab client
 * calls for projects, issues, labels, milestones and most merge request reads and edits, and
 * injected REST adapters for reactions, discussions, planning, repository browsing, wiki pages and
 * the merge request review and draft note endpoints. The constructor builds one GitLabClient from
 * the configured host and access token, and every direct call shares it. The same token is reused
 * to build authenticated clone URLs. Many methods wrap synchronous client calls in
 * Task.FromResult, so they block the caller and check cancellation only before starting. Label
 * edits read the current list, merge changes case-insensitively and write the whole comma-joined
 * list back, skipping the write when nothing changes.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;
using NGitLab;
using NGitLab.Models;

namespace Helix.Core.Services;

/// <summary>
/// Stateless apart from the injected adapters, the shared client and the token captured at
/// construction, so one instance can serve any number of projects.
/// </summary>
internal class GitlabService : IGitService
{
    private readonly ILogger<GitlabService> _logger;
    private readonly IGitLabReactionRestApiAdapter _reactionAdapter;
    private readonly IGitLabDiscussionRestApiAdapter _discussionAdapter;
    private readonly IGitLabPlanningRestApiAdapter _planningAdapter;
    private readonly IGitLabRepositoryRestApiAdapter _repositoryAdapter;
    private readonly IGitLabMergeRequestRestApiAdapter _mergeRequestAdapter;
    private readonly IGitLabWikiRestApiAdapter _wikiAdapter;
    /// <summary>
    /// Created once in the constructor from the configured host and token; every method that talks
    /// to GitLab without an adapter goes through this instance.
    /// </summary>
    private readonly GitLabClient _client;
    /// <summary>
    /// Kept separately from the client because GetProjectCloneUrlAsync embeds it as the password of
    /// the HTTPS clone URL it returns.
    /// </summary>
    private readonly string _accessToken;

    public GitlabService(
        ILogger<GitlabService> logger,
        IConfigService configService,
        IGitLabReactionRestApiAdapter reactionAdapter,
        IGitLabDiscussionRestApiAdapter discussionAdapter,
        IGitLabPlanningRestApiAdapter planningAdapter,
        IGitLabRepositoryRestApiAdapter repositoryAdapter,
        IGitLabMergeRequestRestApiAdapter mergeRequestAdapter,
        IGitLabWikiRestApiAdapter wikiAdapter)
    {
        _logger = logger;
        _reactionAdapter = reactionAdapter;
        _discussionAdapter = discussionAdapter;
        _planningAdapter = planningAdapter;
        _repositoryAdapter = repositoryAdapter;
        _mergeRequestAdapter = mergeRequestAdapter;
        _wikiAdapter = wikiAdapter;
        // Host and token are read from configuration once, so a later change to the configuration
        // does not reach an existing instance.
        _accessToken = configService.Config.GitConfig.AccessToken;
        _client = new GitLabClient(configService.Config.GitConfig.Host, _accessToken);
    }

    /// <summary>
    /// Returns the session for the user that owns the configured token; the property read is
    /// synchronous and is only wrapped in a completed task.
    /// </summary>
    public Task<Session> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(_client.Users.Current);
    }

    public async Task<List<Project>> GetProjectsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only unarchived projects where the token's user has at least Developer access are
        // listed, in ascending order; ToListAsync drains every page of the async result before
        // returning.
        return await _client.Projects.GetAsync(new ProjectQuery
        {
            Archived = false,
            Ascending = true,
            MinAccessLevel = AccessLevel.Developer
        }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Reads every milestone of the project synchronously; the token is checked before the read but
    /// not during it.
    /// </summary>
    public Task<List<Milestone>> GetMilestonesAsync(ProjectId projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(_client.GetMilestone(projectId).All.ToList());
    }

    /// <summary>
    /// Loads all issues through the parameterless overload, then keeps those of the given project
    /// in memory, so its cost grows with every issue the token can see, not with this one project.
    /// </summary>
    public async Task<List<Issue>> GetIssuesAsync(ProjectId projectId, CancellationToken cancellationToken = default)
    {
        return (await GetIssuesAsync(cancellationToken))
            .Where(x => x.ProjectId == projectId).ToList();
    }

    public async Task<List<Issue>> GetOpenIssuesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Scope "all" widens the query beyond issues tied to the current user; only issues in the
        // opened state are returned.
        return await _client.Issues.GetAsync(new IssueQuery
        {
            Scope = "all",
            State = IssueState.Opened
        }).ToListAsync(cancellationToken);
    }

    public async Task<List<Issue>> GetIssuesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return await _client.Issues.GetAsync(new IssueQuery
        {
            Scope = "all"
        }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same query as GetOpenIssuesAsync, narrowed to one assignee.
    /// </summary>
    public async Task<List<Issue>> GetAssignedOpenIssuesAsync(long assigneeId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return await _client.Issues.GetAsync(new IssueQuery
        {
            Scope = "all",
            State = IssueState.Opened,
            AssigneeId = assigneeId
        }).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps open assigned issues that do not carry excludedLabel, compared ignoring case; an issue
    /// whose Labels is null counts as not excluded because the null-conditional result is not true.
    /// Example: labels ["Blocked","ui"] with excludedLabel "blocked" drops the issue, while ["ui"]
    /// keeps it.
    /// </summary>
    public async Task<List<Issue>> GetEligibleAssignedIssuesAsync(long assigneeId, string excludedLabel, CancellationToken cancellationToken = default)
    {
        return (await GetAssignedOpenIssuesAsync(assigneeId, cancellationToken))
            .Where(issue => issue.Labels?.Any(label => string.Equals(label, excludedLabel, StringComparison.OrdinalIgnoreCase)) != true)
            .ToList();
    }

    /// <summary>
    /// Fetches one issue by project id and project-scoped iid; the other issue label methods use
    /// this as the read half of a read-modify-write.
    /// </summary>
    public Task<Issue> GetIssueAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        return _client.Issues.GetAsync(projectId, issueIid, cancellationToken);
    }

    public Task<List<ProjectIssueNote>> GetIssueCommentsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Lists the notes of one issue synchronously through the project's note client, wrapping
        // the result in a completed task.
        return Task.FromResult(_client.GetProjectIssueNoteClient(projectId).ForIssue(issueIid).ToList());
    }

    public async Task<List<ResourceStateEvent>> GetIssueStateEventsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Drains every page of the issue's state change events (such as close and reopen) into a
        // list.
        return await _client.Issues.ResourceStateEventsAsync(projectId, issueIid).ToListAsync(cancellationToken);
    }

    public async Task<List<ResourceLabelEvent>> GetIssueLabelEventsAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Drains every page of the issue's label add and remove events into a list.
        return await _client.Issues.ResourceLabelEventsAsync(projectId, issueIid).ToListAsync(cancellationToken);
    }

    public Task<List<MergeRequest>> GetMergeRequestsAsync(ProjectId projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Returns merge requests of the project in every state, read synchronously.
        return Task.FromResult(_client.GetMergeRequest(projectId).All.ToList());
    }

    public Task<List<MergeRequest>> GetAssignedOpenMergeRequestsAsync(long assigneeId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The assignee id is narrowed to int because this query property takes an int; results
        // cover every project in scope and only opened merge requests.
        return Task.FromResult(_client.MergeRequests.Get(new MergeRequestQuery
        {
            Scope = "all",
            State = MergeRequestState.opened,
            AssigneeId = (int)assigneeId
        }).ToList());
    }

    /// <summary>
    /// Review threads, replies, resolution, approval, diff data, draft notes and review submission
    /// all go through the merge request adapter rather than the NGitLab client.
    /// </summary>
    public Task<IReadOnlyList<Helix.Core.Types.MergeRequestReviewThread>> GetMergeRequestReviewThreadsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.GetReviewThreadsAsync(projectId, mergeRequestIid, cancellationToken);
    }

    public Task<long> ReplyToMergeRequestDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, string body, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.ReplyToDiscussionAsync(projectId, mergeRequestIid, discussionId, body, cancellationToken);
    }

    public Task ResolveMergeRequestDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.ResolveDiscussionAsync(projectId, mergeRequestIid, discussionId, cancellationToken);
    }

    /// <summary>
    /// Idempotently ensures an open merge request from sourceBranch to a target branch, assigned to
    /// the current user. It validates input, resolves the target from the project default when none
    /// is given, creates the source branch if missing, then reuses an open merge request, reopens
    /// the newest closed one, or creates a new one in that order. The title and description are
    /// only applied when a new merge request is created.
    /// </summary>
    public async Task<MergeRequest> EnsureMergeRequestAsync(long projectId, string sourceBranch, string title, string description, string? targetBranch = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(sourceBranch))
        {
            throw new ArgumentException("Source branch must not be empty.", nameof(sourceBranch));
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("Merge request title must not be empty.", nameof(title));
        }

        // The project is loaded only to learn its default branch, which replaces a null or blank
        // targetBranch.
        var project = await _client.Projects.GetAsync(projectId, new SingleProjectQuery(), cancellationToken);
        var effectiveTargetBranch = string.IsNullOrWhiteSpace(targetBranch) ? project.DefaultBranch : targetBranch;
        // A project with no default branch, for example an empty repository, leaves no target, so
        // the method stops here before touching branches.
        if (string.IsNullOrWhiteSpace(effectiveTargetBranch))
        {
            throw new InvalidOperationException($"Unable to resolve target branch for project {projectId}.");
        }

        var branchClient = _client.GetRepository(projectId);
        // Only a search result whose name equals sourceBranch exactly (ordinal, case-sensitive)
        // counts as existing; any other hit is ignored.
        var sourceBranchExists = branchClient.Branches
            .Search(sourceBranch)
            .Any(branch => string.Equals(branch.Name, sourceBranch, StringComparison.Ordinal));
        if (!sourceBranchExists)
        {
            // A missing source branch is created from the resolved target branch, so the merge
            // request can be opened even before anything is pushed to it.
            branchClient.Branches.Create(new BranchCreate
            {
                Name = sourceBranch,
                Ref = effectiveTargetBranch
            });
        }

        // The current user becomes the assignee in all three outcomes below; the id is narrowed to
        // int to fit the update and create models.
        var assigneeId = (int)_client.Users.Current.Id;

        var client = _client.GetMergeRequest(projectId);
        // Looks for an open merge request with the same source and target pair; only the first
        // match is used.
        var existingOpenMergeRequest = client.Get(new MergeRequestQuery
        {
            Scope = "all",
            State = MergeRequestState.opened,
            SourceBranch = sourceBranch,
            TargetBranch = effectiveTargetBranch
        })
            .FirstOrDefault();

        if (existingOpenMergeRequest is not null)
        {
            // An existing merge request is assigned to the current user only when it has neither a
            // single assignee nor any entry in Assignees, so an existing assignment is never
            // replaced.
            if (existingOpenMergeRequest.Assignee is null &&
                (existingOpenMergeRequest.Assignees is null || existingOpenMergeRequest.Assignees.Length == 0))
            {
                existingOpenMergeRequest = client.Update(existingOpenMergeRequest.Iid, new MergeRequestUpdate
                {
                    AssigneeId = assigneeId
                });
            }

            return existingOpenMergeRequest;
        }

        // With no open match, closed merge requests for the same pair are considered, taking the
        // highest iid, which is the most recently created one.
        var existingClosedMergeRequest = client.Get(new MergeRequestQuery
        {
            Scope = "all",
            State = MergeRequestState.closed,
            SourceBranch = sourceBranch,
            TargetBranch = effectiveTargetBranch
        })
            .OrderByDescending(mergeRequest => mergeRequest.Iid)
            .FirstOrDefault();

        if (existingClosedMergeRequest is not null)
        {
            // Reopening changes only the state and assignee; the closed merge request keeps its
            // old title and description.
            return client.Update(existingClosedMergeRequest.Iid, new MergeRequestUpdate
            {
                NewState = "reopen",
                AssigneeId = assigneeId
            });
        }

        // New merge requests are created with RemoveSourceBranch set, so GitLab deletes the source
        // branch once it is merged.
        return client.Create(new MergeRequestCreate
        {
            SourceBranch = sourceBranch,
            TargetBranch = effectiveTargetBranch,
            Title = title,
            Description = description,
            AssigneeId = assigneeId,
            RemoveSourceBranch = true
        });
    }

    public Task<List<MergeRequest>> GetOpenMergeRequestsAsync(long projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Unlike GetMergeRequestsAsync, this asks the client only for merge requests in the opened
        // state.
        return Task.FromResult(_client.GetMergeRequest(projectId).AllInState(MergeRequestState.opened).ToList());
    }

    public Task<MergeRequest> GetMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Indexes the project's merge request client by iid; the lookup is synchronous.
        return Task.FromResult(_client.GetMergeRequest(projectId)[mergeRequestIid]);
    }

    public Task<string> CreateMergeRequestReviewThreadAsync(long projectId, long mergeRequestIid, string body, CancellationToken cancellationToken = default)
    {
        // Blank bodies are rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ArgumentException("Review thread body must not be empty.", nameof(body));
        }

        return _mergeRequestAdapter.CreateDiscussionAsync(projectId, mergeRequestIid, body, cancellationToken);
    }

    /// <summary>
    /// Replaces the merge request's label list with the existing labels minus removeLabels plus any
    /// addLabels not already present, all matched ignoring case. Example: existing ["a","b"],
    /// remove ["B"], add ["c"] gives ["a"] then ["a","c"]; the count still equals 2 but "c" is not
    /// among the existing labels, so "a,c" is written.
    /// </summary>
    public Task UpdateMergeRequestLabelsAsync(long projectId, long mergeRequestIid, IReadOnlyList<string> addLabels, IReadOnlyList<string> removeLabels, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var client = _client.GetMergeRequest(projectId);
        var mergeRequest = client[mergeRequestIid];
        // A null label list is treated as empty so the filtering below has something to enumerate.
        var existingLabels = mergeRequest.Labels?.ToList() ?? [];
        var remainingLabels = existingLabels
            .Where(label => !removeLabels.Any(remove => string.Equals(remove, label, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (var add in addLabels)
        {
            // Adding a label that differs only in case from a kept one adds nothing, so existing
            // ["Bug"] plus add ["bug"] stays ["Bug"].
            if (!remainingLabels.Any(label => string.Equals(label, add, StringComparison.OrdinalIgnoreCase)))
            {
                remainingLabels.Add(add);
            }
        }

        // Same count and every remaining label already present means nothing changed, so no update
        // is sent.
        if (remainingLabels.Count == existingLabels.Count && remainingLabels.All(existingLabels.Contains))
        {
            return Task.CompletedTask;
        }

        // GitLab receives the whole list as one comma-joined string, which replaces every label
        // the merge request had.
        client.Update(mergeRequestIid, new MergeRequestUpdate
        {
            Labels = string.Join(',', remainingLabels)
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds reviewerUserId to the merge request's reviewers without dropping those already
    /// assigned, doing nothing when the user is already a reviewer.
    /// </summary>
    public Task EnsureMergeRequestReviewerAsync(long projectId, long mergeRequestIid, long reviewerUserId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var client = _client.GetMergeRequest(projectId);
        var mergeRequest = client[mergeRequestIid];
        var reviewerIds = mergeRequest.Reviewers?.Select(reviewer => reviewer.Id).ToList() ?? [];
        if (reviewerIds.Contains(reviewerUserId))
        {
            return Task.CompletedTask;
        }
        // The update below sets the complete reviewer list, so the existing ids must be carried
        // along with the new one; sending only the new id would remove the others.
        reviewerIds.Add(reviewerUserId);

        client.Update(mergeRequestIid, new MergeRequestUpdate
        {
            ReviewerIds = [.. reviewerIds]
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports approval as a boolean: true after the adapter call completes, false when it throws
    /// HttpRequestException; any other exception propagates to the caller.
    /// </summary>
    public async Task<bool> ApproveMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await _mergeRequestAdapter.ApproveAsync(projectId, mergeRequestIid, cancellationToken);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    /// <summary>
    /// Attempts the merge and asks GitLab to delete the source branch afterwards; a GitLabException
    /// such as a rejected or not yet mergeable request is logged with its status and turns into
    /// false rather than an exception.
    /// </summary>
    public Task<bool> TryMergeMergeRequestAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            _client.GetMergeRequest(projectId).Accept(mergeRequestIid, new MergeRequestMerge
            {
                ShouldRemoveSourceBranch = true
            });
            return Task.FromResult(true);
        }
        catch (GitLabException ex)
        {
            _logger.LogWarning(ex, "Merge attempt for project {ProjectId} merge request !{MergeRequestIid} was rejected by GitLab (status {StatusCode}): {Reason}", projectId, mergeRequestIid, ex.StatusCode, ex.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns the adapter's detailed merge status string as is, with no interpretation here.
    /// </summary>
    public Task<string> GetMergeRequestDetailedMergeStatusAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.GetDetailedMergeStatusAsync(projectId, mergeRequestIid, cancellationToken);
    }

    public Task<MergeRequestDiffRefs> GetMergeRequestDiffRefsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.GetDiffRefsAsync(projectId, mergeRequestIid, cancellationToken);
    }

    public Task<IReadOnlyList<Helix.Core.Types.MergeRequestFileDiff>> GetMergeRequestDiffsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.GetDiffsAsync(projectId, mergeRequestIid, cancellationToken);
    }

    /// <summary>
    /// Draft notes stay pending on the merge request until PublishMergeRequestDraftNotesAsync
    /// publishes them together.
    /// </summary>
    public Task<long> CreateMergeRequestDraftNoteAsync(long projectId, long mergeRequestIid, string note, MergeRequestDraftNotePosition position, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.CreateDraftNoteAsync(projectId, mergeRequestIid, note, position, cancellationToken);
    }

    public Task<IReadOnlyList<Helix.Core.Types.MergeRequestDraftNote>> GetMergeRequestDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.GetDraftNotesAsync(projectId, mergeRequestIid, cancellationToken);
    }

    public Task UpdateMergeRequestDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId, string note, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.UpdateDraftNoteAsync(projectId, mergeRequestIid, draftNoteId, note, cancellationToken);
    }

    public Task DeleteMergeRequestDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.DeleteDraftNoteAsync(projectId, mergeRequestIid, draftNoteId, cancellationToken);
    }

    public Task PublishMergeRequestDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        return _mergeRequestAdapter.PublishDraftNotesAsync(projectId, mergeRequestIid, cancellationToken);
    }

    public Task SubmitMergeRequestReviewAsync(long projectId, long mergeRequestIid, ReviewVerdict verdict, CancellationToken cancellationToken = default)
    {
        // Maps the verdict to the action string passed to the adapter: RequestChanges gives
        // "requested_changes", Approve gives "approve", and any other value falls back to
        // "reviewed".
        var action = verdict switch
        {
            ReviewVerdict.RequestChanges => "requested_changes",
            ReviewVerdict.Approve => "approve",
            _ => "reviewed"
        };

        return _mergeRequestAdapter.SubmitReviewAsync(projectId, mergeRequestIid, action, cancellationToken);
    }

    public Task AddIssueReactionAsync(long projectId, long issueIid, string reaction, CancellationToken cancellationToken = default)
    {
        return _reactionAdapter.AddIssueReactionAsync(projectId, issueIid, reaction, cancellationToken);
    }

    public Task AddIssueCommentReactionAsync(long projectId, long issueIid, long noteId, string reaction, CancellationToken cancellationToken = default)
    {
        return _reactionAdapter.AddIssueCommentReactionAsync(projectId, issueIid, noteId, reaction, cancellationToken);
    }

    public Task<ProjectIssueNote> AddIssueCommentAsync(long projectId, long issueIid, string message, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Blank messages are rejected before the note client is created.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Issue comment message must not be empty.", nameof(message));
        }

        // The project-scoped issue iid goes into IssueId; the created note is returned
        // synchronously in a completed task.
        return Task.FromResult(_client.GetProjectIssueNoteClient(projectId).Create(new ProjectIssueNoteCreate
        {
            IssueId = issueIid,
            Body = message
        }));
    }

    public Task<long> ReplyToIssueCommentAsync(long projectId, long issueIid, long noteId, string message, CancellationToken cancellationToken = default)
    {
        return _discussionAdapter.ReplyToIssueCommentAsync(projectId, issueIid, noteId, message, cancellationToken);
    }

    /// <summary>
    /// Only the description is set on the edit model, so other issue fields are left as they are.
    /// </summary>
    public Task UpdateIssueDescriptionAsync(long projectId, long issueIid, string description, CancellationToken cancellationToken = default)
    {
        return _client.Issues.EditAsync(new IssueEdit
        {
            ProjectId = projectId,
            IssueId = issueIid,
            Description = description
        }, cancellationToken);
    }

    /// <summary>
    /// Only the title is set on the edit model, so the description and labels are left as they are.
    /// </summary>
    public Task UpdateIssueTitleAsync(long projectId, long issueIid, string title, CancellationToken cancellationToken = default)
    {
        return _client.Issues.EditAsync(new IssueEdit
        {
            ProjectId = projectId,
            IssueId = issueIid,
            Title = title
        }, cancellationToken);
    }

    /// <summary>
    /// Appends one label, comparing ignoring case; if the issue already carries it in any casing
    /// nothing is written.
    /// </summary>
    public async Task AddLabelAsync(long projectId, long issueIid, string label, CancellationToken cancellationToken = default)
    {
        var issue = await GetIssueAsync(projectId, issueIid, cancellationToken);
        var labels = issue.Labels?.ToList() ?? [];
        if (labels.Any(existing => string.Equals(existing, label, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        labels.Add(label);
        // The full list, old labels plus the new one, is written back comma-joined because the
        // edit replaces the issue's labels wholesale.
        await _client.Issues.EditAsync(new IssueEdit
        {
            ProjectId = projectId,
            IssueId = issueIid,
            Labels = string.Join(',', labels)
        }, cancellationToken);
    }

    /// <summary>
    /// Creates a project label with the given colour only when no label of that name exists,
    /// compared ignoring case; an existing label keeps its own colour.
    /// </summary>
    public Task EnsureProjectLabelAsync(long projectId, string label, string color, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_client.Labels.ForProject(projectId)
            .Any(existing => string.Equals(existing.Name, label, StringComparison.OrdinalIgnoreCase)))
        {
            return Task.CompletedTask;
        }

        _client.Labels.CreateProjectLabel(projectId, new ProjectLabelCreate
        {
            Name = label,
            Color = color
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes every label equal to the given one ignoring case. Example: ["Bug","bug","ui"] with
    /// label "BUG" leaves ["ui"] and writes "ui".
    /// </summary>
    public async Task RemoveLabelAsync(long projectId, long issueIid, string label, CancellationToken cancellationToken = default)
    {
        var issue = await GetIssueAsync(projectId, issueIid, cancellationToken);
        var existingLabels = issue.Labels?.ToList() ?? [];
        // An issue without labels has nothing to remove, so no edit is sent.
        if (existingLabels.Count == 0)
        {
            return;
        }

        var remainingLabels = existingLabels
            .Where(existing => !string.Equals(existing, label, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Unchanged count means no label matched, so the edit is skipped.
        if (remainingLabels.Count == existingLabels.Count)
        {
            return;
        }

        await _client.Issues.EditAsync(new IssueEdit
        {
            ProjectId = projectId,
            IssueId = issueIid,
            Labels = string.Join(',', remainingLabels)
        }, cancellationToken);
    }

    /// <summary>
    /// Applies removals first and then additions, both ignoring case, so a label named in both
    /// lists ends up present. Example: existing ["Bug"], remove ["bug"], add ["BUG"] gives [] then
    /// ["BUG"].
    /// </summary>
    public async Task UpdateLabelsAsync(long projectId, long issueIid, IReadOnlyList<string> addLabels, IReadOnlyList<string> removeLabels, CancellationToken cancellationToken = default)
    {
        var issue = await GetIssueAsync(projectId, issueIid, cancellationToken);
        var existingLabels = issue.Labels?.ToList() ?? [];
        var remainingLabels = existingLabels
            .Where(existing => !removeLabels.Any(remove => string.Equals(existing, remove, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (var add in addLabels)
        {
            if (!remainingLabels.Any(existing => string.Equals(existing, add, StringComparison.OrdinalIgnoreCase)))
            {
                remainingLabels.Add(add);
            }
        }

        // Both lists are sorted and compared ignoring case, so a result that differs from the
        // existing labels only in order or casing counts as unchanged and no edit is sent; in the
        // example above ["Bug"] and ["BUG"] compare equal.
        if (existingLabels.OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(remainingLabels.OrderBy(label => label, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // The whole remaining list is sent comma-joined, replacing every label the issue had.
        await _client.Issues.EditAsync(new IssueEdit
        {
            ProjectId = projectId,
            IssueId = issueIid,
            Labels = string.Join(',', remainingLabels)
        }, cancellationToken);
    }

    /// <summary>
    /// Creates an issue with an optional label set; the title must not be blank.
    /// </summary>
    public Task<Issue> CreateIssueAsync(long projectId, string title, string description, IReadOnlyList<string> labels, bool confidential, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("Issue title must not be empty.", nameof(title));
        }

        // A null or empty list sends no labels; otherwise blank entries are dropped and
        // case-insensitive duplicates removed, keeping the first spelling, so ["bug","Bug","
        // ","ui"] becomes "bug,ui".
        var normalizedLabels = labels is { Count: > 0 }
            ? string.Join(',', labels.Where(label => !string.IsNullOrWhiteSpace(label)).Distinct(StringComparer.OrdinalIgnoreCase))
            : null;

        return _client.Issues.CreateAsync(new IssueCreate
        {
            ProjectId = projectId,
            Title = title,
            Description = description,
            Labels = normalizedLabels,
            Confidential = confidential
        }, cancellationToken);
    }

    /// <summary>
    /// Builds an HTTPS clone URL that carries credentials, using "oauth2" as the user name and the
    /// configured access token as the password.
    /// </summary>
    public async Task<string> GetProjectCloneUrlAsync(long projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var project = await _client.Projects.GetAsync(projectId, new SingleProjectQuery(), cancellationToken);
        var cloneUrl = project.HttpUrl;
        // Projects without an HTTP URL cannot yield a clone URL, so this fails instead of
        // returning a URL without a host.
        if (string.IsNullOrWhiteSpace(cloneUrl))
        {
            throw new InvalidOperationException($"Project {projectId} does not expose an HTTP clone URL.");
        }

        var builder = new UriBuilder(cloneUrl)
        {
            UserName = Uri.EscapeDataString("oauth2"),
            Password = Uri.EscapeDataString(_accessToken)
        };

        return builder.Uri.ToString();
    }

    /// <summary>
    /// Resolves a numeric id or namespaced path to a project reference, returning null for blank
    /// input or when GitLab answers with a GitLabException such as an unknown project.
    /// </summary>
    public async Task<GitLabProjectRef?> GetProjectRefAsync(string idOrPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(idOrPath))
        {
            return null;
        }

        try
        {
            var project = await _client.Projects.GetAsync(idOrPath, new SingleProjectQuery(), cancellationToken);
            // When GitLab gives no namespaced path, the caller's input is used in its place.
            return new GitLabProjectRef(project.Id, project.PathWithNamespace ?? idOrPath, project.WebUrl, project.DefaultBranch);
        }
        catch (GitLabException)
        {
            return null;
        }
    }

    public Task<IReadOnlyList<GitLabTodo>> GetPendingMentionTodosAsync(CancellationToken cancellationToken = default)
    {
        return _planningAdapter.GetPendingMentionTodosAsync(cancellationToken);
    }

    public Task MarkTodoDoneAsync(long todoId, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.MarkTodoDoneAsync(todoId, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabIssueLink>> GetIssueLinksAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.GetIssueLinksAsync(projectId, issueIid, cancellationToken);
    }

    public Task CreateIssueLinkAsync(long projectId, long issueIid, long targetProjectId, long targetIssueIid, string linkType, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.CreateIssueLinkAsync(projectId, issueIid, targetProjectId, targetIssueIid, linkType, cancellationToken);
    }

    /// <summary>
    /// True when any link of the issue has type "is_blocked_by" and state "opened", both compared
    /// ignoring case; an issue with no links, or whose blockers are all closed, is not blocked.
    /// </summary>
    public async Task<bool> IsBlockedByOpenIssueAsync(long projectId, long issueIid, CancellationToken cancellationToken = default)
    {
        var links = await _planningAdapter.GetIssueLinksAsync(projectId, issueIid, cancellationToken);
        return links.Any(link => string.Equals(link.LinkType, "is_blocked_by", StringComparison.OrdinalIgnoreCase)
            && string.Equals(link.State, "opened", StringComparison.OrdinalIgnoreCase));
    }

    public Task AssignIssueAsync(long projectId, long issueIid, long assigneeId, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.AssignIssueAsync(projectId, issueIid, assigneeId, cancellationToken);
    }

    public Task SetIssueMilestoneAsync(long projectId, long issueIid, long milestoneId, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.SetIssueMilestoneAsync(projectId, issueIid, milestoneId, cancellationToken);
    }

    public Task<GitLabMilestoneInfo> CreateMilestoneAsync(long projectId, string title, string? description, string? dueDate, string? startDate, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.CreateMilestoneAsync(projectId, title, description, dueDate, startDate, cancellationToken);
    }

    public Task<GitLabMilestoneInfo> UpdateMilestoneAsync(long projectId, long milestoneId, string? title, string? description, string? stateEvent, string? dueDate, string? startDate, CancellationToken cancellationToken = default)
    {
        return _planningAdapter.UpdateMilestoneAsync(projectId, milestoneId, title, description, stateEvent, dueDate, startDate, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoBranch>> ListRepositoryBranchesAsync(long projectId, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.ListBranchesAsync(projectId, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoTreeEntry>> ListRepositoryTreeAsync(long projectId, string? reference, string? path, bool recursive, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.ListTreeAsync(projectId, reference, path, recursive, cancellationToken);
    }

    public Task<GitLabRepoFile> ReadRepositoryFileAsync(long projectId, string filePath, string? reference, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.ReadFileAsync(projectId, filePath, reference, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoSearchHit>> SearchRepositoryAsync(long projectId, string query, string? reference, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.SearchBlobsAsync(projectId, query, reference, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoCommit>> ListRepositoryCommitsAsync(long projectId, string? reference, string? path, int perPage, int page, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.ListCommitsAsync(projectId, reference, path, perPage, page, cancellationToken);
    }

    public Task<GitLabRepoCommitDetail?> GetRepositoryCommitAsync(long projectId, string sha, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.GetCommitAsync(projectId, sha, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoDiff>> GetRepositoryCommitDiffAsync(long projectId, string sha, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.GetCommitDiffAsync(projectId, sha, cancellationToken);
    }

    public Task<GitLabRepoCompare> CompareRepositoryRefsAsync(long projectId, string from, string to, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.CompareAsync(projectId, from, to, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabRepoBlameRange>> BlameRepositoryFileAsync(long projectId, string filePath, int startLine, int endLine, string? reference, CancellationToken cancellationToken = default)
    {
        return _repositoryAdapter.BlameAsync(projectId, filePath, startLine, endLine, reference, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabWikiPageSummary>> ListWikiPagesAsync(long projectId, CancellationToken cancellationToken = default)
    {
        return _wikiAdapter.ListPagesAsync(projectId, cancellationToken);
    }

    public Task<GitLabWikiPage?> ReadWikiPageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        return _wikiAdapter.GetPageAsync(projectId, slug, cancellationToken);
    }

    public Task<IReadOnlyList<GitLabWikiSearchHit>> SearchWikiAsync(long projectId, string query, CancellationToken cancellationToken = default)
    {
        return _wikiAdapter.SearchAsync(projectId, query, cancellationToken);
    }

    /// <summary>
    /// Creates or updates by slug: the adapter returning null for the slug means the page is
    /// absent, so a new page is created from the title, otherwise the page at that slug is updated.
    /// The existence check and the write are two separate calls.
    /// </summary>
    public async Task<GitLabWikiPage> UpsertWikiPageAsync(long projectId, string slug, string title, string content, string format, CancellationToken cancellationToken = default)
    {
        var existing = await _wikiAdapter.GetPageAsync(projectId, slug, cancellationToken);
        return existing is null
            ? await _wikiAdapter.CreatePageAsync(projectId, title, content, format, cancellationToken)
            : await _wikiAdapter.UpdatePageAsync(projectId, slug, title, content, format, cancellationToken);
    }

    public Task DeleteWikiPageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        return _wikiAdapter.DeletePageAsync(projectId, slug, cancellationToken);
    }
}
