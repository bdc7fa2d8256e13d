// Stand-in for a GitHub Copilot SDK session and its model (neither is served here). It does not
// reason: it acts on the lines of the prompt that read "/call <tool_name> <JSON object>" by calling
// those tools, in order, on the MCP server registered as "helix", and answers with what each call
// returned. A prompt without such a line is answered with the names of the tools the server offers.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GitHub.Copilot.Rpc;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace GitHub.Copilot;

public sealed partial class CopilotSession : IAsyncDisposable
{
    private const string ServerName = "helix";
    private readonly SessionConfig _config;
    private readonly IReadOnlyDictionary<string, McpHttpServerConfig> _servers;
    private readonly List<(Type Type, Action<SessionEvent> Handler)> _handlers = [];
    private readonly Lock _handlersLock = new();
    private McpClient? _mcpClient;

    internal CopilotSession(SessionConfig config, IReadOnlyDictionary<string, McpHttpServerConfig> servers)
    {
        _config = config;
        _servers = servers;
    }

    public SessionRpc Rpc { get; } = new();

    public IDisposable On<TEvent>(Action<TEvent> handler) where TEvent : SessionEvent
    {
        var entry = (typeof(TEvent), (Action<SessionEvent>)(e => handler((TEvent)e)));
        lock (_handlersLock)
        {
            _handlers.Add(entry);
        }

        return new Subscription(() =>
        {
            lock (_handlersLock)
            {
                _handlers.Remove(entry);
            }
        });
    }

    public async Task<AssistantMessageEvent?> SendAndWaitAsync(string prompt, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout is { } limit)
        {
            timeoutSource.CancelAfter(limit);
        }

        try
        {
            var content = await AnswerAsync(prompt, timeoutSource.Token);
            var message = new AssistantMessageEvent
            {
                Data = new AssistantMessageData { Content = content, Model = _config.Model, MessageId = Guid.NewGuid().ToString("N") },
            };
            Raise(message);
            return message;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
        {
            throw new TimeoutException($"The prompt did not complete within {timeout}.");
        }
    }

    private async Task<string> AnswerAsync(string prompt, CancellationToken cancellationToken)
    {
        var calls = FindCalls(prompt);
        var client = await ConnectAsync(cancellationToken);
        if (client is null)
        {
            return calls.Count == 0 ? "No MCP server is available." : $"No MCP server named '{ServerName}' is available; no tool was called.";
        }

        if (calls.Count == 0)
        {
            var tools = await client.ListToolsAsync(cancellationToken: cancellationToken);
            return "Available tools: " + string.Join(", ", tools.Select(tool => tool.Name));
        }

        var answer = new StringBuilder();
        foreach (var (toolName, json) in calls)
        {
            var callId = Guid.NewGuid().ToString("N");
            var (success, text) = await CallToolAsync(client, toolName, json, callId, cancellationToken);
            answer.Append(toolName).Append(success ? " -> " : " failed: ").AppendLine(text);
        }

        return answer.ToString().TrimEnd();
    }

    private async Task<(bool Success, string Text)> CallToolAsync(McpClient client, string toolName, string json, string callId, CancellationToken cancellationToken)
    {
        Raise(new ToolExecutionStartEvent { Data = new() { ToolName = toolName, McpServerName = ServerName, McpToolName = toolName, ToolCallId = callId, Arguments = json } });
        Dictionary<string, object?> arguments;
        try
        {
            arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!
                .ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
        }
        catch (JsonException ex)
        {
            return Complete(callId, false, "invalid_arguments", ex.Message);
        }

        try
        {
            // The tool is called without consulting the session's OnPermissionRequest handler,
            // which the Copilot SDK asks before running a tool.
            var result = await client.CallToolAsync(toolName, arguments, cancellationToken: cancellationToken);
            var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text));
            return result.IsError == true ? Complete(callId, false, "tool_error", text) : Complete(callId, true, null, text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Complete(callId, false, "call_failed", ex.Message);
        }
    }

    private (bool, string) Complete(string callId, bool success, string? code, string text)
    {
        Raise(new ToolExecutionCompleteEvent
        {
            Data = new()
            {
                ToolCallId = callId,
                Success = success,
                Error = success ? null : new ToolExecutionError { Code = code!, Message = text },
                Result = success ? new ToolExecutionResult { Content = text } : null,
            },
        });
        return (success, text);
    }

    private async Task<McpClient?> ConnectAsync(CancellationToken cancellationToken)
    {
        if (_mcpClient is not null || !_servers.TryGetValue(ServerName, out var server))
        {
            return _mcpClient;
        }

        string status = "connected";
        string? error = null;
        try
        {
            _mcpClient = await McpClient.CreateAsync(
                new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(server.Url) }),
                cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            status = "failed";
            error = ex.Message;
        }

        Rpc.Mcp.Set(new McpServer { Name = ServerName, Status = status, Source = "session", Error = error });
        Raise(new SessionMcpServersLoadedEvent
        {
            Data = new() { Servers = [new McpServersLoadedServer { Name = ServerName, Status = status, Transport = "http", Error = error }] },
        });
        return _mcpClient;
    }

    private void Raise(SessionEvent sessionEvent)
    {
        List<Action<SessionEvent>> handlers;
        lock (_handlersLock)
        {
            handlers = _handlers.Where(entry => entry.Type.IsInstanceOfType(sessionEvent)).Select(entry => entry.Handler).ToList();
        }

        foreach (var handler in handlers)
        {
            try
            {
                handler(sessionEvent);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Session event handler failed: {ex}");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_mcpClient is not null)
        {
            await _mcpClient.DisposeAsync();
            _mcpClient = null;
        }
    }

    /// <summary>
    /// Each "/call name {...}" fragment, the JSON object read up to its closing brace on the same
    /// line, so text that follows it on that line is not part of the call.
    /// </summary>
    private static List<(string Tool, string Json)> FindCalls(string prompt)
    {
        var calls = new List<(string, string)>();
        foreach (Match call in CallStart().Matches(prompt))
        {
            int start = call.Index + call.Length, depth = 0;
            bool inString = false, escaped = false;
            for (int i = start; i < prompt.Length && prompt[i] != '\n'; i++)
            {
                char c = prompt[i];
                if (inString)
                {
                    (escaped, inString) = escaped ? (false, true) : (c == '\\', c != '"');
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if ((depth += c == '{' ? 1 : c == '}' ? -1 : 0) == 0)
                {
                    calls.Add((call.Groups["tool"].Value, prompt[start..(i + 1)]));
                    break;
                }
            }
        }

        return calls;
    }

    [GeneratedRegex(@"/call\s+(?<tool>[A-Za-z0-9_\-]+)[ \t]+(?=\{)")]
    private static partial Regex CallStart();

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
