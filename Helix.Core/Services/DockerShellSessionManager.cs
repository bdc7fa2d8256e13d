using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Helix.Core.Contracts.Services;

namespace Helix.Core.Services;

/// <summary>
/// The bash shells of one MCP server, each a <c>docker exec -i &lt;container&gt; bash -c</c> process in
/// the run's container, keyed by shell id. A shell that is still running when its first wait ends
/// stays here for read_bash, write_bash and stop_bash; disposing the manager ends every shell.
/// </summary>
internal sealed class DockerShellSessionManager(DockerRuntimeHandle runtimeHandle) : IDisposable
{
    private readonly ConcurrentDictionary<string, Shell> _shells = new(StringComparer.Ordinal);
    private int _nextId;

    /// <summary>Starts <paramref name="command"/> and waits up to <paramref name="wait"/> for it to end.</summary>
    public async Task<string> StartAsync(string command, TimeSpan wait, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("docker")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in new[] { "exec", "-i", runtimeHandle.RuntimeId, "bash", "-c", command })
        {
            startInfo.ArgumentList.Add(argument);
        }

        string shellId = "shell-" + Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        var shell = new Shell(Process.Start(startInfo) ?? throw new InvalidOperationException("docker exec did not start."));
        _shells[shellId] = shell;
        return await ReadAsync(shellId, wait, cancellationToken);
    }

    /// <summary>Returns the output not read yet, after waiting up to <paramref name="wait"/> for the shell to end.</summary>
    public async Task<string> ReadAsync(string shellId, TimeSpan wait, CancellationToken cancellationToken)
    {
        Shell shell = Get(shellId);
        using (var waitSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            waitSource.CancelAfter(wait);
            try
            {
                await shell.Completion.WaitAsync(waitSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        string output = shell.TakeOutput();
        if (!shell.Completion.IsCompleted)
        {
            return $"{output}\n[still running; shell_id: {shellId}]";
        }

        _shells.TryRemove(shellId, out _);
        shell.Dispose();
        return $"{output}\n[exit code: {shell.Completion.Result}]";
    }

    public async Task<string> WriteAsync(string shellId, string input, CancellationToken cancellationToken)
    {
        Shell shell = Get(shellId);
        await shell.Process.StandardInput.WriteAsync(input.AsMemory(), cancellationToken);
        await shell.Process.StandardInput.FlushAsync(cancellationToken);
        return $"Wrote {input.Length} characters to {shellId}.";
    }

    public string Stop(string shellId)
    {
        if (!_shells.TryRemove(shellId, out Shell? shell))
        {
            throw new InvalidOperationException($"Unknown shell_id: {shellId}");
        }

        string output = shell.TakeOutput();
        shell.Dispose();
        return $"{output}\n[stopped: {shellId}]";
    }

    /// <summary>Ends every shell, as after the container was restarted or recreated.</summary>
    public void Reset()
    {
        foreach (string shellId in _shells.Keys)
        {
            if (_shells.TryRemove(shellId, out Shell? shell))
            {
                shell.Dispose();
            }
        }
    }

    public void Dispose() => Reset();

    private Shell Get(string shellId) =>
        _shells.TryGetValue(shellId, out Shell? shell) ? shell : throw new InvalidOperationException($"Unknown shell_id: {shellId}");

    private sealed class Shell : IDisposable
    {
        private readonly StringBuilder _output = new();
        private readonly Task _stdout;
        private readonly Task _stderr;

        public Shell(Process process)
        {
            Process = process;
            _stdout = PumpAsync(process.StandardOutput);
            _stderr = PumpAsync(process.StandardError);
            Completion = WaitAsync();
        }

        public Process Process { get; }

        /// <summary>The exit code, once the process has ended and both pipes are drained.</summary>
        public Task<int> Completion { get; }

        public string TakeOutput()
        {
            lock (_output)
            {
                string text = _output.ToString();
                _output.Clear();
                return text.TrimEnd('\n');
            }
        }

        public void Dispose()
        {
            try
            {
                if (!Process.HasExited)
                {
                    Process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }

            Process.Dispose();
        }

        private async Task<int> WaitAsync()
        {
            await Process.WaitForExitAsync();
            await Task.WhenAll(_stdout, _stderr);
            return Process.ExitCode;
        }

        private async Task PumpAsync(StreamReader reader)
        {
            char[] buffer = new char[4096];
            int read;
            while ((read = await reader.ReadAsync(buffer)) > 0)
            {
                lock (_output)
                {
                    _output.Append(buffer, 0, read);
                }
            }
        }
    }
}
