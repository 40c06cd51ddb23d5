using Microsoft.Data.Sqlite;

namespace Pelsavik.Core;

/// <summary>
/// Sichert die Datenbank mit SQLites Online-Backup-API.
///
/// Eine Datei einfach zu kopieren geht nicht: Im WAL-Modus liegen Änderungen
/// in den Zusatzdateien und erst ein Checkpoint schreibt sie zurück — eine
/// kopierte Hauptdatei wäre darum teils veraltet.
/// </summary>
public static class Backup
{
    /// <summary>
    /// Legt eine Sicherung an und hält nur die neuesten vorrätig.
    /// </summary>
    /// <param name="databaseFile">Quelldatei.</param>
    /// <param name="backupDirectory">Sicherungsverzeichnis.</param>
    /// <param name="keep">Wie viele Sicherungen bleiben sollen (0 = Sicherung aus).</param>
    public static void Run(string databaseFile, string backupDirectory, int keep)
    {
        // A keep of zero or less turns backups off. A missing source file means there is nothing
        // to copy.
        if (keep <= 0 || !File.Exists(databaseFile))
            return;

        Directory.CreateDirectory(backupDirectory);
        // The yyyyMMdd_HHmmss names sort by text in time order, and the cleanup relies on this.
        // Two runs in the same second target the same file.
        string destination = Path.Combine(backupDirectory, $"pelsavik_{DateTime.Now:yyyyMMdd_HHmmss}.db");

        // Pooling=False releases the file handles on dispose, so backup files can be deleted
        // afterwards.
        using (SqliteConnection from = new($"Data Source={databaseFile};Pooling=False"))
        using (SqliteConnection to = new($"Data Source={destination};Pooling=False"))
        {
            from.Open();
            to.Open();
            from.BackupDatabase(to);
        }

        // The newest come first. With keep 5 and 7 matching files, the 2 oldest are deleted. Any
        // file matching pelsavik_*.db counts.
        foreach (FileInfo file in new DirectoryInfo(backupDirectory)
                     .GetFiles("pelsavik_*.db")
                     .OrderByDescending(f => f.Name)
                     .Skip(keep))
        {
            file.Delete();
        }
    }
}
