// Stand-in for a GitLab server: the git side of a project. Each project is a bare repository under
// the data folder; branches, files, trees, commits, diffs, compare, blame and blob search are read
// from it with the git command, merges are made in it, and git's smart HTTP is served from it.
using System.Diagnostics;
using System.Text;

namespace GitLabStandIn;

public sealed record GitResult(int ExitCode, string Output, string Error);

/// <summary>One file's change in a unified patch.</summary>
public sealed record FileDiff(string OldPath, string NewPath, bool NewFile, bool DeletedFile, bool RenamedFile, string Diff);

public sealed class GitRepo(string path)
{
    public string Path { get; } = path;

    public static async Task<GitResult> RunAsync(string workingDirectory, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in new[] { "-c", "user.name=GitLab", "-c", "user.email=gitlab@localhost" }.Concat(arguments))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        return new GitResult(process.ExitCode, await output, await error);
    }

    public Task<GitResult> RunAsync(params string[] arguments) => RunAsync(Path, arguments);

    public async Task<string> OutputAsync(params string[] arguments)
    {
        var result = await RunAsync(arguments);
        if (result.ExitCode != 0)
        {
            throw new GitLabError(404, result.Error.Trim());
        }

        return result.Output;
    }

    /// <summary>Creates the bare repository with a first commit of <paramref name="files"/> on <paramref name="branch"/>.</summary>
    public async Task CreateAsync(string branch, IReadOnlyDictionary<string, string> files)
    {
        if (Directory.Exists(Path))
        {
            return;
        }

        Directory.CreateDirectory(Path);
        await RunAsync("init", "--bare", "--initial-branch=" + branch);
        string work = Directory.CreateTempSubdirectory("gitlab-seed-").FullName;
        try
        {
            await RunAsync(work, ["init", "--initial-branch=" + branch]);
            foreach (var (name, content) in files.Count == 0 ? new Dictionary<string, string> { ["README.md"] = "# Project\n" } : files)
            {
                string file = System.IO.Path.Combine(work, name);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, content);
            }

            await RunAsync(work, ["add", "-A"]);
            await RunAsync(work, ["commit", "-m", "Initial commit"]);
            await RunAsync(work, ["push", Path, branch]);
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }
    }

    public async Task<string?> ResolveAsync(string reference)
    {
        var result = await RunAsync("rev-parse", "--verify", "--quiet", reference + "^{commit}");
        return result.ExitCode == 0 ? result.Output.Trim() : null;
    }

    public async Task<List<(string Name, string Sha)>> BranchesAsync() =>
        (await OutputAsync("for-each-ref", "--format=%(refname:short)%09%(objectname)", "refs/heads"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Select(parts => (parts[0], parts[1]))
            .ToList();

    public Task SetBranchAsync(string name, string sha) => OutputAsync("update-ref", "refs/heads/" + name, sha);

    public Task DeleteBranchAsync(string name) => RunAsync("update-ref", "-d", "refs/heads/" + name);

    /// <summary>Merges <paramref name="source"/> into <paramref name="target"/>; null when they conflict.</summary>
    public async Task<string?> MergeAsync(string source, string target, string message)
    {
        string targetSha = (await ResolveAsync(target))!;
        var tree = await RunAsync("merge-tree", "--write-tree", target, source);
        if (tree.ExitCode != 0)
        {
            return null;
        }

        string commit = (await OutputAsync("commit-tree", tree.Output.Split('\n')[0].Trim(), "-p", targetSha, "-p", (await ResolveAsync(source))!, "-m", message)).Trim();
        await OutputAsync("update-ref", "refs/heads/" + target, commit, targetSha);
        return commit;
    }

    public async Task<bool> CanMergeAsync(string source, string target) =>
        (await RunAsync("merge-tree", "--write-tree", target, source)).ExitCode == 0;

    public async Task<List<FileDiff>> DiffAsync(params string[] arguments) =>
        ParsePatch(await OutputAsync(["diff", "--no-color", "-M", .. arguments]));

    public static List<FileDiff> ParsePatch(string patch)
    {
        var diffs = new List<FileDiff>();
        foreach (string chunk in ("\n" + patch).Split("\ndiff --git ", StringSplitOptions.RemoveEmptyEntries).Where(chunk => chunk.Trim().Length > 0))
        {
            string[] lines = chunk.Split('\n');
            string header = lines[0];
            string oldPath = lines.FirstOrDefault(line => line.StartsWith("rename from "))?[12..] ?? lines.FirstOrDefault(line => line.StartsWith("--- a/"))?[6..] ?? "";
            string newPath = lines.FirstOrDefault(line => line.StartsWith("rename to "))?[10..] ?? lines.FirstOrDefault(line => line.StartsWith("+++ b/"))?[6..] ?? "";
            bool newFile = lines.Any(line => line.StartsWith("new file mode"));
            bool deletedFile = lines.Any(line => line.StartsWith("deleted file mode"));
            if (oldPath.Length == 0 && newPath.Length == 0)
            {
                // A binary or mode-only change names its paths in the header alone: "a/x b/x".
                oldPath = newPath = header[2..(header.Length / 2)];
            }

            oldPath = oldPath.Length == 0 ? newPath : oldPath;
            newPath = newPath.Length == 0 ? oldPath : newPath;
            int hunk = Array.FindIndex(lines, line => line.StartsWith("@@"));
            string body = hunk < 0 ? "" : string.Join('\n', lines[hunk..]).TrimEnd('\n') + "\n";
            diffs.Add(new FileDiff(oldPath, newPath, newFile, deletedFile, oldPath != newPath, body));
        }

        return diffs;
    }

    public async Task<List<Dictionary<string, object?>>> LogAsync(string range, string? path, int skip, int count)
    {
        var arguments = new List<string> { "log", "--format=%H%x1f%s%x1f%B%x1f%an%x1f%ae%x1f%aI%x1f%P%x1e", "--skip=" + skip, "--max-count=" + count, range };
        if (!string.IsNullOrEmpty(path))
        {
            arguments.AddRange(["--", path]);
        }

        return (await OutputAsync([.. arguments]))
            .Split('\x1e', StringSplitOptions.RemoveEmptyEntries)
            .Where(record => record.Trim().Length > 0)
            .Select(record => CommitJson(record.TrimStart('\n').Split('\x1f')))
            .ToList();
    }

    public async Task<Dictionary<string, object?>> CommitAsync(string sha)
    {
        var commit = (await LogAsync(sha, null, 0, 1)).FirstOrDefault() ?? throw new GitLabError(404, "Commit Not Found");
        int additions = 0, deletions = 0;
        foreach (string line in (await OutputAsync("show", "--numstat", "--format=", (string)commit["id"]!)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = line.Split('\t');
            additions += int.TryParse(parts[0], out int added) ? added : 0;
            deletions += int.TryParse(parts[1], out int deleted) ? deleted : 0;
        }

        commit["stats"] = new { additions, deletions, total = additions + deletions };
        return commit;
    }

    private static Dictionary<string, object?> CommitJson(string[] fields) => new()
    {
        ["id"] = fields[0],
        ["short_id"] = fields[0][..8],
        ["title"] = fields[1],
        ["message"] = fields[2].TrimEnd('\n'),
        ["author_name"] = fields[3],
        ["author_email"] = fields[4],
        ["authored_date"] = fields[5],
        ["created_at"] = fields[5],
        ["parent_ids"] = fields[6].Split(' ', StringSplitOptions.RemoveEmptyEntries),
    };

    public async Task<List<Dictionary<string, object?>>> BlameAsync(string reference, string file, int start, int end)
    {
        string output = await OutputAsync("blame", "--line-porcelain", "-L", $"{start},{end}", reference, "--", file);
        var ranges = new List<Dictionary<string, object?>>();
        string sha = "", author = "", time = "", lastSha = "";
        foreach (string line in output.Split('\n'))
        {
            if (line.StartsWith('\t'))
            {
                if (ranges.Count == 0 || lastSha != sha)
                {
                    lastSha = sha;
                    ranges.Add(new() { ["commit"] = new { id = sha, short_id = sha[..8], author_name = author, authored_date = time }, ["lines"] = new List<string>() });
                }

                ((List<string>)ranges[^1]["lines"]!).Add(line[1..]);
            }
            else if (line.StartsWith("author "))
            {
                author = line[7..];
            }
            else if (line.StartsWith("author-time "))
            {
                time = DateTimeOffset.FromUnixTimeSeconds(long.Parse(line[12..])).ToString("O");
            }
            else if (line.Length >= 40 && line.Split(' ')[0].Length == 40)
            {
                sha = line[..40];
            }
        }

        return ranges;
    }

    /// <summary>Answers a smart HTTP request through <c>git http-backend</c>, with receive-pack on.</summary>
    public static async Task ServeHttpAsync(HttpContext context, string projectRoot, string pathInfo, string user)
    {
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        var startInfo = new ProcessStartInfo("git")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in new[] { "-c", "http.receivepack=true", "http-backend" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment["GIT_PROJECT_ROOT"] = projectRoot;
        startInfo.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        startInfo.Environment["PATH_INFO"] = pathInfo;
        startInfo.Environment["REQUEST_METHOD"] = context.Request.Method;
        startInfo.Environment["QUERY_STRING"] = context.Request.QueryString.Value?.TrimStart('?') ?? "";
        startInfo.Environment["CONTENT_TYPE"] = context.Request.ContentType ?? "";
        startInfo.Environment["CONTENT_LENGTH"] = body.Length.ToString();
        startInfo.Environment["REMOTE_USER"] = user;
        startInfo.Environment["REMOTE_ADDR"] = "127.0.0.1";
        if (context.Request.Headers.ContentEncoding.Count > 0)
        {
            startInfo.Environment["HTTP_CONTENT_ENCODING"] = context.Request.Headers.ContentEncoding.ToString();
        }

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        var copyIn = Task.Run(async () =>
        {
            body.Position = 0;
            await body.CopyToAsync(process.StandardInput.BaseStream);
            process.StandardInput.Close();
        });
        using var output = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(output);
        await copyIn;
        await process.WaitForExitAsync();
        await error;

        byte[] bytes = output.ToArray();
        int split = IndexOf(bytes, "\r\n\r\n"u8.ToArray(), out int separator);
        string headers = Encoding.ASCII.GetString(bytes, 0, Math.Max(0, split));
        foreach (string header in headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = header.IndexOf(':');
            string name = header[..colon].Trim();
            string value = header[(colon + 1)..].Trim();
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = int.Parse(value[..3]);
            }
            else
            {
                context.Response.Headers[name] = value;
            }
        }

        await context.Response.Body.WriteAsync(bytes.AsMemory(split < 0 ? 0 : split + separator));
    }

    private static int IndexOf(byte[] data, byte[] pattern, out int length)
    {
        for (int i = 0; i + 1 < data.Length; i++)
        {
            if (data.AsSpan(i).StartsWith(pattern))
            {
                length = pattern.Length;
                return i;
            }

            if (data.AsSpan(i).StartsWith("\n\n"u8))
            {
                length = 2;
                return i;
            }
        }

        length = 0;
        return -1;
    }
}

/// <summary>An answer outside 2xx, with GitLab's <c>{"message": ...}</c> body.</summary>
public sealed class GitLabError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
