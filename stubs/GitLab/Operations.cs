// Stand-in for a GitLab server: what the routes do to the state, and the JSON they answer with.
using System.Globalization;

namespace GitLabStandIn;

public sealed partial class GitLabServer
{
    /// <summary>
    /// In this stub the name is always the last path segment and archived is always false; in
    /// GitLab the display name is set apart from the path, and archived follows the project's real
    /// setting.
    /// </summary>
    private object ProjectJson(Project p) => new
    {
        id = p.Id,
        name = Path.GetFileName(p.Seed.Path),
        path = Path.GetFileName(p.Seed.Path),
        path_with_namespace = p.Seed.Path,
        default_branch = p.Seed.DefaultBranch,
        http_url_to_repo = ProjectUrl(p) + ".git",
        web_url = ProjectUrl(p),
        archived = false,
    };

    private object IssueJson(Issue i) => new
    {
        id = i.Id,
        iid = i.Iid,
        project_id = i.ProjectId,
        title = i.Title,
        description = i.Description,
        state = i.State,
        labels = i.Labels,
        assignee = i.Assignees.FirstOrDefault()?.Json,
        assignees = i.Assignees.Select(u => u.Json),
        author = i.Author.Json,
        milestone = i.MilestoneId is { } mid ? MilestoneJson(ProjectOf(i.ProjectId.ToString()), ProjectOf(i.ProjectId.ToString()).Milestones.First(m => m.Id == mid)) : null,
        confidential = i.Confidential,
        created_at = i.CreatedAt,
        updated_at = i.UpdatedAt,
        web_url = $"{ProjectUrl(ProjectOf(i.ProjectId.ToString()))}/-/issues/{i.Iid}",
    };

    private static IEnumerable<Issue> FilterIssues(IEnumerable<Issue> issues, Args a) => issues
        .Where(i => a["state"] is not { } state || state == "all" || i.State == state)
        .Where(i => a["assignee_id"] is not { } assignee || i.Assignees.Any(u => u.Id.ToString() == assignee))
        .Where(i => SplitLabels(a["labels"]).All(label => i.Labels.Contains(label, StringComparer.OrdinalIgnoreCase)))
        .OrderByDescending(i => i.CreatedAt).ThenByDescending(i => i.Id);

