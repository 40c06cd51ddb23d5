using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Data;

/// <summary>
/// Die SQLite-Datenbank. Gelöschte Buchungen, Projekte, Tätigkeiten, Erinnerungen und Handys
/// bleiben als Grabstein stehen (IsDeleted), damit ihre Id belegt bleibt und das Handy vom
/// Löschen erfährt.
/// </summary>
public class PelsavikDb(DbContextOptions<PelsavikDb> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<TimeEntry> TimeEntries => Set<TimeEntry>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Activity> Activities => Set<Activity>();
    public DbSet<ActivityGroup> ActivityGroups => Set<ActivityGroup>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DayRecord> DayRecords => Set<DayRecord>();
    public DbSet<WorkModel> WorkModels => Set<WorkModel>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Reminder> Reminders => Set<Reminder>();
    public DbSet<ProjectBudget> ProjectBudgets => Set<ProjectBudget>();
    public DbSet<PairedDevice> PairedDevices => Set<PairedDevice>();
    public DbSet<SyncOpLog> SyncOpLogs => Set<SyncOpLog>();

    /// <summary>
    /// Die Zeit, mit der diese Sitzung geänderte Buchungen stempelt; ohne sie die Uhr. Der Abgleich
    /// setzt die Zeit der Änderung am Handy: nur was danach am PC geändert wird, geht ihr vor.
    /// </summary>
    public DateTime? ModifiedUtc { get; set; }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<TimeEntry>().HasQueryFilter(e => !e.IsDeleted);
        b.Entity<TimeEntry>().HasIndex(e => new { e.UserId, e.Start });
        b.Entity<Project>().HasQueryFilter(e => !e.IsDeleted);
        b.Entity<Activity>().HasQueryFilter(e => !e.IsDeleted);
        b.Entity<Reminder>().HasQueryFilter(e => !e.IsDeleted);
        b.Entity<PairedDevice>().HasQueryFilter(e => !e.IsDeleted);

        // Deleting a customer or group only unlinks; hidden (deleted) projects are unlinked by
        // the database too.
        b.Entity<Project>().HasOne(p => p.Customer).WithMany().OnDelete(DeleteBehavior.SetNull);
        b.Entity<Activity>().HasOne(a => a.Group).WithMany().OnDelete(DeleteBehavior.SetNull);

        // Names are found ignoring case, as the tray's selection window looks them up: "alpha"
        // books on "Alpha" and is no second project.
        b.Entity<Project>().Property(p => p.Name).UseCollation("NOCASE");
        b.Entity<Activity>().Property(a => a.Name).UseCollation("NOCASE");

        b.Entity<DayRecord>().HasIndex(r => new { r.UserId, r.Date }).IsUnique();
        b.Entity<Setting>().HasKey(s => s.Key);
        b.Entity<SyncOpLog>().HasKey(l => l.OpId);
        b.Entity<PairedDevice>().HasIndex(d => d.TokenHash);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        Stamp();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        Stamp();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>Setzt Zeitstempel und macht aus dem Löschen von Grabstein-Tabellen ein IsDeleted.</summary>
    private void Stamp()
    {
        // The clock registered beside the factory, so stamps follow the same time as the services.
        var clock = this.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()
            ?.ApplicationServiceProvider?.GetService<TimeProvider>() ?? TimeProvider.System;
        var now = clock.GetUtcNow().UtcDateTime;
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Deleted && entry.Entity is ISoftDelete soft)
            {
                entry.State = EntityState.Modified;
                soft.IsDeleted = true;
            }
            if (entry.State == EntityState.Added && entry.Entity is Entity { CreatedUtc: var c } e && c == default)
                e.CreatedUtc = now;
            if (entry.Entity is TimeEntry t && entry.State is EntityState.Added or EntityState.Modified)
                t.ModifiedUtc = ModifiedUtc ?? now;
        }
    }
}
