/*
 * Code-behind for a one-year calendar page that shows each day's credited work and absences and
 * lets a click open that day's bookings or book absences. LoadAsync reads the settings, the year's
 * day summaries, the planned holidays and the vacation balance into fields that DayClass, DayTip
 * and ClickAsync read. Each change (a day click, applying holidays, switching year) ends in
 * LoadAsync so the view matches the stored data. Changes made elsewhere arrive through
 * ChangeNotifier, subscribed on init and released in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Pages;

public partial class Kalender : IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ChangeNotifier Notifier { get; set; } = null!;
    [Inject] private SettingsService Settings { get; set; } = null!;
    [Inject] private HolidayService Holidays { get; set; } = null!;
    [Inject] private BalanceService Balance { get; set; } = null!;

    private int _year = Fmt.Today.Year;
    /// <summary>
    /// Holds one of the Modes keys and decides what ClickAsync does with a clicked day.
    /// </summary>
    private string _clickMode = "open";
    private string _state = "";

    private static readonly (string Key, string Label)[] Modes =
    [
        ("open", "Buchungen öffnen"), ("vac", "Urlaub"), ("vac-half", "½ Urlaub"),
        ("ill", "Krank"), ("hol", "Feiertag"), ("clear", "Entfernen")
    ];

    private PeriodSummary _period = new([]);
    private Dictionary<DateOnly, DaySummary> _byDate = new();
    private List<DayRecord> _planned = [];
    private VacationSummary _vac = new(Fmt.Today.Year, 0, 0, 0, 0, 0);

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load so later changes trigger a reload; Dispose removes the
        // handler again.
        Notifier.Changed += OnChanged;
        await LoadAsync();
    }

    private async Task SetYear(int year)
    {
        _year = year;
        // Clears the holiday message so it is not shown for another year.
        _message = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var settings = await Settings.LoadAsync();
        _state = settings.FederalState;
        _period = await Balance.GetPeriodAsync(new DateOnly(_year, 1, 1), new DateOnly(_year, 12, 31));
        // Indexes the summaries by date for per-day lookups; ToDictionary throws if a date occurs
        // twice.
        _byDate = _period.Days.ToDictionary(d => d.Date);
        _planned = await Holidays.GetPlannedAsync(_year);
        _vac = await Balance.GetVacationAsync(_year, settings.VacationPerYear, Fmt.Today);
    }

    private static string DayClass(DateOnly date, DaySummary? s)
    {
        var c = new List<string>();
        var r = s?.Record;
        if (date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) c.Add("we");
        if (date == Fmt.Today) c.Add("today");
        if (r is not null)
        {
            // Only one absence colour is shown, with holiday taking precedence over vacation and
            // vacation over illness.
            if (r.PublicHoliday > 0) c.Add("hol");
            else if (r.Vacation > 0) c.Add("vac");
            else if (r.Illness > 0) c.Add("ill");
            // A fraction between 0 and 1 of any kind adds "half", so Vacation 0.5 gives "vac
            // half".
            if (r.PublicHoliday > 0 && r.PublicHoliday < 1 ||
                r.Vacation > 0 && r.Vacation < 1 ||
                r.Illness > 0 && r.Illness < 1) c.Add("half");
        }
        // Work shading appears only without an absence class: 400 minutes gives work-3, 150 gives
        // work-2 and 60 gives work-1.
        if (s is { CreditedMinutes: > 0 } && !c.Contains("hol") && !c.Contains("vac") && !c.Contains("ill"))
            c.Add(s.CreditedMinutes >= 360 ? "work-3" : s.CreditedMinutes >= 120 ? "work-2" : "work-1");
        return string.Join(' ', c);
    }

    private static string DayTip(DateOnly date, DaySummary? s)
    {
        var parts = new List<string> { Fmt.Date(date) };
        if (s is { CreditedMinutes: > 0 }) parts.Add("gearbeitet " + Fmt.H(s.CreditedMinutes));
        var r = s?.Record;
        if (r is not null)
        {
            if (r.Vacation > 0) parts.Add(r.Vacation < 1 ? "halber Urlaubstag" : "Urlaub");
            if (r.PublicHoliday > 0) parts.Add("Feiertag");
            if (r.Illness > 0) parts.Add("krank");
            if (!string.IsNullOrWhiteSpace(r.Note)) parts.Add(r.Note);
        }
        return string.Join(" · ", parts);
    }

    private async Task ClickAsync(DateOnly date)
    {
        switch (_clickMode)
        {
            case "open":
                Nav.NavigateTo($"/buchungen?tag={date:yyyy-MM-dd}");
                return;
            case "clear":
                await RemoveAsync(date);
                return;
        }
        // "hol" and any other key not handled above fall to the default arm and book a public
        // holiday.
        var (kind, amount) = _clickMode switch
        {
            "vac" => (AbsenceKind.Vacation, 1.0),
            "vac-half" => (AbsenceKind.Vacation, 0.5),
            "ill" => (AbsenceKind.Illness, 1.0),
            _ => (AbsenceKind.PublicHoliday, 1.0)
        };
        var existing = _byDate.GetValueOrDefault(date)?.Record;
        // Compares the stored amount of the same kind with the click's amount, so a half-vacation
        // click on a full vacation day books 0.5 instead of removing it.
        var current = kind switch
        {
            AbsenceKind.Vacation => existing?.Vacation,
            AbsenceKind.Illness => existing?.Illness,
            _ => existing?.PublicHoliday
        };
        // Gleicher Klick nimmt den Eintrag wieder zurück.
        await Balance.BookRangeAsync(date, date, kind, current == amount ? 0 : amount);
        await LoadAsync();
    }

    private async Task RemoveAsync(DateOnly date)
    {
        // Books zero for every absence kind, so all absence entries for the day are removed.
        foreach (AbsenceKind kind in Enum.GetValues<AbsenceKind>())
            await Balance.BookRangeAsync(date, date, kind, 0);
        await LoadAsync();
    }

    private string? _message;

    private async Task ApplyAsync()
    {
        int added = await Holidays.ApplyAsync(_year, _state);
        // The count returned by ApplyAsync decides the message; zero means nothing new was added.
        _message = added == 0 ? "Alle Feiertage waren schon eingetragen." : $"{added} Feiertage eingetragen.";
        await LoadAsync();
    }

    /// <summary>
    /// The event is not raised by a UI event, so InvokeAsync moves the reload onto the component's
    /// dispatcher and StateHasChanged requests the re-render.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    public void Dispose() => Notifier.Changed -= OnChanged;
}
