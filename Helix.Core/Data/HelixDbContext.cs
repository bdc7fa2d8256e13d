/*
 * Maps two Entity Framework Core tables: the notes each work item has already handled, and the
 * review progress of each merge request. The model declares only the keys and leaves the columns
 * to convention.
 */
using Microsoft.EntityFrameworkCore;

namespace Helix.Core.Data;

public sealed class HelixDbContext(DbContextOptions<HelixDbContext> options) : DbContext(options)
{
	public DbSet<ReadMessage> ReadMessages => Set<ReadMessage>();

	public DbSet<ReviewState> ReviewStates => Set<ReviewState>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// A composite key lets one note id be recorded once per work item: the same note can be
		// read by several work items, but never stored twice for one.
		modelBuilder.Entity<ReadMessage>().HasKey(message => new { message.WorkItemKey, message.NoteId });
		modelBuilder.Entity<ReviewState>().HasKey(state => state.MergeRequestKey);
	}
}

/// <summary>A note that a work item has already handled.</summary>
public sealed class ReadMessage
{
	public string WorkItemKey { get; set; } = "";
	public long NoteId { get; set; }
	public DateTimeOffset ReadAtUtc { get; set; }
}

/// <summary>The review progress of one merge request.</summary>
public sealed class ReviewState
{
	public string MergeRequestKey { get; set; } = "";
	public string? LastReviewedSha { get; set; }
	public int Iterations { get; set; }
	public DateTimeOffset UpdatedAtUtc { get; set; }
}
