/*
 * Immutable records describing a review discussion: each thread carries its discussion id, an
 * individual-note flag and a read-only list of notes.
 */
using System;
using System.Collections.Generic;

namespace Helix.Core.Types
{
    /// <summary>
    /// FilePath, NewLine and OldLine are nullable, so a note may carry no file or line position.
    /// </summary>
    public sealed record MergeRequestReviewNote(
        long NoteId,
        long AuthorId,
        string AuthorUsername,
        string Body,
        bool System,
        bool Resolvable,
        bool Resolved,
        string? FilePath,
        int? NewLine,
        int? OldLine,
        DateTimeOffset CreatedAt);

    public sealed record MergeRequestReviewThread(
        string DiscussionId,
        bool IndividualNote,
        IReadOnlyList<MergeRequestReviewNote> Notes);
}
