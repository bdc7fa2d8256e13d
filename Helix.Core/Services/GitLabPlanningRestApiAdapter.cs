using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

/// <summary>
/// Thin GitLab REST adapter focused on planning-agent workflow operations
/// not covered by the generated NGitLab SDK wrappers.
/// </summary>
internal sealed class GitLabPlanningRestApiAdapter : IGitLabPlanningRestApiAdapter
{
    private static readonly string[] MentionActions = ["mentioned", "directly_addressed"];

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Reconfigures the supplied HttpClient in place: its default headers are cleared, so any
    /// headers set on it beforehand are lost.
    /// </summary>
    public GitLabPlanningRestApiAdapter(HttpClient httpClient, IConfigService configService)
    {
        _httpClient = httpClient;
        // Trimming the trailing slash keeps a configured host ending in "/" from producing a
        // double slash before "api/v4/".
        var host = configService.Config.GitConfig.Host.TrimEnd('/');

        _httpClient.BaseAddress = new Uri($"{host}/api/v4/");
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _httpClient.DefaultRequestHeaders.Add(
            "PRIVATE-TOKEN", configService.Config.GitConfig.AccessToken);
    }

    public async Task<IReadOnlyList<GitLabTodo>> GetPendingMentionTodosAsync(CancellationToken cancellationToken = default)
    {
        var todos = new List<GitLabTodo>();
        var page = 1;
        while (true)
        {
            var requestUri = $"todos?state=pending&type=Issue&per_page=100&page={page}";
            var batch = await _httpClient.GetFromJsonAsync<List<TodoDto>>(requestUri, cancellationToken);
            if (batch == null || batch.Count == 0)
            {
                break;
            }

            foreach (var item in batch)
            {
                if (item.Target is null ||
                    !string.Equals(item.TargetType, "Issue", StringComparison.OrdinalIgnoreCase) ||
                    !MentionActions.Contains(item.ActionName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A missing project or author becomes id 0 and a missing title becomes an empty
                // string, so callers must treat 0 as unknown.
                todos.Add(new GitLabTodo(
                    item.Id,
                    item.Project?.Id ?? 0,
                    item.Target.Iid,
                    item.Target.Title ?? string.Empty,
                    item.Author?.Id ?? 0));
            }

            if (batch.Count < 100)
            {
                break;
            }

            page++;
        }

        return todos;
    }

    public async Task MarkTodoDoneAsync(long todoId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"todos/{todoId}/mark_as_done", content: null, cancellationToken);
        if (!response.IsSuccessStatusCode &&
            response.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            // The response body is put into the exception message to show GitLab's error text.
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(
                $"GitLab mark-todo-done failed with status {(int)response.StatusCode}: {error}");
        }
    }

    public async Task<IReadOnlyList<GitLabIssueLink>> GetIssueLinksAsync(long projectId, long issueIid,
        CancellationToken cancellationToken = default)
    {
        // Only the first page of up to 100 links is read; no further pages are requested.
        var requestUri = $"projects/{projectId}/issues/{issueIid}/links?per_page=100";
        var links = await _httpClient.GetFromJsonAsync<List<IssueLinkDto>>(requestUri, cancellationToken);
        if (links == null)
        {
            return [];
        }

        // Missing link type, state or title fall back to "relates_to", "unknown" and an empty
        // string.
        return links.Select(item => new GitLabIssueLink(
            item.ProjectId,
            item.Iid,
            item.LinkType ?? "relates_to",
            item.State ?? "unknown",
            item.Title ?? string.Empty)).ToList();
    }

    public async Task CreateIssueLinkAsync(long projectId, long issueIid, long targetProjectId, long targetIssueIid,
        string linkType, CancellationToken cancellationToken = default)
    {
        // A null or blank link type becomes "relates_to"; any other value is trimmed and
        // URL-escaped before use.
        var safeLinkType = string.IsNullOrWhiteSpace(linkType) ? "relates_to" : linkType.Trim();
        var requestUri = $"projects/{projectId}/issues/{issueIid}/links" +
                         $"?target_project_id={targetProjectId}&target_issue_iid={targetIssueIid}&link_type={Uri.EscapeDataString(safeLinkType)}";

        using var response = await _httpClient.PostAsync(requestUri, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task AssignIssueAsync(long projectId, long issueIid, long assigneeId,
        CancellationToken cancellationToken = default)
    {
        // The single assignee id goes in the query string as an assignee_ids[] entry; no request
        // body is sent.
        var requestUri = $"projects/{projectId}/issues/{issueIid}?assignee_ids[]={assigneeId}";
        using var response = await _httpClient.PutAsync(requestUri, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task SetIssueMilestoneAsync(long projectId, long issueIid, long milestoneId,
        CancellationToken cancellationToken = default)
    {
        // The milestone id is sent as a query parameter on a PUT with no body.
        var requestUri = $"projects/{projectId}/issues/{issueIid}?milestone_id={milestoneId}";
        using var response = await _httpClient.PutAsync(requestUri, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<GitLabMilestoneInfo> CreateMilestoneAsync(long projectId, string title,
        string? description, string? dueDate, string? startDate,
        CancellationToken cancellationToken = default)
    {
        // Checked before any request so a blank title never reaches GitLab.
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("Milestone title must not be empty.", nameof(title));
        }

        // Title is always present, so it opens the query with "?" and each optional part, prefixed
        // with "&" by BuildOptional, appends after it.
        var requestUri = $"projects/{projectId}/milestones?title={Uri.EscapeDataString(title.Trim())}"
                        + BuildOptional("description", description)
                        + BuildOptional("due_date", dueDate)
                        + BuildOptional("start_date", startDate);

        using var response = await _httpClient.PostAsync(requestUri, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await ReadMilestoneAsync(response, cancellationToken);
    }

    public async Task<GitLabMilestoneInfo> UpdateMilestoneAsync(long projectId, long milestoneId, string? title,
        string? description, string? stateEvent, string? dueDate, string? startDate,
        CancellationToken cancellationToken = default)
    {
        // Every field is optional here, so the joined string starts with "&" or is empty.
        var query = BuildOptional("title", title)
                    + BuildOptional("description", description)
                    + BuildOptional("state_event", stateEvent)
                    + BuildOptional("due_date", dueDate)
                    + BuildOptional("start_date", startDate);
        // Swaps the leading "&" for "?": only stateEvent "close" gives "&state_event=close", sent
        // as "?state_event=close"; with no fields the URI has no query.
        var requestUri = $"projects/{projectId}/milestones/{milestoneId}"
                        + (query.Length > 0 ? "?" + query[1..] : string.Empty);

        using var response = await _httpClient.PutAsync(requestUri, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await ReadMilestoneAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns "&amp;name=value" with the value trimmed and escaped, or an empty string for null or
    /// whitespace, so a blank value omits the field rather than clearing it.
    /// </summary>
    private static string BuildOptional(string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return "&" + name + "=" + Uri.EscapeDataString(value.Trim());
    }

    private static async Task<GitLabMilestoneInfo> ReadMilestoneAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // "id" is required and GetProperty throws if it is missing; title defaults to empty, state
        // to "active", and web_url to null.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        var root = document.RootElement;

        var id = root.GetProperty("id").GetInt64();
        var title = root.TryGetProperty("title", out var titleElement)
            ? titleElement.GetString() ?? string.Empty
            : string.Empty;
        var state = root.TryGetProperty("state", out var stateElement)
            ? stateElement.GetString() ?? "active"
            : "active";
        var webUrl = root.TryGetProperty("web_url", out var webUrlElement)
            ? webUrlElement.GetString()
            : null;

        return new GitLabMilestoneInfo(id, title, state, webUrl);
    }

    /// <summary>
    /// Records used only to deserialize GitLab's snake_case JSON; the attributes map each property
    /// to its JSON name.
    /// </summary>
    private sealed record TodoDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("action_name")] string? ActionName,
        [property: JsonPropertyName("target_type")] string? TargetType,
        [property: JsonPropertyName("project")] TodoProjectDto? Project,
        [property: JsonPropertyName("author")] TodoAuthorDto? Author,
        [property: JsonPropertyName("target")] TodoTargetDto? Target);

    private sealed record TodoProjectDto(
        [property: JsonPropertyName("id")] long Id);

    private sealed record TodoAuthorDto(
        [property: JsonPropertyName("id")] long Id);

    private sealed record TodoTargetDto(
        [property: JsonPropertyName("iid")] long Iid,
        [property: JsonPropertyName("title")] string? Title);

    /// <summary>
    /// Link fields read by GetIssueLinksAsync; nullable strings are given defaults there.
    /// </summary>
    private sealed record IssueLinkDto(
        [property: JsonPropertyName("project_id")] long ProjectId,
        [property: JsonPropertyName("iid")] long Iid,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("state")] string? State,
        [property: JsonPropertyName("link_type")] string? LinkType);
}
