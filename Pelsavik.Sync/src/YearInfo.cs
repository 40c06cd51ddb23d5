namespace Pelsavik.Sync;

/// <summary>
/// Vacation, overtime and account start for one calendar year.
/// </summary>
public record YearInfo(
    int Year,
    VacationInfo? Vacation,
    double OvertimeYearBeforeMinutes,
    double OvertimeCarryMinutes,
    bool OvertimePerYear,
    DateOnly? AccountStart);
