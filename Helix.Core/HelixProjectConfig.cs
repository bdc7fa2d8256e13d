using System.ComponentModel;
using System.Reflection;
using System.Text;
using Tomlyn.Serialization;

namespace Helix.Core;

public sealed record HelixProjectConfig
{
	/// <summary>
	/// Description texts are copied verbatim into the generated reference, so editing them changes
	/// what users read there.
	/// </summary>
	[TomlPropertyName("default_branch")]
	[Description("The branch new issue branches are based on and that merge requests target; also the source branch for git_remote_update_from_main. Defaults to the GitLab project's default branch. Example: default_branch = \"develop\".")]
	public string? DefaultBranch { get; init; }

	/// <summary>
	/// Stored as a raw string so any value loads without error. ResolveAutopilotMode trims it,
	/// ignores case, and maps unknown values to Off.
	/// </summary>
	[TomlPropertyName("autopilot")]
	[Description("Autopilot mode: \"off\" (default), \"partial\", \"full\", or \"review\". partial lets Helix claim unassigned, unblocked open issues in this project by assigning them to itself. full additionally enables automated merge request review: Helix reviews eligible open merge requests, requests changes or approves, and merges when permitted. review enables that same automated review and merge but does NOT auto-assign issues, leaving issue selection to humans. Unknown values are treated as off. Example: autopilot = \"partial\".")]
	public string? Autopilot { get; init; }

	[TomlPropertyName("review_max_iterations")]
	[Description("Maximum automated review-and-fix cycles per merge request before Helix escalates to a human. Only applies when autopilot is full. 0 or negative means unlimited. Defaults to 5. Example: review_max_iterations = 3.")]
	public int ReviewMaxIterations { get; init; }

	/// <summary>
	/// These defaults must match the defaults stated in the Description texts, for example 5 for
	/// review_max_iterations.
	/// </summary>
	public HelixProjectConfig(string? DefaultBranch = null, string? Autopilot = null, int ReviewMaxIterations = 5)
	{
		this.DefaultBranch = DefaultBranch;
		this.Autopilot = Autopilot;
		this.ReviewMaxIterations = ReviewMaxIterations;
	}

	public void Deconstruct(out string? DefaultBranch, out string? Autopilot, out int ReviewMaxIterations)
	{
		DefaultBranch = this.DefaultBranch;
		Autopilot = this.Autopilot;
		ReviewMaxIterations = this.ReviewMaxIterations;
	}

	/// <summary>
	/// Resolves the raw <see cref="Autopilot"/> value into a validated <see cref="AutopilotMode"/>.
	/// Missing, empty, and unknown values all resolve to <see cref="AutopilotMode.Off"/>.
	/// </summary>
	public AutopilotMode ResolveAutopilotMode() => Autopilot?.Trim().ToLowerInvariant() switch
	{
		"partial" => AutopilotMode.Partial,
		"full" => AutopilotMode.Full,
		"review" => AutopilotMode.Review,
		_ => AutopilotMode.Off,
	};

	/// <summary>
	/// True when Helix should pick up and claim unassigned, unblocked open issues in this
	/// project, i.e. the project runs in <see cref="AutopilotMode.Partial"/> or
	/// <see cref="AutopilotMode.Full"/> mode. <see cref="AutopilotMode.Review"/> deliberately
	/// returns false: it reviews and merges merge requests but leaves issue selection to humans.
	/// </summary>
	public bool EnablesIssueAutoAssignment() => ResolveAutopilotMode() is
		AutopilotMode.Partial or AutopilotMode.Full;

	/// <summary>
	/// True when Helix should review eligible open merge requests and, when permitted, approve
	/// and merge them autonomously, i.e. the project runs in <see cref="AutopilotMode.Full"/> or
	/// <see cref="AutopilotMode.Review"/> mode. Plain <see cref="AutopilotMode.Partial"/> returns false.
	/// </summary>
	public bool EnablesAutomatedReview() => ResolveAutopilotMode() is
		AutopilotMode.Full or AutopilotMode.Review;
}

/// <summary>
/// Builds the project-configuration reference text. The option list is derived from
/// <see cref="HelixProjectConfig"/> via reflection so the reference cannot drift out of sync
/// with the record's properties.
/// </summary>
public static class HelixProjectConfigReference
{
	/// <summary>
	/// Built once on first access. ExecutionAndPublication makes concurrent first readers run Build
	/// only once and all receive the same string.
	/// </summary>
	private static readonly Lazy<string> CachedReference = new(Build, LazyThreadSafetyMode.ExecutionAndPublication);

	public static string Reference => CachedReference.Value;

	private static string Build()
	{
		var builder = new StringBuilder();
		builder.AppendLine(".helix/config reference");
		builder.AppendLine();
		builder.AppendLine("Format: TOML (plain key = value, not JSON or YAML). The file lives at .helix/config in the repository root. It is optional; every option has a default and unknown keys are ignored.");
		builder.AppendLine();
		builder.AppendLine("Options:");

		// GetProperties returns properties in no guaranteed order, so sorting by metadata token
		// gives a stable order.
		foreach (var property in typeof(HelixProjectConfig).GetProperties().OrderBy(property => property.MetadataToken))
		{
			// Prefers the TOML key so the reference shows the names written in the file, falling
			// back to the C# property name.
			string name = property.GetCustomAttribute<TomlPropertyNameAttribute>()?.Name ?? property.Name;
			builder.Append("- ").Append(name).Append(" (").Append(DescribeType(property.PropertyType)).AppendLine(")");

			string? description = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
			if (!string.IsNullOrWhiteSpace(description))
			{
				builder.Append("  ").AppendLine(description);
			}
		}

		builder.AppendLine();
		builder.Append("Related file: .helix/sandbox is the Dockerfile the engineering sandbox is built from. It is a Dockerfile, not part of this TOML config.");
		return builder.ToString();
	}

	private static string DescribeType(Type type)
	{
		Type? underlying = Nullable.GetUnderlyingType(type);
		// Every reference type counts as optional, because nullable annotations are not visible
		// through PropertyType. Example: DefaultBranch shows "string, optional" and
		// ReviewMaxIterations shows "integer".
		bool isOptional = underlying is not null || !type.IsValueType;
		Type valueType = underlying ?? type;

		// Types not listed here fall back to their CLR type name.
		string name = valueType == typeof(string)
			? "string"
			: valueType == typeof(bool)
				? "boolean"
				: valueType == typeof(int) || valueType == typeof(long)
					? "integer"
					: valueType.Name;

		return isOptional ? $"{name}, optional" : name;
	}
}
