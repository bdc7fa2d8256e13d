/*
 * Holds the service's TOML-bound settings in four sections (git, orchestrator, provider,
 * database), resolves the database file path, and checks the loaded values. Validate gathers
 * problems from every section into one list before throwing a single ConfigValidationException, so
 * a caller sees all of them at once instead of only the first.
 */
using Tomlyn.Serialization;

namespace Helix.Core;

public record Config
{
	internal const string DefaultDatabasePath = "/var/lib/helix/helix.db";

	[TomlPropertyName("git")]
	public GitConfig GitConfig
	{
		get;
		init;
	}

	[TomlPropertyName("orchestrator")]
	public OrchestratorConfig Orchestrator
	{
		get;
		init;
	}

	[TomlPropertyName("provider")]
	public LlmProviderConfig Provider
	{
		get;
		init;
	}

	[TomlPropertyName("database")]
	public DatabaseConfig Database
	{
		get;
		init;
	}

	/// <summary>
	/// Database is null when the constructor's default is used, and Path may be blank; both cases
	/// fall back to the constant, so a path of "  " yields /var/lib/helix/helix.db.
	/// </summary>
	public string DatabasePath =>
		string.IsNullOrWhiteSpace(Database?.Path) ? DefaultDatabasePath : Database.Path;

	public Config(GitConfig GitConfig, OrchestratorConfig Orchestrator, LlmProviderConfig Provider, DatabaseConfig Database = null)
	{
		this.GitConfig = GitConfig;
		this.Orchestrator = Orchestrator;
		this.Provider = Provider;
		this.Database = Database;
	}

	public void Deconstruct(out GitConfig GitConfig, out OrchestratorConfig Orchestrator, out LlmProviderConfig Provider, out DatabaseConfig Database)
	{
		GitConfig = this.GitConfig;
		Orchestrator = this.Orchestrator;
		Provider = this.Provider;
		Database = this.Database;
	}

	/// <summary>
	/// A missing section adds one error and skips its field checks, which also avoids dereferencing
	/// null. Nothing is thrown unless at least one error was collected.
	/// </summary>
	public void Validate()
	{
		var errors = new List<string>();

		if (GitConfig is null)
		{
			errors.Add("[git] section is missing.");
		}
		else
		{
			if (string.IsNullOrWhiteSpace(GitConfig.Type))
			{
				errors.Add("[git].type must not be empty.");
			}

			if (string.IsNullOrWhiteSpace(GitConfig.Host))
			{
				errors.Add("[git].host must not be empty.");
			}

			if (string.IsNullOrWhiteSpace(GitConfig.AccessToken))
			{
				errors.Add("[git].access_token must not be empty.");
			}
		}

		if (Orchestrator is null)
		{
			errors.Add("[orchestrator] section is missing.");
		}
		else
		{
			if (Orchestrator.PollInterval <= 0)
			{
				errors.Add("[orchestrator].poll_interval must be > 0.");
			}

			if (Orchestrator.MaxJobs <= 0)
			{
				errors.Add("[orchestrator].max_jobs must be > 0.");
			}

			// Zero retry attempts is accepted, unlike the poll interval, job count and base delay,
			// which must be positive.
			if (Orchestrator.MaxRetryAttempts < 0)
			{
				errors.Add("[orchestrator].max_retry_attempts must be >= 0.");
			}

			if (Orchestrator.RetryBaseDelay <= 0)
			{
				errors.Add("[orchestrator].retry_base_delay must be > 0.");
			}

			if (string.IsNullOrWhiteSpace(Orchestrator.WorkspaceDir))
			{
				errors.Add("[orchestrator].workspace_dir must not be empty.");
			}

			if (Orchestrator.MaxClonedRepositories < 0)
			{
				errors.Add("[orchestrator].max_cloned_repositories must be >= 0.");
			}

			// A value of 0 skips this comparison; otherwise the limit must cover max_jobs, e.g.
			// max_jobs 4 with a limit of 2 fails, while 4 or 0 passes.
			if (Orchestrator.MaxClonedRepositories > 0 && Orchestrator.MaxClonedRepositories < Orchestrator.MaxJobs)
			{
				errors.Add("[orchestrator].max_cloned_repositories must be >= max_jobs.");
			}
		}

		if (Provider is null)
		{
			errors.Add("[provider] section is missing.");
		}
		else
		{
			if (string.IsNullOrWhiteSpace(Provider.Type))
			{
				errors.Add("[provider].type must not be empty.");
			}

			if (string.IsNullOrWhiteSpace(Provider.Model))
			{
				errors.Add("[provider].model must not be empty.");
			}

			if (Provider.PromptTimeoutSeconds <= 0)
			{
				errors.Add("[provider].prompt_timeout_seconds must be > 0.");
			}

			// The github-copilot provider needs an access token, and any other non-blank type
			// needs base_url. A blank type was already reported above, so no base_url error is
			// added for it.
			if (Provider.IsGitHubCopilot)
			{
				if (string.IsNullOrWhiteSpace(Provider.AccessToken))
				{
					errors.Add("[provider].access_token must not be empty for the github-copilot provider.");
				}
			}
			else if (!string.IsNullOrWhiteSpace(Provider.Type) && string.IsNullOrWhiteSpace(Provider.BaseUrl))
			{
				errors.Add("[provider].base_url must not be empty for a custom provider.");
			}
		}

		if (errors.Count > 0)
		{
			throw new ConfigValidationException(errors);
		}
	}
}

/// <summary>
/// The message joins every error with "; ", e.g. "Configuration is invalid: [git] section is
/// missing.; [provider].model must not be empty.", while Errors keeps them as separate entries.
/// </summary>
public sealed class ConfigValidationException : Exception
{
	public IReadOnlyList<string> Errors
	{
		get;
	}

	public ConfigValidationException(IReadOnlyList<string> errors)
		: base("Configuration is invalid: " + string.Join("; ", errors))
	{
		Errors = errors;
	}
}
