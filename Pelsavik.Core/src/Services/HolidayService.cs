using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>Trägt gesetzliche Feiertage in die Tagesdatensätze ein.</summary>
/// <remarks>
/// Pro Jahr wird einmalig eingetragen; Tage ohne vollen Feiertagswert erhalten ihn,
/// eigener Text bleibt stehen. <see cref="EnsureAsync"/> läuft beim Start für laufendes
/// und nächstes Jahr.
/// </remarks>
public class HolidayService(
    IDbContextFactory<PelsavikDb> dbFactory,
    CurrentUser currentUser,
    SettingsService settings,
    ChangeNotifier notifier)
{
    // ~~~~~~~~~~ Einrichtung ~~~~~~~~~~

    /// <summary>Trägt die Feiertage des Jahres als Feiertag ein. Liefert die Anzahl neuer oder
    /// aktualisierter Tage.</summary>
    public async Task<int> ApplyAsync(int year, string? state)
    {
        var holidays = GermanHolidays.For(year, state);
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);

        await using var db = await dbFactory.CreateDbContextAsync();
        // Keyed by date, so ToDictionaryAsync throws if the user has two records on one date in
        // this year.
        var existing = await db.DayRecords
            .Where(r => r.UserId == currentUser.Id && r.Date >= from && r.Date <= to)
            .ToDictionaryAsync(r => r.Date);

        var changed = 0;
        foreach (var holiday in holidays)
        {
            if (!existing.TryGetValue(holiday.Date, out var record))
            {
                record = new DayRecord { UserId = currentUser.Id, Date = holiday.Date };
                db.DayRecords.Add(record);
            }

            // Nur bei Änderung zählen: "2 Änderungen" soll tatsächliche Änderungen meinen.
            if (record.PublicHoliday < 1)
            {
                // A partial value below 1 is raised to full; days already at 1 or more stay
                // unchanged, so a rerun for the same year returns 0.
                record.PublicHoliday = 1;
                record.Note ??= holiday.Name; // eigener Text bleibt stehen
                changed++;
            }
        }

        // Markierung erst, wenn der Eintrag gelungen ist — sonst fehlen Tage still.
        db.Settings.RemoveRange(db.Settings.Where(s => s.Key == MarkerKey(year)));
        // Old markers for the year are removed first so only one remains, and it is saved in the
        // same SaveChangesAsync as the days.
        db.Settings.Add(new Setting { Key = MarkerKey(year), Value = state! });
        await db.SaveChangesAsync();
        // Reached only after saving succeeded.
        notifier.Notify();

        return changed;
    }

    /// <summary>Setzt die benötigten Jahre beim Start ein — genau einmal je Jahr.</summary>
    public async Task EnsureAsync(DateOnly today)
    {
        var state = (await settings.LoadAsync()).FederalState;
        if (string.IsNullOrWhiteSpace(state))
            return; // kein Bundesland hinterlegt

        await using var db = await dbFactory.CreateDbContextAsync();
        // Each year is checked on its own, and a year that has a marker is skipped whatever state
        // is stored in it.
        foreach (var year in new[] { today.Year, today.Year + 1 })
            if (!await db.Settings.AnyAsync(s => s.Key == MarkerKey(year)))
                await ApplyAsync(year, state);
    }

    /// <summary>Die Tage des Jahres mit Urlaub, Feiertag oder Krankheit, nach Datum sortiert.</summary>
    public async Task<List<DayRecord>> GetPlannedAsync(int year)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.DayRecords.AsNoTracking()
            .Where(r => r.UserId == currentUser.Id && r.Date >= new DateOnly(year, 1, 1)
                        && r.Date <= new DateOnly(year, 12, 31)
                        && (r.Vacation > 0 || r.PublicHoliday > 0 || r.Illness > 0))
            .OrderBy(r => r.Date)
            .ToListAsync();
    }

    /// <summary>
    /// The key holds only the year; the state goes into the marker's value.
    /// </summary>
    private static string MarkerKey(int year) => $"Holidays.{year}";
}
