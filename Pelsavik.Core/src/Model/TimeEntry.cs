using Pelsavik.Sync;

namespace Pelsavik.Core.Model;

/// <summary>Eine Buchung (Arbeit oder Pause); alle Zeiten in Ortszeit, End == null läuft noch.</summary>
public class TimeEntry : Entity, ISoftDelete, ITimelineEntry
{
    public Guid UserId { get; set; }
    public Guid ProjectId { get; set; }
    public Project Project { get; set; } = null!;
    public Guid ActivityId { get; set; }
    public Activity Activity { get; set; } = null!;

    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    /// <summary>Letzter Herzschlag, solange der Eintrag läuft.</summary>
    public DateTime? LastSeen { get; set; }
    public string? Note { get; set; }

    public bool IsPause { get; set; }
    public bool IsProductive { get; set; }
    public bool IsTravel { get; set; }
    public bool IsCounted { get; set; }
    public double Factor { get; set; } = 1;

    public DateTime ModifiedUtc { get; set; }
    public bool IsDeleted { get; set; }

    public bool IsRunning => End is null;

    public TimeSpan Duration(DateTime now) => (End ?? now) - Start;

    /// <summary>Minuten von [Start, End ?? now], die in [from, to) liegen.</summary>
    public double MinutesWithin(DateTime from, DateTime to, DateTime now)
    {
        var s = Start > from ? Start : from;
        var e = End ?? now;
        if (e > to) e = to;
        return e > s ? (e - s).TotalMinutes : 0;
    }

    /// <summary>Angerechnete Minuten: <see cref="MinutesWithin"/> × Faktor, nur wenn gezählt.</summary>
    public double CreditedMinutesWithin(DateTime from, DateTime to, DateTime now)
        => IsCounted ? MinutesWithin(from, to, now) * Factor : 0;
}
