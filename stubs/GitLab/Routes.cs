// Stand-in for a GitLab server: the REST v4 routes, each doing what GitLab does with the state.
using System.Globalization;

namespace GitLabStandIn;

public sealed partial class GitLabServer
{
    private async Task<object?> RouteAsync(string method, string[] s, Args a, User user)
    {
        switch (method, s)
        {
            case ("GET", ["user"]):
                return user.Json;
            case ("GET", ["projects"]):
                return Page(_projects, a).Select(ProjectJson).ToList();
            case ("GET", ["projects", var id]):
                return ProjectJson(ProjectOf(id));
            case ("GET", ["issues"]):
                return Page(FilterIssues(_issues, a), a).Select(IssueJson).ToList();
            case ("GET", ["merge_requests"]):
                return await MergeRequestsJsonAsync(FilterMergeRequests(_mergeRequests, a), a);
            case ("GET", ["todos"]):
                return _todos.Where(t => t.User == user && (a["state"] ?? "pending") == t.State).Select(TodoJson).ToList();
            case ("POST", ["todos", var id, "mark_as_done"]):
                var todo = _todos.FirstOrDefault(t => t.Id.ToString() == id && t.User == user) ?? throw new GitLabError(404, "404 Todo Not Found");
                todo.State = "done";
                return TodoJson(todo);
            case (_, ["projects", var id, .. var rest]):
                return await ProjectRouteAsync(method, ProjectOf(id), rest, a, user);
            default:
                throw new GitLabError(404, "404 Not Found");
        }
    }

