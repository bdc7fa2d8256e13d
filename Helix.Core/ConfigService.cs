using Helix.Core.Contracts.Services;
using Microsoft.Extensions.Configuration;

namespace Helix.Core;

/// <summary>
/// Loads and validates the TOML file named by the host setting "config" (<c>--config PATH</c>),
/// or <see cref="DefaultConfigPath"/>, when it is first resolved.
/// </summary>
public sealed class ConfigService : IConfigService
{
	internal const string DefaultConfigPath = "/etc/helix/config.toml";

	public ConfigService(IConfiguration configuration)
	{
		string path = configuration["config"] is { Length: > 0 } configured ? configured : DefaultConfigPath;
		Config = Tomlyn.TomlSerializer.Deserialize<Config>(File.ReadAllText(path))
			?? throw new InvalidOperationException($"Configuration file {path} is empty.");
		Config.Validate();
	}

	public Config Config
	{
		get;
	}
}
