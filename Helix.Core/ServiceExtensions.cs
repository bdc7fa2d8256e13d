/*
 * Registers the core services on a collection at startup and returns the same collection for
 * chaining. The config service is a singleton that the database options read from, so the SQLite
 * file follows the configured path. Most services are singletons, the GitLab adapters are typed
 * HTTP clients, and three hosted services run in the background.
 */
using Helix.Core.Contracts.Services;
using Helix.Core.Data;
using Helix.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Helix.Core;

public static class ServiceExtensions
{
	/// <summary>
	/// Registers the Helix core services: the configuration, the database, the GitLab adapters,
	/// the autopilot, and the background workers.
	/// </summary>
	public static IServiceCollection AddCoreServices(this IServiceCollection services)
	{
		services.AddSingleton<IConfigService, ConfigService>();
		// Options are built through the service provider, so the config service is resolved first
		// and its DatabasePath, either [database].path or the default, becomes the SQLite data
		// source.
		services.AddDbContextFactory<HelixDbContext>((provider, options) =>
		{
			string path = provider.GetRequiredService<IConfigService>().Config.DatabasePath;
			options.UseSqlite($"Data Source={path}");
		});
		services.AddSingleton<IReadMessageStore, ReadMessageStore>();
		services.AddSingleton<IReviewStateStore, ReviewStateStore>();
		services.AddSingleton<IReviewVerdictStore, ReviewVerdictStore>();
		services.AddSingleton<IWorkspaceRootProvider, WorkspaceRootProvider>();
		// Each adapter is a typed client, so the factory hands it an HttpClient, and the adapter
		// itself is registered as transient, not as a singleton.
		services.AddHttpClient<IGitLabReactionRestApiAdapter, GitLabReactionRestApiAdapter>();
		services.AddHttpClient<IGitLabDiscussionRestApiAdapter, GitLabDiscussionRestApiAdapter>();
		services.AddHttpClient<IGitLabPlanningRestApiAdapter, GitLabPlanningRestApiAdapter>();
		services.AddHttpClient<IGitLabRepositoryRestApiAdapter, GitLabRepositoryRestApiAdapter>();
		services.AddHttpClient<IGitLabMergeRequestRestApiAdapter, GitLabMergeRequestRestApiAdapter>();
		services.AddHttpClient<IGitLabWikiRestApiAdapter, GitLabWikiRestApiAdapter>();
		services.AddSingleton<IGitService, GitlabService>();
		services.AddSingleton<IHelixProjectConfigProvider, HelixProjectConfigProvider>();
		services.AddSingleton<IAutopilotService, AutopilotService>();
		services.AddSingleton<IReviewDiscoveryService, ReviewDiscoveryService>();
		services.AddSingleton<IDockerRuntimeManager, DockerRuntimeManager>();
		services.AddSingleton<IRepoRuntimePool, RepoRuntimePool>();
		services.AddSingleton<IAgentSessionManager, CopilotSdkAgentSessionManager>();
		services.AddSingleton<IMcpGenerationManager, McpCsharpGenerationManager>();
		// The concrete type is registered once and the interface forwards to it, so both resolve
		// the same instance; a separate AddSingleton of the interface with the class would create
		// a second one.
		services.AddSingleton<WorkSchedulerService>();
		services.AddSingleton<IWorkSchedulerService>(provider => provider.GetRequiredService<WorkSchedulerService>());
		services.AddSingleton<IJobWorkerFactory, IssueJobWorkerFactory>();
		// Hosted services start in registration order, so the migration service starts before
		// polling and dispatch.
		services.AddHostedService<DatabaseMigrationService>();
		services.AddHostedService<GitLabPollingWorker>();
		services.AddHostedService<WorkSchedulerDispatcherWorker>();
		return services;
	}
}
