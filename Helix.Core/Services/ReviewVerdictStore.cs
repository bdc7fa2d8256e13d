using System.Collections.Concurrent;
using Helix.Core.Contracts.Services;

namespace Helix.Core.Services;

/// <summary>
/// Holds each running review's recorded verdict in memory. Backed by a concurrent dictionary
/// keyed by run identifier; taking a verdict removes it from the store.
/// </summary>
internal sealed class ReviewVerdictStore : IReviewVerdictStore
{
    /// <summary>
    /// Outcomes keyed by run identifier; entries are removed on take.
    /// </summary>
    readonly ConcurrentDictionary<string, ReviewOutcome> _outcomes = new(StringComparer.Ordinal);

    /// <summary>
    /// Records a review's verdict, replacing any verdict already recorded for that run.
    /// </summary>
    /// <param name="runId">The identifier of the review run.</param>
    /// <param name="verdict">The verdict to record.</param>
    /// <param name="summary">The review summary to record; normalized to an empty string when <see langword="null"/>.</param>
    public void Record(string runId, ReviewVerdict verdict, string? summary)
    {
        // The indexer overwrites, so the last verdict recorded for a run wins.
        _outcomes[runId] = new ReviewOutcome(verdict, summary ?? string.Empty);
    }

    /// <summary>
    /// Takes the review outcome recorded for a run, removing it from the store.
    /// </summary>
    /// <param name="runId">The identifier of the review run.</param>
    /// <returns>The recorded outcome; <see langword="null"/> when the run never recorded one.</returns>
    public ReviewOutcome? Take(string runId)
    {
        // TryRemove makes each take one-shot. A second take returns null, and of concurrent takers
        // only one receives the outcome.
        return _outcomes.TryRemove(runId, out ReviewOutcome? outcome)
            ? outcome
            : null;
    }
}
