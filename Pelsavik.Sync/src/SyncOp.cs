namespace Pelsavik.Sync;

public enum SyncOpKind { Start, Stop, Edit, Delete }

public enum OpOutcome
{
    Applied,
    Duplicate,
    Merged,
    Rejected
}

/// <summary>Czas wpisu, na którym działa <see cref="Timeline"/>.</summary>
public interface ITimelineEntry
{
    /// <summary>
    /// Timeline reads and overwrites these; a null End counts as still running.
    /// </summary>
    DateTime Start { get; set; }
    DateTime? End { get; set; }
}
