namespace Helix.Core.Types;

public sealed record WorkItem
{
    public WorkItem(long projectId, long issueId, long issueIid, string title, int priorityScore)
    {
        ProjectId = projectId;
        IssueId = issueId;
        IssueIid = issueIid;
        Title = title;
        PriorityScore = priorityScore;
    }

    public long ProjectId { get; }
    public long IssueId { get; }
    public long IssueIid { get; }
    public string Title { get; }
    public string Description { get; init; } = string.Empty;
    public int PriorityScore { get; }
    public DateTimeOffset EnqueuedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>What the worker thread does when this item dispatches.</summary>
    public WorkItemKind Kind { get; init; }

    /// <summary>Set when Kind == Review; ignored otherwise.</summary>
    public long MergeRequestIid { get; init; }

    /// <summary>Source branch of the item under review. Empty for Work.</summary>
    public string SourceBranch { get; init; } = string.Empty;

    public bool IsChangeRequest { get; init; }

    /// <summary>
    /// Only Chat and Review keys carry a prefix. For project 7, issue 12, a work item keys as
    /// "7:12" and a chat as "chat:7:12", so both can be queued together. Review keys use
    /// MergeRequestIid and ignore IssueIid.
    /// </summary>
    public string Key => Kind switch
    {
        WorkItemKind.Chat => $"chat:{ProjectId}:{IssueIid}",
        WorkItemKind.Review => $"review:{ProjectId}:{MergeRequestIid}",
        _ => $"{ProjectId}:{IssueIid}",
    };
}
