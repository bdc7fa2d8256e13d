// Stand-in for a GitLab server: the state it keeps in memory (users and projects come from the
// seed file) and the JSON shapes of GitLab's REST v4 answers for them.
namespace GitLabStandIn;

public sealed class User
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string Token { get; set; } = "";

    /// <summary>
    /// The state is always "active" in this stub, while GitLab reports each user's real state, such
    /// as "blocked" or "deactivated".
    /// </summary>
    public object Json => new { id = Id, username = Username, name = Name, state = "active" };
}

public sealed class SeedProject
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string DefaultBranch { get; set; } = "main";
    public Dictionary<string, string> Files { get; set; } = [];
}

public sealed class Seed
{
    public List<User> Users { get; set; } = [];
    public List<SeedProject> Projects { get; set; } = [];
}

public sealed class Project
{
    public required SeedProject Seed { get; init; }
    public required GitRepo Repo { get; init; }
    public long Id => Seed.Id;
    public List<string> Labels { get; } = [];
    public List<Milestone> Milestones { get; } = [];
    public List<WikiPage> Wiki { get; } = [];
    public long NextIssueIid { get; set; } = 1;
    public long NextMergeRequestIid { get; set; } = 1;
}

public sealed class Note
{
    public long Id { get; set; }
    public string Body { get; set; } = "";
    public bool System { get; set; }
    public required User Author { get; init; }
    public string DiscussionId { get; set; } = Guid.NewGuid().ToString("N");
    public bool Resolvable { get; set; }
    public bool Resolved { get; set; }
    public Dictionary<string, object?>? Position { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<string> Awards { get; } = [];

    /// <summary>
    /// Here updated_at always equals created_at, because notes keep no edit time; GitLab moves
    /// updated_at forward when a note is edited.
    /// </summary>
    public object Json => new
    {
        id = Id,
        body = Body,
        system = System,
        author = Author.Json,
        created_at = CreatedAt,
        updated_at = CreatedAt,
        resolvable = Resolvable,
        resolved = Resolved,
        position = Position,
    };
}

public sealed class Issue
{
    public long Id { get; set; }
    public long Iid { get; set; }
    public long ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string State { get; set; } = "opened";
    public List<string> Labels { get; set; } = [];
    public List<User> Assignees { get; set; } = [];
    public long? MilestoneId { get; set; }
    public bool Confidential { get; set; }
    public required User Author { get; init; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Note> Notes { get; } = [];
    public List<string> Awards { get; } = [];
}

public sealed class IssueLink
{
    public long Id { get; set; }
    public required Issue Source { get; init; }
    public required Issue Target { get; init; }
    public string LinkType { get; set; } = "relates_to";
}

public sealed class MergeRequest
{
    public long Id { get; set; }
    public long Iid { get; set; }
    public long ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string SourceBranch { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    public string State { get; set; } = "opened";
    public List<string> Labels { get; set; } = [];
    public required User Author { get; init; }
    public List<User> Assignees { get; set; } = [];
    public List<User> Reviewers { get; set; } = [];
    public List<User> ApprovedBy { get; } = [];
    public bool RemoveSourceBranch { get; set; }
    public string? MergeCommitSha { get; set; }
    public string? MergedSha { get; set; }
    public List<Note> Notes { get; } = [];
    public List<DraftNote> Drafts { get; } = [];
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class DraftNote
{
    public long Id { get; set; }
    public string Note { get; set; } = "";
    public required User Author { get; init; }
    public Dictionary<string, object?>? Position { get; set; }
}

public sealed class Todo
{
    public long Id { get; set; }
    public required User User { get; init; }
    public required User Author { get; init; }
    public required Issue Issue { get; init; }
    public string ActionName { get; set; } = "mentioned";
    public string State { get; set; } = "pending";
}

public sealed class Milestone
{
    public long Id { get; set; }
    public long Iid { get; set; }
    public long ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string State { get; set; } = "active";
    public string? DueDate { get; set; }
    public string? StartDate { get; set; }
}

public sealed class WikiPage
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string Format { get; set; } = "markdown";
}
