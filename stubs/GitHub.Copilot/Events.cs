// Stand-in for the GitHub Copilot SDK's session events (not served here): each event carries
// its payload in Data, with the fields Helix records in its transcript.
namespace GitHub.Copilot;

public abstract class SessionEvent
{
}

public abstract class SessionEvent<TData> : SessionEvent where TData : new()
{
    public TData Data { get; init; } = new();
}

public sealed class McpServersLoadedServer
{
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string Transport { get; init; } = "";
    public string? Error { get; init; }
}

public sealed class SessionMcpServersLoadedData
{
    public McpServersLoadedServer[]? Servers { get; init; }
}

public sealed class SessionMcpServersLoadedEvent : SessionEvent<SessionMcpServersLoadedData>;

public sealed class SessionMcpServerStatusChangedData
{
    public string ServerName { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Error { get; init; }
}

public sealed class SessionMcpServerStatusChangedEvent : SessionEvent<SessionMcpServerStatusChangedData>;

public sealed class AssistantReasoningData
{
    public string Content { get; init; } = "";
    public string ReasoningId { get; init; } = "";
}

public sealed class AssistantReasoningEvent : SessionEvent<AssistantReasoningData>;

public sealed class AssistantIntentData
{
    public string Intent { get; init; } = "";
}

public sealed class AssistantIntentEvent : SessionEvent<AssistantIntentData>;

public sealed class AssistantMessageData
{
    public string Content { get; init; } = "";
    public string? ReasoningText { get; init; }
    public string Model { get; init; } = "";
    public string MessageId { get; init; } = "";
}

public sealed class AssistantMessageEvent : SessionEvent<AssistantMessageData>;

public sealed class ToolExecutionStartData
{
    public string ToolName { get; init; } = "";
    public string? McpServerName { get; init; }
    public string? McpToolName { get; init; }
    public string ToolCallId { get; init; } = "";
    public object? Arguments { get; init; }
}

public sealed class ToolExecutionStartEvent : SessionEvent<ToolExecutionStartData>;

public sealed class ToolExecutionError
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class ToolExecutionResult
{
    public string Content { get; init; } = "";
}

public sealed class ToolExecutionCompleteData
{
    public string ToolCallId { get; init; } = "";
    public bool Success { get; init; }
    public ToolExecutionError? Error { get; init; }
    public ToolExecutionResult? Result { get; init; }
}

public sealed class ToolExecutionCompleteEvent : SessionEvent<ToolExecutionCompleteData>;

public sealed class SessionErrorData
{
    public string ErrorType { get; init; } = "";
    public int? StatusCode { get; init; }
    public string Message { get; init; } = "";
}

public sealed class SessionErrorEvent : SessionEvent<SessionErrorData>;

public sealed class ModelCallFailureData
{
    public string Model { get; init; } = "";
    public int? StatusCode { get; init; }
    public string ErrorMessage { get; init; } = "";
}

public sealed class ModelCallFailureEvent : SessionEvent<ModelCallFailureData>;

public sealed class SessionWarningData
{
    public string WarningType { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class SessionWarningEvent : SessionEvent<SessionWarningData>;
