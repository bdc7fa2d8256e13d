using Tomlyn.Serialization;

namespace Helix.Core;

public record OrchestratorConfig
{
	/// <summary>Seconds between two GitLab polls.</summary>
	[TomlPropertyName("poll_interval")]
	public int PollInterval
	{
		get;
		init;
	}

	[TomlPropertyName("max_jobs")]
	public int MaxJobs
	{
		get;
		init;
	}

	[TomlPropertyName("max_retry_attempts")]
	public int MaxRetryAttempts
	{
		get;
		init;
	}

	/// <summary>Seconds of the first retry delay.</summary>
	[TomlPropertyName("retry_base_delay")]
	public int RetryBaseDelay
	{
		get;
		init;
	}

	[TomlPropertyName("workspace_dir")]
	public string WorkspaceDir
	{
		get;
		init;
	}

	/// <summary>0 means no limit.</summary>
	[TomlPropertyName("max_cloned_repositories")]
	public int MaxClonedRepositories
	{
		get;
		init;
	}

	/// <summary>Whether the workers post their own start, completion and failure comments.</summary>
	[TomlPropertyName("system_messages")]
	public bool SystemMessages
	{
		get;
		init;
	}
}
