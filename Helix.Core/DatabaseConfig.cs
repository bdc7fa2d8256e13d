using Tomlyn.Serialization;

namespace Helix.Core;

public record DatabaseConfig
{
	[TomlPropertyName("path")]
	public string Path
	{
		get;
		init;
	}

	/// <summary>
	/// Defaults to Config.DefaultDatabasePath, the fallback also used when the path is blank.
	/// </summary>
	public DatabaseConfig(string Path = Config.DefaultDatabasePath)
	{
		this.Path = Path;
	}

	public void Deconstruct(out string Path)
	{
		Path = this.Path;
	}
}
