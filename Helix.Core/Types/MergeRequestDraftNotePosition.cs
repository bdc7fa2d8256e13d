/*
 * Places a draft note in a diff using three commit hashes, new and old paths, nullable line
 * numbers and a line range.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestDraftNotePosition(string BaseSha, string HeadSha, string StartSha, string NewPath, string OldPath, int? NewLine, int? OldLine, MergeRequestDraftNoteLineRange LineRange);
