/*
 * One file's change in a merge request, with new and old paths and diff text that may be null.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestFileDiff(string NewPath, string OldPath, string? Diff);
