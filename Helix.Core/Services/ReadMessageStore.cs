/*
 * Records which work-item notes have been processed, one row per work item key and note id, and
 * reports the highest processed note id for a key. Each call opens and disposes its own database
 * context from the factory.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Data;
using Microsoft.EntityFrameworkCore;
namespace Helix.Core.Services;
internal sealed class ReadMessageStore(IDbContextFactory<HelixDbContext> contextFactory) : IReadMessageStore
{
    public async Task<long> GetLastProcessedNoteIdAsync(string workItemKey, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The cast to nullable makes MaxAsync return null for a key with no rows instead of
        // throwing, so an unseen work item yields 0.
        return await context.ReadMessages
            .Where(message => message.WorkItemKey == workItemKey)
            .Select(message => (long?)message.NoteId)
            .MaxAsync(cancellationToken) ?? 0L;
    }

    public async Task MarkProcessedAsync(string workItemKey, long noteId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var exists = await context.ReadMessages.AnyAsync(
            message => message.WorkItemKey == workItemKey && message.NoteId == noteId, cancellationToken);
        if (!exists)
        {
            context.ReadMessages.Add(new ReadMessage
            {
                WorkItemKey = workItemKey,
                NoteId = noteId,
                ReadAtUtc = DateTimeOffset.UtcNow,
            });
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
