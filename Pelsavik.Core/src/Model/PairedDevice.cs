namespace Pelsavik.Core.Model;

/// <summary>Ein gekoppeltes Handy; gespeichert wird nur der Hash seines Tokens.</summary>
public class PairedDevice : Entity, ISoftDelete
{
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime? LastSyncUtc { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>Gemerkte Änderungen vom Handy, damit eine erneut gesendete nicht doppelt wirkt.</summary>
public class SyncOpLog
{
    public Guid OpId { get; set; }
    public Guid DeviceId { get; set; }
    public DateTime AppliedUtc { get; set; }
    public string Outcome { get; set; } = "";
    public string? Message { get; set; }
}

/// <summary>Ein Projekt oder eine Tätigkeit mit Anzahl Buchungen und gebuchten Minuten.</summary>
public record UsageInfo<T>(T Item, int EntryCount, double Minutes);
