using Helix.Core.Contracts.Services;
using Helix.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace Helix.Core.Services;

/// <summary>
/// Database-backed <see cref="IReviewStateStore"/>: the last reviewed source branch tip and the
/// count of non-initial review runs for each merge request, keyed by merge request key.
/// </summary>
/// <remarks>
/// <para>
/// Each call creates its own database context through the context factory and, for writes,
/// saves its changes before returning.
/// </para>
/// </remarks>
internal sealed class ReviewStateStore : IReviewStateStore
{
    /// <summary>Factory for creating Helix database contexts.</summary>
    IDbContextFactory<HelixDbContext> contextFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReviewStateStore"/> class.
    /// </summary>
    /// <param name="contextFactory">The database context factory.</param>
    public ReviewStateStore(IDbContextFactory<HelixDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    /// <inheritdoc/>
    public async Task<ReviewStateSnapshot?> GetAsync(string mergeRequestKey, CancellationToken cancellationToken = default)
    {
        // Each call uses its own short-lived context, disposed on return, so calls share no
        // tracked state.
        await using HelixDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Read-only lookup, so nothing is tracked.
        ReviewState? entry = await context.ReviewStates
            .AsNoTracking()
            .FirstOrDefaultAsync(entry => entry.MergeRequestKey == mergeRequestKey, cancellationToken);

        // Returns null when no row exists for the key.
        return entry == null
            ? null
            : new ReviewStateSnapshot(entry.LastReviewedSha, entry.Iterations);
    }

    /// <inheritdoc/>
    public async Task SetAsync(
        string mergeRequestKey,
        string? lastReviewedSha,
        int iterations,
        CancellationToken cancellationToken = default)
    {
        await using HelixDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Loaded with tracking so the property changes below are saved by SaveChangesAsync.
        ReviewState? entry = await context.ReviewStates
            .FirstOrDefaultAsync(entry => entry.MergeRequestKey == mergeRequestKey, cancellationToken);

        if (entry == null)
        {
            context.ReviewStates.Add(new ReviewState
            {
                MergeRequestKey = mergeRequestKey,
                LastReviewedSha = lastReviewedSha,
                Iterations = iterations,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
            });
        }
        else
        {
            // A null SHA overwrites any stored one.
            entry.LastReviewedSha = lastReviewedSha;
            entry.Iterations = iterations;
            // Every write restamps the update time, including one that changes nothing else.
            entry.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
