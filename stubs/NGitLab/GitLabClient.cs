// Stand-in for the NGitLab client library, which no package registry here serves. It makes the
// real GitLab REST v4 calls with HttpClient and System.Text.Json, for the members Helix calls only.
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NGitLab.Models;

namespace NGitLab;

/// <summary>A GitLab answer outside 2xx.</summary>
public class GitLabException : Exception
{
    public GitLabException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

public class GitLabClient
{
    private readonly Api _api;

    public GitLabClient(string hostUrl, string apiToken)
    {
        _api = new Api(hostUrl, apiToken);
        Users = new UserClient(_api);
        Projects = new ProjectClient(_api);
        Issues = new IssueClient(_api);
        MergeRequests = new MergeRequestClient(_api, "merge_requests");
        Labels = new LabelClient(_api);
    }

    public UserClient Users { get; }
    public ProjectClient Projects { get; }
    public IssueClient Issues { get; }
    public MergeRequestClient MergeRequests { get; }
    public LabelClient Labels { get; }

    public MilestoneClient GetMilestone(ProjectId projectId) => new(_api, projectId);

    public MergeRequestClient GetMergeRequest(ProjectId projectId) => new(_api, $"projects/{projectId}/merge_requests");

    public RepositoryClient GetRepository(ProjectId projectId) => new(_api, projectId);

    public ProjectIssueNoteClient GetProjectIssueNoteClient(ProjectId projectId) => new(_api, projectId);
}

/// <summary>The HTTP calls and JSON mapping behind every client.</summary>
internal sealed class Api
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private const int PageSize = 100;
    private readonly HttpClient _http;

    public Api(string hostUrl, string token)
    {
        _http = new HttpClient { BaseAddress = new Uri(hostUrl.TrimEnd('/') + "/api/v4/") };
        _http.DefaultRequestHeaders.Add("PRIVATE-TOKEN", token);
    }

    public T Send<T>(HttpMethod method, string path, object? body = null) =>
        SendAsync<T>(method, path, body, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new GitLabException($"{method} {path} answered {(int)response.StatusCode}: {text}", response.StatusCode);
        }

        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }

    public IEnumerable<T> GetAll<T>(string path) => GetAllAsync<T>(path).ToBlockingEnumerable();

    public async IAsyncEnumerable<T> GetAllAsync<T>(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var separator = path.Contains('?') ? '&' : '?';
        for (var page = 1; ; page++)
        {
            var items = await SendAsync<List<T>>(HttpMethod.Get, $"{path}{separator}per_page={PageSize}&page={page}", null, cancellationToken);
            foreach (var item in items)
            {
                yield return item;
            }

            // Paging stops at the first page with fewer than PageSize items, so a total that is a
            // multiple of 100 costs one extra request. The real NGitLab follows the next-page link
            // that GitLab sends in its response headers.
            if (items.Count < PageSize)
            {
                yield break;
            }
        }
    }

    public static string Query(params (string Name, object? Value)[] parameters) =>
        string.Join('&', parameters
            .Where(parameter => parameter.Value is not null)
            .Select(parameter => parameter.Name + "=" + Uri.EscapeDataString(parameter.Value switch
            {
                bool flag => flag ? "true" : "false",
                Enum value => value.ToString().ToLowerInvariant(),
                _ => Convert.ToString(parameter.Value, System.Globalization.CultureInfo.InvariantCulture)!,
            })));
}

public class UserClient
{
    private readonly Api _api;

    internal UserClient(Api api) => _api = api;

    public Session Current => _api.Send<Session>(HttpMethod.Get, "user");
}

public class ProjectClient
{
    private readonly Api _api;

    internal ProjectClient(Api api) => _api = api;

    /// <summary>
    /// Only archived, sort and min_access_level are sent, and any other ProjectQuery setting is
    /// dropped, unlike the real client.
    /// </summary>
    public IAsyncEnumerable<Project> GetAsync(ProjectQuery query) => _api.GetAllAsync<Project>("projects?" + Api.Query(
        ("archived", query.Archived),
        ("sort", query.Ascending ? "asc" : "desc"),
        ("min_access_level", query.MinAccessLevel is { } level ? (int)level : null)));

    /// <summary>
    /// The query argument is ignored here, while the real client turns its options into request
    /// parameters.
    /// </summary>
    public Task<Project> GetAsync(ProjectId projectId, SingleProjectQuery query, CancellationToken cancellationToken = default) =>
        _api.SendAsync<Project>(HttpMethod.Get, $"projects/{projectId}", null, cancellationToken);
}

public class IssueClient
{
    private readonly Api _api;

    internal IssueClient(Api api) => _api = api;

    /// <summary>
    /// Only scope, state and assignee_id are sent. Other IssueQuery filters that the real client
    /// supports, such as labels, are dropped.
    /// </summary>
    public IAsyncEnumerable<Issue> GetAsync(IssueQuery query) => _api.GetAllAsync<Issue>("issues?" + Api.Query(
        ("scope", query.Scope),
        ("state", query.State),
        ("assignee_id", query.AssigneeId)));

