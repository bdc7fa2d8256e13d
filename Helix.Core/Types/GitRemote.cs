using System.Collections.Generic;

namespace Helix.Core.Types;

/// <summary>Current Git remote/branch context.</summary>
public sealed record GitRemoteRunContext(string Remote, string Branch, string? TargetBranch = null);

/// <summary>Committable paths plus commit message.</summary>
public sealed record GitRemoteCommitRequest(IReadOnlyList<string> RelativePaths, string Message);

/// <summary>Result of a <c>git add</c>+<c>commit</c> on the repo-relative paths.</summary>
public sealed record GitRemoteCommitResult(string CommitSha, IReadOnlyList<string> CommittedPaths);

/// <summary>Whether to also return the patch of files changed since the merge-base.</summary>
public sealed record GitRemoteTargetDiffRequest(bool IncludePatch);

/// <summary>
/// Diff from the merge-base of HEAD with the target branch.
/// </summary>
public sealed record GitRemoteTargetDiffResult(
    string TargetBranch,
    string MergeBaseSha,
    IReadOnlyList<string> ChangedFiles,
    string Stat,
    string Patch);

/// <summary>Raw result payload of a successful <c>git push</c>.</summary>
public sealed record GitRemotePushResult(string Remote, string Branch, string Output);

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
