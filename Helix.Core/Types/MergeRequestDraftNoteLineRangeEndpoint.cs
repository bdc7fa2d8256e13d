/*
 * One end of a line range, giving a line code, a type, and old and new line numbers that may be
 * null.
 */
namespace Helix.Core.Types;

public sealed record MergeRequestDraftNoteLineRangeEndpoint(string LineCode, string Type, int? OldLine, int? NewLine);
