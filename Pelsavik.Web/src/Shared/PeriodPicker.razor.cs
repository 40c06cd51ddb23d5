/*
 * Lets the user pick a week, month, year or free date range, and step back or forward through it.
 * The component never changes From or To itself: every choice is reported through Changed, so the
 * parent must pass the new values back in. RangeFor turns a mode and an anchor date into inclusive
 * bounds, and both SetMode and Step go through it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Zeitraum-Auswahl: Woche | Monat | Jahr | Frei – mit Vor/Zurück.</summary>
public partial class PeriodPicker : ComponentBase
{
    /// <summary>Modus: woche | monat | jahr | frei.</summary>
    [Parameter] public string Mode { get; set; } = "monat";
    [Parameter] public DateOnly From { get; set; }
    [Parameter] public DateOnly To { get; set; }
    /// <summary>Meldet Modus + neuen Bereich (immer inklusive Datum).</summary>
    [Parameter] public EventCallback<(string Mode, DateOnly From, DateOnly To)> Changed { get; set; }

    private static readonly (string Key, string Label)[] Modes =
        [("woche", "Woche"), ("monat", "Monat"), ("jahr", "Jahr"), ("frei", "Frei")];

    /// <summary>Lesbares deutsches Label je Modus.</summary>
    private string Label => Mode switch
    {
        "woche" => $"KW {Fmt.IsoWeek(From)} · {From:dd.MM.} – {To:dd.MM.yyyy}",
        "monat" => $"{Fmt.MonthName(From.Month)} {From.Year}",
        "jahr" => From.Year.ToString(),
        _ => ""
    };

    /// <summary>
    /// Any mode other than week or year, including free, gets the calendar month of the anchor. The
    /// month end is the first day plus one month minus one day, so February in a leap year ends on
    /// the 29th.
    /// </summary>
    public static (DateOnly From, DateOnly To) RangeFor(string mode, DateOnly anchor) => mode switch
    {
        "woche" => (Fmt.StartOfWeek(anchor), Fmt.StartOfWeek(anchor).AddDays(6)),
        "jahr" => (new DateOnly(anchor.Year, 1, 1), new DateOnly(anchor.Year, 12, 31)),
        _ => (new DateOnly(anchor.Year, anchor.Month, 1), new DateOnly(anchor.Year, anchor.Month, 1).AddMonths(1).AddDays(-1))
    };

    private Task SetMode(string mode)
    {
        // Free mode keeps the current bounds. Any other mode restarts at the period containing
        // today, not the one containing From.
        var (f, t) = mode == "frei" ? (From, To) : RangeFor(mode, Fmt.Today);
        return Changed.InvokeAsync((mode, f, t));
    }

    private Task Step(int dir)
    {
        // From is already the start of a week, month or year here, so shifting it by whole units
        // lands in the neighbouring period. RangeFor then snaps the result back to full bounds.
        var anchor = Mode switch
        {
            "woche" => From.AddDays(7 * dir),
            "jahr" => From.AddYears(dir),
            _ => From.AddMonths(dir)
        };
        var (f, t) = RangeFor(Mode, anchor);
        return Changed.InvokeAsync((Mode, f, t));
    }

    private Task SetRange(DateOnly f, DateOnly t) =>
        // Wandelt das manuelle Datum in einen Zeitraum „Frei" (f <= t).
        Changed.InvokeAsync(("frei", f, t < f ? f : t));
}
