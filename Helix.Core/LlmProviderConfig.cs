/*
 * Holds one language-model provider's settings as read from the TOML file, each property bound by
 * its TomlPropertyName attribute and set once through an init accessor. The nullable properties
 * may be absent from the file, and the computed flag is skipped by the serializer.
 */
using Tomlyn.Serialization;

namespace Helix.Core;

public record LlmProviderConfig
{
	internal const string GitHubCopilotType = "github-copilot";

	[TomlPropertyName("type")]
	public string Type
	{
		get;
		init;
	}

	[TomlPropertyName("model")]
	public string Model
	{
		get;
		init;
	}

	[TomlPropertyName("prompt_timeout_seconds")]
	public int PromptTimeoutSeconds
	{
		get;
		init;
	}

	[TomlPropertyName("access_token")]
	public string? AccessToken
	{
		get;
		init;
	}

	[TomlPropertyName("base_url")]
	public string? BaseUrl
	{
		get;
		init;
	}

	[TomlPropertyName("api_key")]
	public string? ApiKey
	{
		get;
		init;
	}

	[TomlPropertyName("wire_api")]
	public string? WireApi
	{
		get;
		init;
	}

	[TomlPropertyName("max_prompt_tokens")]
	public int MaxPromptTokens
	{
		get;
		init;
	}

	[TomlPropertyName("max_output_tokens")]
	public int MaxOutputTokens
	{
		get;
		init;
	}

	/// <summary>
	/// The match is ordinal, so a type that differs from GitHubCopilotType only in letter case
	/// gives false.
	/// </summary>
	[TomlIgnore]
	public bool IsGitHubCopilot => string.Equals(Type, GitHubCopilotType, StringComparison.Ordinal);
}
