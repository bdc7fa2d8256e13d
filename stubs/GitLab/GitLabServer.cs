// Stand-in for a GitLab server (none can be had here): the REST v4 endpoints that Helix and its
// users call, over the in-memory state of Model.cs and the bare repositories of GitRepo.cs, and
// git's smart HTTP at each project's http_url_to_repo. The token in PRIVATE-TOKEN picks the user.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GitLabStandIn;

public sealed partial class GitLabServer
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<User> _users;
    private readonly List<Project> _projects = [];
    private readonly List<Issue> _issues = [];
    private readonly List<IssueLink> _links = [];
    private readonly List<MergeRequest> _mergeRequests = [];
    private readonly List<Todo> _todos = [];
    private long _nextId = 1;
    private string _baseUrl = "";

    private GitLabServer(Seed seed, string dataFolder)
    {
        _users = seed.Users;
        foreach (var project in seed.Projects)
        {
            _projects.Add(new Project { Seed = project, Repo = new GitRepo(Path.Combine(dataFolder, project.Path + ".git")) });
        }
    }

    /// <summary>Builds the stand-in: <c>--seed FILE</c> (default seed.json beside it), <c>--data FOLDER</c>, <c>--urls URL</c>.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        string seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        string dataFolder = Path.GetFullPath(builder.Configuration["data"] ?? ".gitlab-data");
        var seed = JsonSerializer.Deserialize<Seed>(await File.ReadAllTextAsync(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        var server = new GitLabServer(seed, dataFolder);
        foreach (var project in server._projects)
        {
            await project.Repo.CreateAsync(project.Seed.DefaultBranch, project.Seed.Files);
        }

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Run(server.DispatchAsync);
        return app;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private async Task DispatchAsync(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "/";
        if (GitPath().Match(path) is { Success: true } git)
        {
            await ServeGitAsync(context, git.Groups["repo"].Value, git.Groups["rest"].Value);
            return;
        }

        if (!path.StartsWith("/api/v4/", StringComparison.Ordinal))
        {
            context.Response.StatusCode = 404;
            return;
        }

        await _lock.WaitAsync();
        try
        {
            _baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            // Only the PRIVATE-TOKEN header identifies the user here, and every API path needs a
            // known token; GitLab also accepts a token in an Authorization Bearer header and
            // serves public resources without one.
            var user = _users.FirstOrDefault(u => u.Token == context.Request.Headers["PRIVATE-TOKEN"].ToString())
                ?? throw new GitLabError(401, "401 Unauthorized");
            var args = await Args.ReadAsync(context.Request);
            // The raw path keeps %2F inside a segment, so a file path or project path stays one segment.
            string[] segments = (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget ?? path)
                .Split('?')[0]["/api/v4/".Length..]
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();
            object? result = await RouteAsync(context.Request.Method, segments, args, user);
            if (context.Request.Method == "POST" && context.Response.StatusCode == 200)
            {
                context.Response.StatusCode = 201;
            }

            if (result is null)
            {
                context.Response.StatusCode = context.Request.Method == "DELETE" ? 204 : context.Response.StatusCode;
                return;
            }

            await context.Response.WriteAsJsonAsync(result, Json);
        }
        catch (GitLabError error)
        {
            context.Response.StatusCode = error.Status;
            await context.Response.WriteAsJsonAsync(new { message = error.Message }, Json);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task ServeGitAsync(HttpContext context, string repoPath, string rest)
    {
        string header = context.Request.Headers.Authorization.ToString();
        string? token = header.StartsWith("Basic ", StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2).ElementAtOrDefault(1)
            : null;
        var user = _users.FirstOrDefault(u => u.Token == token);
        var project = _projects.FirstOrDefault(p => p.Seed.Path == repoPath);
        if (user is null || project is null)
        {
            context.Response.StatusCode = 401;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"GitLab\"";
            return;
        }

        string root = Path.GetDirectoryName(project.Repo.Path)!;
        await GitRepo.ServeHttpAsync(context, root, "/" + Path.GetFileName(project.Repo.Path) + rest, user.Username);
    }

    [GeneratedRegex(@"^/(?<repo>.+?)\.git(?<rest>/.*)$")]
    private static partial Regex GitPath();

    [GeneratedRegex(@"@([A-Za-z0-9_][A-Za-z0-9_.\-]*)")]
    private static partial Regex Mention();

    /// <summary>
    /// Only close, fix and resolve forms followed by a bare #number count here; GitLab's default
    /// closing pattern also takes the -ing forms, the implement forms and cross-project references.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:close[sd]?|fix(?:e[sd])?|resolve[sd]?)\s+#(\d+)")]
    private static partial Regex ClosingReference();

    private long NextId() => _nextId++;

    private Project ProjectOf(string idOrPath) =>
        _projects.FirstOrDefault(p => p.Id.ToString() == idOrPath || p.Seed.Path == idOrPath) ?? throw new GitLabError(404, "404 Project Not Found");

    private Issue IssueOf(Project project, string iid) =>
        _issues.FirstOrDefault(i => i.ProjectId == project.Id && i.Iid.ToString() == iid) ?? throw new GitLabError(404, "404 Issue Not Found");

    private MergeRequest MergeRequestOf(Project project, string iid) =>
        _mergeRequests.FirstOrDefault(m => m.ProjectId == project.Id && m.Iid.ToString() == iid) ?? throw new GitLabError(404, "404 Merge Request Not Found");

    private User UserOf(string id) =>
        _users.FirstOrDefault(u => u.Id.ToString() == id) ?? throw new GitLabError(404, "404 User Not Found");

    private static IEnumerable<T> Page<T>(IEnumerable<T> items, Args args)
    {
        // per_page is not capped in this stub, while GitLab limits a page to 100 items.
        int perPage = int.TryParse(args["per_page"], out int size) ? size : 20;
        int page = int.TryParse(args["page"], out int number) ? number : 1;
        return items.Skip((page - 1) * perPage).Take(perPage);
    }

    /// <summary>Gives every mentioned user other than the author a pending todo on the issue.</summary>
    private void AddMentionTodos(Issue issue, User author, string text)
    {
        foreach (var user in Mention().Matches(text).Select(m => _users.FirstOrDefault(u => u.Username == m.Groups[1].Value)).OfType<User>().Distinct())
        {
            if (user != author)
            {
                _todos.Add(new Todo { Id = NextId(), User = user, Author = author, Issue = issue });
            }
        }
    }

    private static List<string> SplitLabels(string? labels) =>
        (labels ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();

    private string ProjectUrl(Project project) => $"{_baseUrl}/{project.Seed.Path}";
}
