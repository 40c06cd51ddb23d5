/*
 * Drives the Verwaltung's Blazor pages through bUnit on a PageHost, whose Core services use a
 * fresh database and the real clock, so data is booked relative to DateTime.Today. Each test
 * arranges data through the Core services or BookAsync, then renders a page at an address. It acts
 * through buttons and inputs found by text or CSS selector and waits with WaitForAssertion, since
 * the pages load and save asynchronously. Assertions check both the rendered markup and what the
 * services stored.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core.Services;
using Pelsavik.Web.Components.Pages;

namespace Pelsavik.Tests;

internal static class Markup
{
    /// <summary>
    /// First throws when no button has exactly this trimmed text. Inside WaitForAssertion the
    /// lookup is therefore retried until the button appears.
    /// </summary>
    public static IElement Button<T>(this IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Returns the absolute URI from NavigationManager, which is why the checks use EndsWith.
    /// </summary>
    public static string Uri(this PageHost host) => host.Bunit.Services.GetRequiredService<NavigationManager>().Uri;
}

public class HomePageTests
{
    [Fact]
    public async Task Running_activity_pauses_resumes_and_ends()
    {
        await using var host = await PageHost.StartAsync();
        // The booking is already running before the page renders, so the page must show it on its
        // first load.
        await host.Get<TrackingService>().StartAsync("Alpha", "Design", "Konzept");
        var cut = host.Render<Home>();

        cut.WaitForAssertion(() => Assert.Contains("Alpha", cut.Find(".card.now").TextContent));
        Assert.Contains("Konzept", cut.Find(".card.now").TextContent);
        cut.Button("Pause").Click();
        // The button switches between "Pause" and "Fortsetzen". Waiting on the lookup lets the
        // re-render finish before the next click.
        cut.WaitForAssertion(() => cut.Button("Fortsetzen"));
        cut.Button("Fortsetzen").Click();
        cut.WaitForAssertion(() => cut.Button("Pause"));
        cut.Button("Beenden").Click();
        cut.WaitForAssertion(() => Assert.Contains("Gerade läuft nichts", cut.Find(".card.now").TextContent));
    }

    [Fact]
    public async Task Quick_start_by_names_and_by_a_recent_chip()
    {
        await using var host = await PageHost.StartAsync();
        // The booking falls yesterday from 21:00 to 22:00. It gives Beta/Code a recent chip while
        // leaving today empty.
        await host.Core.BookAsync("Beta", "Code", DateTime.Today.AddHours(-3), DateTime.Today.AddHours(-2));
        var cut = host.Render<Home>();

        cut.Find("input[placeholder=Tätigkeit]").Change("Design");
        cut.Find("form.quickstart").Submit();
        // With only the activity filled in, the form is refused with this message.
        cut.WaitForAssertion(() => Assert.Equal("Kein Projekt gewählt.", cut.Find(".quickstart + .alert").TextContent));

        cut.Find("input[placeholder=Projekt]").Change("Alpha");
        cut.Find("form.quickstart").Submit();
        cut.WaitForAssertion(() => Assert.Contains("Alpha", cut.Find(".card.now").TextContent));

        // Clicking a recent chip starts that project and activity directly.
        cut.FindAll(".chip").Single(c => c.TextContent.Contains("Beta")).Click();
        cut.WaitForAssertion(() => Assert.Contains("Beta", cut.Find(".card.now").TextContent));
    }

    [Fact]
    public async Task Tiles_show_today_and_the_bookings_and_first_steps_can_be_hidden()
    {
        await using var host = await PageHost.StartAsync();
        var today = DateTime.Today;
        // The first booking falls yesterday from 08:00 to 16:00. Only the second, 00:01–01:31
        // today, counts in the first tile as 1:30 and is the single row of the table.
        await host.Core.BookAsync("Alpha", "Design", today.AddHours(-16), today.AddHours(-8));
        await host.Core.BookAsync("Alpha", "Design", today.AddMinutes(1), today.AddMinutes(91));
        var cut = host.Render<Home>();

        cut.WaitForAssertion(() => Assert.StartsWith("1:30", cut.FindAll(".tile-value")[0].TextContent));
        Assert.Single(cut.FindAll(".table.compact tr"));
        // The fourth tile holds the vacation days.
        Assert.Contains("Urlaubstage", cut.FindAll(".tile")[3].TextContent);

        cut.Button("Ausblenden").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".first-steps")));
        // Hiding the first steps is stored as FirstStepsHidden in the settings, not only in the
        // page.
        Assert.True((await host.Get<SettingsService>().LoadAsync()).FirstStepsHidden);
    }
}

public class BuchungenPageTests
{
    private static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public async Task New_booking_after_the_last_one_is_saved()
    {
        await using var host = await PageHost.StartAsync();
        await host.Core.BookAsync("Alpha", "Design", Day.ToDateTime(new TimeOnly(8, 0)), Day.ToDateTime(new TimeOnly(12, 30)));
        // The tag query selects the day, which the page reads from the address set through
        // NavigationManager.
        var cut = host.Render<Buchungen>("/buchungen?tag=2026-03-10");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tr.clickable")));

        cut.Button("+ Buchung").Click();
        // A new booking is prefilled to start at 12:30, the end of the last booking that day.
        Assert.Equal("2026-03-10T12:30:00", cut.Find("input[type=datetime-local]").GetAttribute("value"));
        // The comma selector finds the text field whether the class sits on the input or on its
        // label.
        cut.Find("input.span-2, label.span-2 input").Change("Nachtrag");
        cut.Button("Speichern").Click();

        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tr.clickable").Count));
        Assert.Contains("Nachtrag", cut.FindAll("tr.clickable")[1].TextContent);
        // 08:00–12:30 is 4:30, so the credited 5:30 means the saved booking adds one hour.
        Assert.Contains("Angerechnet 5:30", cut.Find(".card").TextContent);
    }

    [Fact]
    public async Task Editing_shows_the_message_for_a_missing_start_or_an_end_before_it_and_deletes()
    {
        await using var host = await PageHost.StartAsync();
        await host.Core.BookAsync("Alpha", "Design", Day.ToDateTime(new TimeOnly(8, 0)), Day.ToDateTime(new TimeOnly(9, 0)));
        var cut = host.Render<Buchungen>("/buchungen?tag=2026-03-10");
        cut.WaitForAssertion(() => cut.Find("tr.clickable").Click());

        cut.FindAll("input[type=datetime-local]")[0].Change("");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal("Bitte den Start angeben.", cut.Find(".modal .alert").TextContent));
        // The refused save stored nothing: the booking still starts at 08:00.
        Assert.Equal(Day.ToDateTime(new TimeOnly(8, 0)), Assert.Single(await host.Get<EntryService>().GetDayAsync(Day)).Start);

        cut.FindAll("input[type=datetime-local]")[0].Change("2026-03-10T08:00:00");
        // An end at 07:00 before the 08:00 start is refused with its own message.
        cut.FindAll("input[type=datetime-local]")[1].Change("2026-03-10T07:00:00");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal("Das Ende liegt vor dem Start.", cut.Find(".modal .alert").TextContent));

        // Deleting from the open dialog removes the booking and closes the dialog.
        cut.Button("Löschen").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("tr.clickable")));
        Assert.Empty(cut.FindAll(".modal"));
    }

    [Fact]
    public async Task Day_navigation_goes_to_the_days_address()
    {
        await using var host = await PageHost.StartAsync();
        var cut = host.Render<Buchungen>("/buchungen?tag=2026-03-10");
        cut.WaitForAssertion(() => Assert.Contains("10.03.2026", cut.Find("h2").TextContent));
        cut.Find("button[aria-label='Vorheriger Tag']").Click();
        // The previous-day button moves to the 9th. "Heute" drops the query entirely.
        Assert.EndsWith("/buchungen?tag=2026-03-09", host.Uri());
        cut.Button("Heute").Click();
        Assert.EndsWith("/buchungen", host.Uri());
    }
}

public class TabellePageTests
{
    /// <summary>Today: Alpha/Design 1:00–2:15 with a note, a pause, and Beta/Fahrt at factor 0.5.</summary>
    private static async Task<IRenderedComponent<Tabelle>> RenderAsync(PageHost host)
    {
        // The factor 0.5 on Fahrt makes credited time differ from booked time in the checks below.
        var today = DateTime.Today;
        await host.Get<CatalogService>().SaveActivityAsync(new Pelsavik.Core.Model.Activity { Name = "Fahrt", Factor = 0.5 });
        var entry = await host.Core.BookAsync("Alpha", "Design", today.AddHours(1), today.AddHours(2.25));
        entry.Note = "Konzept";
        await host.Get<EntryService>().SaveAsync(entry);
        await host.Core.BookAsync("Alpha", "Design", today.AddHours(2.25), today.AddHours(2.5), isPause: true);
        await host.Core.BookAsync("Beta", "Fahrt", today.AddHours(2.5), today.AddHours(3.5));
        var cut = host.Render<Tabelle>("/tabelle");
        // Two rows, Alpha and Beta. The pause booking has no row by default.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
        return cut;
    }

    private static string[] Sums(IRenderedComponent<Tabelle> cut) =>
        cut.FindAll("tbody tr td.m-sum").Select(td => td.TextContent.Trim()).ToArray();

    [Fact]
    public async Task Row_kinds_units_credited_and_pauses()
    {
        await using var host = await PageHost.StartAsync();
        var cut = await RenderAsync(host);
        // The sums are booked time: 1:15 for Alpha and 1:00 for Beta, with the factor not applied.
        Assert.Equal(["1:15", "1:00"], Sums(cut));

        cut.Button("Tätigkeiten").Click();
        cut.WaitForAssertion(() => Assert.Contains("Fahrt", cut.FindAll("tbody th")[1].TextContent));
        // The second checkbox switches the sums to credited time, and Fahrt's 1:00 becomes 0:30.
        cut.FindAll("label.check input")[1].Change(true);
        cut.WaitForAssertion(() => Assert.Equal(["1:15", "0:30"], Sums(cut)));
        // With the third checkbox the row count reaches three, and the pause is the only booking
        // not shown before.
        cut.FindAll("label.check input")[2].Change(true);
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("tbody tr").Count));

        cut.Button("Wochen").Click();
        cut.WaitForAssertion(() => Assert.StartsWith("KW", cut.FindAll("thead th")[1].TextContent));
        cut.Button("Monate").Click();
        // "Monate" leaves three header cells for this data.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("thead th").Count));
        // Each row kind puts its own name into the first header cell.
        foreach (var kind in new[] { "Projekt + Tätigkeit", "Gruppen", "Kunden" })
        {
            cut.Button(kind).Click();
            cut.WaitForAssertion(() => Assert.Equal(kind, cut.Find("thead th").TextContent));
        }
    }

    [Fact]
    public async Task Format_is_kept_cells_show_their_bookings_and_the_csv_holds_the_table()
    {
        await using var host = await PageHost.StartAsync();
        var cut = await RenderAsync(host);

        // The "1,25" button selects decimal hours, so 1:15 shows as 1,25. The choice is saved as
        // TimeFormat "dezimal", so it is kept.
        cut.Button("1,25").Click();
        cut.WaitForAssertion(() => Assert.Equal(["1,25", "1,00"], Sums(cut)));
        Assert.Equal("dezimal", (await host.Get<SettingsService>().LoadAsync()).TimeFormat);

        // Clicking a filled cell lists its bookings in the last card, including the note
        // "Konzept".
        cut.Find("td.has").Click();
        Assert.Contains("Konzept", cut.FindAll("section.card").Last().TextContent);

        // The download link is a data URI. Unescaping it gives the semicolon-separated CSV with
        // decimal commas.
        var csv = Uri.UnescapeDataString(cut.Find("a[download]").GetAttribute("href")!);
        Assert.Contains("Alpha;;", csv);
        Assert.Contains(";1,25", csv);
        Assert.Contains("Summe;", csv);

        // The first checkbox puts the projects into the header, and the CSV follows the same
        // layout.
        cut.FindAll("label.check input")[0].Change(true);
        cut.WaitForAssertion(() => Assert.Contains("Alpha", cut.Find("thead").TextContent));
        csv = Uri.UnescapeDataString(cut.Find("a[download]").GetAttribute("href")!);
        Assert.StartsWith("\uFEFFZeitraum;Alpha;Beta;Summe", csv["data:text/csv;charset=utf-8,".Length..]);
    }
}

public class AuswertungPageTests
{
    [Fact]
    public async Task Each_grouping_with_the_amount_from_hourly_rates_and_the_csv()
    {
        await using var host = await PageHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        // Only Alpha has an hourly rate. 1:15 at 60 € gives 75,00 €.
        await catalog.SaveProjectAsync(new Pelsavik.Core.Model.Project { Name = "Alpha", HourlyRate = 60m });
        await host.Core.BookAsync("Alpha", "Design", DateTime.Today.AddHours(1), DateTime.Today.AddHours(2.25));
        await host.Core.BookAsync("Beta", "Code", DateTime.Today.AddHours(3), DateTime.Today.AddHours(4));
        var cut = host.Render<Auswertung>("/auswertung");

        cut.WaitForAssertion(() => Assert.Contains("Betrag", cut.Find("thead").TextContent));
        Assert.Contains("75,00 €", cut.Find("tbody").TextContent);
        var csv = Uri.UnescapeDataString(cut.Find("a[download]").GetAttribute("href")!);
        // Alpha's 1:15 appears as 75 and as 1,25. Beta has no rate, so its amount column stays
        // empty.
        Assert.Contains("Alpha;;75;1,25;1,25;1;75,00", csv);
        Assert.Contains("Beta;;60;1,00;1,00;1;", csv);

        foreach (var (button, first) in new[] { ("Tätigkeit", "Design"), ("Kunde", "(ohne Kunde)"), ("Tätigkeitsgruppe", "(ohne Gruppe)"), ("Projekt + Tätigkeit", "Alpha") })
        {
            cut.Button(button).Click();
            cut.WaitForAssertion(() => Assert.Contains(first, cut.Find("tbody tr").TextContent));
            // The Betrag column is shown for "Projekt + Tätigkeit", which is also the first view,
            // and is hidden for the other groupings.
            Assert.Equal(button == "Projekt + Tätigkeit", cut.Find("thead").TextContent.Contains("Betrag"));
        }
    }
}

public class ZeitkontoPageTests
{
    /// <summary>Books illness for the day and the next, or removes it with 0.</summary>
    private static void BookRange(IRenderedComponent<Zeitkonto> cut, DateOnly from, string days)
    {
        cut.FindAll(".modal input[type=date]")[0].Change(from.ToString("yyyy-MM-dd"));
        cut.FindAll(".modal input[type=date]")[1].Change(from.AddDays(1).ToString("yyyy-MM-dd"));
        cut.FindAll(".modal select")[0].Change("Illness");
        // The second select takes the amount of days. BookRange passes "1" to book and "0" to
        // remove.
        cut.FindAll(".modal select")[1].Change(days);
        cut.Button("Buchen").Click();
    }

    [Fact]
    public async Task Day_values_are_edited_and_a_range_is_booked_and_removed()
    {
        await using var host = await PageHost.StartAsync();
        var monthStart = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Ten hours are booked on the first of the current month.
        await host.Core.BookAsync("Alpha", "Design", monthStart.ToDateTime(new TimeOnly(8, 0)), monthStart.ToDateTime(new TimeOnly(18, 0)));
        var cut = host.Render<Zeitkonto>("/zeitkonto");
        // Before any change the fourth tile shows 30 of 30 vacation days.
        cut.WaitForAssertion(() => Assert.Contains("30 / 30 Tage", cut.FindAll(".tile")[3].TextContent));
        IElement Row(DateOnly day) => cut.FindAll("tbody tr").Single(tr => tr.TextContent.Contains(day.ToString("dd.MM.")));

        Row(monthStart).Click();
        string[] values = ["6:00", "1:00", "−0:30", "1"];
        // The four inputs of the day dialog are filled in order. The correction is written with
        // the minus sign U+2212, not a hyphen.
        for (var i = 0; i < values.Length; i++) cut.FindAll(".modal input")[i].Change(values[i]);
        cut.Button("Speichern").Click();

        cut.WaitForAssertion(() => Assert.Contains("Bereitschaft 1:00", Row(monthStart).TextContent));
        Assert.Contains("Korrektur −0:30", Row(monthStart).TextContent);
        Assert.Equal("+4:30", Row(monthStart).Children[7].TextContent);
        Assert.Contains("+ Korrektur 1", cut.FindAll(".tile")[3].TextContent);
        var record = await host.Get<BalanceService>().GetRecordAsync(monthStart);
        // The times are stored as minutes: 6:00 as 360, 1:00 as 60 and −0:30 as −30. The last
        // value is stored as 1.0.
        Assert.Equal((360, 60, -30, 1.0), (record.TargetOverrideMinutes!.Value, record.StandbyMinutes, record.CorrectionMinutes, record.VacationCorrection));

        // The first Monday after the 1st falls within its first eight days, so the range
        // Monday–Tuesday stays in the month shown.
        var monday = monthStart.AddDays(1);
        while (monday.DayOfWeek != DayOfWeek.Monday) monday = monday.AddDays(1);
        cut.Button("Zeitraum buchen …").Click();
        BookRange(cut, monday, "1");
        cut.WaitForAssertion(() => Assert.Contains("Krank", Row(monday.AddDays(1)).TextContent));

        cut.Button("Zeitraum buchen …").Click();
        BookRange(cut, monday, "0");
        // Booking the same range with "0" takes the illness off again.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Krank", Row(monday).TextContent));

        // A later month carries the balance up to today, not this month's future targets.
        string Total() => cut.FindAll(".tile .tile-value")[2].TextContent;
        var total = Total();
        cut.Find("button[aria-label=Weiter]").Click();
        // "Weiter" shows the next month, whose last day then appears in the third tile.
        cut.WaitForAssertion(() => Assert.Contains(monthStart.AddMonths(2).AddDays(-1).ToString("dd.MM.yyyy"), cut.FindAll(".tile")[2].TextContent));
        Assert.Equal(total, Total());
    }
}

public class KalenderPageTests
{
    [Fact]
    public async Task Clicks_book_and_take_back_absences_and_holidays_are_entered()
    {
        await using var host = await PageHost.StartAsync();
        var settings = await host.Get<SettingsService>().LoadAsync();
        // BY is saved as the federal state, which the holiday action below uses. For this year it
        // reports 12 holidays.
        settings.FederalState = "BY";
        await host.Get<SettingsService>().SaveAsync(settings);
        var year = DateTime.Today.Year;
        var monday = new DateOnly(year, 3, 2);
        while (monday.DayOfWeek != DayOfWeek.Monday) monday = monday.AddDays(1);
        // Eight hours booked on the Wednesday show on that day as class work-3.
        await host.Core.BookAsync("Alpha", "Design", monday.AddDays(2).ToDateTime(new TimeOnly(8, 0)), monday.AddDays(2).ToDateTime(new TimeOnly(16, 0)));
        var cut = host.Render<Kalender>("/kalender");
        // Day buttons are found by a title that starts with their date.
        IElement Day(DateOnly d) => cut.Find($"button.cal-day[title^='{d:dd.MM.yyyy}']");
        // A mode button is chosen first, and the day click then applies that mode.
        void ClickDay(string mode, DateOnly d)
        {
            cut.Button(mode).Click();
            Day(d).Click();
        }
        cut.WaitForAssertion(() => Assert.Contains("work-3", Day(monday.AddDays(2)).ClassName));

        ClickDay("Urlaub", monday);
        cut.WaitForAssertion(() => Assert.Contains("vac", Day(monday).ClassName));
        // A second click on the day in "Urlaub" mode takes the vacation back.
        Day(monday).Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain("vac", Day(monday).ClassName));
        ClickDay("½ Urlaub", monday);
        cut.WaitForAssertion(() => Assert.Contains("half", Day(monday).ClassName));
        ClickDay("Krank", monday.AddDays(1));
        cut.WaitForAssertion(() => Assert.Contains("ill", Day(monday.AddDays(1)).ClassName));
        ClickDay("Feiertag", monday.AddDays(3));
        cut.WaitForAssertion(() => Assert.Contains("hol", Day(monday.AddDays(3)).ClassName));
        ClickDay("Entfernen", monday);
        cut.WaitForAssertion(() => Assert.DoesNotContain("vac", Day(monday).ClassName));
        // "Entfernen" clears the half day, and the stored record's Vacation is 0 again.
        Assert.Equal(0, (await host.Get<BalanceService>().GetRecordAsync(monday)).Vacation);

        cut.Button($"Feiertage {year} eintragen").Click();
        cut.WaitForAssertion(() => Assert.Equal("12 Feiertage eingetragen.", cut.Find(".alert.ok").TextContent));

        // In "Buchungen öffnen" mode a day click navigates to that day's bookings page.
        ClickDay("Buchungen öffnen", monday);
        Assert.EndsWith($"/buchungen?tag={monday:yyyy-MM-dd}", host.Uri());

        cut.Find("button[aria-label=Weiter]").Click();
        // "Weiter" moves the calendar to the next year.
        cut.WaitForAssertion(() => Assert.Equal((year + 1).ToString(), cut.Find(".period-label").TextContent));
    }
}

public class BerichtPageTests
{
    [Fact]
    public async Task Five_reports_for_a_period_and_the_project_history_over_its_whole_life()
    {
        await using var host = await PageHost.StartAsync();
        // A booking two years back gives Alpha a history that lies outside the default period.
        var old = await host.Core.BookAsync("Alpha", "Design", DateTime.Today.AddYears(-2), DateTime.Today.AddYears(-2).AddHours(2));
        await host.Core.BookAsync("Alpha", "Code", DateTime.Today.AddHours(1), DateTime.Today.AddHours(2.5));
        await host.Core.BookAsync("Beta", "Code", DateTime.Today.AddHours(3), DateTime.Today.AddHours(4));
        var cut = host.Render<Bericht>("/bericht");
        cut.WaitForAssertion(() => Assert.Equal("Arbeitszeitreport", cut.Find(".report-head h2").TextContent));
        // The default report is "Arbeitszeitreport". Today's 1:30 plus 1:00 gives 2,50.
        Assert.Contains("2,50", cut.FindAll("table").Last().TextContent);

        foreach (var kind in new[] { "Tagesreport", "Projekte", "Projekte Detail" })
        {
            cut.Button(kind).Click();
            cut.WaitForAssertion(() => Assert.Equal(kind, cut.Find(".report-head h2").TextContent));
            Assert.Contains("Beta", cut.FindAll("table").Last().TextContent);
        }

        // A second render at this address opens the project history. It spans the project's whole
        // life, so its head carries the date two years back, and Beta does not appear.
        var page = host.Render<Bericht>($"/bericht?art=lebenslauf&projekt={old.ProjectId}");
        page.WaitForAssertion(() => Assert.Equal("Projekt-Lebenslauf Alpha", page.Find(".report-head h2").TextContent));
        Assert.Contains("(gesamte Laufzeit)", page.Find(".report-head").TextContent);
        Assert.Contains(DateTime.Today.AddYears(-2).ToString("dd.MM.yyyy"), page.Find(".report-head").TextContent);
        Assert.Contains("Design", page.FindAll("table").Last().TextContent);
        Assert.DoesNotContain("Beta", page.FindAll("table").Last().TextContent);
    }
}

public class ProjektePageTests
{
    [Fact]
    public async Task List_search_edit_toggle_merge_and_delete()
    {
        await using var host = await PageHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        await host.Core.BookAsync("Alpha", "Design", DateTime.Today.AddHours(1), DateTime.Today.AddHours(2));
        await host.Core.BookAsync("Beta", "Design", DateTime.Today.AddHours(2), DateTime.Today.AddHours(3));
        // "Alt" is hidden from selection, so the list only shows it once the checkbox is ticked.
        await catalog.SaveProjectAsync(new Pelsavik.Core.Model.Project { Name = "Alt", ShowInSelection = false });
        var cut = host.Render<Projekte>("/projekte");
        string[] Names() => cut.FindAll("tbody tr b").Select(b => b.TextContent).ToArray();
        IElement Row(string name) => cut.FindAll("tbody tr").Single(tr => tr.QuerySelector("b")?.TextContent == name);

        cut.WaitForAssertion(() => Assert.Equal(["Alpha", "Beta"], Names()));
        Assert.Contains("1:00", Row("Alpha").TextContent);
        // The search "alp" matches "Alpha", so the filter ignores case.
        cut.Find("input[type=search]").Input("alp");
        Assert.Equal(["Alpha"], Names());
        cut.Find("input[type=search]").Input("");
        cut.Find("label.check input").Change(true);
        Assert.Equal(["Alpha", "Alt", "Beta"], Names());

        cut.Button("+ Projekt").Click();
        // "Alpha " with a trailing space is refused as a duplicate, so names are trimmed before
        // the check.
        cut.Find(".modal input").Change("Alpha ");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal("Ein Projekt \"Alpha\" gibt es bereits.", cut.Find(".modal .alert").TextContent));
        cut.Find(".modal input").Change("Gamma");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Contains("Gamma", Names()));

        Row("Gamma").QuerySelector("button[title=Bearbeiten]")!.Click();
        cut.FindAll(".modal input")[1].Change("Neu");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Contains("Neu", Row("Gamma").TextContent));

        // The link button hides Beta from selection. The row then shows "ausgeblendet" and the
        // stored ShowInSelection is false.
        Row("Beta").QuerySelector("button.link")!.Click();
        cut.WaitForAssertion(() => Assert.Contains("ausgeblendet", Row("Beta").TextContent));
        Assert.False((await catalog.GetProjectsAsync()).Single(p => p.Name == "Beta").ShowInSelection);

        // Merging Beta into Alpha leaves Alpha with "(2)" and a disabled delete button.
        Row("Beta").QuerySelector("button[title=Zusammenführen]")!.Click();
        var alpha = (await catalog.GetProjectsAsync()).Single(p => p.Name == "Alpha");
        cut.Find(".modal select").Change(alpha.Id.ToString());
        cut.Button("Zusammenführen").Click();
        cut.WaitForAssertion(() => Assert.Equal("Projekt „Beta“ wurde zusammengeführt.", cut.Find(".alert.ok").TextContent));
        Assert.Contains("(2)", Row("Alpha").TextContent);
        Assert.True(Row("Alpha").QuerySelector("button[title=Löschen]")!.HasAttribute("disabled"));

        // Booked in another window after the list was loaded: the delete is refused.
        await host.Core.BookAsync("Gamma", "Design", DateTime.Today.AddHours(4), DateTime.Today.AddHours(5));
        Row("Gamma").QuerySelector("button[title=Löschen]")!.Click();
        cut.WaitForAssertion(() => Assert.StartsWith("Das Projekt hat Buchungen.", cut.Find(".alert.error").TextContent));
        // "Alt" has no bookings and is deleted from the list.
        Row("Alt").QuerySelector("button[title=Löschen]")!.Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain("Alt", Names()));
    }
}

public class TaetigkeitenPageTests
{
    [Fact]
    public async Task Activities_with_groups_edit_toggle_merge_and_delete()
    {
        await using var host = await PageHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        await host.Core.BookAsync("Alpha", "Design", DateTime.Today.AddHours(1), DateTime.Today.AddHours(2));
        await host.Core.BookAsync("Alpha", "Entwurf", DateTime.Today.AddHours(2), DateTime.Today.AddHours(3));
        var cut = host.Render<Taetigkeiten>("/taetigkeiten");
        IElement Row(string name) => cut.FindAll("tbody tr").Single(tr => tr.QuerySelector("b")?.TextContent == name);
        // A fresh activity like Design is shown as "produktiv".
        cut.WaitForAssertion(() => Assert.Contains("produktiv", Row("Design").TextContent));

        // A group is added and then renamed inline from "Entwicklung" to "Dev".
        cut.Find("input[placeholder='Neue Gruppe']").Change("Entwicklung");
        cut.Find("form.inline-form").Submit();
        cut.WaitForAssertion(() => Assert.Contains("Entwicklung", cut.Find("ul.plain-list").TextContent));
        cut.Find("ul.plain-list button[title=Umbenennen]").Click();
        cut.Find("ul.plain-list input").Change("Dev");
        cut.Find("ul.plain-list button").Click();
        cut.WaitForAssertion(() => Assert.Equal("Dev", cut.Find("ul.plain-list span.grow").TextContent.Trim()));
        var group = Assert.Single(await catalog.GetGroupsAsync());

        cut.Button("+ Tätigkeit").Click();
        // " Design" with a leading space is refused as a duplicate, so names are trimmed.
        cut.Find(".modal input").Change(" Design");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal("Eine Tätigkeit \"Design\" gibt es bereits.", cut.Find(".modal .alert").TextContent));
        cut.Find(".modal input").Change("Fahrt");
        cut.Find(".modal select").Change(group.Id.ToString());
        // The first checkbox is unticked and the second ticked. With factor 0.5, Fahrt's row then
        // shows "Reise", the group "Dev" and "× 0.5".
        cut.FindAll(".modal input[type=checkbox]")[0].Change(false);
        cut.FindAll(".modal input[type=checkbox]")[1].Change(true);
        cut.Find(".modal input[type=number]").Change("0.5");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Contains("Reise", Row("Fahrt").TextContent));
        Assert.Contains("Dev", Row("Fahrt").TextContent);
        Assert.Contains("× 0.5", Row("Fahrt").TextContent);

        // The link button hides Fahrt. It is listed again only after the checkbox in the page head
        // is ticked.
        Row("Fahrt").QuerySelector("button.link")!.Click();
        cut.WaitForAssertion(() => Assert.DoesNotContain(cut.FindAll("tbody tr b"), b => b.TextContent == "Fahrt"));
        cut.Find(".page-head label.check input").Change(true);
        Assert.Contains("ausgeblendet", Row("Fahrt").TextContent);

        Row("Entwurf").QuerySelector("button[title=Zusammenführen]")!.Click();
        var design = (await catalog.GetActivitiesAsync()).Single(a => a.Name == "Design");
        cut.Find(".modal select").Change(design.Id.ToString());
        cut.Button("Zusammenführen").Click();
        // Merging Entwurf into Design gives Design "(2)".
        cut.WaitForAssertion(() => Assert.Contains("(2)", Row("Design").TextContent));

        // This booking is made after the list was loaded, and the delete is refused with the
        // bookings message.
        await host.Core.BookAsync("Alpha", "Fahrt", DateTime.Today.AddHours(4), DateTime.Today.AddHours(5));
        Row("Fahrt").QuerySelector("button[title=Löschen]")!.Click();
        cut.WaitForAssertion(() => Assert.StartsWith("Die Tätigkeit hat Buchungen.", cut.Find(".alert.error").TextContent));

        // Deleting the group removes it from the list and from Fahrt's row.
        cut.Find("ul.plain-list button[title=Löschen]").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("ul.plain-list li")));
        Assert.DoesNotContain("Dev", Row("Fahrt").TextContent);
    }
}

public class KundenPageTests
{
    [Fact]
    public async Task Customers_with_their_projects_are_added_edited_and_deleted()
    {
        await using var host = await PageHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        var customer = new Pelsavik.Core.Model.Customer { Name = "Muster GmbH" };
        await catalog.SaveCustomerAsync(customer);
        await catalog.SaveProjectAsync(new Pelsavik.Core.Model.Project { Name = "Alpha", CustomerId = customer.Id });
        await catalog.SaveProjectAsync(new Pelsavik.Core.Model.Project { Name = "Alt", CustomerId = customer.Id, ShowInSelection = false });
        var cut = host.Render<Kunden>("/kunden");
        cut.WaitForAssertion(() => Assert.Contains("Alpha", cut.Find("tbody tr").TextContent));
        // The customer row lists only projects shown in selection, so "Alt" is missing.
        Assert.DoesNotContain("Alt", cut.Find("tbody tr").TextContent);

        cut.Button("+ Kunde").Click();
        cut.Find(".modal input").Change("Beispiel AG");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));

        cut.Find("tbody tr button[title=Bearbeiten]").Click();
        cut.FindAll(".modal input")[1].Change("Stammkunde");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Contains("Stammkunde", cut.FindAll("tbody tr").Single(tr => tr.TextContent.Contains("Beispiel")).TextContent));

        cut.FindAll("tbody tr").Single(tr => tr.TextContent.Contains("Muster")).QuerySelector("button[title^=Löschen]")!.Click();
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
        // Deleting "Muster GmbH" keeps both its projects and sets their CustomerId to null.
        Assert.Equal(2, (await catalog.GetProjectsAsync()).Count(p => p.CustomerId is null));
    }
}

public class ErinnerungenPageTests
{
    [Fact]
    public async Task New_reminder_is_checked_saved_edited_switched_and_deleted()
    {
        await using var host = await PageHost.StartAsync();
        var cut = host.Render<Erinnerungen>("/erinnerungen");
        IElement Row(string text) => cut.FindAll("tbody tr").Single(tr => tr.TextContent.Contains(text));
        // A fresh database already holds a "Feierabend!" reminder for Mo–Fr.
        cut.WaitForAssertion(() => Assert.Contains("Mo–Fr", Row("Feierabend!").TextContent));

        cut.Button("+ Erinnerung").Click();
        // Validation runs in order: time, then message, then days. Each message appears without
        // waiting.
        cut.Find(".modal input[placeholder='8:00']").Change("");
        cut.Button("Speichern").Click();
        Assert.Equal("Bitte eine Zeit wie 8:00 eingeben.", cut.Find(".modal .alert").TextContent);
        cut.Find(".modal input[placeholder='8:00']").Change("17:30");
        cut.Find(".modal input").Change(" ");
        cut.Button("Speichern").Click();
        Assert.Equal("Bitte eine Meldung eingeben.", cut.Find(".modal .alert").TextContent);
        cut.Find(".modal input").Change("Stunden eintragen");
        cut.Find(".modal select").Change("FixedTime");
        // Clicking all five day buttons deselects them, so a new reminder starts with Mo–Fr
        // selected. Clicking "Fr" again leaves only Friday.
        foreach (var day in new[] { "Mo", "Di", "Mi", "Do", "Fr" }) cut.Button(day).Click();
        cut.Button("Speichern").Click();
        Assert.Equal("Bitte mindestens einen Tag wählen.", cut.Find(".modal .alert").TextContent);
        cut.Button("Fr").Click();
        cut.Button("Speichern").Click();

        cut.WaitForAssertion(() => Assert.Contains("um 17:30 Uhr", Row("Stunden eintragen").TextContent));
        var saved = (await host.Get<ReminderService>().GetAllAsync()).Single(r => r.Text == "Stunden eintragen");
        // Minutes counts from midnight: 17:30 is 17 × 60 + 30 = 1050.
        Assert.Equal((Pelsavik.Core.Model.WeekDays.Friday, 17 * 60 + 30, true), (saved.Days, saved.Minutes, saved.Enabled));

        Row("Stunden eintragen").QuerySelector("button[title=Bearbeiten]")!.Click();
        cut.Find(".modal input").Change("Wochenbericht");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Row("Wochenbericht"));

        Row("Wochenbericht").QuerySelector("button.link")!.Click();
        // The link button switches the reminder off. Its label then contains "aus" and the stored
        // Enabled is false.
        cut.WaitForAssertion(() => Assert.Contains("aus", Row("Wochenbericht").QuerySelector("button.link")!.TextContent));
        Assert.False((await host.Get<ReminderService>().GetAllAsync()).Single(r => r.Id == saved.Id).Enabled);
        Row("Wochenbericht").QuerySelector("button[title=Löschen]")!.Click();
        // After the delete only the preset reminder remains.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
    }
}

public class EinstellungenPageTests
{
    [Fact]
    public async Task Settings_names_work_models_and_holidays()
    {
        await using var host = await PageHost.StartAsync();
        var cut = host.Render<Einstellungen>("/einstellungen");
        IElement[] Models() => cut.FindAll(".card table.table tbody tr").ToArray();
        // A fresh database has exactly one work model.
        cut.WaitForAssertion(() => Assert.Single(Models()));

        // The first number input holds RecentCount, and the first name is entered in the
        // #sollzeiten section. Both are saved together.
        cut.FindAll("input[type=number]")[0].Change("5");
        cut.Find("#sollzeiten input").Change("Anna");
        cut.Button("Einstellungen speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal("Gespeichert.", cut.Find(".alert.ok").TextContent));
        Assert.Equal(5, (await host.Get<SettingsService>().LoadAsync()).RecentCount);
        Assert.Equal("Anna", (await host.Get<CurrentUser>().GetAsync()).FirstName);

        cut.Button("Neue Arbeitszeit ab …").Click();
        cut.Find(".modal input[type=date]").Change("2030-01-01");
        cut.FindAll(".modal .targets input")[0].Change("4:00");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Equal(2, Models().Length));
        // Monday at 4:00 with the other four weekdays at 8:00 gives 4 + 4 × 8 = 36:00.
        Assert.Contains("36:00", Models()[1].TextContent);

        Models()[1].Click();
        cut.Find(".modal input:not([type])").Change("Teilzeit");
        cut.Button("Speichern").Click();
        // The model's name appears as the row's title attribute.
        cut.WaitForAssertion(() => Assert.Equal("Teilzeit", Models()[1].GetAttribute("title")));
        Models()[1].Click();
        cut.Button("Löschen").Click();
        cut.WaitForAssertion(() => Assert.Single(Models()));

        Models()[0].Click();
        // The fifth target input is Friday. At 6:00 the week totals 4 × 8 + 6 = 38:00, stored as
        // TargetFriday 360.
        cut.FindAll(".modal .targets input")[4].Change("6:00");
        cut.Button("Speichern").Click();
        cut.WaitForAssertion(() => Assert.Contains("38:00", Models()[0].TextContent));
        Assert.Equal(360, (await host.Get<CurrentUser>().GetAsync()).TargetFriday);

        // The select is found through its NW option. Changing it and entering holidays for this
        // year and the next reports 22 holidays.
        cut.Find("select option[value=NW]").ParentElement!.Change("NW");
        cut.Button($"Feiertage {DateTime.Today.Year} und {DateTime.Today.Year + 1} jetzt eintragen").Click();
        cut.WaitForAssertion(() => Assert.Equal("22 Feiertage eingetragen.", cut.Find("span.muted.small").TextContent));
        Assert.Equal("NW", (await host.Get<SettingsService>().LoadAsync()).FederalState);
    }
}

public class LizenzPageTests
{
    [Fact]
    public async Task Trial_status_and_a_wrong_key_keeps_its_text()
    {
        await using var host = await PageHost.StartAsync();
        var cut = host.Render<Lizenz>("/lizenz");
        cut.WaitForAssertion(() => Assert.Contains("Testversion: noch 30 Tage", cut.Find(".license-state").TextContent));
        // The shown end date is today plus 29 days.
        Assert.Contains(DateTime.Today.AddDays(29).ToString("dd.MM.yyyy"), cut.Find(".license-state").TextContent);

        cut.Find("textarea").Input("TMP1-falsch");
        cut.Button("Lizenz aktivieren").Click();
        cut.WaitForAssertion(() => Assert.Equal("Der Lizenzschlüssel ist unvollständig. Bitte den ganzen Schlüssel aus der E-Mail einfügen.", cut.Find(".alert.error").TextContent));
        // A refused key stays in the textarea, so it can be corrected rather than retyped.
        Assert.Equal("TMP1-falsch", cut.Find("textarea").GetAttribute("value"));
    }
}

public class NotFoundPageTests
{
    [Fact]
    public async Task Unknown_address_shows_the_not_found_page()
    {
        await using var host = await PageHost.StartAsync();
        // The Routes component is rendered instead of a single page, so navigating to an unknown
        // address shows its not-found content.
        var router = host.Bunit.Render<Pelsavik.Web.Components.Routes>();
        host.Bunit.Services.GetRequiredService<NavigationManager>().NavigateTo("/gibt-es-nicht");
        router.WaitForAssertion(() => Assert.Equal("Seite nicht gefunden", router.Find("h1").TextContent));
    }
}
