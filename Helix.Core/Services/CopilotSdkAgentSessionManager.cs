/*
 * Runs Copilot SDK agent sessions for work-item runs, each tied to the run's host workspace.
 * StartAsync starts a client, builds the session config (excluded tools, system prompt, optional
 * custom provider and MCP server), creates the session, hooks event handlers that feed a per-issue
 * JSONL transcript and the logger, and stores everything under a new handle. SendPromptAsync looks
 * that handle up and sends one prompt with a configured timeout. StopAsync removes the entry and
 * releases subscriptions, transcript, session and client in that order. A handle works for prompts
 * only between its StartAsync and StopAsync.
 */
using System.Collections.Concurrent;
using System.Globalization;
using GitHub.Copilot;
using GitHub.Copilot.Rpc;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;

internal sealed class CopilotSdkAgentSessionManager(
    ILogger<CopilotSdkAgentSessionManager> logger,
    IConfigService configService,
    IWorkspaceRootProvider workspaceRootProvider) : IAgentSessionManager
{
    /// <summary>
    /// Bundles everything StopAsync must release for one handle, so cleanup needs nothing but the
    /// dictionary entry.
    /// </summary>
    private sealed record SessionState(
        CopilotClient Client,
        CopilotSession Session,
        IReadOnlyList<IDisposable> Subscriptions,
        IssueTranscriptWriter Transcript);

    /// <summary>
    /// Keyed by handle id with ordinal comparison; concurrent because start, prompt and stop calls
    /// for different handles can overlap.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionState> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a Copilot SDK session scoped to the run's workspace. Returns an opaque session handle.
    /// </summary>
    public async Task<AgentSessionHandle> StartAsync(
        WorkItem workItem,
        string runId,
        DockerRuntimeHandle runtimeHandle,
        string? systemPrompt = null,
        string? mcpEndpoint = null,
        IReadOnlyList<string>? excludedBuiltInTools = null,
        CancellationToken cancellationToken = default)
    {
        // Without a host path the client below would get no working directory, so the start fails
        // before anything is created.
        if (string.IsNullOrWhiteSpace(runtimeHandle.HostWorkspacePath))
        {
            throw new InvalidOperationException("Runtime handle is missing a host workspace path; refusing to start an unscoped agent session.");
        }

        var provider = configService.Config.Provider;
        // A null access token is passed on as an empty string to both the client and the session
        // config.
        var githubToken = provider.AccessToken ?? string.Empty;
        var clientOptions = new CopilotClientOptions
        {
            GitHubToken = githubToken,
            WorkingDirectory = runtimeHandle.HostWorkspacePath
        };

        var client = new CopilotClient(clientOptions);
        // The client runs from here on; a throw before the try below leaves it running.
        await client.StartAsync(cancellationToken);

        // The four bash tools are always excluded; the caller's list is appended as given, so
        // duplicates are passed through unchanged.
        var excludedTools = new List<string> { "bash", "read_bash", "write_bash", "stop_bash" };
        if (excludedBuiltInTools is not null)
        {
            excludedTools.AddRange(excludedBuiltInTools);
        }

        // Every permission request is approved, and host git operations and coauthoring are off.
        // The system message is appended rather than replacing the default, and a blank or null
        // prompt falls back to HelixAgentInstructions.SystemPrompt.
        var sessionConfig = new SessionConfig
        {
            OnPermissionRequest = PermissionHandler.ApproveAll,
            GitHubToken = githubToken,
            EnableHostGitOperations = false,
            CoauthorEnabled = false,
            ExcludedTools = new ToolSet().AddBuiltIn(excludedTools.ToArray()),
            SystemMessage = new SystemMessageConfig
            {
                Mode = SystemMessageMode.Append,
                Content = string.IsNullOrWhiteSpace(systemPrompt) ? HelixAgentInstructions.SystemPrompt : systemPrompt
            },
            Model = provider.Model
        };

        // A provider block is sent only for non-Copilot providers. Blank WireApi and token limits
        // of zero or below become null, e.g. MaxOutputTokens 0 is sent as null while 4096 is sent
        // as is.
        if (!provider.IsGitHubCopilot)
        {
            sessionConfig.Provider = new ProviderConfig
            {
                Type = provider.Type,
                BaseUrl = provider.BaseUrl ?? string.Empty,
                ApiKey = provider.ApiKey,
                ModelId = provider.Model,
                WireApi = string.IsNullOrWhiteSpace(provider.WireApi) ? null : provider.WireApi,
                MaxPromptTokens = provider.MaxPromptTokens > 0 ? provider.MaxPromptTokens : null,
                MaxOutputTokens = provider.MaxOutputTokens > 0 ? provider.MaxOutputTokens : null
            };
        }

        // Until the session is tracked, a failed or cancelled start releases what it made from here
        // on, since StopAsync cannot reach it.
        CopilotSession? session = null;
        IssueTranscriptWriter? transcript = null;
        try
        {
            // The MCP server is set up only when an endpoint is given; it is registered on the
            // client and also named "helix" in the session config with all tools allowed.
            if (!string.IsNullOrWhiteSpace(mcpEndpoint))
            {
                // RegisterMcpServerAsync catches and logs its own failures, so a failed
                // registration still lets the session be created with the session-level MCP entry.
                await RegisterMcpServerAsync(client, mcpEndpoint, runId, cancellationToken);
                sessionConfig.McpServers = new Dictionary<string, McpServerConfig>(StringComparer.Ordinal)
                {
                    ["helix"] = new McpHttpServerConfig
                    {
                        Url = mcpEndpoint,
                        Tools = new List<string> { "*" }
                    }
                };
            }

            session = await client.CreateSessionAsync(sessionConfig, cancellationToken);
            // The transcript writer is made after the session exists, and the diagnostics handlers
            // capture it, so it must outlive them.
            transcript = CreateTranscriptWriter(workItem, runId);
            var subscriptions = AttachDiagnostics(session, runId, transcript);
            // The "N" format gives 32 hex digits without dashes, e.g. run "r42" yields "r42-" plus
            // 32 hex characters, so two starts for the same run get different handles.
            var handleId = $"{runId}-{Guid.NewGuid():N}";
            // Only after this line can StopAsync find and release the session.
            _sessions[handleId] = new SessionState(client, session, subscriptions, transcript);
            logger.LogInformation("Copilot SDK session started for run={RunId} handle={HandleId}", runId, handleId);
            return new AgentSessionHandle(handleId);
        }
        catch
        {
            // Mirrors StopAsync's order: transcript, then session, then client stop and dispose.
            // The nested finally blocks make sure the client is disposed even if session disposal
            // or client stop throws.
            transcript?.Dispose();
            try
            {
                if (session is not null)
                {
                    await session.DisposeAsync();
                }
            }
            finally
            {
                try
                {
                    await client.StopAsync();
                }
                finally
                {
                    await client.DisposeAsync();
                }
            }

            // Rethrows the original exception when cleanup succeeds; an exception from cleanup
            // itself would propagate instead.
            throw;
        }
    }

    /// <summary>
    /// Creates the per-issue transcript writer under the project logs directory.
    /// </summary>
    /// <param name="workItem">Work item whose run is being transcribed.</param>
    /// <param name="runId">Run identifier.</param>
    /// <returns>Transcript writer for the issue.</returns>
    private IssueTranscriptWriter CreateTranscriptWriter(WorkItem workItem, string runId)
    {
        // A positive issue number names the file, e.g. IssueIid 17 gives "17.jsonl"; otherwise the
        // work-item key is sanitized. Invariant culture keeps the digits the same on every locale.
        var issueName = workItem.IssueIid > 0
            ? workItem.IssueIid.ToString(CultureInfo.InvariantCulture)
            : SanitizeLogName(workItem.Key);
        // The name depends only on the issue, so repeated runs for the same issue resolve to the
        // same file path and are told apart by the runId passed to the writer.
        var path = Path.Combine(workspaceRootProvider.GetLogsDirectoryPath(workItem.ProjectId), issueName + ".jsonl");
        return new IssueTranscriptWriter(path, runId);
    }

    /// <summary>
    /// Replaces characters that are invalid in a file name with underscores.
    /// </summary>
    /// <param name="value">Raw value.</param>
    /// <returns>Sanitized name safe for use as a file name.</returns>
    private static string SanitizeLogName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces character by character, keeping the length, e.g. "a/b" becomes "a_b" where '/'
        // is an invalid file name character.
        return new string(value.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }

    /// <summary>
    /// Registers the Helix MCP HTTP server in the SDK's session config so the agent
    /// can call GitLab tools. Unregisters any stale registration first, then ensures
    /// the server reflects the current endpoint.
    /// </summary>
    /// <param name="client">Running Copilot client.</param>
    /// <param name="endpoint">Tunnel MCP endpoint.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    private async Task RegisterMcpServerAsync(CopilotClient client, string endpoint, string runId, CancellationToken cancellationToken)
    {
        try
        {
            var config = new McpHttpServerConfig
            {
                Url = endpoint,
                Tools = new List<string> { "*" }
            };
            try
            {
                // Removing first lets a leftover "helix" entry with an old endpoint be replaced;
                // failure here, such as nothing to remove, is only logged at debug level.
                await client.Rpc.Mcp.Config.RemoveAsync("helix", cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Agent MCP server remove-before-add skipped run={RunId}", runId);
            }
            // Add, enable, then reload, so the reload picks up the newly added and enabled server.
            await client.Rpc.Mcp.Config.AddAsync("helix", config, cancellationToken);
            await client.Rpc.Mcp.Config.EnableAsync(new List<string> { "helix" }, cancellationToken);
            await client.Rpc.Mcp.Config.ReloadAsync(cancellationToken);
            logger.LogInformation("Agent MCP server registered run={RunId} endpoint={Endpoint}",
                runId, endpoint);

            // The list is read only for logging; a null server map logs an empty string.
            var registered = await client.Rpc.Mcp.Config.ListAsync(cancellationToken);
            logger.LogInformation("Agent MCP config after register run={RunId} servers={Servers}",
                runId, string.Join(",", registered.Servers?.Keys ?? new List<string>()));
        }
        catch (Exception ex)
        {
            // Any failure in add, enable, reload or list ends up here as a warning, and
            // registration stays best-effort.
            logger.LogWarning(ex, "Agent MCP server registration failed run={RunId} endpoint={Endpoint}",
                runId, endpoint);
        }
    }

    /// <summary>
    /// Logs SDK diagnostic events (MCP loads, session errors, reasoning). Every event
    /// that identifies a run is tagged with the Helix run id so it filters cleanly.
    /// </summary>
    /// <param name="session">Copilot session.</param>
    /// <param name="runId">Helix run identifier.</param>
    /// <returns>Subscription handles to dispose when the session closes.</returns>
    private IReadOnlyList<IDisposable> AttachDiagnostics(CopilotSession session, string runId, IssueTranscriptWriter transcript)
    {
        // Each On call returns a subscription; the array is stored in SessionState so StopAsync
        // can detach every handler before the transcript is disposed.
        return new[]
        {
            session.On<SessionMcpServersLoadedEvent>(e =>
            {
                foreach (var server in e.Data.Servers ?? Array.Empty<McpServersLoadedServer>())
                {
                    logger.LogInformation("Agent MCP server loaded run={RunId} name={ServerName} status={Status} transport={Transport} error={Error}",
                        runId, server.Name, server.Status, server.Transport, server.Error);
                    if (!string.IsNullOrEmpty(server.Name))
                    {
                        // Fire-and-forget, once for each named server in the event; the task is
                        // discarded, and ReconcileMcpServersAsync catches exceptions from its
                        // enable and list steps itself.
                        _ = ReconcileMcpServersAsync(session, server.Name, runId);
                    }
                }
            }),
            session.On<SessionMcpServerStatusChangedEvent>(e =>
            {
                logger.LogInformation("Agent MCP server status run={RunId} name={ServerName} status={Status} error={Error}",
                    runId, e.Data.ServerName, e.Data.Status, e.Data.Error);
            }),
            session.On<AssistantReasoningEvent>(e =>
            {
                // Each transcript record has a kind: reasoning, intent, assistant_message,
                // tool_call, tool_result, error, warning, plus prompt from SendPromptAsync.
                transcript.Write("reasoning", new { e.Data.Content, e.Data.ReasoningId });
            }),
            session.On<AssistantIntentEvent>(e =>
            {
                transcript.Write("intent", new { e.Data.Intent });
            }),
            session.On<AssistantMessageEvent>(e =>
            {
                transcript.Write("assistant_message", new { e.Data.Content, e.Data.ReasoningText, e.Data.Model, e.Data.MessageId });
            }),
            session.On<ToolExecutionStartEvent>(e =>
            {
                transcript.Write("tool_call", new { e.Data.ToolName, e.Data.McpServerName, e.Data.McpToolName, e.Data.ToolCallId, e.Data.Arguments });
                logger.LogInformation("Agent tool start run={RunId} tool={ToolName} mcpServer={McpServer} mcpTool={McpTool}",
                    runId, e.Data.ToolName, e.Data.McpServerName, e.Data.McpToolName);
            }),
            session.On<ToolExecutionCompleteEvent>(e =>
            {
                // The error object is flattened to its code and message, and the result is reduced
                // to its content; each is null when absent.
                transcript.Write("tool_result", new { e.Data.ToolCallId, e.Data.Success, Error = e.Data.Error?.Code, Message = e.Data.Error?.Message, Result = e.Data.Result?.Content });
                logger.LogInformation("Agent tool complete run={RunId} toolCallId={ToolCallId} success={Success} error={Error}",
                    runId, e.Data.ToolCallId, e.Data.Success, e.Data.Error?.Message);
            }),
            session.On<SessionErrorEvent>(e =>
            {
                transcript.Write("error", new { e.Data.ErrorType, e.Data.StatusCode, e.Data.Message });
                logger.LogWarning("Agent session error run={RunId} type={ErrorType} status={StatusCode} message={Message}",
                    runId, e.Data.ErrorType, e.Data.StatusCode, e.Data.Message);
            }),
            session.On<ModelCallFailureEvent>(e =>
            {
                // Model call failures share the "error" kind with session errors, and the Source
                // field tells them apart.
                transcript.Write("error", new { Source = "model_call", e.Data.Model, e.Data.StatusCode, Message = e.Data.ErrorMessage });
                logger.LogWarning("Agent model call failure run={RunId} model={Model} status={StatusCode} message={Message}",
                    runId, e.Data.Model, e.Data.StatusCode, e.Data.ErrorMessage);
            }),
            session.On<SessionWarningEvent>(e =>
            {
                transcript.Write("warning", new { e.Data.WarningType, e.Data.Message });
                logger.LogWarning("Agent session warning run={RunId} type={WarningType} message={Message}",
                    runId, e.Data.WarningType, e.Data.Message);
            })
        };
    }

    /// <summary>
    /// Ensures a registered MCP server is enabled and fetches its real running state so
    /// the load outcome is visible even when the loaded event fires early.
    /// </summary>
    /// <param name="session">Copilot session.</param>
    /// <param name="serverName">MCP server name.</param>
    /// <param name="runId">Helix run identifier.</param>
    /// <returns>Task.</returns>
    private async Task ReconcileMcpServersAsync(CopilotSession session, string serverName, string runId)
    {
        try
        {
            // Uses CancellationToken.None because it runs detached from StartAsync and has no
            // caller token.
            await session.Rpc.Mcp.EnableAsync(serverName, CancellationToken.None);
            logger.LogInformation("Agent MCP server enable requested run={RunId} name={ServerName}", runId, serverName);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Agent MCP enable failed run={RunId} name={ServerName} reason={Reason}",
                runId, serverName, ex.Message);
        }

        // Runs even when enabling failed, so the listed status shows the server's actual state
        // either way.
        try
        {
            var list = await session.Rpc.Mcp.ListAsync(CancellationToken.None);
            foreach (var server in list.Servers ?? new List<McpServer>())
            {
                logger.LogInformation("Agent MCP server listed run={RunId} name={ServerName} status={Status} source={Source} error={Error}",
                    runId, server.Name, server.Status, server.Source, server.Error);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Agent MCP list failed run={RunId}", runId);
        }
    }

    public async Task StopAsync(AgentSessionHandle handle, CancellationToken cancellationToken = default)
    {
        // TryRemove makes stopping repeatable: an unknown or already stopped handle returns
        // quietly, and of two concurrent stops only one does the cleanup.
        if (!_sessions.TryRemove(handle.SessionId, out var state))
        {
            return;
        }

        // Subscriptions go first so that no late event writes to the transcript after it is
        // disposed.
        foreach (var subscription in state.Subscriptions)
        {
            subscription.Dispose();
        }
        state.Transcript.Dispose();
        // Same nested release as the failure path in StartAsync: the client is stopped and
        // disposed even if session disposal throws. The cancellation token is not passed to these
        // calls.
        try
        {
            await state.Session.DisposeAsync();
        }
        finally
        {
            try
            {
                await state.Client.StopAsync();
            }
            finally
            {
                await state.Client.DisposeAsync();
            }
        }

        logger.LogInformation("Copilot SDK session stopped handle={HandleId}", handle.SessionId);
    }

    public async Task<AgentSessionResponse> SendPromptAsync(AgentSessionHandle handle, string prompt, CancellationToken cancellationToken = default)
    {
        // Unlike StopAsync, an unknown handle here is an error, and the entry stays in place for
        // further prompts.
        if (!_sessions.TryGetValue(handle.SessionId, out var state))
        {
            throw new InvalidOperationException($"Unknown agent session handle: {handle.SessionId}");
        }

        // Clamped to at least one second, e.g. 0 or -5 becomes 1, and 300 gives a five-minute
        // wait.
        var timeoutSeconds = Math.Max(1, configService.Config.Provider.PromptTimeoutSeconds);
        logger.LogInformation("Agent prompt sent handle={HandleId} timeoutSeconds={TimeoutSeconds} promptChars={PromptChars}",
            handle.SessionId, timeoutSeconds, prompt.Length);
        // Written before sending, so the transcript places the prompt ahead of the events the
        // reply produces.
        state.Transcript.Write("prompt", new { prompt });
        var response = await state.Session.SendAndWaitAsync(
            prompt,
            timeout: TimeSpan.FromSeconds(timeoutSeconds),
            cancellationToken: cancellationToken);

        // A null response or null data gives null content.
        var content = response?.Data?.Content;
        logger.LogInformation("Agent prompt completed handle={HandleId} responseChars={ResponseChars} response={Response}",
            handle.SessionId, content?.Length ?? 0, string.IsNullOrEmpty(content) ? "<empty>" : content.Length <= 500 ? content : content[..500]);
        return new AgentSessionResponse(content!);
    }
}
