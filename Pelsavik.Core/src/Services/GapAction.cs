namespace Pelsavik.Core.Services;

/// <summary>Antwort auf die Standby-Abfrage (<see cref="TrackingService.HandleGapAsync"/>).</summary>
public enum GapAction
{
    /// <summary>Die Lücke zählt als Arbeit, nichts ändert sich.</summary>
    Continue,
    /// <summary>Der Eintrag endet am Beginn der Lücke.</summary>
    Discard,
    /// <summary>Die Lücke wird als Pause gebucht, danach läuft die Arbeit weiter.</summary>
    BookAsPause,
}
