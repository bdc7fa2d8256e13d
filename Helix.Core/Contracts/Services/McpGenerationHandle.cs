/*
 * Pairs a generated MCP server's id with its endpoint for agent sessions.
 */
namespace Helix.Core.Contracts.Services;

public sealed record McpGenerationHandle(string ServerId, string Endpoint);
