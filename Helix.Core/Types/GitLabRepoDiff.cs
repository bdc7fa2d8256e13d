/*
 * Immutable record for one file's change: old and new paths, new/renamed/deleted flags and the
 * diff text.
 */
namespace Helix.Core.Types;

public sealed record GitLabRepoDiff(
    string OldPath,
    string NewPath,
    bool NewFile,
    bool RenamedFile,
    bool DeletedFile,
    string Diff);
