namespace Helix.Core.Contracts.Services;

/// <summary>Opaque handle of a started agent session.</summary>
public sealed record AgentSessionHandle(string SessionId);

/// <summary>The agent's final answer to one prompt.</summary>
public sealed record AgentSessionResponse(string Content);
