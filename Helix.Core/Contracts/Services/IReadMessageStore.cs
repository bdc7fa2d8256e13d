/*
 * Tracks the last processed note id for each work item key, so notes already handled can be
 * skipped.
 */
namespace Helix.Core.Contracts.Services;

public interface IReadMessageStore
{
    Task<long> GetLastProcessedNoteIdAsync(string workItemKey, CancellationToken cancellationToken = default);
    Task MarkProcessedAsync(string workItemKey, long noteId, CancellationToken cancellationToken = default);
}
