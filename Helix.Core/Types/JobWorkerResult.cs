/*
 * Pairs a job worker's terminal state with an optional message, null when omitted.
 */
namespace Helix.Core.Types;

public sealed record JobWorkerResult(
    JobWorkerTerminalState State,
    string? Message = null);
