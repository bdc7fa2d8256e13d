/*
 * Builds a job worker for one work item; creation is asynchronous and can be cancelled.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IJobWorkerFactory
{
    ValueTask<IJobWorker> CreateAsync(WorkItem workItem, CancellationToken cancellationToken = default);
}
