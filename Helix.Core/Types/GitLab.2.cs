namespace Helix.Core.Types;

/// <summary>
/// Record equality compares Comments by reference, so two results holding equal entries in
/// different list instances are not equal.
/// </summary>
public sealed record GitLabReadIssueCommentsResult
{
    public System.Collections.Generic.IReadOnlyList<GitLabIssueCommentEntry> Comments { get => field; init => field = value; }

    public GitLabReadIssueCommentsResult(System.Collections.Generic.IReadOnlyList<GitLabIssueCommentEntry> Comments)
    {
        this.Comments = Comments;
    }

    public void Deconstruct(out System.Collections.Generic.IReadOnlyList<GitLabIssueCommentEntry> Comments)
    {
        Comments = this.Comments;
    }
}

public sealed record GitLabAddIssueReactionRequest
{
    public long ProjectId { get => field; init => field = value; }

    public long IssueIid { get => field; init => field = value; }

    public string Reaction { get => field; init => field = value; }

    /// <summary>
    /// ProjectId and IssueIid are both long, so swapping them at a call site still compiles; the
    /// order here must match Deconstruct below.
    /// </summary>
    public GitLabAddIssueReactionRequest(long ProjectId, long IssueIid, string Reaction)
    {
        this.ProjectId = ProjectId;
        this.IssueIid = IssueIid;
        this.Reaction = Reaction;
    }

    public void Deconstruct(out long ProjectId, out long IssueIid, out string Reaction)
    {
        ProjectId = this.ProjectId;
        IssueIid = this.IssueIid;
        Reaction = this.Reaction;
    }
}

public sealed record GitLabAddIssueCommentReactionRequest
{
    public long ProjectId { get => field; init => field = value; }

    public long IssueIid { get => field; init => field = value; }

    public long NoteId { get => field; init => field = value; }

    public string Reaction { get => field; init => field = value; }

    /// <summary>
    /// The first three parameters are all long; reordering them compiles silently and breaks
    /// positional callers and deconstruction.
    /// </summary>
    public GitLabAddIssueCommentReactionRequest(long ProjectId, long IssueIid, long NoteId, string Reaction)
    {
        this.ProjectId = ProjectId;
        this.IssueIid = IssueIid;
        this.NoteId = NoteId;
        this.Reaction = Reaction;
    }

    /// <summary>
    /// The out order mirrors the constructor, so `var (p, i, n, r) = request` keeps working only
    /// while both stay in step.
    /// </summary>
    public void Deconstruct(out long ProjectId, out long IssueIid, out long NoteId, out string Reaction)
    {
        ProjectId = this.ProjectId;
        IssueIid = this.IssueIid;
        NoteId = this.NoteId;
        Reaction = this.Reaction;
    }
}

public sealed record GitLabAddIssueLabelRequest
{
    public long ProjectId { get => field; init => field = value; }

    public long IssueIid { get => field; init => field = value; }

    public string Label { get => field; init => field = value; }

    /// <summary>
    /// Optional and null when the caller passes none, because the constructor gives it a default.
    /// </summary>
    public string? Color { get => field; init => field = value; }

    public GitLabAddIssueLabelRequest(long ProjectId, long IssueIid, string Label, string? Color = null)
    {
        this.ProjectId = ProjectId;
        this.IssueIid = IssueIid;
        this.Label = Label;
        this.Color = Color;
    }

    /// <summary>
    /// Color is always deconstructed even when the constructor defaulted it, so callers get four
    /// values.
    /// </summary>
    public void Deconstruct(out long ProjectId, out long IssueIid, out string Label, out string? Color)
    {
        ProjectId = this.ProjectId;
        IssueIid = this.IssueIid;
        Label = this.Label;
        Color = this.Color;
    }
}

public sealed record GitLabRemoveIssueLabelRequest
{
    public long ProjectId { get => field; init => field = value; }

    public long IssueIid { get => field; init => field = value; }

    public string Label { get => field; init => field = value; }

    public GitLabRemoveIssueLabelRequest(long ProjectId, long IssueIid, string Label)
    {
        this.ProjectId = ProjectId;
        this.IssueIid = IssueIid;
        this.Label = Label;
    }

    public void Deconstruct(out long ProjectId, out long IssueIid, out string Label)
    {
        ProjectId = this.ProjectId;
        IssueIid = this.IssueIid;
        Label = this.Label;
    }
}

public sealed record GitLabCreateDraftIssueRequest
{
    public long ProjectId { get => field; init => field = value; }

    public string Title { get => field; init => field = value; }

    public string? Description { get => field; init => field = value; }

    /// <summary>
    /// Null and an empty list are distinct values here, and record equality compares this list by
    /// reference, not by contents.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string>? Labels { get => field; init => field = value; }

    /// <summary>
    /// Unlike Color above, Description and Labels have no defaults, so callers must pass null
    /// explicitly.
    /// </summary>
    public GitLabCreateDraftIssueRequest(long ProjectId, string Title, string? Description, System.Collections.Generic.IReadOnlyList<string>? Labels)
    {
        this.ProjectId = ProjectId;
        this.Title = Title;
        this.Description = Description;
        this.Labels = Labels;
    }

    public void Deconstruct(out long ProjectId, out string Title, out string? Description, out System.Collections.Generic.IReadOnlyList<string>? Labels)
    {
        ProjectId = this.ProjectId;
        Title = this.Title;
        Description = this.Description;
        Labels = this.Labels;
    }
}

public sealed record GitLabCreateDraftIssueResult
{
    public long IssueIid { get => field; init => field = value; }

    public string Title { get => field; init => field = value; }

    public string WebUrl { get => field; init => field = value; }

    public GitLabCreateDraftIssueResult(long IssueIid, string Title, string WebUrl)
    {
        this.IssueIid = IssueIid;
        this.Title = Title;
        this.WebUrl = WebUrl;
    }

    public void Deconstruct(out long IssueIid, out string Title, out string WebUrl)
    {
        IssueIid = this.IssueIid;
        Title = this.Title;
        WebUrl = this.WebUrl;
    }
}

public sealed record GitLabListMergeRequestReviewThreadsRequest
{
    public long ProjectId { get => field; init => field = value; }

    public long MergeRequestIid { get => field; init => field = value; }

    /// <summary>
    /// Both ids are long; keep this order in step with Deconstruct so positional use stays correct.
    /// </summary>
    public GitLabListMergeRequestReviewThreadsRequest(long ProjectId, long MergeRequestIid)
    {
        this.ProjectId = ProjectId;
        this.MergeRequestIid = MergeRequestIid;
    }

    public void Deconstruct(out long ProjectId, out long MergeRequestIid)
    {
        ProjectId = this.ProjectId;
        MergeRequestIid = this.MergeRequestIid;
    }
}
