/*
 * Positional records carry per-operation outcomes and project, activity, recent-pair and entry
 * data, with value equality from the record type.
 */
using System.Text.Json.Serialization;

namespace Pelsavik.Sync;

/* --- Responses ---- */

public record OpResult(
	Guid OpId,
	OpOutcome Outcome,
	string? Message = null
);


/// <summary>
/// Snapshot is nullable, so a response can hold results without one.
/// </summary>
public record PushResponse(
	List<OpResult> Results,
	SyncSnapshot? Snapshot
);


/* --- DTOs ---- */

public record ProjectInfo(
	Guid Id,
	string Name,
	string Customer,
	string Color,
	bool ShowInSelection);


public record ActivityInfo(
	Guid Id,
	string Name,
	string Group,
	bool ShowInSelection,
	bool IsCounted,
	double Factor);


public record RecentInfo(
	Guid ProjectId,
	Guid ActivityId);


/// <summary>
/// A null End means the entry has no end time.
/// </summary>
public record EntryInfo(
	Guid Id,
	Guid ProjectId,
	Guid ActivityId,
	DateTime Start,
	DateTime? End,
	string? Note,
	bool IsPause,
	bool IsCounted,
	double Factor);
