using Helix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Helix.Tests;

/// <summary>A temporary folder with a Helix config file, and the host the program builds from it.</summary>
internal sealed class TestHost : IDisposable
{
    public TestHost(string gitHost = "http://127.0.0.1:9", string extraOrchestrator = "", int maxJobs = 2, int promptTimeout = 60)
    {
        Folder = Directory.CreateTempSubdirectory("helix-test-").FullName;
        ConfigPath = Path.Combine(Folder, "helix.toml");
        File.WriteAllText(ConfigPath, $"""
            [git]
            type = "gitlab"
            host = "{gitHost}"
            access_token = "helix-bot-token"

            [orchestrator]
            poll_interval = 1
            max_jobs = {maxJobs}
            max_retry_attempts = 1
            retry_base_delay = 1
            workspace_dir = "{Folder}/workspace"
            {extraOrchestrator}

            [provider]
            type = "github-copilot"
            model = "stand-in"
            prompt_timeout_seconds = {promptTimeout}
            access_token = "token"

            [database]
            path = "{Folder}/db/helix.db"
            """);
    }

    public string Folder { get; }

    /// <summary>Points <c>[git].host</c> at <paramref name="url"/>, known once the stand-in has started.</summary>
    public void PointAt(string url) =>
        File.WriteAllText(ConfigPath, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(ConfigPath), "host = \".*\"", $"host = \"{url}\""));

    public string ConfigPath { get; }

    /// <summary>The host as Program.cs builds it, pointed at this folder's config file.</summary>
    public IHost Build()
    {
        var builder = Host.CreateApplicationBuilder(["--config", ConfigPath]);
        builder.Services.AddCoreServices();
        return builder.Build();
    }

    /// <summary>Puts stubs/docker first on PATH, with its state in the test's folder.</summary>
    public void UseDockerStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Helix.sln")))
        {
            root = root.Parent!;
        }

        string docker = Path.Combine(root.FullName, "stubs", "docker");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(docker, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", docker + Path.PathSeparator + path);
        }

        Environment.SetEnvironmentVariable("HELIX_DOCKER_STATE", Path.Combine(Folder, "docker"));
    }

    /// <summary>
    /// Builds the host and starts its first <paramref name="count"/> hosted services, in the
    /// program's order: database, poller, dispatcher.
    /// </summary>
    public async Task<IHost> StartAsync(int count = 3)
    {
        IHost host = Build();
        foreach (var service in host.Services.GetServices<IHostedService>().Take(count))
        {
            await service.StartAsync(CancellationToken.None);
        }

        _started.Add(host);
        return host;
    }

    private readonly List<IHost> _started = [];

    public void Dispose()
    {
        foreach (var host in _started)
        {
            foreach (var service in host.Services.GetServices<IHostedService>().Reverse())
            {
                service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }

            host.Dispose();
        }

        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
