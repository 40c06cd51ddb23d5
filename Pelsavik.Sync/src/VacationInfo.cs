namespace Pelsavik.Sync;

/// <summary>
/// Vacation account for one calendar year.
/// </summary>
public record VacationInfo(
    int Year,
    double Entitlement,
    double CarryOver,
    double Corrections,
    double Taken,
    double Planned)
{
    /// <summary>Total available vacation (entitlement + carry-over + corrections).</summary>
    public double Total => Entitlement + CarryOver + Corrections;

    /// <summary>Remaining after taken (total - taken).</summary>
    public double Remaining => Total - Taken;
}
