/*
 * Tests of git helpers run on temporary repositories: reading submodule paths from a .gitmodules
 * file, and checking that cancelling a push or a submodule add ends the git process it started.
 * The second test stands up a loopback listener that accepts git's connection and never replies,
 * so git blocks until it is killed. It then reads the accepted connection until it closes, which
 * happens only once that git process is gone.
 */
using System.Net;
using System.Net.Sockets;
using Helix.Core.Contracts.Services;
using Helix.Core.Services;
using Helix.Core.Types;
using Microsoft.Extensions.Logging.Abstractions;

namespace Helix.Tests;

/// <summary>The git commands that the runs' tools and the review job start on a clone.</summary>
public class GitTests
{
    [Fact]
    public async Task Submodule_paths_come_from_path_keys_only()
    {
        string repo = Directory.CreateTempSubdirectory("helix-git-").FullName;
        // The section name and the url both contain "libpath", but only the path key says "lib",
        // so the expected single result shows that neither the section name nor the url is read as
        // a path.
        await File.WriteAllTextAsync(Path.Combine(repo, ".gitmodules"), "[submodule \"libpath\"]\n\tpath = lib\n\turl = https://gitlab.localhost/libpath.git\n");

        Assert.Equal(["lib"], await GitSubmodules.GetPathsAsync(repo));
        Directory.Delete(repo, recursive: true);
    }

    [Fact]
    public async Task A_cancelled_push_or_submodule_clone_stops_its_git_process()
    {
        // A server that takes git's connection and never answers, so git waits until it is killed.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // Port 0 lets the OS pick a free port, and the URL is built from the port actually bound,
        // so git connects to this listener and to nothing else.
        string url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/demo/app.git";
        string repo = Directory.CreateTempSubdirectory("helix-git-").FullName;
        ReviewTests.Git(repo, "init", "-q", "-b", "work");
        ReviewTests.Git(repo, "-c", "user.name=Alice", "-c", "user.email=alice@localhost", "commit", "-q", "--allow-empty", "-m", "First");
        ReviewTests.Git(repo, "remote", "add", "origin", url);
        var remote = new GitRemoteMcpService(new DockerRuntimeHandle("runtime", "run", repo), NullLogger<GitRemoteMcpService>.Instance);
        // Remote "origin" and branch "work" match the branch created by init -b work, so PushAsync
        // pushes that branch to the silent server.
        await remote.SetRunContextAsync(new GitRemoteRunContext("origin", "work"));

        async Task AssertStoppedAsync(Func<CancellationToken, Task> command)
        {
            using var cancel = new CancellationTokenSource();
            Task run = command(cancel.Token);
            // The cancel comes only after git has connected, within 20 seconds, so it reaches a
            // running process and not one that has not started yet.
            using var connection = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            // Only a git that has stopped closes the connection; a running one keeps it open.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var buffer = new byte[4096];
            try
            {
                // The loop ends on a zero-byte read (closed) or an IOException (reset); if git
                // still holds the connection, the 10-second token throws
                // OperationCanceledException and the test fails.
                while (await connection.GetStream().ReadAsync(buffer, timeout.Token) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
        }

        await AssertStoppedAsync(remote.PushAsync);
        // The same silent URL serves as the submodule source, so the clone behind AddAsync hangs
        // in the same way as the push.
        await AssertStoppedAsync(token => GitSubmodules.AddAsync(repo, url, "lib", token));
        server.Stop();
        Directory.Delete(repo, recursive: true);
    }
}
