using Microsoft.Extensions.Hosting;


namespace Helix.Core.Types;

/// <summary>
/// Merge outcome (Clean, ConflictedFiles) and Pushed are separate fields, so a merge can be
/// reported even when it was not pushed.
/// </summary>
public sealed record GitRemoteUpdateResult(
    string TargetBranch,
    bool Clean,
    IReadOnlyList<string> ConflictedFiles,
    string MergeCommitSha,
    bool Pushed,
    string Output);

public sealed record GitRemoteCompleteMergeResult(
    string MergeCommitSha,
    bool Pushed,
    string Output);

public sealed record GitRemoteAbortMergeResult(
    string Output);

public sealed record GitRemoteAddSubmoduleRequest(
    string Url,
    string Path);

public sealed record GitRemoteSubmoduleResult(
    bool Success,
    string Details);

/// <summary>
/// Message defaults to null, so readers must handle its absence for any terminal state.
/// </summary>
public sealed record JobWorkerResult(
    JobWorkerTerminalState State,
    string? Message = null);
