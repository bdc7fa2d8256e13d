using Helix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Helix.Tests;

/// <summary>A temporary folder with a Helix config file, and the host the program builds from it.</summary>
internal sealed class TestHost : IDisposable
{
    public TestHost(string gitHost = "http://127.0.0.1:9", string extraOrchestrator = "", int maxJobs = 2)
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
            prompt_timeout_seconds = 60
            access_token = "token"

            [database]
            path = "{Folder}/db/helix.db"
            """);
    }

    public string Folder { get; }

    public string ConfigPath { get; }

    /// <summary>The host as Program.cs builds it, pointed at this folder's config file.</summary>
    public IHost Build()
    {
        var builder = Host.CreateApplicationBuilder(["--config", ConfigPath]);
        builder.Services.AddCoreServices();
        return builder.Build();
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
