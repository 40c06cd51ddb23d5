namespace Pelsavik.Core.Licensing;

/// <summary>
/// Wo die Lizenz liegt (null: nur im Speicher) und welcher öffentliche Schlüssel sie prüft
/// (null: der eingebaute).
/// </summary>
public class LicenseOptions(string? licenseFile, string? publicKeyPath)
{
    public string? LicenseFile { get; } = licenseFile;
    public string? PublicKeyPath { get; } = publicKeyPath;
}

public enum LicenseState { Trial, Licensed, Expired }

/// <summary>Was ein gültiger Schlüssel trägt.</summary>
public record LicenseInfo(string Id, string Name, string? Email, DateOnly Issued);

/// <summary>
/// Stand der Lizenz. <see cref="TrialEnd"/> ist der erste Tag nach dem Testzeitraum.
/// </summary>
public record LicenseStatus(LicenseState State, DateOnly TrialEnd, int DaysLeft, LicenseInfo? License)
{
    /// <summary>Verwaltung und Auswertungen sind offen: lizenziert oder noch im Test.</summary>
    public bool FullAccess => State != LicenseState.Expired;

    public string Text => State switch
    {
        LicenseState.Licensed => "Lizenziert für " + License!.Name,
        LicenseState.Trial => DaysLeft == 1 ? "Testversion: noch 1 Tag" : $"Testversion: noch {DaysLeft} Tage",
        _ => "Der Testzeitraum ist abgelaufen",
    };
}
