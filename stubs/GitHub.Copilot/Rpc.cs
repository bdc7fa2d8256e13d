// Stand-in for the GitHub Copilot SDK's RPC surface (not served here): the MCP server registry
// that a client and a session keep, with only the members Helix calls.
namespace GitHub.Copilot.Rpc;

/// <summary>The client-level MCP registry: registered servers and which of them are enabled.</summary>
public sealed class McpConfigApi
{
    private readonly Dictionary<string, McpHttpServerConfig> _servers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _enabled = new(StringComparer.Ordinal);

    /// <summary>The registered servers that are enabled; only these join a new session.</summary>
    internal IEnumerable<KeyValuePair<string, McpHttpServerConfig>> EnabledServers => _servers.Where(pair => _enabled.Contains(pair.Key));

    public Task RemoveAsync(string name, CancellationToken cancellationToken = default)
    {
        if (!_servers.Remove(name))
        {
            throw new InvalidOperationException($"MCP server '{name}' is not registered.");
        }

        _enabled.Remove(name);
        return Task.CompletedTask;
    }

    public Task AddAsync(string name, McpHttpServerConfig config, CancellationToken cancellationToken = default)
    {
        _servers[name] = config;
        return Task.CompletedTask;
    }

    public Task EnableAsync(List<string> names, CancellationToken cancellationToken = default)
    {
        foreach (var name in names.Where(_servers.ContainsKey))
        {
            _enabled.Add(name);
        }

        return Task.CompletedTask;
    }

    public Task ReloadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<McpConfigList> ListAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new McpConfigList { Servers = _servers.ToDictionary(pair => pair.Key, pair => (McpServerConfig)pair.Value) });
}

public sealed class McpConfigList
{
    public IReadOnlyDictionary<string, McpServerConfig>? Servers { get; init; }
}

public sealed class ClientMcpApi
{
    public McpConfigApi Config { get; } = new();
}

public sealed class ClientRpc
{
    public ClientMcpApi Mcp { get; } = new();
}

public sealed class McpServer
{
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string Source { get; init; } = "";
    public string? Error { get; init; }
}

public sealed class McpServerList
{
    public List<McpServer>? Servers { get; init; }
}

/// <summary>The session-level view of its MCP servers.</summary>
public sealed class SessionMcpApi
{
    private readonly Dictionary<string, McpServer> _servers = new(StringComparer.Ordinal);

    internal void Set(McpServer server) => _servers[server.Name] = server;

    public Task EnableAsync(string name, CancellationToken cancellationToken = default)
    {
        if (!_servers.TryGetValue(name, out var server))
        {
            throw new InvalidOperationException($"MCP server '{name}' is not configured for this session.");
        }

        _servers[name] = new McpServer { Name = name, Status = "connected", Source = server.Source, Error = server.Error };
        return Task.CompletedTask;
    }

    public Task<McpServerList> ListAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new McpServerList { Servers = _servers.Values.ToList() });
}

public sealed class SessionRpc
{
    public SessionMcpApi Mcp { get; } = new();
}
