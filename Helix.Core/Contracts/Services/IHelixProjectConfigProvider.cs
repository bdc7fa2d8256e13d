namespace Helix.Core.Contracts.Services;

/// <summary>
/// Reads (and caches) the per-project <c>.helix/config.toml</c>, so the orchestrator can decide *before*
/// launching an agent whether a project has opted into orchestrator seam setup — without the model having
/// to invoke an MCP tool first. The default branch is tried first, then any open MR's source branch, and the
/// first present file wins. Cached for the process lifetime (keyed by project id), like the other
/// long-lived caches (project labels, repo clones).
/// </summary>
/// <remarks>
/// A file that fails to decode or validate is <b>not</b> negative-cached: the error is logged and
/// surfaced to the caller each time it's read, so a project can fix a typo and retry without
/// restarting the orchestrator.
/// </remarks>
public interface IHelixProjectConfigProvider
{
    /// <summary>
    /// A valid config is cached per project for the process lifetime, so later edits are not seen
    /// until restart. An invalid file raises its error again on every call.
    /// </summary>
    Task<HelixProjectConfig> GetAsync(long projectId, CancellationToken cancellationToken = default);
}
