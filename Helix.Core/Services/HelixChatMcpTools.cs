/*
 * Exposes GitLab issue, planning, repository and wiki operations, plus a fixed configuration
 * reference, as named tools that a Model Context Protocol server can offer to a chat agent. Each
 * tool method turns its arguments into a call on one of four injected services and returns that
 * service's task directly, with no checks, retries or transformation of its own. Issue, comment,
 * reaction and label tools go to the issue/merge-request service, and issue creation, assignment,
 * milestones and issue links go to the planning service; both take request records. Repository and
 * wiki tools pass plain arguments to their services instead. The class keeps no state beyond the
 * four service references, so tool calls share nothing between them.
 */
using System.ComponentModel;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using ModelContextProtocol.Server;

namespace Helix.Core.Services;

/// <summary>
/// Marks the class so the MCP server's tool discovery picks up its attributed methods; the Name
/// values below are the identifiers the agent calls, and the Description texts on methods and
/// parameters are what it reads to decide which tool to use and how to fill arguments, so changing
/// them changes agent behaviour even when the code is untouched.
/// </summary>
[McpServerToolType]
internal sealed class HelixChatMcpTools(
    IGitLabIssueMrMcpService gitLabIssueMrMcpService,
    IGitLabPlanningMcpService gitLabPlanningMcpService,
    IGitLabRepositoryMcpService gitLabRepositoryMcpService,
    IGitLabWikiMcpService gitLabWikiMcpService)
{
    /// <summary>
    /// Issue and merge-request service; it backs the reading, commenting, reacting, description,
    /// title and label tools, and every call wraps its arguments in a request record before
    /// forwarding.
    /// </summary>
    private readonly IGitLabIssueMrMcpService _gitLabIssueMrMcpService = gitLabIssueMrMcpService;
    /// <summary>
    /// Planning service; it backs issue creation, scheduling an issue for the agent, milestones and
    /// issue links.
    /// </summary>
    private readonly IGitLabPlanningMcpService _gitLabPlanningMcpService = gitLabPlanningMcpService;
    /// <summary>
    /// Repository service; unlike the two GitLab services above, its methods take the project id,
    /// refs and paths as separate arguments rather than a request record.
    /// </summary>
    private readonly IGitLabRepositoryMcpService _gitLabRepositoryMcpService = gitLabRepositoryMcpService;
    /// <summary>
    /// Wiki service for listing, reading, searching, upserting and deleting pages; it also takes
    /// plain arguments, and the slug is the only page identifier these tools pass.
    /// </summary>
    private readonly IGitLabWikiMcpService _gitLabWikiMcpService = gitLabWikiMcpService;

    /// <summary>
    /// Returns the service's result task unawaited, so any exception from the service surfaces to
    /// the MCP layer unchanged; the CancellationToken parameter is supplied by the server for the
    /// running request rather than by the agent.
    /// </summary>
    [McpServerTool(Name = "gitlab_get_issue_context"), Description("Gets issue context including labels and the current merge request URL when available. Requires projectId and issueIid.")]
    public Task<GitLabIssueContextResult> GitLabGetIssueContextAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.GetIssueContextAsync(new GitLabIssueContextRequest(projectId, issueIid), cancellationToken);

    /// <summary>
    /// Takes only the project id, so the issues listed depend on nothing but which project is
    /// named; the request record carries no filter or paging values.
    /// </summary>
    [McpServerTool(Name = "gitlab_list_project_issues"), Description("Lists all issues for a GitLab project so you can plan and reference related work. Requires projectId.")]
    public Task<GitLabListProjectIssuesResult> GitLabListProjectIssuesAsync([Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId, CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.ListProjectIssuesAsync(new GitLabListProjectIssuesRequest(projectId), cancellationToken);

    /// <summary>
    /// Forwards message as given; the non-empty requirement stated in the parameter text is not
    /// checked in this method, so an empty string reaches the service unchanged.
    /// </summary>
    [McpServerTool(Name = "gitlab_add_issue_comment"), Description("Adds a standalone comment to a GitLab issue. Requires projectId and issueIid.")]
    public Task<GitLabAddIssueCommentResult> GitLabAddIssueCommentAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The non-empty comment body to post. Always provide this.")] string message,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.AddIssueCommentAsync(new GitLabAddIssueCommentRequest(projectId, issueIid, message), cancellationToken);

    /// <summary>
    /// Although the noteId description lacks the Required wording its siblings carry, it is a
    /// non-nullable long with no default, so callers must still supply it; issueIid and noteId
    /// travel together so the service can place the reply in that note's discussion on that issue.
    /// </summary>
    [McpServerTool(Name = "gitlab_reply_to_comment"), Description("Replies to a GitLab issue comment within its discussion thread. Requires projectId, issueIid and noteId.")]
    public Task<GitLabReplyToCommentResult> GitLabReplyToCommentAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Note ID of the comment to reply to.")] long noteId,
        [Description("Required. The non-empty reply body to post. Always provide this.")] string message,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.ReplyToCommentAsync(new GitLabReplyToCommentRequest(projectId, issueIid, noteId, message), cancellationToken);

    /// <summary>
    /// Returns a plain Task, so a successful call gives the agent no payload beyond completion; the
    /// reaction string is an award emoji name and is passed through without mapping.
    /// </summary>
    [McpServerTool(Name = "gitlab_add_issue_reaction"), Description("Adds an emoji reaction to a GitLab issue. Requires projectId and issueIid.")]
    public Task GitLabAddIssueReactionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The award emoji name, for example thumbsup. Always provide this.")] string reaction,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.AddIssueReactionAsync(new GitLabAddIssueReactionRequest(projectId, issueIid, reaction), cancellationToken);

    /// <summary>
    /// Same shape as the issue reaction tool but with a noteId, which moves the reaction from the
    /// issue itself onto one of its comments; the argument order in the request record is project,
    /// issue, note, reaction.
    /// </summary>
    [McpServerTool(Name = "gitlab_add_issue_comment_reaction"), Description("Adds an emoji reaction to a GitLab issue comment. Requires projectId, issueIid and noteId.")]
    public Task GitLabAddIssueCommentReactionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Issue comment note ID.")] long noteId,
        [Description("Required. The award emoji name, for example thumbsup. Always provide this.")] string reaction,
        CancellationToken cancellationToken)
    {
        // The block body is equivalent to the expression-bodied forwards around it and still
        // returns the service task unawaited.
        return _gitLabIssueMrMcpService.AddIssueCommentReactionAsync(new GitLabAddIssueCommentReactionRequest(projectId, issueIid, noteId, reaction), cancellationToken);
    }

    /// <summary>
    /// Passes the whole new description, so the service replaces the body rather than appending; a
    /// caller that wants to keep old text must read it first, for instance through
    /// gitlab_get_issue_context, and resend it.
    /// </summary>
    [McpServerTool(Name = "gitlab_update_issue_description"), Description("Replaces the description of a GitLab issue to capture refined scope or acceptance criteria. Requires projectId and issueIid.")]
    public Task GitLabUpdateIssueDescriptionAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The new issue description body. Always provide this.")] string description,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.UpdateIssueDescriptionAsync(new GitLabUpdateIssueDescriptionRequest(projectId, issueIid, description), cancellationToken);

    /// <summary>
    /// Like the description tool, this sends the full replacement title and returns no result.
    /// </summary>
    [McpServerTool(Name = "gitlab_update_issue_title"), Description("Replaces the title of a GitLab issue to capture refined scope or direction. Requires projectId and issueIid.")]
    public Task GitLabUpdateIssueTitleAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The new issue title. Always provide this.")] string title,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.UpdateIssueTitleAsync(new GitLabUpdateIssueTitleRequest(projectId, issueIid, title), cancellationToken);

    /// <summary>
    /// pattern and maxResults go straight into the request record; this layer neither compiles the
    /// regular expression nor enforces the 50 cap or the suggested 20, so any invalid pattern or
    /// out-of-range count is handled, or not, by the service.
    /// </summary>
    [McpServerTool(Name = "gitlab_search_issue_comments"), Description("Searches the full issue discussion, including older messages omitted from your context, for a case-insensitive regular expression and returns matching comments with a snippet and note id. Use this to locate earlier discussion, then gitlab_read_issue_comments to read matches and their surrounding context in full. Requires projectId and issueIid.")]
    public Task<GitLabSearchIssueCommentsResult> GitLabSearchIssueCommentsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. A .NET regular expression matched case-insensitively against each comment body.")] string pattern,
        [Description("Maximum number of matching comments to return, most recent first (capped at 50). Provide 20 if unsure.")] int maxResults,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.SearchIssueCommentsAsync(new GitLabSearchIssueCommentsRequest(projectId, issueIid, pattern, maxResults), cancellationToken);

    /// <summary>
    /// The window is described around a single note: with the suggested before=2 and after=2, the
    /// target plus up to two comments either side gives at most five comments; the 0 to 25 range in
    /// the parameter text is not enforced here, so values pass unchanged.
    /// </summary>
    [McpServerTool(Name = "gitlab_read_issue_comments"), Description("Reads a specific issue comment by note id together with a window of comments immediately before and after it, in full. Use after gitlab_search_issue_comments to gather context around a match. Requires projectId and issueIid.")]
    public Task<GitLabReadIssueCommentsResult> GitLabReadIssueCommentsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The note id of the comment to center the window on (for example from gitlab_search_issue_comments).")] long noteId,
        [Description("Number of comments before the target to include for context (0-25). Provide 2 if unsure.")] int before,
        [Description("Number of comments after the target to include for context (0-25). Provide 2 if unsure.")] int after,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.ReadIssueCommentsAsync(new GitLabReadIssueCommentsRequest(projectId, issueIid, noteId, before, after), cancellationToken);

    /// <summary>
    /// color is optional with a null default, so the agent may omit it; the request record still
    /// carries null in that case and the service decides what happens when the label does not exist
    /// and no color was given.
    /// </summary>
    [McpServerTool(Name = "gitlab_add_issue_label"), Description("Adds a label to a GitLab issue. Requires projectId and issueIid. Provide color to create the project label with that hex color (for example #dc143c) when it does not yet exist.")]
    public Task GitLabAddIssueLabelAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The label name. Always provide this.")] string label,
        [Description("Optional. Hex color (for example #dc143c) used when the project label must be created.")] string? color = null,
        CancellationToken cancellationToken = default)
        => _gitLabIssueMrMcpService.AddIssueLabelAsync(new GitLabAddIssueLabelRequest(projectId, issueIid, label, color), cancellationToken);

    /// <summary>
    /// Takes only the label name, with no color, since removal needs nothing about how the label
    /// looks.
    /// </summary>
    [McpServerTool(Name = "gitlab_remove_issue_label"), Description("Removes a label from a GitLab issue. Requires projectId and issueIid.")]
    public Task GitLabRemoveIssueLabelAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID provided in the task context (the value after the colon in the issue key).")] long issueIid,
        [Description("Required. The label name. Always provide this.")] string label,
        CancellationToken cancellationToken)
        => _gitLabIssueMrMcpService.RemoveIssueLabelAsync(new GitLabRemoveIssueLabelRequest(projectId, issueIid, label), cancellationToken);

    /// <summary>
    /// Routed to the planning service rather than the issue service; labels and milestoneId default
    /// to null, and a null labels list is passed as null rather than as an empty list, so the
    /// service must treat both the same if they are to mean no labels.
    /// </summary>
    [McpServerTool(Name = "gitlab_create_issue"), Description("Creates a GitLab issue, optionally with labels and a milestone. Use gitlab_create_blocker_link afterwards to record dependencies. Requires projectId and title.")]
    public Task<GitLabCreateIssueResult> GitLabCreateIssueAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The issue title. Always provide this.")] string title,
        [Description("Required. The issue description body. Always provide this.")] string description,
        [Description("Optional issue labels.")] IReadOnlyList<string>? labels = null,
        [Description("Optional milestone ID to assign the new issue to.")] long? milestoneId = null,
        CancellationToken cancellationToken = default)
        => _gitLabPlanningMcpService.CreateIssueAsync(new GitLabCreateIssueRequest(projectId, title, description, labels, milestoneId), cancellationToken);

    /// <summary>
    /// Takes the project and issue IID of the issue to schedule, which need not be the issue in the
    /// current task context; the tool returns no result, so the agent learns only that the call
    /// completed.
    /// </summary>
    [McpServerTool(Name = "gitlab_assign_issue_to_helix"), Description("Assigns an issue to the Helix agent, which schedules autonomous engineering work for that issue. Requires projectId and issueIid.")]
    public Task GitLabAssignIssueToHelixAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID of the issue to schedule.")] long issueIid,
        CancellationToken cancellationToken)
        => _gitLabPlanningMcpService.AssignIssueToHelixAsync(new GitLabAssignIssueToHelixRequest(projectId, issueIid), cancellationToken);

    /// <summary>
    /// Like gitlab_list_project_issues, this sends only the project id and returns whatever list
    /// the planning service builds.
    /// </summary>
    [McpServerTool(Name = "gitlab_list_milestones"), Description("Lists milestones for a GitLab project. Requires projectId.")]
    public Task<GitLabListMilestonesResult> GitLabListMilestonesAsync([Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId, CancellationToken cancellationToken)
        => _gitLabPlanningMcpService.ListMilestonesAsync(new GitLabListMilestonesRequest(projectId), cancellationToken);

    /// <summary>
    /// dueDate and startDate are strings described as yyyy-MM-dd and are forwarded unparsed; a date
    /// in another format is not rejected here. All three optional values default to null and are
    /// passed as null when omitted.
    /// </summary>
    [McpServerTool(Name = "gitlab_create_milestone"), Description("Creates a milestone in a GitLab project. Requires projectId and title.")]
    public Task<GitLabMilestoneResult> GitLabCreateMilestoneAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The milestone title. Always provide this.")] string title,
        [Description("Optional milestone description.")] string? description = null,
        [Description("Optional due date in yyyy-MM-dd form.")] string? dueDate = null,
        [Description("Optional start date in yyyy-MM-dd form.")] string? startDate = null,
        CancellationToken cancellationToken = default)
        => _gitLabPlanningMcpService.CreateMilestoneAsync(new GitLabCreateMilestoneRequest(projectId, title, description, dueDate, startDate), cancellationToken);

    /// <summary>
    /// Every field except projectId and milestoneId is optional and defaults to null, which lets a
    /// call change one property, for example only stateEvent close, while the request record
    /// carries null for the rest; stateEvent is a free string, not validated against activate or
    /// close in this method.
    /// </summary>
    [McpServerTool(Name = "gitlab_update_milestone"), Description("Updates an existing milestone in a GitLab project. Requires projectId and milestoneId.")]
    public Task<GitLabMilestoneResult> GitLabUpdateMilestoneAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The milestone ID to update.")] long milestoneId,
        [Description("Optional new title.")] string? title = null,
        [Description("Optional new description.")] string? description = null,
        [Description("Optional state transition, either activate or close.")] string? stateEvent = null,
        [Description("Optional due date in yyyy-MM-dd form.")] string? dueDate = null,
        [Description("Optional start date in yyyy-MM-dd form.")] string? startDate = null,
        CancellationToken cancellationToken = default)
        => _gitLabPlanningMcpService.UpdateMilestoneAsync(new GitLabUpdateMilestoneRequest(projectId, milestoneId, title, description, stateEvent, dueDate, startDate), cancellationToken);

    /// <summary>
    /// milestoneId here must name an existing milestone; to start from nothing,
    /// gitlab_create_milestone returns a result whose id can then be passed in.
    /// </summary>
    [McpServerTool(Name = "gitlab_set_issue_milestone"), Description("Assigns an existing issue to an existing milestone. Requires projectId, issueIid and milestoneId.")]
    public Task GitLabSetIssueMilestoneAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID to assign.")] long issueIid,
        [Description("Required. The milestone ID to assign the issue to.")] long milestoneId,
        CancellationToken cancellationToken)
        => _gitLabPlanningMcpService.SetIssueMilestoneAsync(new GitLabSetIssueMilestoneRequest(projectId, issueIid, milestoneId), cancellationToken);

    /// <summary>
    /// Argument order matters: projectId and issueIid are the blocked issue and blockingProjectId
    /// and blockingIssueIid the blocker, and the record is built in that order, so swapping the
    /// pairs would record the opposite dependency. Each side has its own project id, which is what
    /// allows links across projects.
    /// </summary>
    [McpServerTool(Name = "gitlab_create_blocker_link"), Description("Records that an issue is blocked by another issue so the scheduler defers it until the blocker closes. Works across projects. Requires the blocked and blocking issue identifiers.")]
    public Task GitLabCreateBlockerLinkAsync(
        [Description("Required. The blocked issue project ID.")] long projectId,
        [Description("Required. The blocked issue project-local IID.")] long issueIid,
        [Description("Required. The blocking issue project ID.")] long blockingProjectId,
        [Description("Required. The blocking issue project-local IID.")] long blockingIssueIid,
        CancellationToken cancellationToken)
        => _gitLabPlanningMcpService.CreateBlockerLinkAsync(new GitLabCreateBlockerLinkRequest(projectId, issueIid, blockingProjectId, blockingIssueIid), cancellationToken);

    /// <summary>
    /// Reads the link list back, which is how the agent can confirm a blocker link written by
    /// gitlab_create_blocker_link.
    /// </summary>
    [McpServerTool(Name = "gitlab_list_issue_links"), Description("Lists the linked issues of an issue, including blocker relationships and their state. Requires projectId and issueIid.")]
    public Task<GitLabListIssueLinksResult> GitLabListIssueLinksAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The project-local issue IID to inspect.")] long issueIid,
        CancellationToken cancellationToken)
        => _gitLabPlanningMcpService.ListIssueLinksAsync(new GitLabListIssueLinksRequest(projectId, issueIid), cancellationToken);

    /// <summary>
    /// The repository tools below all take the project id first and pass it on as is; listing
    /// branches first gives the agent valid ref names for the reference, from and to arguments of
    /// the later tools.
    /// </summary>
    [McpServerTool(Name = "repo_list_branches"), Description("Lists the branches of the project's repository, including which one is the default. Use this to discover refs before inspecting code. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoBranch>> RepoListBranchesAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.ListBranchesAsync(projectId, cancellationToken);

    /// <summary>
    /// reference defaults to null, and the description says null means the default branch; the
    /// returned submodule project ids are intended as input to the same repo tools, so a submodule
    /// is browsed with the same calls as the main project.
    /// </summary>
    [McpServerTool(Name = "repo_list_submodules"), Description("Lists the git submodules declared in the project's repository and resolves each to its GitLab project id, namespace path, web URL, pinned commit SHA, and default branch (only for submodules the Helix user can access). Use the returned projectId with the other repo_* tools to read a submodule's code exactly like this repository: pass reference=pinnedSha to browse the exact pinned version, or the defaultBranch for the latest. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoSubmodule>> RepoListSubmodulesAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Optional ref (branch, tag, or commit SHA) to read the submodule configuration and pins from. Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ListSubmodulesAsync(projectId, reference, cancellationToken);

    /// <summary>
    /// reference, path and recursive are all optional; with every default, this lists only the top
    /// level of the root at the default branch, and recursive=true on a large tree can return a
    /// long list since no limit is passed.
    /// </summary>
    [McpServerTool(Name = "repo_list_tree"), Description("Lists files and directories in the repository. Pass recursive=true to walk the whole tree. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoTreeEntry>> RepoListTreeAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        [Description("Optional directory path to list. Defaults to the repository root when omitted.")] string? path = null,
        [Description("Whether to list the tree recursively.")] bool recursive = false,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ListTreeAsync(projectId, reference, path, recursive, cancellationToken);

    /// <summary>
    /// filePath is relative to the repository root and goes to the service together with the
    /// optional ref; nothing here trims or normalises the path.
    /// </summary>
    [McpServerTool(Name = "repo_read_file"), Description("Reads the full contents of a repository file at a given ref. Requires projectId and filePath.")]
    public Task<GitLabRepoFile> RepoReadFileAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The file path relative to the repository root, for example src/Program.cs.")] string filePath,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ReadFileAsync(projectId, filePath, reference, cancellationToken);

    /// <summary>
    /// query is passed verbatim, including any filename:, path: or extension: filters inside it, so
    /// filter syntax is interpreted by the service, not parsed here.
    /// </summary>
    [McpServerTool(Name = "repo_search"), Description("Searches repository file contents for a keyword. This is keyword-based search, NOT regular expressions; it supports filters such as filename:, path:, and extension: within the query. Requires projectId and query.")]
    public Task<IReadOnlyList<GitLabRepoSearchHit>> RepoSearchAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The keyword query, optionally with filename:, path:, or extension: filters.")] string query,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.SearchAsync(projectId, query, reference, cancellationToken);

    /// <summary>
    /// Paging is one-based: with the defaults perPage=20 and page=1 the call asks for the first 20
    /// commits, and page=2 asks for commits 21 to 40. The 100 limit named in the description is not
    /// applied in this method.
    /// </summary>
    [McpServerTool(Name = "repo_list_commits"), Description("Lists commit history, optionally restricted to a file path. Use page and perPage to page through history. Requires projectId.")]
    public Task<IReadOnlyList<GitLabRepoCommit>> RepoListCommitsAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        [Description("Optional file path to restrict the history to.")] string? path = null,
        [Description("Maximum number of commits to return, up to 100.")] int perPage = 20,
        [Description("One-based page number.")] int page = 1,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.ListCommitsAsync(projectId, reference, path, perPage, page, cancellationToken);

    /// <summary>
    /// sha may be a commit SHA or a ref name, per its description; it is forwarded unchanged and
    /// the result carries details but not the diff, which repo_get_commit_diff returns.
    /// </summary>
    [McpServerTool(Name = "repo_get_commit"), Description("Gets details for a single commit, including author, message, and change statistics. Requires projectId and sha.")]
    public Task<GitLabRepoCommitDetail> RepoGetCommitAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The commit SHA or ref.")] string sha,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.GetCommitAsync(projectId, sha, cancellationToken);

    /// <summary>
    /// Shares the sha argument with repo_get_commit, so the same value can be used to fetch a
    /// commit's details and then its per-file diffs.
    /// </summary>
    [McpServerTool(Name = "repo_get_commit_diff"), Description("Gets the per-file unified diffs introduced by a single commit. Requires projectId and sha.")]
    public Task<IReadOnlyList<GitLabRepoDiff>> RepoGetCommitDiffAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The commit SHA or ref.")] string sha,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.GetCommitDiffAsync(projectId, sha, cancellationToken);

    /// <summary>
    /// from is the base and to the target; both are passed positionally to CompareAsync, so
    /// reversing them would ask for the changes in the opposite direction.
    /// </summary>
    [McpServerTool(Name = "repo_compare"), Description("Compares two refs and returns the commits and file diffs between them. Use this to see what changed on a branch. Requires projectId, from, and to.")]
    public Task<GitLabRepoCompare> RepoCompareAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The base ref (branch, tag, or commit SHA).")] string from,
        [Description("Required. The target ref (branch, tag, or commit SHA).")] string to,
        CancellationToken cancellationToken)
        => _gitLabRepositoryMcpService.CompareAsync(projectId, from, to, cancellationToken);

    /// <summary>
    /// startLine and endLine are one-based and, from the descriptions, inclusive, so 10 and 20 ask
    /// for eleven lines; their order is not checked here. reference comes after the line numbers
    /// because it is the only optional argument.
    /// </summary>
    [McpServerTool(Name = "repo_blame"), Description("Returns blame for a range of lines in a file, attributing each range to the commit that last changed it. Requires projectId, filePath, startLine, and endLine.")]
    public Task<IReadOnlyList<GitLabRepoBlameRange>> RepoBlameAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The file path relative to the repository root.")] string filePath,
        [Description("Required. The one-based first line of the range.")] int startLine,
        [Description("Required. The one-based last line of the range.")] int endLine,
        [Description("Optional ref (branch, tag, or commit SHA). Defaults to the repository default branch when omitted.")] string? reference = null,
        CancellationToken cancellationToken = default)
        => _gitLabRepositoryMcpService.BlameAsync(projectId, filePath, startLine, endLine, reference, cancellationToken);

    /// <summary>
    /// Returns page summaries without bodies, which is cheaper than reading each page;
    /// gitlab_wiki_read fetches one body by the slug this list provides.
    /// </summary>
    [McpServerTool(Name = "gitlab_wiki_list"), Description("Lists the project's wiki pages (slug and title) without their content. Requires projectId.")]
    public Task<IReadOnlyList<GitLabWikiPageSummary>> GitLabWikiListAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.ListPagesAsync(projectId, cancellationToken);

    /// <summary>
    /// Identifies the page only by slug within the project; slugs such as architecture/overview may
    /// contain slashes and are forwarded without encoding here.
    /// </summary>
    [McpServerTool(Name = "gitlab_wiki_read"), Description("Reads a single wiki page by slug, returning its title and full content. Requires projectId and slug.")]
    public Task<GitLabWikiPage> GitLabWikiReadAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The wiki page slug, for example home or architecture/overview.")] string slug,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.ReadPageAsync(projectId, slug, cancellationToken);

    /// <summary>
    /// Passes the query unchanged; like repo_search this is keyword search, so regex syntax in the
    /// query is not treated as a pattern.
    /// </summary>
    [McpServerTool(Name = "gitlab_wiki_search"), Description("Searches the project's wiki content for a keyword. This is keyword-based search, NOT regular expressions. Requires projectId and query.")]
    public Task<IReadOnlyList<GitLabWikiSearchHit>> GitLabWikiSearchAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The keyword query.")] string query,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.SearchAsync(projectId, query, cancellationToken);

    /// <summary>
    /// slug picks the page to update when it exists; for a new page the service derives the slug
    /// from title, so a later read or delete may need a different slug from the one passed here.
    /// format defaults to null, which the description equates with markdown.
    /// </summary>
    [McpServerTool(Name = "gitlab_wiki_upsert"), Description("Creates or updates a wiki page. When a page already exists for the slug it is updated in place; otherwise a new page is created and its slug is derived from the title. Requires projectId, slug, title, and content.")]
    public Task<GitLabWikiPage> GitLabWikiUpsertAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The slug identifying the page to update, for example home or architecture/overview. For a brand-new page, the actual slug is derived from the title.")] string slug,
        [Description("Required. The page title.")] string title,
        [Description("Required. The full page body in its markup format.")] string content,
        [Description("Optional markup format: markdown (default), rdoc, asciidoc, or org.")] string? format = null,
        CancellationToken cancellationToken = default)
        => _gitLabWikiMcpService.UpsertPageAsync(projectId, slug, title, content, format, cancellationToken);

    /// <summary>
    /// Returns no result and takes only the slug, so the agent gets no copy of the deleted page;
    /// reading it first with gitlab_wiki_read is the only way to keep its content.
    /// </summary>
    [McpServerTool(Name = "gitlab_wiki_delete"), Description("Deletes a wiki page by slug. Requires projectId and slug.")]
    public Task GitLabWikiDeleteAsync(
        [Description("Required. The numeric GitLab project ID provided in the task context (the value before the colon in the issue key).")] long projectId,
        [Description("Required. The wiki page slug to delete.")] string slug,
        CancellationToken cancellationToken)
        => _gitLabWikiMcpService.DeletePageAsync(projectId, slug, cancellationToken);

    /// <summary>
    /// The only tool that calls no service and takes no arguments: it returns the static
    /// HelixProjectConfigReference.Reference text synchronously, so every call gets the same string
    /// whatever project is being discussed.
    /// </summary>
    [McpServerTool(Name = "helix_config_options"), Description("Returns the complete reference for the .helix/config TOML file: every supported option, its type, default, and how to set it. Call this to learn what project configuration exists when planning work that touches the project's .helix/config.")]
    public string HelixConfigOptions()
        => HelixProjectConfigReference.Reference;
}
