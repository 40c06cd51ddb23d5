namespace Pelsavik.Core.Model;

public enum AbsenceKind { Vacation, PublicHoliday, Illness }

/// <summary>
/// Was ein Tag außer Buchungen trägt: Abwesenheit als Anteil des Tages (1 = ganzer Tag),
/// Bereitschaft und Korrektur in Minuten, eine abweichende Sollzeit.
/// </summary>
public class DayRecord : Entity
{
    public Guid UserId { get; set; }
    public DateOnly Date { get; set; }
    public double Vacation { get; set; }
    public double PublicHoliday { get; set; }
    public double Illness { get; set; }
    public int StandbyMinutes { get; set; }
    public int CorrectionMinutes { get; set; }
    /// <summary>Ersetzt die Sollzeit des Tages; 0 macht ihn sollfrei.</summary>
    public int? TargetOverrideMinutes { get; set; }
    /// <summary>Ändert den Urlaubsanspruch in Tagen (Sonderurlaub +, Verfall −).</summary>
    public double VacationCorrection { get; set; }
    public string? Note { get; set; }
}