    private async Task<object?> ProjectRouteAsync(string method, Project p, string[] s, Args a, User user)
    {
        switch (method, s)
        {
            case ("GET", ["issues"]):
                return Page(FilterIssues(_issues.Where(i => i.ProjectId == p.Id), a), a).Select(IssueJson).ToList();
            case ("POST", ["issues"]):
                return IssueJson(CreateIssue(p, a, user));
            case (_, ["issues", var iid, .. var rest]):
                return await IssueRouteAsync(method, p, IssueOf(p, iid), rest, a, user);
            case ("GET", ["labels"]):
                // Each label is listed with the fixed color #6699cc and with an id that is its
                // position in the project's list. GitLab keeps the color given at creation and
                // gives labels their own ids.
                return p.Labels.Select((name, index) => new { id = index + 1, name, color = "#6699cc" }).ToList();
            case ("POST", ["labels"]):
                string label = a["name"] ?? throw new GitLabError(400, "name is missing");
                if (p.Labels.Contains(label, StringComparer.OrdinalIgnoreCase))
                {
                    throw new GitLabError(409, "Label already exists");
                }

                p.Labels.Add(label);
                // The color argument only shapes this answer and is never stored, so a later GET
                // shows the fixed color. GitLab keeps the color.
                return new { id = p.Labels.Count, name = label, color = a["color"] ?? "#6699cc" };
            case ("GET", ["milestones"]):
                return p.Milestones.Select(m => MilestoneJson(p, m)).ToList();
            case ("POST", ["milestones"]):
                var milestone = new Milestone { Id = NextId(), Iid = p.Milestones.Count + 1, ProjectId = p.Id };
                p.Milestones.Add(milestone);
                return MilestoneJson(p, EditMilestone(milestone, a));
            case ("PUT", ["milestones", var mid]):
                return MilestoneJson(p, EditMilestone(p.Milestones.FirstOrDefault(m => m.Id.ToString() == mid) ?? throw new GitLabError(404, "404 Milestone Not Found"), a));
            case ("GET", ["merge_requests"]):
                return await MergeRequestsJsonAsync(FilterMergeRequests(_mergeRequests.Where(m => m.ProjectId == p.Id), a), a);
            case ("POST", ["merge_requests"]):
                return await MergeRequestJsonAsync(await CreateMergeRequestAsync(p, a, user));
            case (_, ["merge_requests", var iid, .. var rest]):
                return await MergeRequestRouteAsync(method, p, MergeRequestOf(p, iid), rest, a, user);
            case (_, ["repository", .. var rest]):
                return await RepositoryRouteAsync(method, p, rest, a);
            case ("GET", ["search"]) when a["scope"] == "wiki_blobs":
                string wikiQuery = a["search"] ?? "";
                return p.Wiki.SelectMany(page => page.Content.Split('\n').Select((line, index) => (page, line, index)))
                    .Where(hit => hit.line.Contains(wikiQuery, StringComparison.OrdinalIgnoreCase))
                    .Select(hit => new { path = hit.page.Slug + ".md", filename = hit.page.Slug + ".md", startline = hit.index + 1, data = hit.line })
                    .ToList();
            case ("GET", ["search"]) when a["scope"] == "blobs":
                string reference = a["ref"] ?? p.Seed.DefaultBranch;
                var grep = await p.Repo.RunAsync("grep", "-n", "-I", "-i", "-F", "-e", a["search"] ?? "", reference);
                return grep.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line[(reference.Length + 1)..].Split(':', 3))
                    .Select(parts => new { basename = Path.GetFileNameWithoutExtension(parts[0]), path = parts[0], filename = parts[0], startline = int.Parse(parts[1], CultureInfo.InvariantCulture), data = parts[2], @ref = reference, project_id = p.Id })
                    .ToList();
            case ("GET", ["wikis"]):
                return p.Wiki.Select(page => WikiJson(page, a["with_content"] is "1" or "true")).ToList();
            case ("GET", ["wikis", var slug]):
                return WikiJson(WikiOf(p, slug), true);
            case ("POST", ["wikis"]):
                string title = a["title"] ?? throw new GitLabError(400, "title is missing");
                string newSlug = title.Trim().Replace(' ', '-');
                if (p.Wiki.Any(page => page.Slug == newSlug))
                {
                    throw new GitLabError(400, "Duplicate page: A page with that title already exists");
                }

                var created = new WikiPage { Slug = newSlug, Title = title, Content = a["content"] ?? "", Format = a["format"] ?? "markdown" };
                p.Wiki.Add(created);
                return WikiJson(created, true);
            case ("PUT", ["wikis", var slug]):
                var page = WikiOf(p, slug);
                page.Title = a["title"] ?? page.Title;
                page.Content = a["content"] ?? page.Content;
                page.Format = a["format"] ?? page.Format;
                return WikiJson(page, true);
            case ("DELETE", ["wikis", var slug]):
                p.Wiki.Remove(WikiOf(p, slug));
                return null;
            default:
                throw new GitLabError(404, "404 Not Found");
        }
    }

    private Task<object?> IssueRouteAsync(string method, Project p, Issue issue, string[] s, Args a, User user)
    {
        object? result;
        switch (method, s)
        {
            case ("GET", []):
                result = IssueJson(issue);
                break;
            case ("PUT", []):
                result = IssueJson(EditIssue(issue, a, user));
                break;
            case ("GET", ["notes"]):
                var notes = a["sort"] == "desc" ? issue.Notes.AsEnumerable().Reverse() : issue.Notes;
                result = Page(notes, a).Select(n => n.Json).ToList();
                break;
            case ("POST", ["notes"]):
                result = AddIssueNote(issue, a, user, null).Json;
                break;
            case ("GET", ["discussions"]):
                result = Page(Discussions(issue.Notes), a).ToList();
                break;
            case ("POST", ["discussions", var did, "notes"]):
                if (issue.Notes.All(n => n.DiscussionId != did))
                {
                    throw new GitLabError(404, "404 Discussion Not Found");
                }

                result = AddIssueNote(issue, a, user, did).Json;
                break;
            case ("POST", ["award_emoji"]):
                // The same user can award the same emoji again here, while GitLab refuses a
                // duplicate award. The returned id is not kept anywhere.
                issue.Awards.Add(a["name"] ?? throw new GitLabError(400, "name is missing"));
                result = new { id = NextId(), name = a["name"], user = user.Json };
                break;
            case ("POST", ["notes", var nid, "award_emoji"]):
                var note = issue.Notes.FirstOrDefault(n => n.Id.ToString() == nid) ?? throw new GitLabError(404, "404 Note Not Found");
                note.Awards.Add(a["name"] ?? throw new GitLabError(400, "name is missing"));
                result = new { id = NextId(), name = a["name"], user = user.Json };
                break;
            case ("GET", ["links"]):
                result = _links.Where(l => l.Source == issue || l.Target == issue)
                    .Select(l => LinkJson(l, issue))
                    .ToList();
                break;
            case ("POST", ["links"]):
                var target = IssueOf(ProjectOf(a["target_project_id"] ?? ""), a["target_issue_iid"] ?? "");
                // A second link between the same two issues is added again here, where GitLab
                // rejects it.
                var link = new IssueLink { Id = NextId(), Source = issue, Target = target, LinkType = a["link_type"] ?? "relates_to" };
                _links.Add(link);
                result = new { source_issue = IssueJson(issue), target_issue = IssueJson(target), link_type = link.LinkType };
                break;
            default:
                throw new GitLabError(404, "404 Not Found");
        }

        return Task.FromResult(result);
    }

    private async Task<object?> MergeRequestRouteAsync(string method, Project p, MergeRequest mr, string[] s, Args a, User user)
    {
        switch (method, s)
        {
            case ("GET", []):
                return await MergeRequestJsonAsync(mr);
            case ("PUT", []):
                EditMergeRequest(mr, a);
                return await MergeRequestJsonAsync(mr);
            case ("PUT", ["merge"]):
                if (mr.State != "opened")
                {
                    throw new GitLabError(405, "405 Method Not Allowed");
                }

                string? sourceSha = await p.Repo.ResolveAsync(mr.SourceBranch);
                // The merge commit message is always built here. A merge_commit_message or squash
                // argument from the caller is ignored, unlike GitLab, which honors them.
                string? merged = sourceSha is null ? null : await p.Repo.MergeAsync(mr.SourceBranch, mr.TargetBranch, $"Merge branch '{mr.SourceBranch}' into '{mr.TargetBranch}'\n\n{mr.Title}\n\nSee merge request !{mr.Iid}");
                if (merged is null)
                {
                    throw new GitLabError(406, "Branch cannot be merged");
                }

                mr.State = "merged";
                mr.MergeCommitSha = merged;
                mr.MergedSha = sourceSha;
                if (a.IsTrue("should_remove_source_branch") || mr.RemoveSourceBranch)
                {
                    await p.Repo.DeleteBranchAsync(mr.SourceBranch);
                }

                // Closing references close matching issues of this same project whatever the
                // target branch is. GitLab closes them only when the merge lands on the default
                // branch, and it also follows references to other projects.
                foreach (var closed in ClosingReference().Matches(mr.Description).Select(m => _issues.FirstOrDefault(i => i.ProjectId == p.Id && i.Iid.ToString() == m.Groups[1].Value)).OfType<Issue>())
                {
                    closed.State = "closed";
                }

                return await MergeRequestJsonAsync(mr);
            case ("POST", ["approve"]):
                if (!mr.ApprovedBy.Contains(user))
                {
                    mr.ApprovedBy.Add(user);
                }

                return new { id = mr.Id, iid = mr.Iid, approved = true, approved_by = mr.ApprovedBy.Select(u => new { user = u.Json }) };
            case ("POST", ["notes"]):
                string body = a["body"] ?? throw new GitLabError(400, "body is missing");
                if (body.StartsWith("/submit_review", StringComparison.Ordinal))
                {
                    // The quick action publishes the author's pending review; "approve" also approves.
                    PublishDrafts(mr, user);
                    if (body.Contains("approve", StringComparison.Ordinal) && !mr.ApprovedBy.Contains(user))
                    {
                        mr.ApprovedBy.Add(user);
                    }

                    return new { id = NextId(), body, author = user.Json };
                }

                return AddNote(mr.Notes, body, user, null, resolvable: false).Json;
            case ("GET", ["notes"]):
                return Page(mr.Notes, a).Select(n => n.Json).ToList();
            case ("GET", ["discussions"]):
                return Page(Discussions(mr.Notes), a).ToList();
            case ("POST", ["discussions"]):
                var started = AddNote(mr.Notes, a["body"] ?? throw new GitLabError(400, "body is missing"), user, null, resolvable: true);
                return Discussions(mr.Notes.Where(n => n.DiscussionId == started.DiscussionId)).First();
            case ("POST", ["discussions", var did, "notes"]):
                if (mr.Notes.All(n => n.DiscussionId != did))
                {
                    throw new GitLabError(404, "404 Discussion Not Found");
                }

                return AddNote(mr.Notes, a["body"] ?? throw new GitLabError(400, "body is missing"), user, did, resolvable: true).Json;
            case ("PUT", ["discussions", var did]):
                var thread = mr.Notes.Where(n => n.DiscussionId == did).ToList();
                if (thread.Count == 0)
                {
                    throw new GitLabError(404, "404 Discussion Not Found");
                }

                thread.Where(n => n.Resolvable).ToList().ForEach(n => n.Resolved = a.IsTrue("resolved"));
                return Discussions(thread).First();
            case ("GET", ["diffs"]):
                var (from, to) = mr.State == "merged" ? (mr.MergeCommitSha + "^1", mr.MergeCommitSha + "^2") : (mr.TargetBranch, mr.SourceBranch);
                return Page(await p.Repo.DiffAsync(from + "..." + to), a).Select(DiffJson).ToList();
            case ("GET", ["draft_notes"]):
                return mr.Drafts.Select(DraftJson).ToList();
            case ("POST", ["draft_notes"]):
                var draft = new DraftNote { Id = NextId(), Author = user, Note = a["note"] ?? throw new GitLabError(400, "note is missing"), Position = Position(a) };
                mr.Drafts.Add(draft);
                return DraftJson(draft);
            case ("PUT", ["draft_notes", var id]):
                var edited = DraftOf(mr, id);
                edited.Note = a["note"] ?? edited.Note;
                return DraftJson(edited);
            case ("DELETE", ["draft_notes", var id]):
                mr.Drafts.Remove(DraftOf(mr, id));
                return null;
            case ("POST", ["draft_notes", "bulk_publish"]):
                PublishDrafts(mr, user);
                return null;
            default:
                throw new GitLabError(404, "404 Not Found");
        }
    }

    private async Task<object?> RepositoryRouteAsync(string method, Project p, string[] s, Args a)
    {
        var repo = p.Repo;
        string reference = a["ref"] ?? a["ref_name"] ?? p.Seed.DefaultBranch;
        switch (method, s)
        {
            case ("GET", ["branches"]):
                return (await repo.BranchesAsync())
                    .Where(b => a["search"] is not { } search || b.Name.Contains(search, StringComparison.Ordinal))
                    .Select(b => BranchJson(p, b.Name, b.Sha))
                    .ToList();
            case ("POST", ["branches"]):
                string name = a["branch"] ?? throw new GitLabError(400, "branch is missing");
                if (await repo.ResolveAsync("refs/heads/" + name) is not null)
                {
                    throw new GitLabError(400, "Branch already exists");
                }

                string sha = await repo.ResolveAsync(a["ref"] ?? "") ?? throw new GitLabError(400, "Invalid reference name: " + a["ref"]);
                await repo.SetBranchAsync(name, sha);
                return BranchJson(p, name, sha);
            case ("GET", ["tree"]):
                string folder = (a["path"] ?? "").Trim('/');
                var treeArgs = new List<string> { "ls-tree" };
                if (a.IsTrue("recursive"))
                {
                    treeArgs.AddRange(["-r", "-t"]);
                }

                treeArgs.Add(folder.Length == 0 ? reference : reference + ":" + folder);
                return Page((await repo.OutputAsync([.. treeArgs])).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split('\t', 2))
                    .Select(parts => (Meta: parts[0].Split(' '), Path: folder.Length == 0 ? parts[1] : folder + "/" + parts[1]))
                    .Select(entry => new { id = entry.Meta[2], name = Path.GetFileName(entry.Path), type = entry.Meta[1], path = entry.Path, mode = entry.Meta[0] }), a)
                    .ToList();
            case ("GET", ["files", var file]):
                var blob = await repo.RunAsync("show", reference + ":" + file);
                if (blob.ExitCode != 0)
                {
                    throw new GitLabError(404, "404 File Not Found");
                }

                // The blob is read as text and re-encoded as UTF-8, so bytes that are not valid
                // UTF-8 come back changed and size can differ from the stored file. GitLab returns
                // the exact bytes.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(blob.Output);
                return new
                {
                    file_name = Path.GetFileName(file),
                    file_path = file,
                    size = bytes.Length,
                    encoding = "base64",
                    content = Convert.ToBase64String(bytes),
                    @ref = reference,
                    last_commit_id = await repo.ResolveAsync(reference),
                };
            case ("GET", ["files", var file, "blame"]):
                // Without a range, both ends default to 1, so only the first line is blamed.
                // GitLab blames the whole file when range is left out.
                return await repo.BlameAsync(reference, file, int.Parse(a["range[start]"] ?? "1", CultureInfo.InvariantCulture), int.Parse(a["range[end]"] ?? "1", CultureInfo.InvariantCulture));
            case ("GET", ["commits"]):
                int perPage = int.TryParse(a["per_page"], out int size) ? size : 20;
                int page = int.TryParse(a["page"], out int number) ? number : 1;
                return await repo.LogAsync(reference, a["path"], (page - 1) * perPage, perPage);
            case ("GET", ["commits", var commit]):
                return await repo.CommitAsync(commit);
            case ("GET", ["commits", var commit, "diff"]):
                return Page(GitRepo.ParsePatch(await repo.OutputAsync("diff-tree", "-p", "--root", "-M", "--no-commit-id", "--no-color", commit)), a).Select(DiffJson).ToList();
            case ("GET", ["compare"]):
                string fromRef = a["from"] ?? throw new GitLabError(400, "from is missing");
                string toRef = a["to"] ?? throw new GitLabError(400, "to is missing");
                return new
                {
                    commit = (await repo.LogAsync(toRef, null, 0, 1)).FirstOrDefault(),
                    commits = await repo.LogAsync(fromRef + ".." + toRef, null, 0, 1000),
                    diffs = (await repo.DiffAsync(fromRef + "..." + toRef)).Select(DiffJson).ToList(),
                    compare_same_ref = fromRef == toRef,
                };
            default:
                throw new GitLabError(404, "404 Not Found");
        }
    }
}
