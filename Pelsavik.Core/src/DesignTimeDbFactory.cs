using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Pelsavik.Core.Data;

namespace Pelsavik.Core;

/// <summary>
/// Wird von den Entity-Framework-Werkzeugen (migrations add) benutzt —
/// so muss beim Anlegen einer Migration kein echter Benutzerpfad existieren.
/// </summary>
public class DesignTimeDbFactory : IDesignTimeDbContextFactory<PelsavikDb>
{
    /// <summary>
    /// The relative design.db resolves against the tool's working directory, independent of
    /// PelsavikPaths.
    /// </summary>
    public PelsavikDb CreateDbContext(string[] args)
    {
        DbContextOptions<PelsavikDb> options = new DbContextOptionsBuilder<PelsavikDb>()
            .UseSqlite("Data Source=design.db")
            .Options;
        return new PelsavikDb(options);
    }
}
