namespace Helix.Core.Contracts.Services;

public sealed record McpGenerationHandle(string ServerId, string Endpoint);
/// <summary>
/// Pairs the last reviewed commit SHA with the review iteration count.
/// </summary>
public sealed record ReviewStateSnapshot(string LastReviewedSha, int Iterations);
public sealed record ReviewOutcome(ReviewVerdict Verdict, string Summary);
