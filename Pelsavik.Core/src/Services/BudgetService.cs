/*
 * Reads and writes project budgets, opening a fresh database context for each call.
 * GetSummariesAsync combines projects, their budget records and the current user's non-pause time
 * entries into used minutes per budget. Entries that are still open are counted up to a rounded
 * current time taken from the tracking service. GetTotalsAsync adds each project's own budget
 * minutes to the sum of its budget records. SaveAsync inserts or updates a record, DeleteAsync
 * removes one, and both notify listeners only after the save succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public class BudgetService
{
    private readonly IDbContextFactory<PelsavikDb> _dbFactory;
    private readonly CurrentUser _user;
    private readonly ChangeNotifier _notifier;
    private readonly TrackingService _tracking;

    public BudgetService(IDbContextFactory<PelsavikDb> dbFactory, CurrentUser user,
        ChangeNotifier notifier, TrackingService tracking)
    {
        _dbFactory = dbFactory;
        _user = user;
        _notifier = notifier;
        _tracking = tracking;
    }

    /// <summary>Uebersicht je Projekt: Budgets + genutzte Zeit je Gueltigkeit.</summary>
    public async Task<List<ProjectBudgetSummary>> GetSummariesAsync(bool onlyWithBudget = true)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var budgets = await db.ProjectBudgets.AsNoTracking()
            .OrderBy(b => b.ValidFrom).ThenBy(b => b.BookDate).ToListAsync();
        // The filter runs in memory after all projects are loaded. A project is kept if it has
        // positive BudgetMinutes or at least one budget record; when onlyWithBudget is false,
        // every project is kept.
        var projects = (await db.Projects.AsNoTracking().Include(p => p.Customer)
                .OrderBy(p => p.Name).ToListAsync())
            .Where(p => !onlyWithBudget || p.BudgetMinutes is > 0 || budgets.Any(b => b.ProjectId == p.Id))
            .ToList();

        var ids = projects.Select(p => p.Id).ToList();
        var entries = await db.TimeEntries.AsNoTracking()
            .Where(e => e.UserId == _user.Id && !e.IsPause && ids.Contains(e.ProjectId))
            .Select(e => new { e.ProjectId, e.ActivityId, e.Start, e.End })
            .ToListAsync();
        var now = await _tracking.RoundedNowAsync();

        // An entry with no End runs up to now. A negative span counts as 0, so an entry from 9:00
        // to 8:30 adds nothing.
        double Minutes(DateTime s, DateTime? e) => Math.Max(0, ((e ?? now) - s).TotalMinutes);

        return projects.Select(p =>
        {
            var mine = entries.Where(e => e.ProjectId == p.Id).ToList();
            var usages = budgets.Where(b => b.ProjectId == p.Id)
                .Select(b =>
                {
                    var from = b.ValidFrom.ToDateTime(TimeOnly.MinValue);
                    var acts = b.ActivityIdList;
                    // An entry counts toward a budget if it starts at or after midnight of
                    // ValidFrom. An empty activity list matches every activity. One entry can
                    // count toward several budgets of the same project.
                    var used = mine.Where(e => e.Start >= from &&
                                               (acts.Count == 0 || acts.Contains(e.ActivityId)))
                        .Sum(e => Minutes(e.Start, e.End));
                    return new BudgetUsage(b, used);
                }).ToList();
            // The last argument is the project's total across all its entries, whether or not any
            // budget matches them.
            return new ProjectBudgetSummary(p, usages, mine.Sum(e => Minutes(e.Start, e.End)));
        }).ToList();
    }

    /// <summary>Kontingent je Projekt gesamt (alle Budgets addiert).</summary>
    public async Task<Dictionary<Guid, int>> GetTotalsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var sums = await db.ProjectBudgets.AsNoTracking()
            .GroupBy(b => b.ProjectId)
            .Select(g => new { g.Key, Sum = g.Sum(b => b.Minutes) })
            .ToDictionaryAsync(x => x.Key, x => x.Sum);
        var projects = await db.Projects.AsNoTracking()
            .Where(p => p.BudgetMinutes != null)
            .ToDictionaryAsync(p => p.Id, p => p.BudgetMinutes!.Value);
        // A project with BudgetMinutes 120 and records of 60 and 30 gets 210. A project with
        // records but null BudgetMinutes starts from 0.
        foreach (var (id, min) in sums)
            projects[id] = projects.GetValueOrDefault(id) + min;
        // Totals of zero or less are left out of the result.
        return projects.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public async Task SaveAsync(ProjectBudget input)
    {
        if (input.ProjectId == Guid.Empty)
            throw new ArgumentException("Bitte ein Projekt wählen.");
        // Only zero is rejected, so negative minutes are accepted.
        if (input.Minutes == 0)
            throw new ArgumentException("Bitte den Budgetumfang angeben.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var b = await db.ProjectBudgets.FirstOrDefaultAsync(x => x.Id == input.Id);
        if (b == null)
        {
            // When no record has this Id, a new one is created. An empty Id gets a new Guid, and
            // any other Id is kept as given.
            b = new ProjectBudget { Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id };
            db.ProjectBudgets.Add(b);
        }
        b.ProjectId = input.ProjectId;
        b.Name = string.IsNullOrWhiteSpace(input.Name) ? "Budget" : input.Name.Trim();
        b.BookDate = input.BookDate;
        b.ValidFrom = input.ValidFrom;
        b.Minutes = input.Minutes;
        b.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        b.ActivityIds = string.IsNullOrWhiteSpace(input.ActivityIds) ? null : input.ActivityIds;
        await db.SaveChangesAsync();
        _notifier.Notify();
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var b = await db.ProjectBudgets.FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id does nothing and sends no notification.
        if (b != null)
        {
            db.ProjectBudgets.Remove(b);
            await db.SaveChangesAsync();
            _notifier.Notify();
        }
    }
}
