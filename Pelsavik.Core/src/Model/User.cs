/*
 * User row with names, login name and one target per weekday in minutes; the defaults give 480
 * minutes (8 h) Monday to Friday, none at weekends, and 30 vacation days. WorkSchedule copies
 * these into the model valid from DateOnly.MinValue.
 */
namespace Pelsavik.Core.Model;

/// <summary>Ein Benutzer mit seinen Sollzeiten (Minuten je Wochentag) — das Modell „ab Beginn“.</summary>
public class User : Entity
{
    public string WindowsName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";

    public int TargetMonday { get; set; } = 480;
    public int TargetTuesday { get; set; } = 480;
    public int TargetWednesday { get; set; } = 480;
    public int TargetThursday { get; set; } = 480;
    public int TargetFriday { get; set; } = 480;
    public int TargetSaturday { get; set; }
    public int TargetSunday { get; set; }

    public double VacationDaysPerYear { get; set; } = 30;
}