    public Task<Issue> GetAsync(long projectId, long issueIid, CancellationToken cancellationToken = default) =>
        _api.SendAsync<Issue>(HttpMethod.Get, $"projects/{projectId}/issues/{issueIid}", null, cancellationToken);

    public Task<Issue> EditAsync(IssueEdit edit, CancellationToken cancellationToken = default) =>
        _api.SendAsync<Issue>(HttpMethod.Put, $"projects/{edit.ProjectId}/issues/{edit.IssueId}", edit, cancellationToken);

    public Task<Issue> CreateAsync(IssueCreate create, CancellationToken cancellationToken = default) =>
        _api.SendAsync<Issue>(HttpMethod.Post, $"projects/{create.ProjectId}/issues", create, cancellationToken);

    public IAsyncEnumerable<ResourceStateEvent> ResourceStateEventsAsync(long projectId, long issueIid) =>
        _api.GetAllAsync<ResourceStateEvent>($"projects/{projectId}/issues/{issueIid}/resource_state_events");

    public IAsyncEnumerable<ResourceLabelEvent> ResourceLabelEventsAsync(long projectId, long issueIid) =>
        _api.GetAllAsync<ResourceLabelEvent>($"projects/{projectId}/issues/{issueIid}/resource_label_events");
}

public class ProjectIssueNoteClient
{
    private readonly Api _api;
    private readonly ProjectId _projectId;

    internal ProjectIssueNoteClient(Api api, ProjectId projectId)
    {
        _api = api;
        _projectId = projectId;
    }

    public IEnumerable<ProjectIssueNote> ForIssue(long issueIid) =>
        _api.GetAll<ProjectIssueNote>($"projects/{_projectId}/issues/{issueIid}/notes?sort=asc&order_by=created_at");

    public ProjectIssueNote Create(ProjectIssueNoteCreate create) =>
        _api.Send<ProjectIssueNote>(HttpMethod.Post, $"projects/{_projectId}/issues/{create.IssueId}/notes", create);
}

/// <summary>Merge requests across all projects ("merge_requests") or of one project.</summary>
public class MergeRequestClient
{
    private readonly Api _api;
    private readonly string _path;

    internal MergeRequestClient(Api api, string path)
    {
        _api = api;
        _path = path;
    }

    public IEnumerable<MergeRequest> All => _api.GetAll<MergeRequest>(_path);

    public MergeRequest this[long iid] => _api.Send<MergeRequest>(HttpMethod.Get, $"{_path}/{iid}");

    /// <summary>
    /// As with issues, only these five filters reach GitLab, and the rest of MergeRequestQuery is
    /// dropped, unlike the real client.
    /// </summary>
    public IEnumerable<MergeRequest> Get(MergeRequestQuery query) => _api.GetAll<MergeRequest>(_path + "?" + Api.Query(
        ("scope", query.Scope),
        ("state", query.State),
        ("assignee_id", query.AssigneeId),
        ("source_branch", query.SourceBranch),
        ("target_branch", query.TargetBranch)));

    public IEnumerable<MergeRequest> AllInState(MergeRequestState state) => Get(new MergeRequestQuery { State = state });

    public MergeRequest Create(MergeRequestCreate create) => _api.Send<MergeRequest>(HttpMethod.Post, _path, create);

    public MergeRequest Update(long iid, MergeRequestUpdate update) => _api.Send<MergeRequest>(HttpMethod.Put, $"{_path}/{iid}", update);

    public MergeRequest Accept(long iid, MergeRequestMerge merge) => _api.Send<MergeRequest>(HttpMethod.Put, $"{_path}/{iid}/merge", merge);
}

public class MilestoneClient
{
    private readonly Api _api;
    private readonly ProjectId _projectId;

    internal MilestoneClient(Api api, ProjectId projectId)
    {
        _api = api;
        _projectId = projectId;
    }

    public IEnumerable<Milestone> All => _api.GetAll<Milestone>($"projects/{_projectId}/milestones");
}

public class RepositoryClient
{
    internal RepositoryClient(Api api, ProjectId projectId) => Branches = new BranchClient(api, projectId);

    public BranchClient Branches { get; }
}

public class BranchClient
{
    private readonly Api _api;
    private readonly ProjectId _projectId;

    internal BranchClient(Api api, ProjectId projectId)
    {
        _api = api;
        _projectId = projectId;
    }

    public IEnumerable<Branch> Search(string search) =>
        _api.GetAll<Branch>($"projects/{_projectId}/repository/branches?search={Uri.EscapeDataString(search)}");

    public Branch Create(BranchCreate create) =>
        _api.Send<Branch>(HttpMethod.Post, $"projects/{_projectId}/repository/branches", create);
}

public class LabelClient
{
    private readonly Api _api;

    internal LabelClient(Api api) => _api = api;

    public IEnumerable<Label> ForProject(long projectId) => _api.GetAll<Label>($"projects/{projectId}/labels");

    public Label CreateProjectLabel(long projectId, ProjectLabelCreate create) =>
        _api.Send<Label>(HttpMethod.Post, $"projects/{projectId}/labels", create);
}
