/*
 * Tests startup database creation, config validation and two stores. Each store test starts only
 * the first hosted service, which creates the database without starting any workers.
 */
using Helix.Core;
using Helix.Core.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Helix.Tests;

public class StartAndStoreTests
{
    /// <summary>Starts the first hosted service, which prepares the database before the workers.</summary>
    private static async Task<IHost> StartDatabaseAsync(TestHost testHost)
    {
        IHost host = testHost.Build();
        // This depends on the database service being registered first among the hosted services.
        await host.Services.GetServices<IHostedService>().First().StartAsync(CancellationToken.None);
        return host;
    }

    [Fact]
    public async Task Start_creates_the_database_before_the_workers()
    {
        using var testHost = new TestHost();
        using IHost host = await StartDatabaseAsync(testHost);

        Assert.True(File.Exists(Path.Combine(testHost.Folder, "db", "helix.db")));
        // A key that has never been marked reads as 0.
        Assert.Equal(0, await host.Services.GetRequiredService<IReadMessageStore>().GetLastProcessedNoteIdAsync("1:1"));
    }

    [Fact]
    public void Config_file_reports_every_error_together()
    {
        using var testHost = new TestHost(maxJobs: 0);
        // With the token removed and max_jobs set to 0, the config has two separate errors.
        File.WriteAllText(testHost.ConfigPath, File.ReadAllText(testHost.ConfigPath).Replace("helix-bot-token", ""));

        // Building the host does not throw; the validation exception is raised when IConfigService
        // is resolved.
        var error = Assert.Throws<ConfigValidationException>(() => testHost.Build().Services.GetRequiredService<IConfigService>());

        // Both messages arrive in a single exception, in this order.
        Assert.Equal(["[git].access_token must not be empty.", "[orchestrator].max_jobs must be > 0."], error.Errors);
    }

    [Fact]
    public async Task Read_markers_keep_the_highest_note_per_item()
    {
        using var testHost = new TestHost();
        using IHost host = await StartDatabaseAsync(testHost);
        var store = host.Services.GetRequiredService<IReadMessageStore>();

        await store.MarkProcessedAsync("1:2", 7);
        // A lower id does not replace 7, and marking 7 a second time changes nothing.
        await store.MarkProcessedAsync("1:2", 5);
        await store.MarkProcessedAsync("1:2", 7);
        // "chat:1:2" is a separate key and keeps its own value, independent of "1:2".
        await store.MarkProcessedAsync("chat:1:2", 9);

        Assert.Equal(7, await store.GetLastProcessedNoteIdAsync("1:2"));
        Assert.Equal(9, await store.GetLastProcessedNoteIdAsync("chat:1:2"));
    }

    [Fact]
    public async Task Review_state_is_stored_and_overwritten_by_key()
    {
        using var testHost = new TestHost();
        using IHost host = await StartDatabaseAsync(testHost);
        var store = host.Services.GetRequiredService<IReviewStateStore>();

        // A key that has never been stored returns null.
        Assert.Null(await store.GetAsync("1:3"));
        await store.SetAsync("1:3", "abc", 1);
        // The second Set replaces both the SHA and the iteration count.
        await store.SetAsync("1:3", "def", 2);

        var state = await store.GetAsync("1:3");
        Assert.Equal("def", state.LastReviewedSha);
        Assert.Equal(2, state.Iterations);
    }
}
