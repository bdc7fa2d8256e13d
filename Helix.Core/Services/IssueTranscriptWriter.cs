using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
namespace Helix.Core.Services;
/// <summary>
/// Per-run, line-delimited JSON log of the agent's conversation for one work item. Each line carries
/// a timestamp, the run id, an entry type and optional data. The file is opened for appending and
/// flushed after every line; writes made after disposal are ignored.
/// </summary>
internal sealed class IssueTranscriptWriter : IDisposable
{
    /// <summary>
    /// Null Data is left out of each line, non-ASCII text is written unescaped, and no indentation
    /// keeps every entry on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    private readonly StreamWriter _writer;
    private readonly string _runId;
    private readonly Lock _gate = new();
    private bool _disposed;

    public IssueTranscriptWriter(string filePath, string runId)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created in that case.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Append keeps lines from earlier runs of the same file, and ReadWrite sharing lets other
        // readers open it while it is being written.
        var fileStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(fileStream) { AutoFlush = true };
        _runId = runId;
    }

    public void Write(string type, object? data = null)
    {
        var entry = new TranscriptEntry(DateTimeOffset.UtcNow, _runId, type, data);
        // Serialization happens before the lock is taken, so only the file write is serialized
        // between threads.
        var json = JsonSerializer.Serialize(entry, SerializerOptions);
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _writer.WriteLine(json);
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _writer.Dispose();
        }
    }

    private sealed record TranscriptEntry(
        [property: JsonPropertyName("ts")] DateTimeOffset Timestamp,
        [property: JsonPropertyName("runId")] string RunId,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("data")] object? Data);
}
