/*
 * Posts a reply into an existing GitLab issue discussion through the REST v4 API. The constructor
 * sets the base address, Accept header and token on the injected HttpClient.
 * ReplyToIssueCommentAsync first pages through the issue's discussions to find the one holding the
 * given note, then posts the body to that discussion and returns the new note's id.
 */
using Helix.Core.Contracts.Services;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;


namespace Helix.Core.Services;

internal sealed class GitLabDiscussionRestApiAdapter: IGitLabDiscussionRestApiAdapter
{
    private readonly HttpClient _httpClient;

    public GitLabDiscussionRestApiAdapter(HttpClient httpClient, IConfigService configService)
    {
        _httpClient = httpClient;

        string baseAddress = configService.Config.GitConfig.Host.TrimEnd('/');
        // Trimming the host's trailing slash avoids a double slash, and the slash after v4 makes
        // relative endpoints append to the path instead of replacing its last segment.
        _httpClient.BaseAddress = new Uri(baseAddress + "/api/v4/");
        // Clearing first means only the Accept and token headers added here remain as defaults.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add(
            "PRIVATE-TOKEN",
            configService.Config.GitConfig.AccessToken);
    }

    public async Task<long> ReplyToIssueCommentAsync(long projectId, long issueIid, long noteId, string body, CancellationToken cancellationToken = default)
    {

        if (string.IsNullOrWhiteSpace(body))
        {

            throw new ArgumentException("Reply body must not be empty.", nameof(body));
        }

        // A note not found on any page becomes an exception, so no POST is sent.
        string discussionId = await FindDiscussionIdAsync(projectId, issueIid, noteId, cancellationToken)
            ?? throw new InvalidOperationException($"No discussion found for note {noteId} on issue {issueIid}.");

        // The body travels URL-escaped in the query string, so PostAsync sends no request content.
        string endpoint =
              $"projects/{projectId}/issues/{issueIid}/discussions/{discussionId}/notes?body={Uri.EscapeDataString(body)}";

        using HttpResponseMessage response = await _httpClient.PostAsync(endpoint, null, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using Stream content = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(content, cancellationToken: cancellationToken);

        return document.RootElement.GetProperty("id").GetInt64();
    }

    private async Task<string?> FindDiscussionIdAsync(
        long projectId,
        long issueIid,
        long noteId,
        CancellationToken cancellationToken)
    {
        int page = 1;

        while (true)
        {
            string endpoint = $"projects/{projectId}/issues/{issueIid}/discussions?per_page=100&page={page}";
            List<DiscussionDto>? discussions = await _httpClient.GetFromJsonAsync<List<DiscussionDto>>(endpoint, cancellationToken);

            if (discussions is null || discussions.Count == 0)
            {
                return null;
            }

            DiscussionDto? discussion = discussions.FirstOrDefault(discussion =>
                discussion.Notes.Any(note => note.Id == noteId));

            if (discussion is not null)
            {
                return discussion.Id;
            }

            // A page shorter than 100 is the last one; with 250 discussions, pages hold 100, 100
            // and 50, so the search stops after page 3.
            if (discussions.Count < 100)
            {
                return null;
            }

            page++;
        }
    }

    private sealed record DiscussionDto(string Id, IReadOnlyList<DiscussionNoteDto> Notes);

    private sealed record DiscussionNoteDto(long Id);
}
