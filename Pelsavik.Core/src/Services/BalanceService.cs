/*
 * Computes a user's daily time balances and vacation accounts, and stores the day records and work
 * models they depend on. Every query is filtered by the current user's Id, and each method opens
 * its own short-lived context from the factory. GetPeriodAsync loads the schedule, the time
 * entries overlapping a date window and the day records, spreads each entry over the days it
 * touches, and then runs the static Calculate once per day. GetDayAsync and GetAccountPeriodAsync
 * build on it, and GetFirstDayAsync (the day of the earliest time entry) bounds the account views
 * and the vacation carry-over.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public class BalanceService
{
    /// <summary>
    /// Each method creates and disposes its own context, so no tracked entities are shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<PelsavikDb> _dbFactory;
    private readonly CurrentUser _currentUser;
    private readonly TrackingService _tracking;

    public BalanceService(
        IDbContextFactory<PelsavikDb> dbFactory,
        CurrentUser currentUser,
        TrackingService tracking)
    {
        _dbFactory = dbFactory;
        _currentUser = currentUser;
        _tracking = tracking;
    }

    /// <summary>Balances per day for an inclusive date range.</summary>
    public async Task<PeriodSummary> GetPeriodAsync(DateOnly from, DateOnly toInclusive)
    {
        // A single "now" is taken once, so every day in the period measures still-open entries
        // against the same instant.
        var now = await _tracking.RoundedNowAsync();
        var start = from.ToDateTime(TimeOnly.MinValue);
        // The end bound is exclusive midnight after the last day. For example, 1 to 3 March gives
        // the window 1 March 00:00 to 4 March 00:00.
        var end = toInclusive.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // The schedule is built inline from the same context instead of calling GetScheduleAsync,
        // which would open a second context.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == _currentUser.Id);
        var models = await db.WorkModels.AsNoTracking()
            .Where(m => m.UserId == user.Id)
            .ToListAsync();
        var schedule = new WorkSchedule(user, models);
        // Zeiten, die das Fenster berühren (auch übernachtig hereinragend).
        var entries = await db.TimeEntries.AsNoTracking()
            .Where(e => e.UserId == _currentUser.Id && e.Start < end &&
                        (e.End == null || e.End > start))
            .ToListAsync();
        var records = await db.DayRecords.AsNoTracking()
            .Where(r => r.UserId == _currentUser.Id && r.Date >= from && r.Date <= toInclusive)
            .ToDictionaryAsync(r => r.Date);

        // Einträge einmalig auf die berührten Tage verteilen.
        var byDay = new Dictionary<DateOnly, List<TimeEntry>>();
        foreach (var e in entries)
        {
            // An open entry runs until now. If its start lies after now, it is treated as
            // zero-length so that the day span below never runs backwards.
            var stop = e.End ?? (now > e.Start ? now : e.Start);
            var first = DateOnly.FromDateTime(e.Start);
            if (first < from) first = from;
            // One tick is subtracted so that an entry ending exactly at midnight is not assigned
            // to the next day. Example: 22:00 on day 1 to 00:00 on day 2 gives 23:59:59.9999999 on
            // day 1, so the entry is listed only on day 1.
            var last = DateOnly.FromDateTime(stop > e.Start ? stop.AddTicks(-1) : stop);
            if (last > toInclusive) last = toInclusive;
            // The first and last days are clipped to the requested range, so entries reaching into
            // the window from outside still fill only days within it.
            for (var day = first; day <= last; day = day.AddDays(1))
            {
                if (!byDay.TryGetValue(day, out var list)) byDay[day] = list = [];
                list.Add(e);
            }
        }

        var days = new List<DaySummary>();
        // Every day in the range gets a summary, even with no entries or record. Calculate then
        // receives an empty list and a null record.
        for (var d = from; d <= toInclusive; d = d.AddDays(1))
        {
            records.TryGetValue(d, out var rec);
            days.Add(Calculate(d, schedule,
                byDay.TryGetValue(d, out var dayEntries) ? dayEntries : [],
                rec, now));
        }
        return new PeriodSummary(days);
    }

    public async Task<DateOnly?> GetFirstDayAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var first = await db.TimeEntries.AsNoTracking()
            .Where(e => e.UserId == _currentUser.Id)
            .OrderBy(e => e.Start)
            .Select(e => (DateTime?)e.Start)
            .FirstOrDefaultAsync();
        // Returns null when the user has no time entries at all. Day records alone do not count
        // here.
        return first.HasValue ? DateOnly.FromDateTime(first.Value) : null;
    }

    /// <summary>Balances im Zeitraum, frühestens ab der ersten erfassten Zeit.</summary>
    public async Task<PeriodSummary> GetAccountPeriodAsync(DateOnly from, DateOnly toInclusive)
    {
        var first = await GetFirstDayAsync();
        // With no entries, or a first entry after the range, the result is an empty summary, and
        // GetPeriodAsync is not called.
        if (first is null || first > toInclusive)
            return new PeriodSummary([]);
        // The start is moved forward to the first recorded day, never backwards.
        return await GetPeriodAsync(first.Value > from ? first.Value : from, toInclusive);
    }

    /// <summary>
    /// Startpunkt der Bilanz: bei jährlicher Betrachtung der Jahresbeginn,
    /// sonst die erste Zeit; nie vor der ersten Zeit.
    /// </summary>
    public async Task<DateOnly?> GetBalanceStartAsync(DateOnly forDate, bool perYear)
    {
        var first = await GetFirstDayAsync();
        // Without perYear, the start is simply the first entry's day. Example with perYear set:
        // first entry on 10 May 2023 and forDate 1 March 2024 gives 1 January 2024, while forDate
        // in 2023 gives 10 May 2023.
        if (first is null || !perYear) return first;
        var yearStart = new DateOnly(forDate.Year, 1, 1);
        return first > yearStart ? first : yearStart;
    }

    public async Task<VacationSummary> GetVacationAsync(int year, bool perYear, DateOnly today)
    {
        var schedule = await GetScheduleAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only rows up to the end of the requested year that carry vacation or a vacation
        // correction are loaded. Later years can never affect the result.
        var records = await db.DayRecords.AsNoTracking()
            .Where(r => r.UserId == _currentUser.Id && r.Date <= new DateOnly(year, 12, 31) &&
                        (r.Vacation != 0 || r.VacationCorrection != 0))
            .Select(r => new { r.Date, r.Vacation, r.VacationCorrection })
            .ToListAsync();
        // Frühestes Jahr: erste Zeit oder erste Buchung.
        var firstDay = await GetFirstDayAsync();
        // The earliest year is the smallest of the first entry's year, the first booked record's
        // year and the requested year. The last of these also covers the case with no entries.
        var from = firstDay is { } f ? f.Year : year;
        if (records.Count > 0 && records.Min(r => r.Date.Year) < from)
            from = records.Min(r => r.Date.Year);
        from = Math.Min(from, year);

        double carried = 0;
        VacationSummary? current = null;
        // With perYear, only the requested year is computed, and carried stays 0. Otherwise the
        // years are chained from the earliest one. Either way the loop runs at least once, so
        // current is set on return.
        for (var y = perYear ? year : from; y <= year; y++)
        {
            var inYear = records.Where(r => r.Date.Year == y).ToList();
            current = new VacationSummary(
                y, schedule.VacationDays(y), carried,
                inYear.Sum(r => r.VacationCorrection),
                inYear.Sum(r => r.Vacation),
                inYear.Where(r => r.Date > today).Sum(r => r.Vacation));
            // Each year's Remaining becomes the carried amount passed into the following year.
            carried = current.Remaining;
        }
        return current!;
    }

    public async Task<WorkSchedule> GetScheduleAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == _currentUser.Id);
        var models = await db.WorkModels.AsNoTracking()
            .Where(m => m.UserId == _currentUser.Id)
            .ToListAsync();
        return new WorkSchedule(user, models);
    }

    /// <summary>Arbeitszeitmodell samt wöchentlichem Soll speichern.</summary>
    public async Task SaveWorkModelAsync(WorkModel model)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A ValidFrom of DateOnly.MinValue marks the current model. Its targets and vacation days
        // are written onto the user row, and no WorkModel row is touched.
        if (model.ValidFrom == DateOnly.MinValue)
        {
            // "Aktuell": Vorlage-Zeile des Benutzers direkt fortschreiben.
            var u = await db.Users.FirstAsync(u => u.Id == _currentUser.Id);
            u.TargetSunday = model.TargetSunday;
            u.TargetMonday = model.TargetMonday;
            u.TargetTuesday = model.TargetTuesday;
            u.TargetWednesday = model.TargetWednesday;
            u.TargetThursday = model.TargetThursday;
            u.TargetFriday = model.TargetFriday;
            u.TargetSaturday = model.TargetSaturday;
            u.VacationDaysPerYear = model.VacationDaysPerYear;
        }
        else
        {
            // An Id that is empty or not found for this user leaves existing null, which leads to
            // a new row being added further down.
            var existing = model.Id == Guid.Empty
                ? null
                : await db.WorkModels.FirstOrDefaultAsync(m => m.Id == model.Id && m.UserId == _currentUser.Id);
            var sameDate = await db.WorkModels.FirstOrDefaultAsync(m =>
                m.UserId == _currentUser.Id && m.ValidFrom == model.ValidFrom && m.Id != model.Id);
            // If another model already uses this ValidFrom, that row is overwritten and the edited
            // row is deleted. A date change therefore merges into the existing row instead of
            // creating a second one for that date.
            if (sameDate is not null)
            {
                if (existing is not null)
                    db.WorkModels.Remove(existing);
                existing = sameDate;
            }

            var target = existing ?? new WorkModel { UserId = _currentUser.Id };
            if (existing is null)
                db.WorkModels.Add(target);
            target.ValidFrom = model.ValidFrom;
            target.CopyFrom(model);
            // Blank notes are stored as null, and other notes are trimmed.
            target.Note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim();
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteWorkModelAsync(Guid id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var model = await db.WorkModels
            .FirstOrDefaultAsync(m => m.Id == id && m.UserId == _currentUser.Id);
        // An unknown id, or an id belonging to another user, is silently ignored.
        if (model is not null)
        {
            db.WorkModels.Remove(model);
            await db.SaveChangesAsync();
        }
    }

    public async Task<DaySummary> GetDayAsync(DateOnly day)
    {
        var period = await GetPeriodAsync(day, day);
        // A one-day period always yields exactly one day, so index 0 exists.
        return period.Days[0];
    }

    /// <summary>Rechnet die Bilanz eines Tages aus.</summary>
    public static DaySummary Calculate(
        DateOnly date,
        User user,
        IEnumerable<TimeEntry> entries,
        DayRecord? rec,
        DateTime now)
        => Calculate(date, new WorkSchedule(user, []), entries, rec, now);

    public static DaySummary Calculate(
        DateOnly date,
        WorkSchedule schedule,
        IEnumerable<TimeEntry> entries,
        DayRecord? rec,
        DateTime now)
    {
        var dayStart = date.ToDateTime(TimeOnly.MinValue);
        var dayEnd = dayStart.AddDays(1);
        // For a day still in the future, "until" is raised to the day's start, so open entries
        // contribute no time beyond the day boundary.
        var until = now < dayStart ? dayStart : now;

        double work = 0, pause = 0, travel = 0, productive = 0, credited = 0;
        DateTime? first = null, lastEnd = null;

        foreach (var e in entries)
        {
            var minutes = e.MinutesWithin(dayStart, dayEnd, until);
            // Entries with no time inside this day are skipped, so they do not affect first and
            // lastEnd either.
            if (minutes <= 0) continue;

            var startInDay = e.Start < dayStart ? dayStart : e.Start;
            var stop = e.End ?? until;
            var stopInDay = stop > dayEnd ? dayEnd : stop;
            // first and lastEnd record the earliest clipped start and the latest clipped stop of
            // the contributing entries, regardless of their category.
            if (first == null || startInDay < first) first = startInDay;
            if (lastEnd == null || stopInDay > lastEnd) lastEnd = stopInDay;

            // The categories are exclusive and checked in order: an entry flagged as both pause
            // and travel counts only as pause.
            if (e.IsPause) pause += minutes;
            else if (e.IsTravel) travel += minutes;
            else work += minutes;

            // Pausen bleiben auch bei produktiven Aufgaben Ruhezeit.
            if (e.IsProductive && !e.IsPause) productive += minutes;
            // Credited minutes are summed independently of the category, using the entry's own
            // rule.
            credited += e.CreditedMinutesWithin(dayStart, dayEnd, until);
        }

        // A per-day override replaces the schedule target, even when the override is 0.
        var target = rec?.TargetOverrideMinutes ?? schedule.TargetMinutes(date);
        double leave = 0;
        if (rec is not null)
            leave = (rec.Vacation + rec.PublicHoliday + rec.Illness) * target
                  + rec.StandbyMinutes + rec.CorrectionMinutes;

        return new DaySummary(date, first, lastEnd, work, pause, travel,
            productive, credited, target, leave, rec);
    }

    public async Task<DayRecord> GetRecordAsync(DateOnly date)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rec = await db.DayRecords.AsNoTracking()
            .FirstOrDefaultAsync(r => r.UserId == _currentUser.Id && r.Date == date);
        // When no record exists, an unsaved blank record with an empty Id is returned. Nothing is
        // written to the database.
        return rec ?? new DayRecord { UserId = _currentUser.Id, Date = date, Id = Guid.Empty };
    }

    public async Task SaveRecordAsync(DayRecord record)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The match is made on user and date only, so the incoming record's Id is ignored and a
        // date holds at most one row per save.
        var existing = await db.DayRecords
            .FirstOrDefaultAsync(r => r.UserId == _currentUser.Id && r.Date == record.Date);
        if (existing == null)
        {
            existing = new DayRecord { UserId = _currentUser.Id, Date = record.Date };
            db.DayRecords.Add(existing);
        }

        existing.Vacation = record.Vacation;
        existing.PublicHoliday = record.PublicHoliday;
        existing.Illness = record.Illness;
        existing.StandbyMinutes = record.StandbyMinutes;
        existing.CorrectionMinutes = record.CorrectionMinutes;
        existing.TargetOverrideMinutes = record.TargetOverrideMinutes;
        existing.VacationCorrection = record.VacationCorrection;
        existing.Note = string.IsNullOrWhiteSpace(record.Note) ? null : record.Note.Trim();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Bucht einen Zeitraum als Abwesenheit: setzt je Tag den Anteil im
    /// gewählten Topf (Urlaub, Feiertag, sonst Krankheit). Tage ohne Soll
    /// werden beim Buchen übersprungen. Gibt die Zahl der gebuchten Tage zurück.
    /// </summary>
    public async Task<int> BookRangeAsync(
        DateOnly from, DateOnly toInclusive, AbsenceKind kind, double days,
        string? note = null)
    {
        var schedule = await GetScheduleAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var records = await db.DayRecords
            .Where(r => r.UserId == _currentUser.Id && r.Date >= from && r.Date <= toInclusive)
            .ToDictionaryAsync(r => r.Date);

        var booked = 0;
        for (var d = from; d <= toInclusive; d = d.AddDays(1))
        {
            // As in Calculate, the day's override takes precedence over the schedule target.
            var target = records.TryGetValue(d, out var existing) && existing.TargetOverrideMinutes is { } o
                ? o
                : schedule.TargetMinutes(d);
            // Days without a target are skipped only when booking a positive amount. Clearing with
            // days of 0 or less still resets existing records on those days.
            if (target <= 0 && days > 0) continue;

            if (existing is null)
            {
                // Clearing a day that has no record creates nothing and does not count as booked.
                if (days <= 0) continue;
                existing = new DayRecord { UserId = _currentUser.Id, Date = d };
                db.DayRecords.Add(existing);
            }
            switch (kind)
            {
                case AbsenceKind.Vacation: existing.Vacation = days; break;
                case AbsenceKind.PublicHoliday: existing.PublicHoliday = days; break;
                // Any kind other than Vacation or PublicHoliday is booked as illness, and only the
                // chosen field is overwritten.
                default: existing.Illness = days; break;
            }
            // A blank note leaves the existing note unchanged instead of clearing it.
            if (!string.IsNullOrWhiteSpace(note)) existing.Note = note.Trim();
            booked++;
        }
        await db.SaveChangesAsync();
        return booked;
    }
}
