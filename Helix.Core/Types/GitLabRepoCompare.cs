/*
 * Immutable record grouping a commit list with a diff list; record equality compares these lists
 * by reference, not by contents.
 */
using Helix.Core.Types;

namespace Helix.Core.Types;

public sealed record GitLabRepoCompare(
    IReadOnlyList<GitLabRepoCommit> Commits,
    IReadOnlyList<GitLabRepoDiff> Diffs);
