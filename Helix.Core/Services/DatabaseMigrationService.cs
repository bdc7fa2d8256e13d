using Helix.Core.Contracts.Services;
using Helix.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace Helix.Core.Services;

/// <summary>
/// Creates the database and its tables in StartAsync, so the workers registered after it start on
/// a prepared schema.
/// </summary>
internal sealed class DatabaseMigrationService(IConfigService configService, IDbContextFactory<HelixDbContext> contextFactory) : IHostedService
{
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		string? folder = Path.GetDirectoryName(Path.GetFullPath(configService.Config.DatabasePath));
		if (!string.IsNullOrEmpty(folder))
		{
			Directory.CreateDirectory(folder);
		}

		await using HelixDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);
		await context.Database.EnsureCreatedAsync(cancellationToken);
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
