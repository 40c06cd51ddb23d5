using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public record ReportRow(string Key, string? Sub, string Color, double Minutes, double CreditedMinutes, int Entries, Project? Project = null)
{
    /// <summary>Betrag = angerechnete Stunden × Stundensatz des Projekts (null: kein Satz hinterlegt).</summary>
    public decimal? Amount => Project?.HourlyRate is { } rate ? Math.Round(rate * (decimal)(CreditedMinutes / 60), 2) : null;
}

public enum ReportGrouping { Project, Activity, ProjectActivity, Customer, ActivityGroup }
