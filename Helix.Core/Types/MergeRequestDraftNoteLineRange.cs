/*
 * Pairs a start endpoint and an end endpoint to mark a span of lines for a draft note.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestDraftNoteLineRange(MergeRequestDraftNoteLineRangeEndpoint Start, MergeRequestDraftNoteLineRangeEndpoint End);
