using Pelsavik.Sync;

namespace Pelsavik.Core.Services;

/// <summary>
/// Einstellungen der Anwendung.
/// </summary>
public class AppSettings
{
    /// <summary>Minuten, auf die Zeiten gerundet werden.</summary>
    public int RoundingMinutes { get; set; } = 5;

    /// <summary>
    /// Property names are the Setting row keys. Renaming a property leaves its old row unused, and
    /// the value falls back to the default here. Defaults also apply when stored text fails to
    /// parse.
    /// </summary>
    public int RecentCount { get; set; } = 8;

    public int StillCurrentMinutes { get; set; } = 60;

    /// <summary>Ob beim Beenden der noch laufende Eintrag geschlossen wird.</summary>
    public bool CloseEntryOnExit { get; set; } = true;

    /// <summary>Wie viele Sicherungen vorrätig sind (0 = Sicherung aus).</summary>
    public int BackupCount { get; set; } = 5;

    public bool VacationPerYear { get; set; }
    public bool OvertimePerYear { get; set; }

    /// <summary>Ob die Mobil-Schnittstelle in dieser Sitzung mitläuft.</summary>
    public bool MobileEnabled { get; set; }
    public int MobilePort { get; set; } = SyncProtocol.DefaultPort;

    public string TimeFormat { get; set; } = "uhrzeit";

    public int WebPort { get; set; } = 5280;

    public bool WelcomeShown { get; set; }
    public bool FirstStepsHidden { get; set; }

    /// <summary>Bundesland für die Feiertage.</summary>
    public string FederalState { get; set; } = "";

    public string ServerId { get; set; } = "";
}
