using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.DependencyInjection;

namespace Helix.Core.Services;

/// <summary>
/// Creates the worker for a work item's kind, with the item itself and the rest from the container.
/// </summary>
internal sealed class IssueJobWorkerFactory(IServiceProvider serviceProvider) : IJobWorkerFactory
{
    public ValueTask<IJobWorker> CreateAsync(WorkItem workItem, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IJobWorker worker = workItem.Kind switch
        {
            WorkItemKind.Issue => ActivatorUtilities.CreateInstance<IssueJobWorker>(serviceProvider, workItem),
            WorkItemKind.Review => ActivatorUtilities.CreateInstance<ReviewJobWorker>(serviceProvider, workItem),
            WorkItemKind.Chat => ActivatorUtilities.CreateInstance<ChatJobWorker>(serviceProvider, workItem),
            _ => throw new NotSupportedException($"No worker runs {workItem.Kind} items."),
        };
        return ValueTask.FromResult(worker);
    }
}
