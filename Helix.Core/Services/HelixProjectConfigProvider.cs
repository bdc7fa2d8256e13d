using Microsoft.Extensions.Logging;
using Helix.Core.Contracts.Services;

namespace Helix.Core.Services;

// Project configuration read. Fetches a project's .helix/config at its default branch over
// GitLab REST (through the repository adapter) and parses it with the Tomlyn TOML parser.
internal sealed partial class HelixProjectConfigProvider : IHelixProjectConfigProvider
{
    // Project configuration always lives at this fixed repository root path.
    private const string ProjectConfigPath = ".helix/config";

    private IGitLabRepositoryRestApiAdapter repositoryAdapter;
    private ILogger<HelixProjectConfigProvider> logger;

    public HelixProjectConfigProvider(IGitLabRepositoryRestApiAdapter repositoryAdapter, ILogger<HelixProjectConfigProvider> logger)
    {
        this.repositoryAdapter = repositoryAdapter;
        this.logger = logger;
    }

    // Returns the project's configuration, or a default-valued config when the file is
    // absent or its contents cannot be read or parsed.
    public async Task<HelixProjectConfig> GetAsync(long projectId, CancellationToken cancellationToken = default)
    {
        try
        {
            // No ref is passed, so which revision is read depends on the adapter's handling of
            // null.
            var file = await repositoryAdapter.ReadFileAsync(projectId, ProjectConfigPath, null, cancellationToken);
            // The fallback (null, null, 5) appears three times in this method. Keep all three in
            // step, or a null parse result, an HTTP failure and a parse error will yield different
            // defaults.
            return Tomlyn.TomlSerializer.Deserialize<HelixProjectConfig>(file.Content)
                ?? new HelixProjectConfig();
        }
        catch (HttpRequestException)
        {
            // Any HTTP failure, a missing file included, falls back to defaults without a warning,
            // unlike the parse failures below.
            return new HelixProjectConfig();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the general catch below cannot turn a cancelled read
            // into defaults with a spurious warning.
            throw;
        }
        catch (Exception exception)
        {
            LogInvalidProjectConfig(logger, projectId, exception);
            return new HelixProjectConfig();
        }
    }

    /// <summary>
    /// The logging method is source-generated, which is why the class is declared partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Invalid .helix/config for project {ProjectId}; using defaults")]
    private static partial void LogInvalidProjectConfig(ILogger logger, long projectId, Exception exception);
}
