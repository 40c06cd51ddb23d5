/*
 * Builds report rows for a date range: GetAsync turns the inclusive day range into a half-open
 * window, loads the entries from EntryService and the rounded current time from TrackingService,
 * then passes everything to the static Build. Build keeps each entry with actual minutes inside
 * the window, groups those entries by the chosen key, and sums actual and credited minutes per
 * group.
 */
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

public class ReportService
{
    private readonly EntryService _entries;
    private readonly TrackingService _tracking;

    public ReportService(EntryService entries, TrackingService tracking)
    {
        _entries  = entries;
        _tracking = tracking;
    }

    /// <summary>Freier Zeitraum [from, toInclusive], aggregiert nach <paramref name="grouping"/> inkl. Ist- und gutgeschriebener Zeit.</summary>
    public async Task<List<ReportRow>> GetAsync(DateOnly from, DateOnly toInclusive, ReportGrouping grouping, bool includePauses = false)
    {
        var start = from.ToDateTime(TimeOnly.MinValue);
        // The end is midnight after toInclusive, giving the window [start, end); for example, 2
        // March to 2 March covers 2 March 00:00 up to 3 March 00:00.
        var end = toInclusive.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // An open entry counts up to this rounded time rather than the live clock.
        var now = await _tracking.RoundedNowAsync();
        var list = await _entries.GetRangeAsync(start, end);

        // inkl. Anteil am Zeitraum; offene Buchung zählt bis "jetzt" (Rundungsraster, nicht wachsend)
        return Build(list, start, end, now, grouping, includePauses);
    }

    /// <summary>Reine Aggregation — statisch/testbar.</summary>
    public static List<ReportRow> Build(IEnumerable<TimeEntry> list, DateTime start, DateTime end, DateTime now, ReportGrouping grouping, bool includePauses)
    {
        // Entries with no actual minutes in the window are dropped, even if they have credited
        // minutes there.
        var items = list.Where(e => includePauses || !e.IsPause)
            .Select(e => new { E = e, Minutes = e.MinutesWithin(start, end, now), Credited = e.CreditedMinutesWithin(start, end, now) })
            .Where(x => x.Minutes > 0);

        // Each group's name, colour and project come from its first entry. Customer and
        // activity-group rows group by display name, so equal names merge. The default arm also
        // catches any unlisted grouping value.
        IEnumerable<ReportRow> rows = grouping switch
        {
            ReportGrouping.Project => items.GroupBy(x => x.E.ProjectId).Select(g => new ReportRow(
                g.First().E.Project?.Name ?? "?", g.First().E.Project?.Customer?.Name, g.First().E.Project?.Color,
                g.Sum(x => x.Minutes), g.Sum(x => x.Credited), g.Count(), g.First().E.Project)),
            ReportGrouping.Activity => items.GroupBy(x => x.E.ActivityId).Select(g => new ReportRow(
                g.First().E.Activity?.Name ?? "?", g.First().E.Activity?.Group?.Name, g.First().E.Activity?.Color,
                g.Sum(x => x.Minutes), g.Sum(x => x.Credited), g.Count())),
            ReportGrouping.Customer => items.GroupBy(x => x.E.Project?.Customer?.Name ?? "(ohne Kunde)").Select(g => new ReportRow(
                g.Key, null, null, g.Sum(x => x.Minutes), g.Sum(x => x.Credited), g.Count())),
            ReportGrouping.ActivityGroup => items.GroupBy(x => x.E.Activity?.Group?.Name ?? "(ohne Gruppe)").Select(g => new ReportRow(
                g.Key, null, g.First().E.Activity?.Group?.Color, g.Sum(x => x.Minutes), g.Sum(x => x.Credited), g.Count())),
            // Combination: Projekt + Tätigkeit
            _ => items.GroupBy(x => (x.E.ProjectId, x.E.ActivityId)).Select(g => new ReportRow(
                g.First().E.Project?.Name ?? "?", g.First().E.Activity?.Name, g.First().E.Project?.Color,
                g.Sum(x => x.Minutes), g.Sum(x => x.Credited), g.Count(), g.First().E.Project)),
        };

        // Rows are ordered by actual minutes, not by credited minutes.
        return rows.OrderByDescending(r => r.Minutes).ToList();
    }
}
