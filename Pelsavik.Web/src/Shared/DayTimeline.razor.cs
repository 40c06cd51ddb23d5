using System.Globalization;
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Die Buchungen eines Tages als Balken auf einer Linie von 0 bis 24 Uhr.</summary>
public partial class DayTimeline : ComponentBase
{
    [Parameter] public DateOnly Day { get; set; }
    [Parameter] public IReadOnlyList<TimeEntry> Entries { get; set; } = [];

    /// <summary>Left edge and width in percent of the day; a running entry reaches up to now.</summary>
    private IEnumerable<(TimeEntry Entry, double Left, double Width)> Bars()
    {
        var start = Day.ToDateTime(TimeOnly.MinValue);
        foreach (var e in Entries)
        {
            var from = e.Start < start ? start : e.Start;
            var to = e.End ?? DateTime.Now;
            if (to > start.AddDays(1)) to = start.AddDays(1);
            if (to <= from) continue;
            yield return (e, (from - start).TotalMinutes / 14.4, (to - from).TotalMinutes / 14.4);
        }
    }

    private static string Pct(double value) => value.ToString("0.###", CultureInfo.InvariantCulture) + "%";

    private static string Label(TimeEntry e) =>
        $"{Fmt.Time(e.Start)}–{(e.End is null ? "läuft" : Fmt.Time(e.End))} {(e.IsPause ? "Pause" : e.Project?.Name + " · " + e.Activity?.Name)}";
}
