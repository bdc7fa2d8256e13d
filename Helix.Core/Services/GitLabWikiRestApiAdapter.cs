/*
 * Calls the GitLab REST v4 wiki and search endpoints through one HttpClient whose base address and
 * token header are set once in the constructor. Reads deserialize nullable DTOs and map them to
 * domain records, filling gaps with empty strings, the markdown format or the slug the caller
 * asked for. Create and update send a title/content/format payload and map the page echoed in the
 * response. A 404 on a single-page read yields null and on delete is ignored, while other
 * non-success statuses throw.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;

namespace Helix.Core.Services;

internal sealed class GitLabWikiRestApiAdapter : IGitLabWikiRestApiAdapter
{
    private const string DefaultFormat = "markdown";
    /// <summary>
    /// ToSlug removes the first of these suffixes that a search hit path ends with, turning blob
    /// file names back into page slugs.
    /// </summary>
    private static readonly string[] WikiExtensions =
    [
        ".md",
        ".markdown",
        ".rdoc",
        ".asciidoc",
        ".org",
        ".textile"
    ];

    private readonly HttpClient _httpClient;

    public GitLabWikiRestApiAdapter(
        HttpClient httpClient,
        IConfigService configService)
    {
        _httpClient = httpClient;

        // The trailing slash is trimmed and then re-added after api/v4, so relative paths such as
        // "projects/1/wikis" append to api/v4 instead of replacing its last segment.
        var host = configService.Config.GitConfig.Host.TrimEnd('/');
        _httpClient.BaseAddress = new Uri($"{host}/api/v4/");
        // Clearing drops headers already present on the injected client, so Accept and
        // PRIVATE-TOKEN are each sent once.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", configService.Config.GitConfig.AccessToken);
    }

    public async Task<IReadOnlyList<GitLabWikiPageSummary>> ListPagesAsync(long projectId, CancellationToken cancellationToken = default)
    {
        // with_content=0 requests summaries only; GetFromJsonAsync throws on a non-success status,
        // and a null JSON body is returned as an empty list.
        var pages = await _httpClient.GetFromJsonAsync<List<WikiPageDto>>(
            $"projects/{projectId}/wikis?with_content=0",
            cancellationToken);

        if (pages is null)
            return [];

        return pages
            .Select(item => new GitLabWikiPageSummary(
                Slug: item.Slug ?? string.Empty,
                Title: item.Title ?? string.Empty,
                Format: item.Format ?? DefaultFormat))
            .ToList();
    }

    public async Task<GitLabWikiPage?> GetPageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        // The slug is trimmed and fully escaped, so a nested slug "a/b" travels as "a%2Fb" and
        // stays one path segment.
        var endpoint = $"projects/{projectId}/wikis/{EncodeSlug(slug)}?render_html=false";
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var item = await response.Content.ReadFromJsonAsync<WikiPageDto>(cancellationToken);
        // The requested slug is the fallback when the response omits one.
        return item is null ? null : MapPage(item, slug);
    }

    public async Task<IReadOnlyList<GitLabWikiSearchHit>> SearchAsync(long projectId, string query, CancellationToken cancellationToken = default)
    {
        // Only the first page of up to 50 hits is fetched; there is no paging loop.
        var endpoint = $"projects/{projectId}/search?scope=wiki_blobs&per_page=50&search={Uri.EscapeDataString(query)}";
        var hits = await _httpClient.GetFromJsonAsync<List<WikiSearchHitDto>>(endpoint, cancellationToken);

        if (hits is null)
            return [];

        return hits
            .Select(item => new GitLabWikiSearchHit(
                Slug: ToSlug(item.Path ?? item.Filename ?? string.Empty),
                StartLine: item.StartLine,
                Data: item.Data ?? string.Empty))
            .ToList();
    }

    public async Task<GitLabWikiPage> CreatePageAsync(long projectId, string title, string content, string format, CancellationToken cancellationToken = default)
    {
        // No slug is sent on create, so if the response lacks one the title becomes the returned
        // slug.
        var payload = new WikiWriteDto(title, content, NormalizeFormat(format));
        using var response = await _httpClient.PostAsJsonAsync($"projects/{projectId}/wikis", payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await ReadPageAsync(response, title, cancellationToken);
    }

    public async Task<GitLabWikiPage> UpdatePageAsync(long projectId, string slug, string title, string content, string format, CancellationToken cancellationToken = default)
    {
        var payload = new WikiWriteDto(title, content, NormalizeFormat(format));
        using var response = await _httpClient.PutAsJsonAsync($"projects/{projectId}/wikis/{EncodeSlug(slug)}", payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await ReadPageAsync(response, slug, cancellationToken);
    }

    public async Task DeletePageAsync(long projectId, string slug, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"projects/{projectId}/wikis/{EncodeSlug(slug)}", cancellationToken);

        // A page that is already gone counts as deleted, which makes repeated deletes harmless.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Shared by create and update to read the written page back; an empty or null JSON body throws
    /// HttpRequestException.
    /// </summary>
    private static async Task<GitLabWikiPage> ReadPageAsync(
        HttpResponseMessage response,
        string fallbackSlug,
        CancellationToken cancellationToken)
    {
        var item = await response.Content.ReadFromJsonAsync<WikiPageDto>(cancellationToken)
            ?? throw new HttpRequestException("GitLab wiki write returned no content.");

        return MapPage(item, fallbackSlug);
    }

    private static GitLabWikiPage MapPage(WikiPageDto dto, string fallbackSlug)
    {
        return new GitLabWikiPage(
            Slug: dto.Slug ?? fallbackSlug,
            Title: dto.Title ?? string.Empty,
            Content: dto.Content ?? string.Empty,
            Format: dto.Format ?? DefaultFormat);
    }

    /// <summary>
    /// A blank format becomes markdown; otherwise only surrounding spaces are removed, e.g. " rdoc
    /// " becomes "rdoc".
    /// </summary>
    private static string NormalizeFormat(string? format)
    {
        return string.IsNullOrWhiteSpace(format)
            ? DefaultFormat
            : format.Trim();
    }

    private static string EncodeSlug(string slug)
    {
        return Uri.EscapeDataString(slug.Trim());
    }

    private static string ToSlug(string path)
    {
        var trimmed = path.Trim();

        foreach (var extension in WikiExtensions)
        {
            // Matching ignores case, so "Home.MD" becomes "Home".
            if (trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[..^extension.Length];
            }
        }

        return trimmed;
    }

    private sealed record WikiPageDto(
        [property: JsonPropertyName("slug")] string? Slug,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("content")] string? Content,
        [property: JsonPropertyName("format")] string? Format);

    private sealed record WikiWriteDto(
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("format")] string Format);

    private sealed record WikiSearchHitDto(
        [property: JsonPropertyName("path")] string? Path,
        [property: JsonPropertyName("filename")] string? Filename,
        [property: JsonPropertyName("startline")] long StartLine,
        [property: JsonPropertyName("data")] string? Data);
}
