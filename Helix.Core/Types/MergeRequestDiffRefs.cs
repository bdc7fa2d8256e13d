/*
 * Holds the base, head and start commit hashes of a merge request diff as one immutable value.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestDiffRefs(string BaseSha, string HeadSha, string StartSha);
