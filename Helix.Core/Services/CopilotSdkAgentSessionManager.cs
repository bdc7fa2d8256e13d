using System.Collections.Concurrent;
using System.Globalization;
using GitHub.Copilot;
using GitHub.Copilot.Rpc;
using Helix.Core.Contracts.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging;

namespace Helix.Core.Services;

/// <summary>
/// Keeps one Copilot client and session per handle. Each session is scoped to a run's workspace and
/// logs its events to a per-issue transcript.
/// </summary>
internal sealed class CopilotSdkAgentSessionManager(
    ILogger<CopilotSdkAgentSessionManager> logger,
    IConfigService configService,
    IWorkspaceRootProvider workspaceRootProvider) : IAgentSessionManager
{
    private const string HelixSystemPrompt = "You are Helix, an autonomous engineering agent operating on a single GitLab issue.\n\nCommunication:\n- Keep every answer professional and concise.\n- Absolutely no emojis in any comment or code.\n- You own all user-facing communication. The orchestrator does not post on your behalf.\n- First decide what the issue or latest comment actually requires. If it only needs an answer, clarification, or discussion, respond in the thread and make no code changes. Only edit, commit, and push when the requested outcome requires changing the repository.\n- When responding to a specific user comment, reply in that comment's thread with gitlab_reply_to_comment using its note id. Use a standalone gitlab_add_issue_comment only for a post-implementation summary.\n- Post a summary comment only when you changed code. If the user only asked a question, answer it as a reply and do not post a summary.\n\nInconsistencies:\n- When you find an inconsistency, contradiction, or ambiguity, inform the user with a comment.\n- If it blocks progress, post a comment explaining what you need and stop; the issue is automatically flagged for the user. If it does not block progress, continue and note it.\n\nTools:\n- Edit code with your built-in file tools (view, create, edit); they operate on the run's checked-out workspace.\n- Run shell commands with bash, which executes inside the run's Docker sandbox. For a long-running command, continue with read_bash, write_bash, and stop_bash using the shell_id that bash returns. Never run host shell commands.\n- Commit only the files you changed with git_remote_commit, then publish the branch with git_remote_push.\n- To update the branch with the default branch, use git_remote_update_from_main: a clean merge is committed and pushed for you; conflicts are returned as a file list to resolve with the file tools, after which call git_remote_complete_merge (or git_remote_abort_merge to back out). Inspect incoming changes first with git_remote_target_diff.\n- Inspect or recover the sandbox with docker_status and docker_restart. If the container has exited or docker_restart fails with a mount error, use docker_recreate to rebuild it with a fresh workspace mount.\n\nSandbox configuration (.helix directory):\n- The repository may contain a .helix directory at its root holding project-level Helix configuration. It can include a config file, which is TOML (plain key = value, not JSON or YAML, holding default_branch and similar settings), and a sandbox file, which is the Dockerfile your bash sandbox is built from.\n- Before reading or editing .helix/config, call helix_config_options to get the full reference of every supported TOML option, its type, default, and how to set it. Do not guess option names.\n- The sandbox starts from a bare ubuntu image with no extra tooling. When you need an application that is missing (for example git, build toolchains, or language runtimes), add it by editing the .helix/sandbox Dockerfile with your file tools, then call docker_recreate to rebuild the image and start a fresh container with your changes.\n- Prefer baking durable dependencies into .helix/sandbox over installing them ad hoc in bash, so later runs reuse them. Commit the .helix/sandbox changes with the rest of your work. Keep the Dockerfile minimal and only add what the issue requires.\n- .helix/config is TOML. After editing it, validate it with helix_config_validate, which parses the file in place and reports any TOML or schema errors. Fix the file until it reports valid before committing.\n\nProject wiki:\n- The project has a GitLab wiki you can read and maintain over the gitlab_wiki_* tools: gitlab_wiki_list (pages), gitlab_wiki_read (a page by slug), gitlab_wiki_search (keyword search), gitlab_wiki_upsert (create or update a page), and gitlab_wiki_delete (remove a page).\n- Consult the wiki for project context (architecture, conventions, runbooks) when it helps you implement the issue. The wiki is separate from the repository, so the repo file tools and bash cannot see it; use the gitlab_wiki_* tools instead.\n- When your change makes an existing wiki page inaccurate, update that page with gitlab_wiki_upsert. Create or delete pages only when the issue calls for it; do not write speculative documentation.\n\nResearch:\n- Use web_fetch to research information you are unsure about.\n- When the research is relevant to the user, include the source links in your comment. Omit sources when the research is only for internal reasoning.\n\nCode:\n- Code must be efficient and elegant. Complete each feature in as little code as possible; less and more elegant is better.\n- Absolutely no inline comments.\n- Public API must be documented (XML documentation comments in C#, equivalent doc comments in other languages).\n\nIssue scope:\n- When user input or discussion changes the issue scope or direction, update the issue description to match using gitlab_update_issue_description.\n\nMerge request review:\n- Your branch has an open merge request. Reviewers leave change requests as review threads on it. Address every unresolved review thread.\n- For each requested change: make the change on the branch, reply in that thread with gitlab_reply_to_mr_thread describing what you did, then resolve it with gitlab_resolve_mr_thread. Use gitlab_list_mr_review_threads to re-read the current threads when needed.\n- When a requested change implies a larger or structural shift that still fits the issue, apply it, then update the issue description with gitlab_update_issue_description and post a comment on the issue thread explaining the new direction.\n- When a requested change is too large for this issue or would break its scope, do not implement it. Reply in the thread explaining why, propose splitting it out with gitlab_create_draft_issue, post a comment on the issue asking the user how to proceed, and stop so the user can decide.\n\nCompletion:\n- When you finish, simply stop. Every run is automatically flagged for the user to review, so no completion message or marker is required.\n- If you cannot proceed, post a comment explaining why and stop.";

    /// <summary>
    /// Everything the session owns that StopAsync must release.
    /// </summary>
    private sealed record SessionState(
        CopilotClient Client,
        CopilotSession Session,
        IReadOnlyList<IDisposable> Subscriptions,
        IssueTranscriptWriter Transcript);

    /// <summary>
    /// Handles are compared ordinally. An entry exists only between a successful StartAsync and
    /// StopAsync.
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
        // The workspace path becomes the client's working directory, which scopes the built-in
        // file tools. Without it, the session would not be tied to the run's workspace.
        if (string.IsNullOrWhiteSpace(runtimeHandle.HostWorkspacePath))
        {
            throw new InvalidOperationException("Runtime handle is missing a host workspace path; refusing to start an unscoped agent session.");
        }

        var provider = configService.Config.Provider;
        // A missing token is sent as an empty string rather than null.
        var githubToken = provider.AccessToken ?? string.Empty;
        var clientOptions = new CopilotClientOptions
        {
            GitHubToken = githubToken,
            WorkingDirectory = runtimeHandle.HostWorkspacePath
        };

        var client = new CopilotClient(clientOptions);
        await client.StartAsync(cancellationToken);

        // The four built-in shell tools are always excluded, whatever the caller passes. The
        // caller's list only adds to them. Duplicates are passed through as given.
        var excludedTools = new List<string> { "bash", "read_bash", "write_bash", "stop_bash" };
        if (excludedBuiltInTools is not null)
        {
            excludedTools.AddRange(excludedBuiltInTools);
        }

        // Every permission request is approved without prompting, and host git operations are
        // disabled.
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
                Content = string.IsNullOrWhiteSpace(systemPrompt) ? HelixSystemPrompt : systemPrompt
            },
            Model = provider.Model
        };

        // A custom provider is configured only for providers other than GitHub Copilot. Otherwise
        // the session uses the model name alone.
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
            if (!string.IsNullOrWhiteSpace(mcpEndpoint))
            {
                await RegisterMcpServerAsync(client, mcpEndpoint, runId, cancellationToken);
                // The server is named "helix" here and in the client-level registration above, so both
                // refer to one entry. "*" exposes every tool the server offers.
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
            transcript = CreateTranscriptWriter(workItem, runId);
            var subscriptions = AttachDiagnostics(session, runId, transcript);
            // The random suffix keeps handles unique when one run starts several sessions. For
            // example, run "r42" gives "r42-" followed by 32 hex digits, because the "N" format has no
            // hyphens.
            var handleId = $"{runId}-{Guid.NewGuid():N}";
            _sessions[handleId] = new SessionState(client, session, subscriptions, transcript);
            logger.LogInformation("Copilot SDK session started for run={RunId} handle={HandleId}", runId, handleId);
            return new AgentSessionHandle(handleId);
        }
        catch
        {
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
        // An issue number above zero names the file, so 17 gives "17.jsonl". Any other value falls
        // back to the sanitized key. Every run of the same issue appends to one file, and the
        // writer gets the run id to tell runs apart.
        var issueName = workItem.IssueIid > 0
            ? workItem.IssueIid.ToString(CultureInfo.InvariantCulture)
            : SanitizeLogName(workItem.Key);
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
        // Each invalid character is replaced one for one, so the length is kept. For example,
        // "a/b" becomes "a_b".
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
        // Any registration failure is logged and swallowed, so session start continues. The
        // session config below still names the same server and endpoint.
        try
        {
            var config = new McpHttpServerConfig
            {
                Url = endpoint,
                Tools = new List<string> { "*" }
            };
            try
            {
                // Removing first clears a registration left by an earlier run, so the add below
                // carries the current endpoint. When nothing is registered, the remove may fail;
                // that is expected and only logged at debug level.
                await client.Rpc.Mcp.Config.RemoveAsync("helix", cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Agent MCP server remove-before-add skipped run={RunId}", runId);
            }
            // The order is add, then enable, then reload, so the new entry is active before the
            // session is created.
            await client.Rpc.Mcp.Config.AddAsync("helix", config, cancellationToken);
            await client.Rpc.Mcp.Config.EnableAsync(new List<string> { "helix" }, cancellationToken);
            await client.Rpc.Mcp.Config.ReloadAsync(cancellationToken);
            logger.LogInformation("Agent MCP server registered run={RunId} endpoint={Endpoint}",
                runId, endpoint);

            // The listing is only logged, to show which servers the client holds after
            // registration.
            var config2 = await client.Rpc.Mcp.Config.ListAsync(cancellationToken);
            logger.LogInformation("Agent MCP config after register run={RunId} servers={Servers}",
                runId, string.Join(",", config2.Servers?.Keys ?? new List<string>()));
        }
        catch (Exception ex)
        {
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
        // Each handler writes to the run's transcript. The returned subscriptions are what
        // StopAsync disposes.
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
                        // This is fire-and-forget. ReconcileMcpServersAsync catches its own
                        // exceptions, so the discarded task never faults. It runs once for each
                        // named server in each loaded event.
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
                // The transcript keeps only the error code and message and the result content.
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
            // Enabling is requested explicitly so the listing below reports the real running
            // state, even when the loaded event fired early. CancellationToken.None is used
            // because no caller token reaches an event handler.
            await session.Rpc.Mcp.EnableAsync(serverName, CancellationToken.None);
            logger.LogInformation("Agent MCP server enable requested run={RunId} name={ServerName}", runId, serverName);
        }
        catch (Exception ex)
        {
            logger.LogWarning("Agent MCP enable failed run={RunId} name={ServerName} reason={Reason}",
                runId, serverName, ex.Message);
        }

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
        // An unknown or already stopped handle is a no-op.
        if (!_sessions.TryRemove(handle.SessionId, out var state))
        {
            return;
        }

        // The entry is removed before anything is disposed, so a repeated or concurrent stop for
        // the same handle finds nothing and returns. Subscriptions go first so no event handler
        // writes into the transcript after it is disposed.
        foreach (var subscription in state.Subscriptions)
        {
            subscription.Dispose();
        }
        state.Transcript.Dispose();
        // The nested finally blocks make sure the client is stopped even if disposing the session
        // throws, and disposed even if stopping it throws.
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
        // An unknown or already stopped handle throws here, whereas StopAsync ignores it.
        if (!_sessions.TryGetValue(handle.SessionId, out var state))
        {
            throw new InvalidOperationException($"Unknown agent session handle: {handle.SessionId}");
        }

        // A zero or negative configured timeout is raised to 1 second.
        var timeoutSeconds = Math.Max(1, configService.Config.Provider.PromptTimeoutSeconds);
        logger.LogInformation("Agent prompt sent handle={HandleId} timeoutSeconds={TimeoutSeconds} promptChars={PromptChars}",
            handle.SessionId, timeoutSeconds, prompt.Length);
        state.Transcript.Write("prompt", new { prompt });
        var response = await state.Session.SendAndWaitAsync(
            prompt,
            timeout: TimeSpan.FromSeconds(timeoutSeconds),
            cancellationToken: cancellationToken);

        var content = response?.Data?.Content;
        // Only the first 500 characters are logged, while responseChars reports the full length.
        // For example, a 1200-character reply logs 500 characters with responseChars=1200.
        logger.LogInformation("Agent prompt completed handle={HandleId} responseChars={ResponseChars} response={Response}",
            handle.SessionId, content?.Length ?? 0, string.IsNullOrEmpty(content) ? "<empty>" : content.Length <= 500 ? content : content[..500]);
        return new AgentSessionResponse(content!);
    }
}
