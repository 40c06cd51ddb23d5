namespace Pelsavik.Sync;

/// <summary>
/// Target and absence times for one calendar day.
/// </summary>
public record DayInfo(
    DateOnly Date,
    double TargetMinutes,
    double AbsenceMinutes,
    double Vacation,
    double Illness,
    double PublicHoliday);
