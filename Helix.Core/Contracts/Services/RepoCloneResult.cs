/*
 * Carries the same submodule fields as DockerRuntimeHandle, but without defaults.
 */
namespace Helix.Core.Contracts.Services;

public sealed record RepoCloneResult(string ClonePath, string? SubmoduleError, bool HasSubmodules);
