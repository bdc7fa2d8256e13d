using Tomlyn.Serialization;

namespace Helix.Core;

public record GitConfig
{
	[TomlPropertyName("type")]
	public string Type
	{
		get;
		init;
	}

	/// <summary>
	/// Absolute base URL of the GitLab instance; the REST adapters append "/api/v4/".
	/// </summary>
	[TomlPropertyName("host")]
	public string Host
	{
		get;
		init;
	}

	[TomlPropertyName("access_token")]
	public string AccessToken
	{
		get;
		init;
	}
}
