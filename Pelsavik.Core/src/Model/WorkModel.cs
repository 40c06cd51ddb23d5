/*
 * A dated work-time model: per-weekday target minutes and yearly vacation days valid from
 * ValidFrom, with helpers that read and write one target by DayOfWeek. WorkSchedule picks the
 * model in force on a date and asks it for that weekday's target.
 */
namespace Pelsavik.Core.Model;

/// <summary>Arbeitszeitmodell ab einem Datum: Sollminuten je Wochentag und Urlaubstage.</summary>
public class WorkModel : Entity
{
    public Guid UserId { get; set; }
    public DateOnly ValidFrom { get; set; }
    public string? Note { get; set; }

    public int TargetMonday { get; set; }
    public int TargetTuesday { get; set; }
    public int TargetWednesday { get; set; }
    public int TargetThursday { get; set; }
    public int TargetFriday { get; set; }
    public int TargetSaturday { get; set; }
    public int TargetSunday { get; set; }

    public double VacationDaysPerYear { get; set; }

    /// <summary>
    /// Sum of the seven targets, e.g. 5 × 480 = 2400 minutes for a 40-hour week with free weekends.
    /// </summary>
    public int WeekMinutes => TargetMonday + TargetTuesday + TargetWednesday + TargetThursday
                              + TargetFriday + TargetSaturday + TargetSunday;

    /// <summary>
    /// Sunday is the fallback arm, so an out-of-range DayOfWeek reads TargetSunday.
    /// </summary>
    public int TargetMinutes(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => TargetMonday,
        DayOfWeek.Tuesday => TargetTuesday,
        DayOfWeek.Wednesday => TargetWednesday,
        DayOfWeek.Thursday => TargetThursday,
        DayOfWeek.Friday => TargetFriday,
        DayOfWeek.Saturday => TargetSaturday,
        _ => TargetSunday,
    };

    /// <summary>
    /// As in TargetMinutes, any value not matched above writes TargetSunday.
    /// </summary>
    public void SetTarget(DayOfWeek day, int minutes)
    {
        switch (day)
        {
            case DayOfWeek.Monday: TargetMonday = minutes; break;
            case DayOfWeek.Tuesday: TargetTuesday = minutes; break;
            case DayOfWeek.Wednesday: TargetWednesday = minutes; break;
            case DayOfWeek.Thursday: TargetThursday = minutes; break;
            case DayOfWeek.Friday: TargetFriday = minutes; break;
            case DayOfWeek.Saturday: TargetSaturday = minutes; break;
            default: TargetSunday = minutes; break;
        }
    }

    /// <summary>Übernimmt Sollzeiten und Urlaubstage; Id, ValidFrom und Note bleiben.</summary>
    public WorkModel CopyFrom(WorkModel other)
    {
        // Goes through all seven DayOfWeek values, reading each target from other and writing it
        // here; returning this lets the call chain straight on after construction.
        foreach (var day in Enum.GetValues<DayOfWeek>()) SetTarget(day, other.TargetMinutes(day));
        VacationDaysPerYear = other.VacationDaysPerYear;
        return this;
    }
}
