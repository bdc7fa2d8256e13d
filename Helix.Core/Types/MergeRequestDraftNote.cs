/*
 * Immutable draft note with its id, text, file path, and new and old line numbers, either of which
 * may be null.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestDraftNote(long Id, string Note, string FilePath, int? NewLine, int? OldLine);
