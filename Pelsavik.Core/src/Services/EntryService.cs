/*
 * Reads, saves and deletes the current user's time entries, each call opening its own short-lived
 * context from the factory. Every query filters by the user id, and reads are untracked. SaveAsync
 * inserts or updates an entry, takes its flags from the activity when needed, and can move the
 * neighbours that touched its old boundaries. Only writes that reach SaveChangesAsync call the
 * notifier.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public class EntryService(IDbContextFactory<PelsavikDb> dbFactory, CurrentUser user, ChangeNotifier notifier)
{
    public async Task<List<TimeEntry>> GetRangeAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Overlap test for the half-open range [from, to): an entry qualifies if it starts before
        // to and is open or ends after from, so an entry from 8:00 to 9:00 is excluded when from
        // is 9:00.
        return await db.TimeEntries
            .AsNoTracking()
            .Include(e => e.Project)
            .ThenInclude(p => p.Customer)
            .Include(e => e.Activity)
            .ThenInclude(a => a.Group)
            .Where(e => e.UserId == user.Id && e.Start < to && (e.End == null || e.End > from))
            .OrderBy(e => e.Start)
            .ToListAsync();
    }

    /// <summary>
    /// Covers midnight of the day up to, but not including, the next midnight.
    /// </summary>
    public Task<List<TimeEntry>> GetDayAsync(DateOnly day) =>
        GetRangeAsync(day.ToDateTime(TimeOnly.MinValue), day.AddDays(1).ToDateTime(TimeOnly.MinValue));

    public async Task<TimeEntry?> GetAsync(Guid id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.TimeEntries.AsNoTracking()
            .Include(e => e.Project)
            .Include(e => e.Activity)
            .FirstOrDefaultAsync(e => e.Id == id && e.UserId == user.Id);
    }

    /// <summary>Speichert einen Eintrag und hält zeitliche Überlappungen konsistent.</summary>
    public async Task SaveAsync(TimeEntry input, bool adjustNeighbours = true)
    {
        // An open entry (End null) skips this check.
        if (input.End is DateTime end && end < input.Start)
            throw new ArgumentException("Das Ende liegt vor dem Start.");

        await using var db = await dbFactory.CreateDbContextAsync();

        // If no entry with this id is found for this user, the save becomes an insert.
        var entry = await db.TimeEntries.FirstOrDefaultAsync(e => e.Id == input.Id && e.UserId == user.Id);
        // The old bounds are captured before the overwrite below, because they locate the
        // neighbours to adjust.
        var oldStart = entry?.Start;
        var oldEnd = entry?.End;
        var isNew = entry is null;
        if (entry is null)
        {
            // An empty id gets a fresh Guid.
            entry = new TimeEntry { Id = input.Id == Guid.Empty ? Guid.NewGuid() : input.Id, UserId = user.Id };
            db.TimeEntries.Add(entry);
        }

        // Kopiere editierbare Felder; wird die Aktivität geändert, ziehen Produktiv-Flag etc. nach.
        var activityChanged = isNew || entry.ActivityId != input.ActivityId;
        // A pause that becomes work takes the activity's flags as well, as a new entry of it does.
        var pauseEnded = entry.IsPause && !input.IsPause;
        entry.ProjectId = input.ProjectId;
        entry.ActivityId = input.ActivityId;
        entry.Start = input.Start;
        entry.End = input.End;
        entry.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        entry.IsPause = input.IsPause;

        // Flags follow the activity only when it changes on a non-pause entry, or a pause ends.
        // Otherwise the caller's flags are kept, and a pause is never productive or counted.
        if ((activityChanged || pauseEnded) && !input.IsPause)
        {
            // FirstAsync throws if the activity id does not exist, and nothing is saved.
            var activity = await db.Activities.FirstAsync(x => x.Id == input.ActivityId);
            entry.IsProductive = activity.IsProductive;
            entry.IsTravel = activity.IsTravel;
            entry.IsCounted = activity.IsCounted;
            entry.Factor = activity.Factor;
        }
        else
        {
            // A pause is forced to be neither productive nor counted, whatever the input says.
            entry.IsProductive = !input.IsPause && input.IsProductive;
            entry.IsTravel = input.IsTravel;
            entry.IsCounted = !input.IsPause && input.IsCounted;
            entry.Factor = input.Factor;
        }

        // Nachbarn anpassen: Vorheriger endet am neuen Start; Nachfolger startet am neuen Ende.
        if (adjustNeighbours && !isNew)
        {
            // The previous entry is found by its end matching the old start, and only the first
            // match is adjusted. It moves only if the new start stays after its own start: prev
            // 8:00–9:00 and a start moved from 9:00 to 9:30 gives prev 8:00–9:30.
            if (oldStart is not null && oldStart != entry.Start)
            {
                var prev = await db.TimeEntries
                    .FirstOrDefaultAsync(e => e.UserId == user.Id && e.Id != entry.Id && e.End == oldStart);
                if (prev is not null && entry.Start > prev.Start) prev.End = entry.Start;
            }

            // Needs both an old and a new end, so open entries leave the successor alone.
            if (oldEnd is not null && entry.End is DateTime ne && oldEnd != ne)
            {
                var next = await db.TimeEntries
                    .FirstOrDefaultAsync(e => e.UserId == user.Id && e.Id != entry.Id && e.Start == oldEnd);
                // The successor moves only while it stays non-empty, or when it is open.
                if (next is not null && (next.End is null || ne < next.End)) next.Start = ne;
            }
        }

        // The entry and any adjusted neighbours are written in one SaveChangesAsync call.
        await db.SaveChangesAsync();
        notifier.Notify();
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var entry = await db.TimeEntries.FirstOrDefaultAsync(e => e.Id == id && e.UserId == user.Id);
        // A missing id, or an entry of another user, does nothing and sends no notification.
        if (entry is not null)
        {
            db.TimeEntries.Remove(entry);
            await db.SaveChangesAsync();
            notifier.Notify();
        }
    }
}
