/*
 * Tests for the balance service, each on a fresh test host: day figures with travel, pauses and
 * day records, absences credited with the target, periods cut at the first tracked day, vacation
 * carried over or kept per year, work models keyed by start date, and absences booked over a
 * range. Figures are minutes, and the expected numbers show a default target of 480 on weekdays.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class BalanceTests
{
    private static readonly DateTime Tuesday = new(2026, 3, 10);

    [Fact]
    public async Task Day_figures_with_a_day_record()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        // Travel counts at half rate and not as productive time, so its hour adds only 30 to the
        // credit.
        await host.Get<CatalogService>().SaveActivityAsync(new Activity { Name = "Fahrt", IsTravel = true, IsProductive = false, Factor = 0.5 });
        await host.BookAsync("Alpha", "Design", Tuesday.AddHours(8), Tuesday.AddHours(12));
        await host.BookAsync("Alpha", "Design", Tuesday.AddHours(12), Tuesday.AddHours(12.5), isPause: true);
        await host.BookAsync("Alpha", "Fahrt", Tuesday.AddHours(12.5), Tuesday.AddHours(13.5));
        var date = DateOnly.FromDateTime(Tuesday);
        var record = await balance.GetRecordAsync(date);
        record.Vacation = 0.5;
        record.StandbyMinutes = 60;
        record.CorrectionMinutes = -15;
        await balance.SaveRecordAsync(record);

        var day = await balance.GetDayAsync(date);
        // Work 240 is the Design morning alone; credited 270 = 240 + 60 travel × 0.5; the pause
        // shows up only in PauseMinutes.
        Assert.Equal((240, 30, 60, 240, 270), (day.WorkMinutes, day.PauseMinutes, day.TravelMinutes, day.ProductiveMinutes, day.CreditedMinutes));
        // Absence credit 285 = half a vacation day of the 480 target (240) + 60 standby − 15
        // correction; balance 75 = 270 + 285 − 480.
        Assert.Equal((480, 285, 75), (day.TargetMinutes, day.AbsenceCreditMinutes, day.BalanceMinutes));
        Assert.Equal((Tuesday.AddHours(8), Tuesday.AddHours(13.5)), (day.FirstStart!.Value, day.LastEnd!.Value));

        record = await balance.GetRecordAsync(date);
        // An override of zero also removes the vacation credit, which scales with the target: 0 +
        // 60 − 15 = 45.
        record.TargetOverrideMinutes = 0;
        await balance.SaveRecordAsync(record);
        day = await balance.GetDayAsync(date);
        Assert.Equal((0, 45), (day.TargetMinutes, day.AbsenceCreditMinutes));
    }

    [Fact]
    public async Task Holiday_and_illness_are_credited_with_the_target()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        var monday = new DateOnly(2026, 3, 9);
        await balance.BookRangeAsync(monday, monday, AbsenceKind.PublicHoliday, 1);
        await balance.BookRangeAsync(monday.AddDays(1), monday.AddDays(1), AbsenceKind.Illness, 1);

        var period = await balance.GetPeriodAsync(monday, monday.AddDays(1));
        // Both days are credited with their 480-minute target, so each balances to zero.
        Assert.Equal([0.0, 0.0], period.Days.Select(d => d.BalanceMinutes));
        Assert.Equal(1, period.IllnessDays);
    }

    [Fact]
    public async Task Period_and_account_start_at_the_first_tracked_day()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        await host.BookAsync("Alpha", "Design", Tuesday.AddHours(8), Tuesday.AddHours(17));

        var week = await balance.GetPeriodAsync(new DateOnly(2026, 3, 9), new DateOnly(2026, 3, 15));
        Assert.Equal(7, week.Days.Count);
        // The week keeps all seven days, including the Monday before the first booking: target 5 ×
        // 480 = 2400, balance 540 − 2400 = −1860; nine booked hours give 540 with no pause taken
        // off.
        Assert.Equal((540, 2400, -1860), (week.Credited, week.Target, week.Balance));

        // The account period drops days before the first tracked day, leaving only 10 March with
        // 540 − 480 = 60.
        var account = await balance.GetAccountPeriodAsync(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 10));
        Assert.Equal(new DateOnly(2026, 3, 10), Assert.Single(account.Days).Date);
        Assert.Equal(60, account.Balance);
        Assert.Empty((await balance.GetAccountPeriodAsync(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 9))).Days);

        // Without perYear the balance starts at the first tracked day; with it, at 1 January of
        // the year asked, unless tracking began later, as in 2026.
        Assert.Equal(new DateOnly(2026, 3, 10), await balance.GetBalanceStartAsync(new DateOnly(2027, 5, 1), perYear: false));
        Assert.Equal(new DateOnly(2027, 1, 1), await balance.GetBalanceStartAsync(new DateOnly(2027, 5, 1), perYear: true));
        Assert.Equal(new DateOnly(2026, 3, 10), await balance.GetBalanceStartAsync(new DateOnly(2026, 5, 1), perYear: true));
    }

    [Fact]
    public async Task Vacation_carries_over_from_year_to_year_unless_per_year()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        await host.BookAsync("Alpha", "Design", new DateTime(2025, 6, 2, 8, 0, 0), new DateTime(2025, 6, 2, 9, 0, 0));
        // 4 to 15 August 2025 spans two weeks; the four weekend days are skipped, leaving 10.
        Assert.Equal(10, await balance.BookRangeAsync(new DateOnly(2025, 8, 4), new DateOnly(2025, 8, 15), AbsenceKind.Vacation, 1));
        await balance.BookRangeAsync(new DateOnly(2026, 2, 2), new DateOnly(2026, 2, 6), AbsenceKind.Vacation, 1);
        await balance.BookRangeAsync(new DateOnly(2026, 7, 6), new DateOnly(2026, 7, 7), AbsenceKind.Vacation, 1);
        var record = await balance.GetRecordAsync(new DateOnly(2026, 1, 2));
        record.VacationCorrection = 2;
        await balance.SaveRecordAsync(record);

        var today = new DateOnly(2026, 3, 11);
        var chained = await balance.GetVacationAsync(2026, perYear: false, today);
        // Carry-over 20 = 30 − 10 taken in 2025; Taken counts February's five days and July's two,
        // and Planned marks the two still after today, so Remaining is 30 + 20 + 2 − 7 = 45.
        Assert.Equal((30, 20, 2, 7, 2), (chained.Entitlement, chained.CarryOver, chained.Corrections, chained.Taken, chained.Planned));
        Assert.Equal(45, chained.Remaining);

        var perYear = await balance.GetVacationAsync(2026, perYear: true, today);
        // Kept per year, nothing carries over: 30 + 2 − 7 = 25.
        Assert.Equal((0, 25), (perYear.CarryOver, perYear.Remaining));
    }

    [Fact]
    public async Task Work_models_from_a_date()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        var april = new DateOnly(2026, 4, 1);
        var model = new WorkModel { ValidFrom = april, VacationDaysPerYear = 20, Note = "Teilzeit" };
        model.SetTarget(DayOfWeek.Monday, 240);
        await balance.SaveWorkModelAsync(model);
        // Same ValidFrom as the model just saved, so it replaces that one instead of adding
        // another.
        var again = new WorkModel { ValidFrom = april, VacationDaysPerYear = 25 };
        again.SetTarget(DayOfWeek.Monday, 300);
        await balance.SaveWorkModelAsync(again);

        var schedule = await balance.GetScheduleAsync();
        Assert.Equal(2, schedule.Models.Count);
        Assert.Equal(300, schedule.TargetMinutes(new DateOnly(2026, 4, 6)));
        Assert.Equal(480, schedule.TargetMinutes(new DateOnly(2026, 3, 30)));
        // Vacation days for a year follow the model in force at its start: 2026 keeps 30, 2027
        // takes the April model's 25.
        Assert.Equal((30, 25), (schedule.VacationDays(2026), schedule.VacationDays(2027)));

        var start = new WorkModel { ValidFrom = DateOnly.MinValue, VacationDaysPerYear = 28 };
        start.SetTarget(DayOfWeek.Monday, 420);
        // Saving a model from DateOnly.MinValue also updates the current user's weekday targets
        // and vacation days, with unset days at 0.
        await balance.SaveWorkModelAsync(start);
        var user = await host.Get<CurrentUser>().GetAsync();
        Assert.Equal((420, 0, 28), (user.TargetMonday, user.TargetTuesday, user.VacationDaysPerYear));

        await balance.DeleteWorkModelAsync(schedule.Models[1].Id);
        Assert.Single((await balance.GetScheduleAsync()).Models);
    }

    [Fact]
    public async Task Book_range_skips_days_without_target_and_clears_with_zero()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        var monday = new DateOnly(2026, 3, 9);

        // Saturday and Sunday have no target and are skipped, so 5 days are booked and Saturday
        // keeps no record.
        Assert.Equal(5, await balance.BookRangeAsync(monday, monday.AddDays(6), AbsenceKind.Vacation, 1, "Urlaub"));
        var week = await balance.GetPeriodAsync(monday, monday.AddDays(6));
        Assert.Equal(5, week.VacationDays);
        Assert.Null(week.Days[5].Record);

        // An amount of 0 clears the same five days instead of booking them.
        Assert.Equal(5, await balance.BookRangeAsync(monday, monday.AddDays(6), AbsenceKind.Vacation, 0));
        Assert.Equal(0, (await balance.GetPeriodAsync(monday, monday.AddDays(6))).VacationDays);
    }
}
