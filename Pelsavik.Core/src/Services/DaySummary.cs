/*
 * Holds per-day time metrics and their aggregates: PeriodSummary sums each DaySummary field across
 * its days, and VacationSummary derives a year's vacation total and what remains of it.
 */
namespace Pelsavik.Core.Services;

/// <summary>
/// Read-only day metrics.
/// </summary>
public record DaySummary(
    DateOnly Date,
    DateTime? FirstStart,
    DateTime? LastEnd,
    double WorkMinutes,
    double PauseMinutes,
    double TravelMinutes,
    double ProductiveMinutes,
    double CreditedMinutes,
    double TargetMinutes,
    double AbsenceCreditMinutes,
    Model.DayRecord? Record)
{
    /// <summary>Balance for this day: credited (timestamped + absence) minus target.</summary>
    public double BalanceMinutes => CreditedMinutes + AbsenceCreditMinutes - TargetMinutes;
}

/// <summary>
/// An empty Days list makes every total 0.
/// </summary>
public record PeriodSummary(List<DaySummary> Days)
{
    public double Credited => Days.Sum(d => d.CreditedMinutes);
    public double Work => Days.Sum(d => d.WorkMinutes);
    public double Pause => Days.Sum(d => d.PauseMinutes);
    public double Travel => Days.Sum(d => d.TravelMinutes);
    public double Productive => Days.Sum(d => d.ProductiveMinutes);
    public double Target => Days.Sum(d => d.TargetMinutes);
    public double Absence => Days.Sum(d => d.AbsenceCreditMinutes);
    /// <summary>
    /// Sums each day's own balance, so it equals Credited + Absence - Target for the whole period.
    /// </summary>
    public double Balance => Days.Sum(d => d.BalanceMinutes);
    /// <summary>
    /// Days without a record count as 0.
    /// </summary>
    public double VacationDays => Days.Sum(d => d.Record?.Vacation ?? 0);
    public double IllnessDays => Days.Sum(d => d.Record?.Illness ?? 0);
}

public record VacationSummary(int Year, double Entitlement, double CarryOver, double Corrections, double Taken, double Planned)
{
    public double Total => Entitlement + CarryOver + Corrections;
    /// <summary>
    /// Planned does not reduce Remaining: a total of 30 with 12 taken and 5 planned leaves 18.
    /// </summary>
    public double Remaining => Total - Taken;
}
