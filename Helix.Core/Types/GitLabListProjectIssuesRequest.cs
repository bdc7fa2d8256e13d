/*
 * Request naming the GitLab project whose issues should be listed.
 */
namespace Helix.Core.Types;

public sealed record GitLabListProjectIssuesRequest(long ProjectId);
