/*
 * Wraps the GitLab REST v4 merge request endpoints behind IGitLabMergeRequestRestApiAdapter. The
 * constructor sets up the injected HttpClient once, giving it a base address, an Accept header and
 * a PRIVATE-TOKEN header. Every method then sends requests to a relative path under
 * projects/{projectId}/merge_requests/{mergeRequestIid}. Non-success statuses throw through
 * EnsureSuccessStatusCode or the GetFrom/GetString helpers, and JSON replies become
 * Helix.Core.Types records, either through the private DTO records at the end of the class or by
 * reading single properties with JsonDocument. Draft notes have their own set of calls: create,
 * with an optional position built by AppendPositionFields, list, update, delete and bulk publish.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed class GitLabMergeRequestRestApiAdapter : IGitLabMergeRequestRestApiAdapter
{
    /// <summary>
    /// This client is changed in place by the constructor, so its base address and default headers
    /// apply to every request any holder of the same instance sends.
    /// </summary>
    private readonly HttpClient _httpClient;

    public GitLabMergeRequestRestApiAdapter(HttpClient httpClient, IConfigService configService)
    {
        _httpClient = httpClient;

        var host = configService.Config.GitConfig.Host.TrimEnd('/');
        // The base address must end in a slash. Without it, relative paths like "projects/1/..."
        // would replace the "v4" segment instead of being appended after it.
        _httpClient.BaseAddress = new Uri($"{host}/api/v4/");
        // Clearing first means a second construction over the same client does not stack a
        // duplicate Accept or PRIVATE-TOKEN header.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", configService.Config.GitConfig.AccessToken);
    }

    /// <summary>
    /// Reads every discussion page by page, 100 at a time. With 230 discussions it fetches pages 1
    /// (100), 2 (100) and 3 (30), then stops on the short page. With exactly 200, page 3 comes back
    /// empty and the null/empty check ends the loop.
    /// </summary>
    public async Task<IReadOnlyList<MergeRequestReviewThread>> GetReviewThreadsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var threads = new List<MergeRequestReviewThread>();
        var page = 1;

        while (true)
        {
            var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/discussions?per_page=100&page={page}";
            var discussions = await _httpClient.GetFromJsonAsync<List<DiscussionDto>>(path, cancellationToken);

            if (discussions == null || discussions.Count == 0)
            {
                break;
            }

            foreach (var discussion in discussions)
            {
                // A discussion whose notes array is missing or null gives a thread with an empty
                // note list instead of throwing.
                var notes = (discussion.Notes ?? Array.Empty<DiscussionNoteDto>()).Select(MapNote).ToList();
                threads.Add(new MergeRequestReviewThread(discussion.Id, discussion.IndividualNote, notes));
            }

            // A page shorter than the requested size must be the last one, so this check saves a
            // request that would only return an empty page.
            if (discussions.Count < 100)
            {
                break;
            }

            page++;
        }

        return threads;
    }

    /// <summary>
    /// Starts a new discussion and returns its string id. The body travels in the query string of a
    /// POST that has no content. A JSON null id yields an empty string, and a missing id throws
    /// KeyNotFoundException from GetProperty.
    /// </summary>
    public async Task<string> CreateDiscussionAsync(long projectId, long mergeRequestIid, string body, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ArgumentException("Discussion body must not be empty.", nameof(body));
        }

        // EscapeDataString keeps characters such as &, #, newlines and spaces in the body from
        // ending or splitting the query parameter.
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/discussions?body={Uri.EscapeDataString(body)}";
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.GetProperty("id").GetString() ?? string.Empty;
    }

    /// <summary>
    /// Adds a note to an existing discussion and returns the new note's numeric id. It checks its
    /// arguments the same way CreateDiscussionAsync does, and also checks the discussion id.
    /// </summary>
    public async Task<long> ReplyToDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, string body, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(discussionId))
        {
            throw new ArgumentException("Discussion identifier must not be empty.", nameof(discussionId));
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ArgumentException("Reply body must not be empty.", nameof(body));
        }

        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/discussions/{discussionId}/notes?body={Uri.EscapeDataString(body)}";
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Marks a discussion resolved through a PUT with resolved=true in the query. The response body
    /// is not read; only the status is checked.
    /// </summary>
    public async Task ResolveDiscussionAsync(long projectId, long mergeRequestIid, string discussionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(discussionId))
        {
            throw new ArgumentException("Discussion identifier must not be empty.", nameof(discussionId));
        }

        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/discussions/{discussionId}?resolved=true";
        using var response = await _httpClient.PutAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Fetches the merge request and returns its diff_refs. It returns null when diff_refs is
    /// absent or not an object, or when any of base_sha, head_sha or start_sha is missing, JSON
    /// null or empty. These three values match the base/head/start fields that AppendPositionFields
    /// sends for a positioned draft note.
    /// </summary>
    public async Task<MergeRequestDiffRefs?> GetDiffRefsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}";
        var raw = await _httpClient.GetStringAsync(path, cancellationToken);

        using var document = JsonDocument.Parse(raw);
        if (!document.RootElement.TryGetProperty("diff_refs", out var refs) ||
            refs.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // GetString returns null for a JSON null. The empty check below then turns that into a
        // null result rather than a half-filled record.
        var baseSha = refs.TryGetProperty("base_sha", out var baseShaElement)
            ? baseShaElement.GetString()
            : null;
        var headSha = refs.TryGetProperty("head_sha", out var headShaElement)
            ? headShaElement.GetString()
            : null;
        var startSha = refs.TryGetProperty("start_sha", out var startShaElement)
            ? startShaElement.GetString()
            : null;

        if (string.IsNullOrEmpty(baseSha) || string.IsNullOrEmpty(headSha) || string.IsNullOrEmpty(startSha))
        {
            return null;
        }

        return new MergeRequestDiffRefs(baseSha, headSha, startSha);
    }

    /// <summary>
    /// Uses the same 100-per-page loop and the same stop rules as GetReviewThreadsAsync, collecting
    /// one MergeRequestFileDiff per changed file.
    /// </summary>
    public async Task<IReadOnlyList<MergeRequestFileDiff>> GetDiffsAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var diffs = new List<MergeRequestFileDiff>();
        var page = 1;

        while (true)
        {
            var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/diffs?per_page=100&page={page}";
            var entries = await _httpClient.GetFromJsonAsync<List<MergeRequestDiffDto>>(path, cancellationToken);

            if (entries == null || entries.Count == 0)
            {
                break;
            }

            foreach (var entry in entries)
            {
                // Each path falls back to the other when it is missing. For example, NewPath
                // "a.cs" with OldPath null fills both with "a.cs". Only when both are null do both
                // become empty strings.
                diffs.Add(new MergeRequestFileDiff(
                    entry.NewPath ?? entry.OldPath ?? string.Empty,
                    entry.OldPath ?? entry.NewPath ?? string.Empty,
                    entry.Diff ?? string.Empty));
            }

            if (entries.Count < 100)
            {
                break;
            }

            page++;
        }

        return diffs;
    }

    /// <summary>
    /// Creates a draft note and returns its numeric id. Unlike the discussion calls, the text is
    /// sent as a form-encoded body. Passing a null position creates a draft with no position
    /// fields.
    /// </summary>
    public async Task<long> CreateDraftNoteAsync(long projectId, long mergeRequestIid, string note, MergeRequestDraftNotePosition? position, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("Draft note body must not be empty.", nameof(note));
        }

        var fields = new Dictionary<string, string>
        {
            ["note"] = note,
        };

        if (position is not null)
        {
            AppendPositionFields(fields, position);
        }

        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/draft_notes";
        // FormUrlEncodedContent percent-encodes the bracketed keys and their values, which the
        // server reads as nested position parameters.
        using var content = new FormUrlEncodedContent(fields);
        using var response = await _httpClient.PostAsync(path, content, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Makes a single request with per_page=100 and no page loop. A null reply becomes an empty
    /// array. For each draft, the path prefers new_path over old_path, and a null note text becomes
    /// an empty string.
    /// </summary>
    public async Task<IReadOnlyList<MergeRequestDraftNote>> GetDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/draft_notes?per_page=100";
        var drafts = await _httpClient.GetFromJsonAsync<List<DraftNoteDto>>(path, cancellationToken);

        if (drafts is null)
        {
            return Array.Empty<MergeRequestDraftNote>();
        }

        return drafts
            .Select(draft => new MergeRequestDraftNote(
                draft.Id,
                draft.Note ?? string.Empty,
                draft.Position?.NewPath ?? draft.Position?.OldPath,
                draft.Position?.NewLine,
                draft.Position?.OldLine))
            .ToList();
    }

    /// <summary>
    /// Sends only the note field, so the request carries no position for the draft.
    /// </summary>
    public async Task UpdateDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId, string note, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("Draft note body must not be empty.", nameof(note));
        }

        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/draft_notes/{draftNoteId}";
        using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["note"] = note });
        using var response = await _httpClient.PutAsync(path, content, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes one draft by id. The status is checked and no body is read.
    /// </summary>
    public async Task DeleteDraftNoteAsync(long projectId, long mergeRequestIid, long draftNoteId, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/draft_notes/{draftNoteId}";
        using var response = await _httpClient.DeleteAsync(path, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Publishes pending drafts through one POST with no body to the bulk_publish endpoint.
    /// </summary>
    public async Task PublishDraftNotesAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/draft_notes/bulk_publish";
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Submits the review as a merge request note whose body is a slash command. A verdict of
    /// "approve" posts the body "/submit_review approve", escaped into the query. The verdict is
    /// checked only for being non-blank.
    /// </summary>
    public async Task SubmitReviewAsync(long projectId, long mergeRequestIid, string verdict, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(verdict))
        {
            throw new ArgumentException("Review verdict must not be empty.", nameof(verdict));
        }

        var command = "/submit_review " + verdict;
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/notes?body={Uri.EscapeDataString(command)}";
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Approves the merge request with a bodiless POST; only the status is checked.
    /// </summary>
    public async Task ApproveAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}/approve";
        using var response = await _httpClient.PostAsync(path, content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Re-fetches the whole merge request and returns detailed_merge_status. It returns null when
    /// that property is absent or is not a JSON string, including when it is a JSON null.
    /// </summary>
    public async Task<string?> GetDetailedMergeStatusAsync(long projectId, long mergeRequestIid, CancellationToken cancellationToken = default)
    {
        var path = $"projects/{projectId}/merge_requests/{mergeRequestIid}";
        var raw = await _httpClient.GetStringAsync(path, cancellationToken);

        using var document = JsonDocument.Parse(raw);
        if (document.RootElement.TryGetProperty("detailed_merge_status", out var statusElement) &&
            statusElement.ValueKind == JsonValueKind.String)
        {
            return statusElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Writes position fields for a text-type draft note. The three SHAs and both paths are always
    /// written, while each line number is added only when present, so old_line, new_line or both
    /// may appear. Numbers use the invariant culture so their text does not depend on the thread's
    /// culture.
    /// </summary>
    private static void AppendPositionFields(Dictionary<string, string> fields, MergeRequestDraftNotePosition position)
    {
        fields["position[position_type]"] = "text";
        fields["position[base_sha]"] = position.BaseSha;
        fields["position[head_sha]"] = position.HeadSha;
        fields["position[start_sha]"] = position.StartSha;
        fields["position[new_path]"] = position.NewPath;
        fields["position[old_path]"] = position.OldPath;

        if (position.NewLine is int newLine)
        {
            fields["position[new_line]"] = newLine.ToString(CultureInfo.InvariantCulture);
        }

        if (position.OldLine is int oldLine)
        {
            fields["position[old_line]"] = oldLine.ToString(CultureInfo.InvariantCulture);
        }

        // A line range adds start and end endpoints on top of the single-line fields above.
        if (position.LineRange is not null)
        {
            AppendLineRangeEndpoint(fields, "start", position.LineRange.Start);
            AppendLineRangeEndpoint(fields, "end", position.LineRange.End);
        }
    }

    /// <summary>
    /// The edge argument is "start" or "end" as passed from AppendPositionFields, producing keys
    /// such as position[line_range][start][line_code].
    /// </summary>
    private static void AppendLineRangeEndpoint(Dictionary<string, string> fields, string edge, MergeRequestDraftNoteLineRangeEndpoint endpoint)
    {
        fields[$"position[line_range][{edge}][line_code]"] = endpoint.LineCode;
        fields[$"position[line_range][{edge}][type]"] = endpoint.Type;

        if (endpoint.OldLine is int oldLine)
        {
            fields[$"position[line_range][{edge}][old_line]"] = oldLine.ToString(CultureInfo.InvariantCulture);
        }

        if (endpoint.NewLine is int newLine)
        {
            fields[$"position[line_range][{edge}][new_line]"] = newLine.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Turns a discussion note DTO into the domain note. A missing author gives id 0 and an empty
    /// username, a null body becomes empty, and the file path prefers new_path over old_path,
    /// staying null when the note has no position.
    /// </summary>
    private static MergeRequestReviewNote MapNote(DiscussionNoteDto note)
    {
        return new MergeRequestReviewNote(
            note.Id,
            note.Author?.Id ?? 0,
            note.Author?.Username ?? string.Empty,
            note.Body ?? string.Empty,
            note.System,
            note.Resolvable,
            note.Resolved,
            note.Position?.NewPath ?? note.Position?.OldPath,
            note.Position?.NewLine,
            note.Position?.OldLine,
            note.CreatedAt);
    }

    /// <summary>
    /// System.Text.Json builds these records through their constructors, matching JSON names by the
    /// JsonPropertyName attributes. Notes is declared non-nullable, yet GetReviewThreadsAsync still
    /// guards against null.
    /// </summary>
    private sealed record DiscussionDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("individual_note")] bool IndividualNote,
        [property: JsonPropertyName("notes")] IReadOnlyList<DiscussionNoteDto> Notes);

    private sealed record DiscussionNoteDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("body")] string Body,
        [property: JsonPropertyName("system")] bool System,
        [property: JsonPropertyName("resolvable")] bool Resolvable,
        [property: JsonPropertyName("resolved")] bool Resolved,
        [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
        [property: JsonPropertyName("author")] DiscussionAuthorDto? Author,
        [property: JsonPropertyName("position")] DiscussionPositionDto? Position);

    private sealed record DiscussionAuthorDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("username")] string Username);

    /// <summary>
    /// Shared by discussion notes and draft notes. Every field is nullable because general comments
    /// carry no file or line.
    /// </summary>
    private sealed record DiscussionPositionDto(
        [property: JsonPropertyName("new_path")] string? NewPath,
        [property: JsonPropertyName("old_path")] string? OldPath,
        [property: JsonPropertyName("new_line")] int? NewLine,
        [property: JsonPropertyName("old_line")] int? OldLine);

    private sealed record DraftNoteDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("note")] string? Note,
        [property: JsonPropertyName("position")] DiscussionPositionDto? Position);

    /// <summary>
    /// One changed file from the diffs endpoint. Any field may be null; GetDiffsAsync substitutes
    /// the other path or an empty string.
    /// </summary>
    private sealed record MergeRequestDiffDto(
        [property: JsonPropertyName("new_path")] string? NewPath,
        [property: JsonPropertyName("old_path")] string? OldPath,
        [property: JsonPropertyName("diff")] string? Diff);
}
