/*
 * Defines what a reminder measures against, a weekday bit set, and the reminder row itself.
 * ToWeekDays maps the framework's DayOfWeek onto that bit set, so a date's weekday can be tested
 * against Days.
 */
namespace Pelsavik.Core.Model;

public enum ReminderKind { DailyWorkTime, WeeklyWorkTime, MonthlyWorkTime, FixedTime }

/// <summary>
/// Each day has its own bit, so days combine with | and are tested with &amp; or HasFlag; None (0)
/// matches no day.
/// </summary>
[Flags]
public enum WeekDays
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
    Workdays = Monday | Tuesday | Wednesday | Thursday | Friday,
    EveryDay = Workdays | Saturday | Sunday,
}

/// <summary>
/// Erinnerung nach Arbeitszeit (Minuten im Tag, in der Woche, im Monat) oder zur festen Uhrzeit
/// (Minuten ab Mitternacht).
/// </summary>
public class Reminder : Entity, ISoftDelete
{
    public string Text { get; set; } = "";
    public ReminderKind Kind { get; set; }
    public int Minutes { get; set; }
    public int RepeatMinutes { get; set; } = 15;
    public WeekDays Days { get; set; } = WeekDays.Workdays;
    public bool SingleShot { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime? LastAcknowledged { get; set; }
    public DateTime? SnoozedUntil { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, unlike the bit order here, so the mapping is spelled out;
    /// Sunday is the fallback arm and also takes any value outside the enum.
    /// </summary>
    public static WeekDays ToWeekDays(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => WeekDays.Monday,
        DayOfWeek.Tuesday => WeekDays.Tuesday,
        DayOfWeek.Wednesday => WeekDays.Wednesday,
        DayOfWeek.Thursday => WeekDays.Thursday,
        DayOfWeek.Friday => WeekDays.Friday,
        DayOfWeek.Saturday => WeekDays.Saturday,
        _ => WeekDays.Sunday,
    };
}
