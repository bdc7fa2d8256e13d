// Stand-in for the NGitLab client library, which no package registry here serves. It holds only
// the models, queries and commands that Helix uses, mapped onto the GitLab REST v4 JSON fields.
using System.Text.Json.Serialization;

namespace NGitLab.Models;

/// <summary>A project addressed by numeric id or by its namespaced path.</summary>
public readonly record struct ProjectId(string ValueAsUriParameter)
{
    public static implicit operator ProjectId(long id) => new(id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static implicit operator ProjectId(string idOrPath) => new(Uri.EscapeDataString(idOrPath));

    public override string ToString() => ValueAsUriParameter;
}

public enum AccessLevel { Guest = 10, Reporter = 20, Developer = 30, Maintainer = 40, Owner = 50 }

public enum IssueState { Opened, Closed }

#pragma warning disable IDE1006 // GitLab spells the states in lower case.
public enum MergeRequestState { opened, closed, merged }
#pragma warning restore IDE1006

/// <summary>
/// NGitLab's User has many more fields than the three this stub maps, such as Email and State, so
/// only these come back from JSON here.
/// </summary>
public class User
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
}

public class Session : User
{
}

/// <summary>
/// NGitLab's Project has many more fields than the five kept here, such as Name and Description.
/// </summary>
public class Project
{
    public long Id { get; set; }
    public string? DefaultBranch { get; set; }
    [JsonPropertyName("http_url_to_repo")]
    public string? HttpUrl { get; set; }
    public string? PathWithNamespace { get; set; }
    public string? WebUrl { get; set; }
}

public class Issue
{
    public long Id { get; set; }
    [JsonPropertyName("iid")]
    public long IssueId { get; set; }
    public long ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string[] Labels { get; set; } = [];
    public string? State { get; set; }
    public User? Assignee { get; set; }
    public User[]? Assignees { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? WebUrl { get; set; }
}

public class ProjectIssueNote
{
    [JsonPropertyName("id")]
    public long NoteId { get; set; }
    public string Body { get; set; } = "";
    public bool System { get; set; }
    public User? Author { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class MergeRequest
{
    public long Id { get; set; }
    public long Iid { get; set; }
    public long ProjectId { get; set; }
    public string? SourceBranch { get; set; }
    public string? TargetBranch { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Sha { get; set; }
    public string? WebUrl { get; set; }
    public string? State { get; set; }
    public string[]? Labels { get; set; }
    public User? Author { get; set; }
    public User? Assignee { get; set; }
    public User[]? Assignees { get; set; }
    public User[]? Reviewers { get; set; }
}

public class Milestone
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string State { get; set; } = "";
}

public class Branch
{
    public string Name { get; set; } = "";
}

public class Label
{
    public string Name { get; set; } = "";
}

public class ResourceStateEvent
{
    public long Id { get; set; }
    public string? State { get; set; }
}

public class ResourceLabelEvent
{
    public long Id { get; set; }
    public string? Action { get; set; }
}

public class ProjectQuery
{
    public bool? Archived { get; set; }
    public bool Ascending { get; set; }
    public AccessLevel? MinAccessLevel { get; set; }
}

public class SingleProjectQuery
{
}

public class IssueQuery
{
    public string? Scope { get; set; }
    public IssueState? State { get; set; }
    public long? AssigneeId { get; set; }
}

public class MergeRequestQuery
{
    public string? Scope { get; set; }
    public MergeRequestState? State { get; set; }
    public int? AssigneeId { get; set; }
    public string? SourceBranch { get; set; }
    public string? TargetBranch { get; set; }
}

public class BranchCreate
{
    [JsonPropertyName("branch")]
    public string Name { get; set; } = "";
    public string Ref { get; set; } = "";
}

public class MergeRequestCreate
{
    public string SourceBranch { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public int? AssigneeId { get; set; }
    public bool RemoveSourceBranch { get; set; }
}

public class MergeRequestUpdate
{
    public int? AssigneeId { get; set; }
    [JsonPropertyName("state_event")]
    public string? NewState { get; set; }
    public string? Labels { get; set; }
    public long[]? ReviewerIds { get; set; }
}

public class MergeRequestMerge
{
    public bool? ShouldRemoveSourceBranch { get; set; }
}

public class ProjectIssueNoteCreate
{
    [JsonIgnore]
    public long IssueId { get; set; }
    public string Body { get; set; } = "";
}

public class IssueEdit
{
    [JsonIgnore]
    public long ProjectId { get; set; }
    [JsonIgnore]
    public long IssueId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Labels { get; set; }
}

public class IssueCreate
{
    [JsonIgnore]
    public long ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Labels { get; set; }
    public bool Confidential { get; set; }
}

public class ProjectLabelCreate
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
}
