/*
 * Tests for German public holidays and for reminders. The holiday tests check the per-state list
 * for a year, booking it as absence without repeats or lost notes, and the yearly automatic run
 * that needs a federal state. The reminder tests check the seeded default, when work-time and
 * fixed-time reminders fall due, snoozing, and acknowledging, which turns a single-shot reminder
 * off.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class HolidayTests
{
    [Fact]
    public void A_states_holidays_for_a_year()
    {
        // State codes match in any case, as "by" here and "SN" below show, and the list comes
        // sorted by date.
        var bavaria = GermanHolidays.For(2026, "by");
        Assert.Equal(12, bavaria.Count);
        Assert.Contains(new Holiday(new DateOnly(2026, 4, 3), "Karfreitag"), bavaria);
        Assert.Contains(new Holiday(new DateOnly(2026, 6, 4), "Fronleichnam"), bavaria);
        Assert.Contains(new Holiday(new DateOnly(2026, 1, 6), "Heilige Drei Könige"), bavaria);
        Assert.Equal(bavaria.OrderBy(h => h.Date), bavaria);

        var saxony = GermanHolidays.For(2026, "SN");
        Assert.Contains(new Holiday(new DateOnly(2026, 11, 18), "Buß- und Bettag"), saxony);
        Assert.Contains(new Holiday(new DateOnly(2026, 10, 31), "Reformationstag"), saxony);
        // With an empty state only the nationwide holidays remain, 9 in 2026.
        Assert.Equal(9, GermanHolidays.For(2026, "").Count);
        // Easter is computed per year; 2024 gives 31 March.
        Assert.Equal(new DateOnly(2024, 3, 31), GermanHolidays.Easter(2024));
    }

    [Fact]
    public async Task Apply_books_once_and_keeps_the_users_note()
    {
        await using var host = await TestHost.StartAsync();
        var balance = host.Get<BalanceService>();
        var record = await balance.GetRecordAsync(new DateOnly(2026, 12, 25));
        // A note set on 25 December beforehand, which applying the holidays must keep.
        record.Note = "Familie";
        await balance.SaveRecordAsync(record);

        var holidays = host.Get<HolidayService>();
        Assert.Equal(10, await holidays.ApplyAsync(2026, "HH"));
        // A second run finds every holiday already booked and books none.
        Assert.Equal(0, await holidays.ApplyAsync(2026, "HH"));

        var planned = await holidays.GetPlannedAsync(2026);
        Assert.Equal(10, planned.Count);
        Assert.Equal("Familie", planned.Single(r => r.Date == new DateOnly(2026, 12, 25)).Note);
        // New holiday records take the holiday's name as note, so 1 January reads Neujahr.
        Assert.Equal("Neujahr", planned[0].Note);
    }

    [Fact]
    public async Task Ensure_runs_once_per_year_and_only_with_a_state()
    {
        await using var host = await TestHost.StartAsync();
        var holidays = host.Get<HolidayService>();
        var today = new DateOnly(2026, 3, 11);
        // Without a federal state in the settings, EnsureAsync books nothing.
        await holidays.EnsureAsync(today);
        Assert.Empty(await holidays.GetPlannedAsync(2026));

        var settings = host.Get<SettingsService>();
        var s = await settings.LoadAsync();
        s.FederalState = "BY";
        await settings.SaveAsync(s);
        await holidays.EnsureAsync(today);
        Assert.Equal(12, (await holidays.GetPlannedAsync(2026)).Count);
        // One run books the current year and the next one.
        Assert.Equal(12, (await holidays.GetPlannedAsync(2027)).Count);

        // A holiday taken back by hand is not booked again.
        await host.Get<BalanceService>().BookRangeAsync(new DateOnly(2026, 1, 6), new DateOnly(2026, 1, 6), AbsenceKind.PublicHoliday, 0);
        await holidays.EnsureAsync(today);
        // 11 = 12 minus the removed 6 January: EnsureAsync does not redo a year it has already
        // run.
        Assert.Equal(11, (await holidays.GetPlannedAsync(2026)).Count);
    }
}

public class ReminderTests
{
    private static readonly DateTime Wednesday = new(2026, 3, 11, 8, 0, 0);

    [Fact]
    public async Task Default_is_seeded_once_into_an_empty_table()
    {
        await using var host = await TestHost.StartAsync();
        var reminders = host.Get<ReminderService>();
        var seeded = Assert.Single(await reminders.GetAllAsync());
        // The default is a daily work-time reminder at 480 minutes on workdays.
        Assert.Equal((ReminderKind.DailyWorkTime, 480, WeekDays.Workdays), (seeded.Kind, seeded.Minutes, seeded.Days));

        await reminders.DeleteAsync(seeded.Id);
        // An emptied table is not seeded again, so a deleted default stays deleted.
        await reminders.EnsureDefaultsAsync();
        Assert.Empty(await reminders.GetAllAsync());
    }

    [Fact]
    public async Task Daily_work_time_is_due_while_working_then_snoozed_and_acknowledged()
    {
        // The clock and the tracking both start Wednesday at 8:00; host.At moves the clock on.
        await using var host = await TestHost.StartAsync(Wednesday);
        var reminders = host.Get<ReminderService>();
        await host.Get<TrackingService>().StartAsync("Alpha", "Design");

        host.At(Wednesday.AddHours(7));
        Assert.Empty(await reminders.GetDueAsync());
        // Seven hours worked fall short of 480 minutes; at 16:05 the limit is passed.
        host.At(Wednesday.AddHours(8).AddMinutes(5));
        var due = Assert.Single(await reminders.GetDueAsync());

        // Snoozed at 16:05, it stays hidden at 16:15 and is due again at 16:21.
        await reminders.SnoozeAsync(due.Id);
        host.At(Wednesday.AddHours(8).AddMinutes(15));
        Assert.Empty(await reminders.GetDueAsync());
        host.At(Wednesday.AddHours(8).AddMinutes(21));
        Assert.Single(await reminders.GetDueAsync());

        // Once acknowledged it is not due an hour later, and a repeating reminder stays enabled.
        await reminders.AcknowledgeAsync(due.Id);
        host.At(Wednesday.AddHours(9));
        Assert.Empty(await reminders.GetDueAsync());
        Assert.True((await reminders.GetAllAsync()).Single().Enabled);

        await host.Get<TrackingService>().StopAsync();
        host.At(Wednesday.AddDays(1).AddHours(9));
        // With tracking stopped, it is not due the next morning.
        Assert.Empty(await reminders.GetDueAsync());
    }

    [Fact]
    public void Work_time_kinds_sum_their_period_and_fixed_time_needs_no_timer()
    {
        var monday = new DateTime(2026, 3, 9);
        var entries = new List<TimeEntry>
        {
            new() { Start = monday.AddHours(8), End = monday.AddHours(16), IsCounted = true, Factor = 1 },
            new() { Start = monday.AddDays(2).AddHours(8), IsCounted = true, Factor = 1 },
        };
        var now = monday.AddDays(2).AddHours(12);
        var weekly = new Reminder { Kind = ReminderKind.WeeklyWorkTime, Minutes = 720 };
        // The weekly sum from Monday is 480 on Monday plus 240 of the running Wednesday entry =
        // 720, which is due only while working.
        Assert.True(ReminderService.IsDue(weekly, now, ReminderService.StartOfWeek(now), entries, isWorking: true));
        Assert.False(ReminderService.IsDue(weekly, now, ReminderService.StartOfWeek(now), entries, isWorking: false));
        // Counting from the start of today gives only 240, below 720.
        Assert.False(ReminderService.IsDue(weekly, now, now.Date, entries, isWorking: true));
        // Weeks start on Monday: the following Sunday maps back to it.
        Assert.Equal(monday, ReminderService.StartOfWeek(monday.AddDays(6)));

        var fixedTime = new Reminder { Kind = ReminderKind.FixedTime, Minutes = 17 * 60 + 30, SingleShot = true };
        // A fixed-time reminder needs neither work nor entries; it is due from 17:30, not at
        // 12:00.
        Assert.False(ReminderService.IsDue(fixedTime, now, now.Date, [], false));
        Assert.True(ReminderService.IsDue(fixedTime, now.Date.AddHours(17.5), now.Date, [], false));
        var saturday = monday.AddDays(5).AddHours(18);
        // With the reminder's default days, Saturday at 18:00 is not due.
        Assert.False(ReminderService.IsDue(fixedTime, saturday, saturday.Date, [], false));
        fixedTime.LastAcknowledged = now.Date.AddHours(17.6);
        // Acknowledged at 17:36 the same day, it is not due again at 18:00.
        Assert.False(ReminderService.IsDue(fixedTime, now.Date.AddHours(18), now.Date, [], false));
    }

    [Fact]
    public async Task Acknowledging_a_single_shot_turns_it_off()
    {
        await using var host = await TestHost.StartAsync(Wednesday.AddHours(10));
        var reminders = host.Get<ReminderService>();
        await reminders.SaveAsync(new Reminder { Text = "Stunden eintragen", Kind = ReminderKind.FixedTime, Minutes = 17 * 60, SingleShot = true });
        // Created at 18:00, after its 17:00 time, it is due at once.
        var due = Assert.Single(await reminders.GetDueAsync());
        await reminders.AcknowledgeAsync(due.Id);
        // Acknowledging a single-shot reminder disables it.
        Assert.False((await reminders.GetAllAsync()).Single(r => r.Id == due.Id).Enabled);
    }
}
