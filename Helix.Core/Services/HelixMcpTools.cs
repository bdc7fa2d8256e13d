/*
 * Exposes git, GitLab issue and merge request, GitLab wiki and Helix project-configuration
 * operations as MCP tools, each named by its McpServerTool attribute rather than by its method
 * name. Every tool apart from the two config tools wraps its arguments in a request record, or
 * passes them directly, and returns the injected service's task unchanged, so checks, errors and
 * cancellation are left to those services. The tool descriptions set the order of calls: a
 * conflicted update-from-main is followed by complete-merge or abort-merge, submodule add or
 * remote update by a commit, and a comment search by a comment read. Only the config validator
 * does its own work, reading .helix/config from the host workspace path held by the Docker runtime
 * handle and parsing it with Tomlyn.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

// Helix's Git, GitLab and project configuration tool surface exposed over MCP. Each tool method is a
// thin pass-through that delegates to the matching git remote, GitLab issue/merge request, or GitLab
// wiki service.
[McpServerToolType]
internal sealed class HelixMcpTools
{
    /// <summary>
    /// The three service fields are set once in the constructor and are the only targets of the
    /// pass-through tools: git operations go to the first, issue and merge request operations to
    /// the second, wiki operations to the third.
    /// </summary>
    private IGitRemoteMcpService gitRemoteMcpService;
    private IGitLabIssueMrMcpService gitLabIssueMrMcpService;
    private IGitLabWikiMcpService gitLabWikiMcpService;
    /// <summary>
    /// Used only by ResolveRepositoryRoot, to locate the workspace that the config validator reads
    /// from disk.
    /// </summary>
    private DockerRuntimeHandle dockerRuntimeHandle;

    /// <summary>
    /// Arguments are stored as given, with no null checks, so a missing service surfaces only when
    /// one of its tools is called.
    /// </summary>
    public HelixMcpTools(
        IGitRemoteMcpService gitRemoteMcpService,
        IGitLabIssueMrMcpService gitLabIssueMrMcpService,
        IGitLabWikiMcpService gitLabWikiMcpService,
        DockerRuntimeHandle dockerRuntimeHandle)
    {
        this.gitRemoteMcpService = gitRemoteMcpService;
        this.gitLabIssueMrMcpService = gitLabIssueMrMcpService;
        this.gitLabWikiMcpService = gitLabWikiMcpService;
        this.dockerRuntimeHandle = dockerRuntimeHandle;
    }

    /// <summary>
    /// The Description text on the method and on each parameter is what a client model sees when it
    /// chooses and fills the tool. The CancellationToken belongs to the server's request handling
    /// and is not an argument the client supplies.
    /// </summary>
    [McpServerTool(Name = "git_remote_commit")]
    [Description("Creates a constrained commit that includes only the requested repository-relative files.")]
    public Task<GitRemoteCommitResult> GitRemoteCommitAsync(
        [Description("Repository-relative file paths to include in the commit.")] IReadOnlyList<string> relativePaths,
        [Description("Commit message.")] string message,
        CancellationToken cancellationToken)
    {
        // The path list and message are forwarded unchanged; whatever limits the commit to these
        // files is applied inside the service, not here.
        return gitRemoteMcpService.CommitAsync(new GitRemoteCommitRequest(relativePaths, message), cancellationToken);
    }

    [McpServerTool(Name = "git_remote_push")]
    [Description("Pushes the constrained issue branch to the configured remote.")]
    public Task<GitRemotePushResult> GitRemotePushAsync(CancellationToken cancellationToken)
    {
        // Takes no arguments: which branch is pushed and to which remote is decided by the
        // service.
        return gitRemoteMcpService.PushAsync(cancellationToken);
    }

    [McpServerTool(Name = "git_remote_target_diff")]
    [Description(
        "Fetches the project default branch and returns the diff incoming from it relative to the issue branch. " +
        "Set includePatch to true to include the unified patch in addition to the change summary.")]
    public Task<GitRemoteTargetDiffResult> GitRemoteTargetDiffAsync(
        [Description("When true, include the capped unified patch in addition to the per-file change summary.")] bool includePatch,
        CancellationToken cancellationToken)
    {
        // With includePatch false the request asks for the per-file summary only; with true the
        // capped patch is requested as well. The cap itself is not set here.
        return gitRemoteMcpService.GetTargetDiffAsync(new GitRemoteTargetDiffRequest(includePatch), cancellationToken);
    }

    [McpServerTool(Name = "git_remote_update_from_main")]
    [Description(
        "Merges the project default branch into the issue branch. A clean merge is committed and pushed " +
        "automatically; conflicts are left in progress and the conflicted files are returned for resolution " +
        "with the file tools, after which call git_remote_complete_merge.")]
    public Task<GitRemoteUpdateResult> GitRemoteUpdateFromMainAsync(
        CancellationToken cancellationToken)
    {
        // Although the tool is named for main, the call is UpdateFromTargetAsync, the target being
        // the project default branch per the description. When the merge conflicts, the result
        // carries the files to resolve, and the merge stays open until git_remote_complete_merge
        // or git_remote_abort_merge is called.
        return gitRemoteMcpService.UpdateFromTargetAsync(cancellationToken);
    }

    [McpServerTool(Name = "git_remote_complete_merge")]
    [Description("Finalizes an in-progress merge after all conflicts have been resolved, then commits the merge and pushes the issue branch. Fails if unresolved conflicts or conflict markers remain.")]
    public Task<GitRemoteCompleteMergeResult> GitRemoteCompleteMergeAsync(
        CancellationToken cancellationToken)
    {
        // Second step of a conflicted update: it must follow git_remote_update_from_main and the
        // manual resolution of the files that call returned, and per the description it fails
        // while conflicts or markers remain.
        return gitRemoteMcpService.CompleteMergeAsync(cancellationToken);
    }

    [McpServerTool(Name = "git_remote_abort_merge")]
    [Description("Aborts an in-progress merge and restores the issue branch to its pre-merge state.")]
    public Task<GitRemoteAbortMergeResult> GitRemoteAbortMergeAsync(
        CancellationToken cancellationToken)
    {
        // The alternative second step to complete-merge, returning the issue branch to where it
        // stood before the update began.
        return gitRemoteMcpService.AbortMergeAsync(cancellationToken);
    }

    [McpServerTool(Name = "git_submodule_add")]
    [Description(
        "Adds a new git submodule at a repository-relative path from a clone URL and stages it. " +
        "After this, commit .gitmodules and the submodule path with git_remote_commit. Use only " +
        "this tool to add submodules; never run git submodule commands through bash.")]
    public Task<GitRemoteSubmoduleResult> GitSubmoduleAddAsync(
        [Description("Required. The clone URL of the submodule repository. A URL on the same GitLab host authenticates automatically.")] string url,
        [Description("Required. The repository-relative path to add the submodule at, for example libs/shared.")] string path,
        CancellationToken cancellationToken)
    {
        // Only adds and stages the submodule; nothing is committed until a separate
        // git_remote_commit call includes .gitmodules and the new path.
        return gitRemoteMcpService.AddSubmoduleAsync(new GitRemoteAddSubmoduleRequest(url, path), cancellationToken);
    }

    [McpServerTool(Name = "git_submodule_sync")]
    [Description(
        "Initializes, updates, and resets every git submodule to the commit recorded in the " +
        "repository, discarding any local changes inside submodules. Use it after adding a " +
        "submodule, to recover submodules changed by mistake, or to refresh their working trees.")]
    public Task<GitRemoteSubmoduleResult> GitSubmoduleSyncAsync(
        CancellationToken cancellationToken)
    {
        // Shares GitRemoteSubmoduleResult with the add and remote-update tools. Per the
        // description this resets every submodule to its recorded commit, so uncommitted work
        // inside submodules is lost.
        return gitRemoteMcpService.SyncSubmodulesAsync(cancellationToken);
    }

    [McpServerTool(Name = "git_submodule_update_remote")]
    [Description(
        "Updates every git submodule to the latest commit on its tracked upstream branch and stages " +
        "the new commit pointers. Use it to pick up newer submodule versions; afterwards commit the " +
        "changed submodule paths (and .gitmodules if changed) with git_remote_commit.")]
    public Task<GitRemoteSubmoduleResult> GitSubmoduleUpdateRemoteAsync(
        CancellationToken cancellationToken)
    {
        // Moves submodules forward to their upstream branches and stages the new pointers. Like
        // submodule add, the change only lands after a following git_remote_commit.
        return gitRemoteMcpService.UpdateSubmodulesRemoteAsync(cancellationToken);
    }

    [McpServerTool(Name = "gitlab_get_issue_context")]
    [Description("Gets issue context including labels and the current merge request URL when available. Requires both projectId and issueIid.")]
    public Task<GitLabIssueContextResult> GitLabGetIssueContextAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        CancellationToken cancellationToken)
    {
        // Both ids come from the issue key in the task context, split at the colon: a key of 42:7
        // gives projectId 42 and issueIid 7.
        return gitLabIssueMrMcpService.GetIssueContextAsync(new GitLabIssueContextRequest(projectId, issueIid), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_list_project_issues")]
    [Description("Lists all available issues for a GitLab project. Requires projectId.")]
    public Task<GitLabListProjectIssuesResult> GitLabListProjectIssuesAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
    {
        // Needs only the project half of the issue key; the id is forwarded with no range check.
        return gitLabIssueMrMcpService.ListProjectIssuesAsync(new GitLabListProjectIssuesRequest(projectId), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_add_issue_comment")]
    [Description("Adds a comment to a GitLab issue. Requires projectId and issueIid.")]
    public Task<GitLabAddIssueCommentResult> GitLabAddIssueCommentAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The non-empty comment body to post. Always provide this.")] string message,
        CancellationToken cancellationToken)
    {
        // The message is forwarded unchanged, so the non-empty requirement in the description is
        // not checked here.
        return gitLabIssueMrMcpService.AddIssueCommentAsync(new GitLabAddIssueCommentRequest(projectId, issueIid, message), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_reply_to_comment")]
    [Description("Replies to a GitLab issue comment within its discussion thread. Requires projectId and issueIid.")]
    public Task<GitLabReplyToCommentResult> GitLabReplyToCommentAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Note ID of the comment to reply to.")] long noteId,
        [Description("Required. The non-empty reply body to post. Always provide this.")] string message,
        CancellationToken cancellationToken)
    {
        // noteId has no default value, so it is still a required tool argument even though its
        // description omits the word Required.
        return gitLabIssueMrMcpService.ReplyToCommentAsync(new GitLabReplyToCommentRequest(projectId, issueIid, noteId, message), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_update_issue_description")]
    [Description("Updates the description of a GitLab issue to reflect a change in scope or direction. Requires projectId and issueIid.")]
    public Task GitLabUpdateIssueDescriptionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The new issue description body. Always provide this.")] string description,
        CancellationToken cancellationToken)
    {
        // Returns a plain Task, so on success the tool hands the client no payload, only
        // completion.
        return gitLabIssueMrMcpService.UpdateIssueDescriptionAsync(new GitLabUpdateIssueDescriptionRequest(projectId, issueIid, description), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_update_issue_title")]
    [Description("Updates the title of a GitLab issue to reflect a change in scope or direction. Requires projectId and issueIid.")]
    public Task GitLabUpdateIssueTitleAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The new issue title. Always provide this.")] string title,
        CancellationToken cancellationToken)
    {
        // Same shape as the description update: the new title is forwarded unchanged and nothing
        // is returned on success.
        return gitLabIssueMrMcpService.UpdateIssueTitleAsync(new GitLabUpdateIssueTitleRequest(projectId, issueIid, title), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_search_issue_comments")]
    [Description(
        "Searches the full issue discussion, including older messages omitted from your context, for a case-insensitive regular " +
        "expression and returns matching comments with a snippet and note id. Use this to locate earlier discussion, then " +
        "gitlab_read_issue_comments to read matches and their surrounding context in full. Requires projectId and issueIid.")]
    public Task<GitLabSearchIssueCommentsResult> GitLabSearchIssueCommentsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. A .NET regular expression matched case-insensitively against each comment body.")] string pattern,
        [Description("Maximum number of matching comments to return, most recent first (capped at 50). Provide 20 if unsure.")] int maxResults,
        CancellationToken cancellationToken)
    {
        // Forwarded unchanged: this method applies neither the cap of 50 nor the suggested 20, so
        // a request for 200 reaches the service as 200. The noteId values in the result feed
        // gitlab_read_issue_comments.
        return gitLabIssueMrMcpService.SearchIssueCommentsAsync(
            new GitLabSearchIssueCommentsRequest(projectId, issueIid, pattern, maxResults),
            cancellationToken);
    }

    [McpServerTool(Name = "gitlab_read_issue_comments")]
    [Description(
        "Reads a specific issue comment by note id together with a window of comments immediately before and after it, in full. " +
        "Use after gitlab_search_issue_comments to gather context around a match. Requires projectId and issueIid.")]
    public Task<GitLabReadIssueCommentsResult> GitLabReadIssueCommentsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The note id of the comment to center the window on (for example from gitlab_search_issue_comments).")] long noteId,
        [Description("Number of comments before the target to include for context (0-25). Provide 2 if unsure.")] int before,
        [Description("Number of comments after the target to include for context (0-25). Provide 2 if unsure.")] int after,
        CancellationToken cancellationToken)
    {
        // before and after are forwarded without enforcing the 0 to 25 range. With the suggested 2
        // and 2 the window spans up to five comments, the target included.
        return gitLabIssueMrMcpService.ReadIssueCommentsAsync(
            new GitLabReadIssueCommentsRequest(projectId, issueIid, noteId, before, after),
            cancellationToken);
    }

    [McpServerTool(Name = "gitlab_add_issue_reaction")]
    [Description("Adds a reaction to a GitLab issue. Requires projectId and issueIid.")]
    public Task GitLabAddIssueReactionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The award emoji name, for example thumbsup. Always provide this.")] string reaction,
        CancellationToken cancellationToken)
    {
        // The reaction is an award emoji name such as thumbsup, forwarded as given; nothing is
        // returned on success.
        return gitLabIssueMrMcpService.AddIssueReactionAsync(new GitLabAddIssueReactionRequest(projectId, issueIid, reaction), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_add_issue_comment_reaction")]
    [Description("Adds a reaction to a GitLab issue comment. Requires projectId, issueIid and noteId.")]
    public Task GitLabAddIssueCommentReactionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Issue comment note ID.")] long noteId,
        [Description("Required. The award emoji name, for example thumbsup. Always provide this.")] string reaction,
        CancellationToken cancellationToken)
    {
        // Like the issue reaction, but aimed at a single comment through noteId.
        return gitLabIssueMrMcpService.AddIssueCommentReactionAsync(new GitLabAddIssueCommentReactionRequest(projectId, issueIid, noteId, reaction), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_add_issue_label")]
    [Description("Adds a label to a GitLab issue. Requires projectId and issueIid.")]
    public Task GitLabAddIssueLabelAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The label name. Always provide this.")] string label,
        CancellationToken cancellationToken)
    {
        // The request's fourth argument is always passed as null, since this tool has no parameter
        // to set it.
        return gitLabIssueMrMcpService.AddIssueLabelAsync(new GitLabAddIssueLabelRequest(projectId, issueIid, label, null), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_remove_issue_label")]
    [Description("Removes a label from a GitLab issue. Requires projectId and issueIid.")]
    public Task GitLabRemoveIssueLabelAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The label name. Always provide this.")] string label,
        CancellationToken cancellationToken)
    {
        // Removal request built from the same three values as the add-label request.
        return gitLabIssueMrMcpService.RemoveIssueLabelAsync(new GitLabRemoveIssueLabelRequest(projectId, issueIid, label), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_create_draft_issue")]
    [Description("Creates a draft issue for follow-up work that requires user triage and assignment. Requires projectId.")]
    public Task<GitLabCreateDraftIssueResult> GitLabCreateDraftIssueAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The draft issue title. Always provide this.")] string title,
        [Description("Required. The draft issue description body. Always provide this.")] string description,
        [Description("Optional draft issue labels.")] IReadOnlyList<string>? labels = null,
        CancellationToken cancellationToken = default)
    {
        // labels defaults to null, and because C# requires optional parameters to come after
        // required ones, cancellationToken needs a default here as well.
        return gitLabIssueMrMcpService.CreateDraftIssueAsync(new GitLabCreateDraftIssueRequest(projectId, title, description, labels), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_list_mr_review_threads")]
    [Description("Lists the review discussion threads on a merge request, including each thread's discussionId, resolved state, anchored file and line, and notes. Requires projectId and mergeRequestIid.")]
    public Task<GitLabListMergeRequestReviewThreadsResult> GitLabListMergeRequestReviewThreadsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local merge request IID of the merge request under review. Always provide this.")] long mergeRequestIid,
        CancellationToken cancellationToken)
    {
        // The discussionId values in this result are the handles the reply and resolve tools
        // expect.
        return gitLabIssueMrMcpService.ListMergeRequestReviewThreadsAsync(new GitLabListMergeRequestReviewThreadsRequest(projectId, mergeRequestIid), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_reply_to_mr_thread")]
    [Description("Replies to a merge request review discussion thread. Requires projectId, mergeRequestIid and discussionId.")]
    public Task<GitLabReplyToMergeRequestThreadResult> GitLabReplyToMergeRequestThreadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local merge request IID of the merge request under review. Always provide this.")] long mergeRequestIid,
        [Description("Required. The discussionId of the review thread to reply to, taken from gitlab_list_mr_review_threads. Always provide this.")] string discussionId,
        [Description("Required. The non-empty reply body to post in the thread. Always provide this.")] string message,
        CancellationToken cancellationToken)
    {
        // discussionId is the string id from gitlab_list_mr_review_threads, not a numeric note id
        // as in the issue comment tools.
        return gitLabIssueMrMcpService.ReplyToMergeRequestThreadAsync(new GitLabReplyToMergeRequestThreadRequest(projectId, mergeRequestIid, discussionId, message), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_resolve_mr_thread")]
    [Description("Marks a merge request review discussion thread as resolved after the requested change has been addressed. Requires projectId, mergeRequestIid and discussionId.")]
    public Task GitLabResolveMergeRequestThreadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local merge request IID of the merge request under review. Always provide this.")] long mergeRequestIid,
        [Description("Required. The discussionId of the review thread to resolve, taken from gitlab_list_mr_review_threads. Always provide this.")] string discussionId,
        CancellationToken cancellationToken)
    {
        // Returns no payload; the thread is named by the same discussionId used for replies.
        return gitLabIssueMrMcpService.ResolveMergeRequestThreadAsync(new GitLabResolveMergeRequestThreadRequest(projectId, mergeRequestIid, discussionId), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_create_mr_review_thread")]
    [Description("Opens a new review discussion thread on a merge request to request a specific change. Include the affected file and line in the body. Requires projectId, mergeRequestIid and body.")]
    public Task<GitLabCreateMergeRequestThreadResult> GitLabCreateMergeRequestThreadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local merge request IID of the merge request under review. Always provide this.")] long mergeRequestIid,
        [Description("Required. The non-empty thread body describing the requested change, including the affected file path and line. Always provide this.")] string body,
        CancellationToken cancellationToken)
    {
        // Creates a general thread: no file or line position is passed, which is why the
        // description asks for them in the body.
        return gitLabIssueMrMcpService.CreateMergeRequestThreadAsync(new GitLabCreateMergeRequestThreadRequest(projectId, mergeRequestIid, body), cancellationToken);
    }

    [McpServerTool(Name = "gitlab_wiki_list")]
    [Description("Lists the project's wiki pages (slug and title) without their content. Requires projectId.")]
    public Task<IReadOnlyList<GitLabWikiPageSummary>> GitLabWikiListAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
    {
        // Unlike the issue tools, the wiki tools pass their arguments straight to the service
        // without wrapping them in a request record.
        return gitLabWikiMcpService.ListPagesAsync(projectId, cancellationToken);
    }

    [McpServerTool(Name = "gitlab_wiki_read")]
    [Description("Reads a single wiki page by slug, returning its title and full content. Requires projectId and slug.")]
    public Task<GitLabWikiPage?> GitLabWikiReadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The wiki page slug, for example home or architecture/overview.")] string slug,
        CancellationToken cancellationToken)
    {
        // The result type is nullable, and a null from the service goes to the client unchanged.
        return gitLabWikiMcpService.ReadPageAsync(projectId, slug, cancellationToken);
    }

    [McpServerTool(Name = "gitlab_wiki_search")]
    [Description("Searches the project's wiki content for a keyword. This is keyword-based search, NOT regular expressions. Requires projectId and query.")]
    public Task<IReadOnlyList<GitLabWikiSearchHit>> GitLabWikiSearchAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The keyword query.")] string query,
        CancellationToken cancellationToken)
    {
        // The query goes through unchanged; per the description it is matched as a keyword, not as
        // a regular expression.
        return gitLabWikiMcpService.SearchAsync(projectId, query, cancellationToken);
    }

    [McpServerTool(Name = "gitlab_wiki_upsert")]
    [Description("Creates or updates a wiki page. When a page already exists for the slug it is updated in place; otherwise a new page is created and its slug is derived from the title. Requires projectId, slug, title, and content.")]
    public Task<GitLabWikiPage> GitLabWikiUpsertAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The slug identifying the page to update, for example home or architecture/overview. For a brand-new page, the actual slug is derived from the title.")] string slug,
        [Description("Required. The page title.")] string title,
        [Description("Required. The full page body in its markup format.")] string content,
        [Description("Optional markup format: markdown (default), rdoc, asciidoc, or org.")] string? format = null,
        CancellationToken cancellationToken = default)
    {
        // A null format is forwarded as null, and the markdown default named in the description is
        // not filled in here. For a new page the slug argument does not decide the final slug,
        // which the description says is derived from the title.
        return gitLabWikiMcpService.UpsertPageAsync(projectId, slug, title, content, format, cancellationToken);
    }

    [McpServerTool(Name = "gitlab_wiki_delete")]
    [Description("Deletes a wiki page by slug. Requires projectId and slug.")]
    public Task GitLabWikiDeleteAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The wiki page slug to delete.")] string slug,
        CancellationToken cancellationToken)
    {
        // Returns no payload; the page is named by slug alone.
        return gitLabWikiMcpService.DeletePageAsync(projectId, slug, cancellationToken);
    }

    /// <summary>
    /// Returns the fixed text of HelixProjectConfigReference.Reference, with no workspace or
    /// network access, so it gives the same answer for every project.
    /// </summary>
    [McpServerTool(Name = "helix_config_options")]
    [Description("Returns the complete reference for the .helix/config TOML file: every supported option, its type, default, and how to set it. Call this to learn what project configuration exists before reading or editing .helix/config.")]
    public string HelixConfigOptions() => HelixProjectConfigReference.Reference;

    /// <summary>
    /// Reads the file from the local workspace, whereas HelixProjectConfigProvider fetches it over
    /// GitLab REST at the default branch, so uncommitted edits can be checked here before they are
    /// pushed. Results are strings prefixed valid, error or invalid rather than exceptions; a read
    /// failure other than IOException, cancellation included, still propagates to the caller.
    /// </summary>
    [McpServerTool(Name = "helix_config_validate")]
    [Description("Validates the project's .helix/config TOML in the workspace and reports whether it parses into a valid Helix project configuration. Reads the file directly from the workspace; takes no input. Treats an absent file as valid, since project configuration is optional.")]
    public async Task<string> HelixConfigValidateAsync(CancellationToken cancellationToken)
    {
        // Built from the host workspace path, for example /work/repo becomes
        // /work/repo/.helix/config on Linux, using the platform's path separator.
        var configPath = Path.Combine(ResolveRepositoryRoot(), ".helix", "config");

        // An absent file is valid, not an error: project configuration is optional and Helix runs
        // on defaults, so there is nothing to check.
        if (!File.Exists(configPath))
        {
            // The valid prefix here matches the one used for a successful parse, so a caller that
            // checks only the prefix treats a missing file and a correct file the same way.
            return "valid: no .helix/config present; project configuration is optional.";
        }

        // Declared outside the try so the text read inside it is still in scope for the parse step
        // below.
        string text;

        try
        {
            // ReadAllTextAsync decodes an optional UTF-8 byte order mark itself (it detects the
            // preamble and consumes it), so the document text reaches the TOML parser clean with
            // no leading U+FEFF to reject. No manual strip is needed or performed.
            text = await File.ReadAllTextAsync(configPath, cancellationToken);
        }
        catch (IOException exception)
        {
            // The error prefix keeps a failed read apart from the invalid prefix used for parse
            // failures, so a caller can tell an unreadable file from a malformed one.
            return $"error: could not read .helix/config: {exception.Message}";
        }

        // Any rejection by the TOML deserializer is reported with the real parser message.
        try
        {
            // The catch below takes every exception from parsing and mapping, so any Tomlyn
            // rejection becomes an invalid result; no cancellation token is involved in this
            // block.
            var config = Tomlyn.TomlSerializer.Deserialize<HelixProjectConfig>(text);
            // A null config or a blank default branch both print the unset marker: a
            // default_branch of three spaces is reported the same as one that is absent.
            var branch = string.IsNullOrWhiteSpace(config?.DefaultBranch) ? "<unset; uses project default>" : config!.DefaultBranch;
            return $"valid: .helix/config parsed successfully. default_branch: {branch}";
        }
        catch (Exception exception)
        {
            // Reports the exception message only, with no type or stack, which keeps the tool
            // output to a single line of text.
            return $"invalid: .helix/config is not a valid Helix project configuration: {exception.Message}";
        }
    }

    /// <summary>
    /// Read at call time, so each validation uses the handle's current host workspace path rather
    /// than one cached at construction.
    /// </summary>
    private string ResolveRepositoryRoot() => dockerRuntimeHandle.HostWorkspacePath;
}
