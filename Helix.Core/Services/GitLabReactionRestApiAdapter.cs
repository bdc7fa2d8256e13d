/*
 * Adds award emoji to GitLab issues and issue notes through the REST v4 API, using an HttpClient
 * configured once in the constructor. Both public methods build a project-relative endpoint and
 * pass it to PostReactionAsync. That method treats success, 409 Conflict, or a 404 whose body says
 * "already been taken" as done, and throws for any other response.
 */
using System.Net;
using System.Net.Http.Headers;
using Helix.Core.Contracts.Services;

namespace Helix.Core.Services;

internal sealed class GitLabReactionRestApiAdapter : IGitLabReactionRestApiAdapter
{
    private readonly HttpClient _httpClient;

    public GitLabReactionRestApiAdapter(HttpClient httpClient, IConfigService configService)
    {
        _httpClient = httpClient;

        // The trailing slash is trimmed so the base has no double slash, and the base ends in "/"
        // so relative endpoints resolve under v4.
        string host = configService.Config.GitConfig.Host.TrimEnd('/');
        _httpClient.BaseAddress = new Uri(host + "/api/v4/");
        // Clearing drops any default headers set elsewhere on this client. This must happen before
        // the client sends a request, since HttpClient rejects BaseAddress changes after that.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", configService.Config.GitConfig.AccessToken);
    }

    public Task AddIssueReactionAsync(long projectId, long issueIid, string reaction, CancellationToken cancellationToken = default)
    {
        string endpoint = $"projects/{projectId}/issues/{issueIid}/award_emoji";
        return PostReactionAsync(endpoint, reaction, cancellationToken);
    }

    public Task AddIssueCommentReactionAsync(long projectId, long issueIid, long noteId, string reaction, CancellationToken cancellationToken = default)
    {
        string endpoint = $"projects/{projectId}/issues/{issueIid}/notes/{noteId}/award_emoji";
        return PostReactionAsync(endpoint, reaction, cancellationToken);
    }

    private async Task PostReactionAsync(string endpoint, string reaction, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reaction))
        {
            throw new ArgumentException("Reaction must not be empty.", nameof(reaction));
        }

        // The reaction is trimmed and escaped into the name query, and the POST carries no body.
        string query = Uri.EscapeDataString(reaction.Trim());
        using HttpResponseMessage response = await _httpClient.PostAsync($"{endpoint}?name={query}", content: null, cancellationToken);

        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict)
        {
            return;
        }

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound &&
            body.Contains("already been taken", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The status code and response body are put into the exception message for the caller.
        throw new HttpRequestException($"GitLab reaction request failed with status {(int)response.StatusCode}: {body}");
    }
}
