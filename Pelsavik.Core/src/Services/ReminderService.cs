/*
 * Creates, edits, deletes and evaluates reminders, and each method opens its own short-lived
 * context from the factory, so no tracked entities carry over between calls. GetDueAsync loads the
 * enabled reminders and the current user's time entries, then filters the reminders through the
 * static IsDue. AcknowledgeAsync and SnoozeAsync write the LastAcknowledged and SnoozedUntil
 * fields that IsDue checks. StartOfWeek supplies the weekly period boundary.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>Reminders hinzufügen/bearbeiten/löschen und beim Start auf Defaults prüfen.</summary>
public class ReminderService(IDbContextFactory<PelsavikDb> dbFactory, CurrentUser user, TimeProvider clock)
{
    public async Task<List<Reminder>> GetAllAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.Reminders.AsNoTracking().OrderBy(r => r.Kind).ThenBy(r => r.Minutes).ToListAsync();
    }

    public async Task SaveAsync(Reminder r)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Upsert by Id: if a row with this Id exists, Update marks the whole entity as modified;
        // otherwise the reminder is inserted.
        if (await db.Reminders.AnyAsync(x => x.Id == r.Id)) db.Reminders.Update(r);
        else db.Reminders.Add(r);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // An unknown id is a silent no-op.
        if (await db.Reminders.FirstOrDefaultAsync(x => x.Id == id) is { } r)
        {
            db.Reminders.Remove(r);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Einmalig: Defaults anlegen, wenn die Reminders-Tabelle leer ist.</summary>
    public async Task EnsureDefaultsAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // IgnoreQueryFilters makes rows hidden by query filters count as well, so the default is
        // seeded only when no row exists at all.
        if (!await db.Reminders.IgnoreQueryFilters().AnyAsync())
        {
            db.Reminders.Add(new Reminder
            {
                Text = "Feierabend! Die tägliche Arbeitszeit ist erreicht.",
                Kind = ReminderKind.DailyWorkTime, Minutes = 480, RepeatMinutes = 15,
                Days = WeekDays.Workdays
            });
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Alle gerade fälligen Erinnerungen: aktiv, richtiger Wochentag,
    /// nicht stummgeschaltet, seit dem Periodenstart nicht bestätigt.
    /// </summary>
    public async Task<List<Reminder>> GetDueAsync()
    {
        var now = clock.GetLocalNow().DateTime;
        await using var db = await dbFactory.CreateDbContextAsync();
        var reminders = await db.Reminders.AsNoTracking().Where(r => r.Enabled).ToListAsync();
        // The early return skips the time-entry query when nothing is enabled.
        if (reminders.Count == 0) return [];
        // Periodenstart je Reminder-Art.
        var periodStartFor = new Dictionary<ReminderKind, DateTime>
        {
            [ReminderKind.DailyWorkTime] = now.Date,
            [ReminderKind.FixedTime]     = now.Date,
            [ReminderKind.WeeklyWorkTime] = StartOfWeek(now.Date),
            [ReminderKind.MonthlyWorkTime] = new DateTime(now.Year, now.Month, 1)
        };
        // Eine Query reicht: alle Einträge, die den frühesten Periodenstart schneiden.
        var earliest = periodStartFor.Values.Min();
        // One query covers all kinds. On Wednesday the 2nd, the week starts Monday the 31st of the
        // previous month, which is earlier than the 1st, so entries ending after the 31st or still
        // open are loaded.
        var entries = await db.TimeEntries.AsNoTracking()
            .Where(e => e.UserId == user.Id && (e.End == null || e.End > earliest))
            .ToListAsync();
        // An open, non-pause entry means the timer is running.
        var isWorking = entries.Any(e => e.End == null && !e.IsPause);

        // The indexer throws if a reminder's Kind has no entry in periodStartFor.
        return reminders.Where(r => IsDue(r, now, periodStartFor[r.Kind], entries, isWorking)).ToList();
    }

    public static bool IsDue(Reminder r, DateTime now, DateTime periodStart,
        IReadOnlyCollection<TimeEntry> entries, bool isWorking)
    {
        if (!r.Enabled) return false;
        // Days is a flag set, and the reminder is skipped unless today's flag is in it.
        if ((r.Days & Reminder.ToWeekDays(now.DayOfWeek)) == 0) return false;
        if (r.SnoozedUntil is { } s && s > now) return false;
        // An acknowledgement at or after the period start mutes the reminder until the next period
        // begins, so a daily reminder acknowledged at 17:00 stays quiet until midnight.
        if (r.LastAcknowledged is { } a && a >= periodStart) return false;
        // For FixedTime, Minutes counts from midnight: 750 means due from 12:30, even when not
        // working.
        if (r.Kind == ReminderKind.FixedTime) return now >= now.Date.AddMinutes(r.Minutes);
        if (!isWorking) return false;        // Arbeitszeit-Reminders leben nur im laufenden Timer
        var tomorrow = now.AddDays(1);
        return entries.Sum(e => e.CreditedMinutesWithin(periodStart, tomorrow, now)) >= r.Minutes;
    }

    /// <summary>Erinnerung bestätigt: gilt für diesen Wiederholungsschritt nicht mehr.</summary>
    public async Task AcknowledgeAsync(Guid id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // FirstAsync throws for an unknown id, whereas DeleteAsync ignores one.
        var r = await db.Reminders.FirstAsync(x => x.Id == id);
        r.LastAcknowledged = clock.GetLocalNow().DateTime;
        r.SnoozedUntil = null;
        if (r.SingleShot) r.Enabled = false;       // Einmal-Erinnerung erledigt → aus
        await db.SaveChangesAsync();
    }

    /// <summary>Erinnerung stummschalten: Wiederholungsintervall oder <paramref name="minutes"/>.</summary>
    public async Task SnoozeAsync(Guid id, int? minutes = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var r = await db.Reminders.FirstAsync(x => x.Id == id);
        // If RepeatMinutes is 0 and no minutes are given, Math.Max still snoozes for one minute.
        r.SnoozedUntil = clock.GetLocalNow().DateTime.AddMinutes(Math.Max(1, minutes ?? r.RepeatMinutes));
        await db.SaveChangesAsync();
    }

    /// <summary>Montag 00:00 (deutsche Woche) der Woche von <paramref name="date"/>.</summary>
    public static DateTime StartOfWeek(DateTime date)
    {
        var first = System.Globalization.CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.FirstDayOfWeek;
        // Adding 7 keeps the difference non-negative: for Sunday with Monday first, (7 + (0 − 1))
        // % 7 gives 6, so the result goes back six days.
        var diff = (7 + (date.DayOfWeek - first)) % 7;
        return date.Date.AddDays(-diff);
    }
}
