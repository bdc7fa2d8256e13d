namespace Helix.Core.Types;

/// <summary>
/// Terminal state a worker reports for its job.
/// </summary>
public enum JobWorkerTerminalState
{
    /// <summary>The job reached its intentional workflow boundary.</summary>
    Completed,

    /// <summary>The attempt failed because of a transient condition that may succeed later.</summary>
    FailedRetryable,

    /// <summary>The attempt failed because of a durable condition retrying cannot fix.</summary>
    FailedTerminal,

    /// <summary>Cancellation was accepted and acknowledged for a cancellation-pending job.</summary>
    Cancelled,
}
