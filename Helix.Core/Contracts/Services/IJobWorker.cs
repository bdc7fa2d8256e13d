/*
 * Contract for a job worker: RunAsync does the work and yields its result, and the worker is
 * disposed asynchronously.
 */
using Helix.Core.Types;

namespace Helix.Core.Contracts.Services;

public interface IJobWorker : IAsyncDisposable
{
    Task<JobWorkerResult> RunAsync(CancellationToken cancellationToken);
}
