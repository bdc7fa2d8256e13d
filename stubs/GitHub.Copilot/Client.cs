// Stand-in for the GitHub Copilot SDK and the model behind it (neither is served here). The client
// keeps the MCP servers registered with it; a session hands its events to the On<T> handlers and
// answers each prompt as a model that acts only on the "/call <tool> <JSON>" lines written in it.
using GitHub.Copilot.Rpc;

namespace GitHub.Copilot;

public sealed class CopilotClientOptions
{
    public string GitHubToken { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
}

public sealed class CopilotClient : IAsyncDisposable
{
    private bool _started;

    /// <summary>The stand-in model works with no token and touches no files, so the options are not kept.</summary>
    public CopilotClient(CopilotClientOptions options)
    {
    }

    public ClientRpc Rpc { get; } = new();

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _started = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _started = false;
        return Task.CompletedTask;
    }

    public Task<CopilotSession> CreateSessionAsync(SessionConfig config, CancellationToken cancellationToken = default)
    {
        if (!_started)
        {
            throw new InvalidOperationException("The Copilot client is not started.");
        }

        // Servers named in the session config win over the enabled client-level registrations of the same name.
        var servers = Rpc.Mcp.Config.EnabledServers.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var (name, server) in config.McpServers ?? new Dictionary<string, McpServerConfig>())
        {
            if (server is McpHttpServerConfig http)
            {
                servers[name] = http;
            }
        }

        return Task.FromResult(new CopilotSession(config, servers));
    }

    public ValueTask DisposeAsync()
    {
        _started = false;
        return ValueTask.CompletedTask;
    }
}

public delegate Task<PermissionRequestResult> PermissionRequestHandler(PermissionRequest request);

public sealed class PermissionRequest
{
    public string Kind { get; init; } = "";
}

public sealed class PermissionRequestResult
{
    public string Kind { get; init; } = "";
}

public static class PermissionHandler
{
    public static readonly PermissionRequestHandler ApproveAll =
        _ => Task.FromResult(new PermissionRequestResult { Kind = "approved" });
}

/// <summary>The stand-in model has no built-in tools, so excluding some changes nothing.</summary>
public sealed class ToolSet
{
    public ToolSet AddBuiltIn(params string[] names) => this;
}

public enum SystemMessageMode
{
    Append,
    Replace,
}

public sealed class SystemMessageConfig
{
    public SystemMessageMode Mode { get; set; }
    public string Content { get; set; } = "";
}

public sealed class ProviderConfig
{
    public string Type { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
    public string ModelId { get; set; } = "";
    public string? WireApi { get; set; }
    public int? MaxPromptTokens { get; set; }
    public int? MaxOutputTokens { get; set; }
}

public class McpServerConfig
{
}

public sealed class McpHttpServerConfig : McpServerConfig
{
    public string Url { get; set; } = "";
    public List<string> Tools { get; set; } = [];
}

public sealed class SessionConfig
{
    public PermissionRequestHandler? OnPermissionRequest { get; set; }
    public string GitHubToken { get; set; } = "";
    public bool EnableHostGitOperations { get; set; }
    public bool CoauthorEnabled { get; set; }
    public ToolSet ExcludedTools { get; set; } = new();
    public SystemMessageConfig? SystemMessage { get; set; }
    public string Model { get; set; } = "";
    public ProviderConfig? Provider { get; set; }
    public IDictionary<string, McpServerConfig>? McpServers { get; set; }
}