    private static IEnumerable<MergeRequest> FilterMergeRequests(IEnumerable<MergeRequest> mergeRequests, Args a) => mergeRequests
        .Where(m => a["state"] is not { } state || state == "all" || m.State == state)
        .Where(m => a["assignee_id"] is not { } assignee || m.Assignees.Any(u => u.Id.ToString() == assignee))
        .Where(m => a["reviewer_id"] is not { } reviewer || m.Reviewers.Any(u => u.Id.ToString() == reviewer))
        .Where(m => a["source_branch"] is not { } source || m.SourceBranch == source)
        .Where(m => a["target_branch"] is not { } target || m.TargetBranch == target)
        .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id);

    private async Task<List<object>> MergeRequestsJsonAsync(IEnumerable<MergeRequest> mergeRequests, Args a)
    {
        var list = new List<object>();
        foreach (var mr in Page(mergeRequests, a))
        {
            list.Add(await MergeRequestJsonAsync(mr));
        }

        return list;
    }

    private async Task<object> MergeRequestJsonAsync(MergeRequest mr)
    {
        var p = ProjectOf(mr.ProjectId.ToString());
        string? head = mr.State == "merged" ? mr.MergedSha : await p.Repo.ResolveAsync(mr.SourceBranch);
        string? start = await p.Repo.ResolveAsync(mr.TargetBranch);
        string? mergeBase = head is null || start is null ? null : (await p.Repo.RunAsync("merge-base", start, head)).Output.Trim();
        // Only four statuses come out here: "not_open", "broken_status", "mergeable" and
        // "conflict". GitLab also answers with others, such as "checking", "draft_status",
        // "discussions_not_resolved" or "not_approved", when those checks apply.
        string status = mr.State != "opened" ? "not_open"
            : head is null ? "broken_status"
            : await p.Repo.CanMergeAsync(mr.SourceBranch, mr.TargetBranch) ? "mergeable" : "conflict";
        return new
        {
            id = mr.Id,
            iid = mr.Iid,
            project_id = mr.ProjectId,
            title = mr.Title,
            description = mr.Description,
            state = mr.State,
            source_branch = mr.SourceBranch,
            target_branch = mr.TargetBranch,
            labels = mr.Labels,
            author = mr.Author.Json,
            assignee = mr.Assignees.FirstOrDefault()?.Json,
            assignees = mr.Assignees.Select(u => u.Json),
            reviewers = mr.Reviewers.Select(u => u.Json),
            sha = head,
            merge_commit_sha = mr.MergeCommitSha,
            detailed_merge_status = status,
            has_conflicts = status == "conflict",
            diff_refs = head is null ? null : new { base_sha = mergeBase, head_sha = head, start_sha = start },
            force_remove_source_branch = mr.RemoveSourceBranch,
            created_at = mr.CreatedAt,
            updated_at = mr.UpdatedAt,
            web_url = $"{ProjectUrl(p)}/-/merge_requests/{mr.Iid}",
        };
    }

    private object TodoJson(Todo t) => new
    {
        id = t.Id,
        action_name = t.ActionName,
        target_type = "Issue",
        state = t.State,
        project = new { id = t.Issue.ProjectId },
        author = t.Author.Json,
        target = new { id = t.Issue.Id, iid = t.Issue.Iid, project_id = t.Issue.ProjectId, title = t.Issue.Title },
        body = t.Issue.Title,
    };

    private Issue CreateIssue(Project p, Args a, User user)
    {
        var issue = new Issue
        {
            Id = NextId(),
            Iid = p.NextIssueIid++,
            ProjectId = p.Id,
            Author = user,
            Title = a["title"] is { Length: > 0 } title ? title : throw new GitLabError(400, "title is missing"),
        };
        _issues.Add(issue);
        return EditIssue(issue, a, user);
    }

    private Issue EditIssue(Issue issue, Args a, User user)
    {
        issue.Title = a["title"] ?? issue.Title;
        if (a["description"] is { } description)
        {
            issue.Description = description;
            AddMentionTodos(issue, user, description);
        }

        issue.Confidential = a.Has("confidential") ? a.IsTrue("confidential") : issue.Confidential;
        issue.Labels = a.Has("labels") ? SplitLabels(a["labels"]) : issue.Labels;
        issue.Labels = issue.Labels.Concat(SplitLabels(a["add_labels"])).Except(SplitLabels(a["remove_labels"]), StringComparer.OrdinalIgnoreCase).Distinct().ToList();
        if ((a["assignee_ids"] ?? a["assignee_id"]) is { } assignees)
        {
            issue.Assignees = SplitLabels(assignees).Where(id => id != "0").Select(UserOf).ToList();
        }

        if (a["milestone_id"] is { } milestone)
        {
            // Like GitLab, a milestone id that is not one of the project's leaves the issue without one.
            issue.MilestoneId = long.TryParse(milestone, out long mid) && ProjectOf(issue.ProjectId.ToString()).Milestones.Any(m => m.Id == mid) ? mid : null;
        }

        issue.State = a["state_event"] switch
        {
            "close" => "closed",
            "reopen" => "opened",
            _ => issue.State,
        };
        issue.UpdatedAt = DateTimeOffset.UtcNow;
        return issue;
    }

    private Note AddIssueNote(Issue issue, Args a, User user, string? discussionId)
    {
        var note = AddNote(issue.Notes, a["body"] ?? throw new GitLabError(400, "body is missing"), user, discussionId, resolvable: false);
        issue.UpdatedAt = note.CreatedAt;
        AddMentionTodos(issue, user, note.Body);
        return note;
    }

    private Note AddNote(List<Note> notes, string body, User user, string? discussionId, bool resolvable)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new GitLabError(400, "body is empty");
        }

        var note = new Note { Id = NextId(), Body = body, Author = user, Resolvable = resolvable };
        note.DiscussionId = discussionId ?? note.DiscussionId;
        notes.Add(note);
        return note;
    }

    private static IEnumerable<object> Discussions(IEnumerable<Note> notes) => notes
        .GroupBy(n => n.DiscussionId)
        .Select(g => new { id = g.Key, individual_note = g.Count() == 1 && !g.First().Resolvable, notes = g.Select(n => n.Json).ToList() });

    private object LinkJson(IssueLink link, Issue from)
    {
        var other = link.Source == from ? link.Target : link.Source;
        string type = link.Source == from ? link.LinkType : link.LinkType switch
        {
            "blocks" => "is_blocked_by",
            "is_blocked_by" => "blocks",
            var same => same,
        };
        return new { id = other.Id, iid = other.Iid, project_id = other.ProjectId, title = other.Title, state = other.State, link_type = type, issue_link_id = link.Id };
    }

    private object MilestoneJson(Project p, Milestone m) => new
    {
        id = m.Id,
        iid = m.Iid,
        project_id = m.ProjectId,
        title = m.Title,
        description = m.Description,
        state = m.State,
        due_date = m.DueDate,
        start_date = m.StartDate,
        web_url = $"{ProjectUrl(p)}/-/milestones/{m.Iid}",
    };

    private static Milestone EditMilestone(Milestone m, Args a)
    {
        m.Title = a["title"] ?? m.Title;
        if (string.IsNullOrWhiteSpace(m.Title))
        {
            throw new GitLabError(400, "title is missing");
        }

        m.Description = a["description"] ?? m.Description;
        m.DueDate = a["due_date"] ?? m.DueDate;
        m.StartDate = a["start_date"] ?? m.StartDate;
        m.State = a["state_event"] switch
        {
            "close" => "closed",
            "activate" => "active",
            _ => m.State,
        };
        return m;
    }

    private async Task<MergeRequest> CreateMergeRequestAsync(Project p, Args a, User user)
    {
        string source = a["source_branch"] ?? throw new GitLabError(400, "source_branch is missing");
        string target = a["target_branch"] ?? p.Seed.DefaultBranch;
        if (await p.Repo.ResolveAsync("refs/heads/" + source) is null || await p.Repo.ResolveAsync("refs/heads/" + target) is null)
        {
            throw new GitLabError(400, "Branch does not exist");
        }

        if (_mergeRequests.Any(m => m.ProjectId == p.Id && m.State == "opened" && m.SourceBranch == source && m.TargetBranch == target))
        {
            throw new GitLabError(409, "Another open merge request already exists for this source branch");
        }

        var mr = new MergeRequest
        {
            Id = NextId(),
            Iid = p.NextMergeRequestIid++,
            ProjectId = p.Id,
            Author = user,
            SourceBranch = source,
            TargetBranch = target,
            Title = a["title"] is { Length: > 0 } title ? title : throw new GitLabError(400, "title is missing"),
        };
        _mergeRequests.Add(mr);
        EditMergeRequest(mr, a);
        return mr;
    }

    private void EditMergeRequest(MergeRequest mr, Args a)
    {
        mr.Title = a["title"] ?? mr.Title;
        mr.Description = a["description"] ?? mr.Description;
        mr.TargetBranch = a["target_branch"] ?? mr.TargetBranch;
        mr.Labels = a.Has("labels") ? SplitLabels(a["labels"]) : mr.Labels;
        mr.RemoveSourceBranch = a.Has("remove_source_branch") ? a.IsTrue("remove_source_branch") : mr.RemoveSourceBranch;
        if ((a["assignee_ids"] ?? a["assignee_id"]) is { } assignees)
        {
            mr.Assignees = SplitLabels(assignees).Where(id => id != "0").Select(UserOf).ToList();
        }

        if (a["reviewer_ids"] is { } reviewers)
        {
            mr.Reviewers = SplitLabels(reviewers).Where(id => id != "0").Select(UserOf).ToList();
        }

        mr.State = (a["state_event"], mr.State) switch
        {
            ("close", "opened") => "closed",
            ("reopen", "closed") => "opened",
            _ => mr.State,
        };
        mr.UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Turns the user's pending draft notes into resolvable discussions, all at once.</summary>
    private static void PublishDrafts(MergeRequest mr, User user)
    {
        foreach (var draft in mr.Drafts.Where(d => d.Author == user).ToList())
        {
            mr.Drafts.Remove(draft);
            mr.Notes.Add(new Note { Id = draft.Id, Body = draft.Note, Author = user, Resolvable = true, Position = draft.Position });
        }
    }

    private static Dictionary<string, object?>? Position(Args a)
    {
        if (!a.Has("position[position_type]"))
        {
            return null;
        }

        static object? Line(string? value) => int.TryParse(value, CultureInfo.InvariantCulture, out int line) ? line : null;
        return new()
        {
            ["position_type"] = a["position[position_type]"],
            ["base_sha"] = a["position[base_sha]"],
            ["head_sha"] = a["position[head_sha]"],
            ["start_sha"] = a["position[start_sha]"],
            ["new_path"] = a["position[new_path]"],
            ["old_path"] = a["position[old_path]"],
            ["new_line"] = Line(a["position[new_line]"]),
            ["old_line"] = Line(a["position[old_line]"]),
        };
    }

    private static object DraftJson(DraftNote d) => new { id = d.Id, note = d.Note, author_id = d.Author.Id, position = d.Position };

    private static DraftNote DraftOf(MergeRequest mr, string id) =>
        mr.Drafts.FirstOrDefault(d => d.Id.ToString() == id) ?? throw new GitLabError(404, "404 Draft Note Not Found");

    private static object DiffJson(FileDiff d) => new
    {
        old_path = d.OldPath,
        new_path = d.NewPath,
        new_file = d.NewFile,
        renamed_file = d.RenamedFile,
        deleted_file = d.DeletedFile,
        diff = d.Diff,
    };

    /// <summary>
    /// Here merged and protected are always false, even for the default branch; GitLab reports
    /// whether the branch is merged and whether it is protected, and it usually protects the
    /// default branch.
    /// </summary>
    private static object BranchJson(Project p, string name, string sha) => new
    {
        name,
        @default = name == p.Seed.DefaultBranch,
        merged = false,
        @protected = false,
        commit = new { id = sha, short_id = sha[..8] },
    };

    private static object WikiJson(WikiPage page, bool withContent) => withContent
        ? new { slug = page.Slug, title = page.Title, format = page.Format, content = page.Content }
        : new { slug = page.Slug, title = page.Title, format = page.Format, content = (string?)null };

    private static WikiPage WikiOf(Project p, string slug) =>
        p.Wiki.FirstOrDefault(page => page.Slug == slug) ?? throw new GitLabError(404, "404 Wiki Page Not Found");
}
