/*
 * Builds a pivot of tracked minutes, with one row per grouping key and one column per day,
 * calendar week or month. GetAsync loads the entries for the period and passes them to Build
 * together with the tracking service's rounded current time. Build lays out the columns with
 * BuildColumns and adds each entry's minutes to every column window it overlaps, in the row chosen
 * by RowFor. It then drops empty rows, sorts the rest and sums the column totals.
 */
using Pelsavik.Core.Model;

namespace Pelsavik.Core.Services;

/// <summary>Pivot-Matrix Zeilen-Gruppierung × Spalten-Zeiteinheit.</summary>
public class MatrixService(EntryService entries, TrackingService tracking)
{
    public async Task<Matrix> GetAsync(
        DateOnly from, DateOnly toInclusive,
        MatrixRows rows, MatrixUnit unit,
        bool includePauses = false,
        bool credited = false)
    {
        var fromDt = from.ToDateTime(TimeOnly.MinValue);
        // The upper bound is exclusive: midnight after the last day, so entries on toInclusive
        // itself are loaded.
        var toDt = toInclusive.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var list = await entries.GetRangeAsync(fromDt, toDt);
        return Build(list, from, toInclusive, rows, unit, await tracking.RoundedNowAsync(), includePauses, credited);
    }

    /// <summary>Die Spalten: je Tag / Kalenderwoche / Monat des Zeitraums, dicht und auf
    /// Einheit-Grenzen ausgerichtet (die letzte Woche/der letzte Monat ggf. gestutzt).</summary>
    public static List<MatrixColumn> BuildColumns(DateOnly from, DateOnly toInclusive, MatrixUnit unit, DateOnly today)
    {
        var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var cols = new List<MatrixColumn>();
        for (var start = from; start <= toInclusive;)
        {
            // For weeks, ((int)DayOfWeek + 6) % 7 counts days since Monday, so next is the
            // following Monday. For example, a Wednesday gives (3 + 6) % 7 = 2 and adds 5 days.
            // The first column starts at from, so it may begin mid-week or mid-month.
            DateOnly next = unit switch
            {
                MatrixUnit.Week => start.AddDays(7 - ((int)start.DayOfWeek + 6) % 7),
                MatrixUnit.Month => new DateOnly(start.Year, start.Month, 1).AddMonths(1),
                _ => start.AddDays(1)
            };
            // The column ends the day before next but is clipped to toInclusive, which is why the
            // last week or month can be shorter.
            var end = next.AddDays(-1) < toInclusive ? next.AddDays(-1) : toInclusive;
            // Only day columns can be flagged as weekend; every kind marks the column containing
            // today as current.
            cols.Add(unit switch
            {
                MatrixUnit.Week => new MatrixColumn(start, end,
                    "KW " + System.Globalization.ISOWeek.GetWeekOfYear(start.ToDateTime(TimeOnly.MinValue)),
                    start.ToString("dd.MM.", de), false, today >= start && today <= end),
                MatrixUnit.Month => new MatrixColumn(start, end,
                    start.ToString("MMM", de), start.ToString("yyyy", de), false, today >= start && today <= end),
                _ => new MatrixColumn(start, end,
                    start.ToString("dd.", de), de.DateTimeFormat.GetShortestDayName(start.DayOfWeek),
                    start.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday, start == today)
            });
            start = next;
        }
        return cols;
    }

    public static Matrix Build(
        IEnumerable<TimeEntry> list, DateOnly from, DateOnly toInclusive,
        MatrixRows rowKind, MatrixUnit unit, DateTime now,
        bool includePauses, bool credited)
    {
        var cols = BuildColumns(from, toInclusive, unit, DateOnly.FromDateTime(now));

        // Je Einheit das überlappende Zeitfenster
        var ranges = cols.Select(c => (c.From.ToDateTime(TimeOnly.MinValue), c.To.AddDays(1).ToDateTime(TimeOnly.MinValue))).ToArray();

        // Rows are keyed by RowFor's key, so entries sharing a key merge. A cell stays null until
        // some entry overlaps that column.
        var rows = new Dictionary<string, (string Label, string? Sub, string? Color, Guid? ProjectId, double[] Minutes, List<TimeEntry>?[] Cells)>();
        foreach (var e in list)
        {
            if (e.IsPause && !includePauses) continue;
            var (key, label, sub, color, projectId) = RowFor(e, rowKind);
            if (!rows.TryGetValue(key, out var r))
                rows[key] = r = (label, sub, color, projectId, new double[cols.Count], new List<TimeEntry>?[cols.Count]);
            for (var i = 0; i < ranges.Length; i++)
            {
                var raw = e.MinutesWithin(ranges[i].Item1, ranges[i].Item2, now);
                var v = credited ? e.CreditedMinutesWithin(ranges[i].Item1, ranges[i].Item2, now) : raw;
                // The skip test uses raw minutes even in credited mode. A cell with raw overlap is
                // therefore created and holds the entry even if its credited value is zero.
                if (raw <= 0) continue;
                r.Minutes[i] += v;
                (r.Cells[i] ??= []).Add(e);
            }
        }

        // Rows in which no entry overlapped any column are dropped. The rest are ordered by label,
        // then sub-label, case-insensitively in the current culture.
        var sorted = rows
            .Where(kv => kv.Value.Cells.Any(x => x is not null))
            .OrderBy(kv => kv.Value.Label, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(kv => kv.Value.Sub, StringComparer.CurrentCultureIgnoreCase)
            .Select(kv => new MatrixRow(kv.Key, kv.Value.Label, kv.Value.Sub, kv.Value.Color,
                kv.Value.Minutes.Select((m, i) => kv.Value.Cells[i] is { } c ? new MatrixCell(m, c) : null).ToArray(),
                kv.Value.Minutes.Sum(), kv.Value.ProjectId))
            .ToList();

        // Totals add the minutes of the sorted rows' cells, with null cells counted as zero.
        var totals = new double[cols.Count];
        foreach (var row in sorted)
            for (var i = 0; i < totals.Length; i++) totals[i] += row.Cells[i]?.Minutes ?? 0;

        return new Matrix(cols, sorted, totals, totals.Sum());
    }

    private static (string Key, string Label, string? Sub, string? Color, Guid? ProjectId) RowFor(TimeEntry e, MatrixRows kind)
    {
        // For every row kind except Customer, pauses share one fixed row. Under Customer they are
        // grouped by their project's customer like other entries.
        if (e.IsPause && kind != MatrixRows.Customer) return ("pause", "Pause", null, "#94a3b8", null);
        return kind switch
        {
            MatrixRows.Activity =>
                (e.ActivityId.ToString(), e.Activity?.Name ?? "?", e.Activity?.Group?.Name, e.Activity?.Color, null),
            MatrixRows.ActivityGroup =>
                ("g" + (e.Activity?.GroupId?.ToString() ?? "-"), e.Activity?.Group?.Name ?? "(ohne Gruppe)", null,
                 e.Activity?.Group?.Color, null),
            MatrixRows.Customer =>
                ("c" + (e.Project?.CustomerId?.ToString() ?? "-"), e.Project?.Customer?.Name ?? "(ohne Kunde)", null, null, null),
            MatrixRows.ProjectAndActivity =>
                ($"{e.ProjectId}/{e.ActivityId}", e.Project?.Name ?? "?", e.Activity?.Name, e.Project?.Color, e.ProjectId),
            _ =>
                (e.ProjectId.ToString(), e.Project?.Name ?? "?", e.Project?.Customer?.Name, e.Project?.Color, e.ProjectId)
        };
    }
}
