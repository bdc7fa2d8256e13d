namespace Helix.Core.Types;

/// <summary>Describes the kind of orchestrator work tracked by a work-item row.</summary>
public enum WorkItemKind
{
    /// <summary>Represents issue-driven implementation work.</summary>
    Issue,

    /// <summary>Represents non-committing chat work.</summary>
    Chat,

    /// <summary>Represents code-review work for an existing merge request.</summary>
    Review,
}
