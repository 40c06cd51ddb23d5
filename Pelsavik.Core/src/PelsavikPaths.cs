namespace Pelsavik.Core;

/// <summary>
/// Whitespace-only values of PELSAVIK_DATA count as unset. Reading DataDirectory creates the
/// folder each time, so paths built on it always have an existing parent.
/// </summary>
public static class PelsavikPaths
{
    /// <summary>
    /// Daten-Verzeichnis. Standard: %LOCALAPPDATA%\Pelsavik.
    /// Die Umgebungsvariable PELSAVIK_DATA überschreibt den Speicherort —
    /// nützlich für Vorabversionen (eigenes Konto) oder zum Testen.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            string directory = Environment.GetEnvironmentVariable("PELSAVIK_DATA");
            if (string.IsNullOrWhiteSpace(directory))
                directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Pelsavik");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string DatabaseFile => Path.Combine(DataDirectory, "pelsavik.db");

    public static string BackupDirectory => Path.Combine(DataDirectory, "Backups");
}
