/*
 * Manages the catalog of projects, activities, activity groups and customers through a database
 * context factory. Each method creates its own context, runs its query or change, and disposes the
 * context before returning. Reads use no-tracking queries sorted by name. The usage lists join
 * those rows with per-id booking counts and minutes from UsageAsync. Writes check and trim names
 * and choose between insert and update by looking up the Id. Most writes call
 * ChangeNotifier.Notify after SaveChangesAsync succeeds, so listeners reload only data that is
 * already stored.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>CRUD fuer Projekte und Taetigkeiten. Benachrichtigt danach den ChangeNotifier, sodass
/// Dashboard &amp; Co. neu laden.</summary>
public class CatalogService
{
    /// <summary>
    /// A factory instead of one shared context means every call works on a fresh, short-lived
    /// context, and no tracked entities carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<PelsavikDb> _dbFactory;
    private readonly ChangeNotifier _notifier;

    public CatalogService(IDbContextFactory<PelsavikDb> dbFactory, ChangeNotifier notifier)
    {
        _dbFactory = dbFactory;
        _notifier = notifier;
    }

    // ---------------------------------------------------------------- Projekte

    public async Task<List<Project>> GetProjectsAsync(bool includeArchived = true)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // AsNoTracking fits because the rows are only read; the Include loads Customer so callers
        // can show it without a second query.
        IQueryable<Project> q = db.Projects.AsNoTracking().Include(p => p.Customer);
        // With includeArchived false, only rows with ShowInSelection set are returned; the default
        // true returns every project.
        if (!includeArchived) q = q.Where(p => p.ShowInSelection);
        return await q.OrderBy(p => p.Name).ToListAsync();
    }

    /// <summary>Projekte mit Nutzungszahlen (Anzahl Buchungen + Arbeitszeit) fuer die Verwaltungsseite.</summary>
    public async Task<List<UsageInfo<Project>>> GetProjectUsageAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var projects = await db.Projects.AsNoTracking().Include(p => p.Customer).OrderBy(p => p.Name).ToListAsync();
        var stats = await UsageAsync(db, byProject: true);
        // Projects with no bookings have no key in stats, so GetValueOrDefault yields the default
        // tuple and they show Count 0 and 0 minutes.
        return projects.Select(p => new UsageInfo<Project>(p,
            stats.GetValueOrDefault(p.Id).Count, stats.GetValueOrDefault(p.Id).Minutes)).ToList();
    }

    /// <summary>
    /// Upsert keyed on Id: an Id already in the table updates that row, and any other Id inserts a
    /// new one.
    /// </summary>
    public async Task SaveProjectAsync(Project p)
    {
        if (string.IsNullOrWhiteSpace(p.Name)) throw new ArgumentException("Name fehlt.");
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The name is trimmed before the duplicate check, so " Alpha " and "Alpha" collide. The
        // check excludes the project's own row, so saving it again unchanged passes.
        p.Name = p.Name.Trim();
        if (await db.Projects.AnyAsync(x => x.Name == p.Name && x.Id != p.Id))
            throw new ArgumentException($"Ein Projekt \"{p.Name}\" gibt es bereits.");
        p.Customer = null; // CustomerId bestimmt die Zuordnung, nicht der geladene Navigations-Wert
        if (await db.Projects.AnyAsync(x => x.Id == p.Id)) db.Projects.Update(p);
        else db.Projects.Add(p);
        await db.SaveChangesAsync();
        // Notify runs only after SaveChangesAsync returns, so a failed save sends no reload
        // signal.
        _notifier.Notify();
    }

    public async Task DeleteProjectAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var inUse = await db.TimeEntries.AnyAsync(e => e.ProjectId == id);
        if (inUse) throw new InvalidOperationException("Das Projekt hat Buchungen. Bitte ausblenden oder zusammenführen.");
        // Reached only when no time entry uses the project; FirstAsync throws if the id does not
        // exist.
        var p = await db.Projects.FirstAsync(x => x.Id == id);
        db.Projects.Remove(p);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    /// <summary>Fuehrt sourceId in targetId zusammen: Buchungen werden umgehaengt, sourceId wird geloescht.</summary>
    public async Task MergeProjectsAsync(Guid sourceId, Guid targetId)
    {
        // The early return keeps a merge of a project into itself from deleting that project.
        if (sourceId == targetId) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // These entries are loaded with tracking, so the new ProjectId values are written by the
        // same SaveChangesAsync that removes the source project.
        var entries = await db.TimeEntries.Where(e => e.ProjectId == sourceId).ToListAsync();
        foreach (var e in entries) e.ProjectId = targetId;
        var src = await db.Projects.FirstAsync(x => x.Id == sourceId);
        db.Projects.Remove(src);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    // --------------------------------------------------------------- Taetigkeiten

    public async Task<List<Activity>> GetActivitiesAsync(bool includeArchived = true)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        IQueryable<Activity> q = db.Activities.AsNoTracking().Include(a => a.Group);
        if (!includeArchived) q = q.Where(a => a.ShowInSelection);
        return await q.OrderBy(a => a.Name).ToListAsync();
    }

    /// <summary>Taetigkeiten mit Nutzungszahlen (Anzahl Bookings + Arbeitszeit) fuer die Verwaltungsseite.</summary>
    public async Task<List<UsageInfo<Activity>>> GetActivityUsageAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var list = await db.Activities.AsNoTracking().Include(a => a.Group).OrderBy(a => a.Name).ToListAsync();
        var stats = await UsageAsync(db, byProject: false);
        return list.Select(a => new UsageInfo<Activity>(a,
            stats.GetValueOrDefault(a.Id).Count, stats.GetValueOrDefault(a.Id).Minutes)).ToList();
    }

    /// <summary>
    /// Follows the same steps as SaveProjectAsync: a non-blank, trimmed name that no other activity
    /// uses, then an upsert by Id, with GroupId deciding the group.
    /// </summary>
    public async Task SaveActivityAsync(Activity a)
    {
        if (string.IsNullOrWhiteSpace(a.Name)) throw new ArgumentException("Name fehlt.");
        await using var db = await _dbFactory.CreateDbContextAsync();
        a.Name = a.Name.Trim();
        if (await db.Activities.AnyAsync(x => x.Name == a.Name && x.Id != a.Id))
            throw new ArgumentException($"Eine Tätigkeit \"{a.Name}\" gibt es bereits.");
        a.Group = null; // GroupId bestimmt die Zuordnung, nicht der geladene Navigations-Wert
        if (await db.Activities.AnyAsync(x => x.Id == a.Id)) db.Activities.Update(a);
        else db.Activities.Add(a);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    public async Task DeleteActivityAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Activities that still have bookings cannot be deleted; the only routes are hiding them
        // or merging them into another activity.
        var inUse = await db.TimeEntries.AnyAsync(e => e.ActivityId == id);
        if (inUse) throw new InvalidOperationException("Die Tätigkeit hat Buchungen. Bitte ausblenden oder zusammenführen.");
        var a = await db.Activities.FirstAsync(x => x.Id == id);
        db.Activities.Remove(a);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    public async Task MergeActivitiesAsync(Guid sourceId, Guid targetId)
    {
        if (sourceId == targetId) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Tracked like in MergeProjectsAsync, so the reassignment and the removal are saved by one
        // call.
        var entries = await db.TimeEntries.Where(e => e.ActivityId == sourceId).ToListAsync();
        foreach (var e in entries) e.ActivityId = targetId;
        var src = await db.Activities.FirstAsync(x => x.Id == sourceId);
        db.Activities.Remove(src);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    // ------------------------------------------------------------- Taetigkeiten-Gruppen

    public async Task<List<ActivityGroup>> GetGroupsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.ActivityGroups.AsNoTracking().OrderBy(g => g.Name).ToListAsync();
    }

    public async Task SaveGroupAsync(ActivityGroup g)
    {
        if (string.IsNullOrWhiteSpace(g.Name)) throw new ArgumentException("Name fehlt.");
        await using var db = await _dbFactory.CreateDbContextAsync();
        g.Name = g.Name.Trim();
        // Upsert by Id like the other Save methods; apart from trimming, the name is only checked
        // for being non-blank.
        if (await db.ActivityGroups.AnyAsync(x => x.Id == g.Id)) db.ActivityGroups.Update(g);
        else db.ActivityGroups.Add(g);
        await db.SaveChangesAsync();
    }

    public async Task DeleteGroupAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Zugehoerige Taetigkeiten nicht mitloeschen - nur die Zuordnung lösen
        foreach (var a in await db.Activities.Where(a => a.GroupId == id).ToListAsync()) a.GroupId = null;
        // The cleared GroupId values and the group removal are written by the same
        // SaveChangesAsync call.
        var g = await db.ActivityGroups.FirstAsync(x => x.Id == id);
        db.ActivityGroups.Remove(g);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    // --------------------------------------------------------------- Kunden

    public async Task<List<Customer>> GetCustomersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
    }

    public async Task SaveCustomerAsync(Customer c)
    {
        if (string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("Name fehlt.");
        await using var db = await _dbFactory.CreateDbContextAsync();
        c.Name = c.Name.Trim();
        // Same upsert by Id as SaveGroupAsync, with the name trimmed and required to be non-blank.
        if (await db.Customers.AnyAsync(x => x.Id == c.Id)) db.Customers.Update(c);
        else db.Customers.Add(c);
        await db.SaveChangesAsync();
    }

    public async Task DeleteCustomerAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Zugehoerige Projekte nicht mitloeschen - nur die Zuordnung lösen
        foreach (var p in await db.Projects.Where(p => p.CustomerId == id).ToListAsync()) p.CustomerId = null;
        // The projects whose CustomerId was cleared above are saved together with this removal.
        var c = await db.Customers.FirstAsync(x => x.Id == id);
        db.Customers.Remove(c);
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    // --------------------------------------------------------------- Hilfsmethoden

    /// <summary>Zaehlt, wie oft jedes Projekt bzw. jede Taetigkeit gebucht wurde und wie viel Arbeitszeit darauf
    /// entfaellt - in Minuten. Eine laufende Buchung (ohne Ende) zaehlt bis "jetzt".</summary>
    private static async Task<Dictionary<Guid, (int Count, double Minutes)>> UsageAsync(PelsavikDb db, bool byProject)
    {
        // now is read once, so every running entry in one call is measured up to the same instant.
        var now = DateTime.Now;
        // Only the four needed columns are fetched; grouping and summing then run in memory over
        // all time entries.
        var entries = await db.TimeEntries.AsNoTracking()
            .Select(e => new { e.ProjectId, e.ActivityId, e.Start, e.End })
            .ToListAsync();
        // The key is ProjectId or ActivityId depending on byProject. Example: for one id, an entry
        // from 09:00 to 10:30 and a running entry started at 08:00, with now at 09:15, give Count
        // 2 and 90 + 75 = 165 minutes.
        return entries
            .GroupBy(e => byProject ? e.ProjectId : e.ActivityId)
            .ToDictionary(g => g.Key, g => (Count: g.Count(),
                Minutes: g.Sum(e => (e.End ?? now).Subtract(e.Start).TotalMinutes)));
    }
}
