namespace Pelsavik.Core.Model;

/// <summary>
/// Die Modelle eines Benutzers: seine eigenen Sollzeiten gelten „ab Beginn“
/// (<see cref="DateOnly.MinValue"/>), danach die datierten Modelle in Datumsfolge.
/// </summary>
public class WorkSchedule
{
    public WorkSchedule(User user, IEnumerable<WorkModel> models)
    {
        var baseModel = new WorkModel
        {
            UserId = user.Id,
            ValidFrom = DateOnly.MinValue,
            TargetMonday = user.TargetMonday,
            TargetTuesday = user.TargetTuesday,
            TargetWednesday = user.TargetWednesday,
            TargetThursday = user.TargetThursday,
            TargetFriday = user.TargetFriday,
            TargetSaturday = user.TargetSaturday,
            TargetSunday = user.TargetSunday,
            VacationDaysPerYear = user.VacationDaysPerYear,
        };
        Models = [baseModel, .. models.Where(m => m.ValidFrom != DateOnly.MinValue).OrderBy(m => m.ValidFrom)];
    }

    public IReadOnlyList<WorkModel> Models { get; }

    /// <summary>Das Modell, das an <paramref name="date"/> gilt.</summary>
    public WorkModel ModelFor(DateOnly date) => Models.Last(m => m.ValidFrom <= date);

    public int TargetMinutes(DateOnly date) => ModelFor(date).TargetMinutes(date.DayOfWeek);

    /// <summary>Urlaubsanspruch nach dem Modell, das am 1. Januar gilt.</summary>
    public double VacationDays(int year) => ModelFor(new DateOnly(year, 1, 1)).VacationDaysPerYear;
}
