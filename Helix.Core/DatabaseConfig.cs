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
	/// Keep this default in step with Config.DefaultDatabasePath, the fallback used when the path
	/// is blank.
	/// </summary>
	public DatabaseConfig(string Path = "/var/lib/helix/helix.db")
	{
		this.Path = Path;
	}

	public void Deconstruct(out string Path)
	{
		Path = this.Path;
	}
}
