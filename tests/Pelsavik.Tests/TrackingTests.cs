/*
 * Checks tracking, catalog and standby handling through TestHost, each test on its own database
 * with a fake clock it moves via At. The tests pin the rounding of start and end times to clock
 * values, for example 9:01 giving 9:00 and 10:32 giving 10:30. TrackingTests covers starting by
 * name, switching, pausing, stopping, case-insensitive names and soft deletion. StandbyTests
 * covers heartbeats and how a gap in activity is continued, discarded, booked as a pause or capped
 * on recovery.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class TrackingTests
{
    [Fact]
    public async Task Start_by_names_creates_and_switching_closes_at_the_same_rounded_time()
    {
        await using var host = await TestHost.StartAsync(new DateTime(2026, 3, 11, 9, 1, 0));
        var tracking = host.Get<TrackingService>();

        // The padded name checks that surrounding spaces are trimmed, since the only project
        // afterwards is named "Alpha".
        var first = await tracking.StartAsync(" Alpha ", "Design");
        Assert.Equal(new DateTime(2026, 3, 11, 9, 0, 0), first.Start);
        var projects = await host.Get<CatalogService>().GetProjectsAsync();
        Assert.Equal("Alpha", Assert.Single(projects).Name);
        var activity = Assert.Single(await host.Get<CatalogService>().GetActivitiesAsync());
        // A newly created activity is expected to be counted, productive, selectable and weighted
        // by factor 1.
        Assert.True(activity.IsCounted && activity.IsProductive && activity.ShowInSelection);
        Assert.Equal(1, activity.Factor);

        host.At(new DateTime(2026, 3, 11, 10, 32, 0));
        var second = await tracking.StartAsync("Beta", "Design");
        var closed = await host.Get<EntryService>().GetAsync(first.Id);
        // Switching closes the previous entry exactly at the new entry's rounded start, so no gap
        // or overlap appears.
        Assert.Equal(second.Start, closed!.End);
        Assert.Equal(new DateTime(2026, 3, 11, 10, 30, 0), second.Start);

        host.At(new DateTime(2026, 3, 11, 11, 0, 0));
        var pause = await tracking.TogglePauseAsync();
        Assert.True(pause!.IsPause);
        Assert.False(pause.IsCounted);
        host.At(new DateTime(2026, 3, 11, 11, 15, 0));
        // Toggling at 11:15 ends the pause and resumes the project that was running before it.
        var back = await tracking.TogglePauseAsync();
        Assert.False(back!.IsPause);
        Assert.Equal(second.ProjectId, back.ProjectId);

        host.At(new DateTime(2026, 3, 11, 12, 0, 0));
        await tracking.StopAsync();
        Assert.Null(await tracking.GetCurrentAsync());

        var recent = await tracking.GetRecentAsync();
        // The recent list is newest first and lists each project–activity pair once, as Beta
        // appears only once although it was booked before and after the pause.
        Assert.Equal(["Beta – Design", "Alpha – Design"], recent.Select(r => r.ToString()));
    }

    [Fact]
    public async Task Names_match_ignoring_case_when_starting_and_saving()
    {
        await using var host = await TestHost.StartAsync();
        var tracking = host.Get<TrackingService>();
        var first = await tracking.StartAsync("Alpha", "Design");
        var second = await tracking.StartAsync("alpha", "DESIGN");
        Assert.Equal((first.ProjectId, first.ActivityId), (second.ProjectId, second.ActivityId));
        // "ALPHA" differs from the stored "Alpha" only in case, so saving it is refused; the
        // German message is compared word for word.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => host.Get<CatalogService>().SaveProjectAsync(new Project { Name = "ALPHA" }));
        Assert.Equal("Ein Projekt \"ALPHA\" gibt es bereits.", refused.Message);
    }

    [Fact]
    public async Task Deleted_entry_is_hidden_but_kept_as_tombstone()
    {
        await using var host = await TestHost.StartAsync();
        var entry = await host.Get<TrackingService>().StartAsync("Alpha", "Design");
        await host.Get<EntryService>().DeleteAsync(entry.Id);

        Assert.Null(await host.Get<EntryService>().GetAsync(entry.Id));
        await using var db = await host.Get<IDbContextFactory<PelsavikDb>>().CreateDbContextAsync();
        // IgnoreQueryFilters is needed because the deleted row is hidden from normal queries, as
        // the null from GetAsync above shows.
        var row = await db.TimeEntries.IgnoreQueryFilters().SingleAsync(e => e.Id == entry.Id);
        Assert.True(row.IsDeleted);
    }
}

public class StandbyTests
{
    private static readonly DateTime Morning = new(2026, 3, 11, 9, 0, 0);

    /// <summary>
    /// The caller owns the returned host and must dispose it, which each test does with an await
    /// using discard.
    /// </summary>
    private static async Task<(TestHost Host, TrackingService Tracking)> RunningSinceNineAsync()
    {
        var host = await TestHost.StartAsync(Morning);
        var tracking = host.Get<TrackingService>();
        await tracking.StartAsync("Alpha", "Design");
        return (host, tracking);
    }

    [Fact]
    public async Task Heartbeat_moves_last_seen()
    {
        var (host, tracking) = await RunningSinceNineAsync();
        await using var _ = host;
        host.At(Morning.AddMinutes(17));
        await tracking.HeartbeatAsync();
        Assert.Equal(Morning.AddMinutes(17), await tracking.GetLastSeenAsync());
    }

    [Fact]
    public async Task Gap_continue_changes_nothing_and_discard_ends_at_the_rounded_gap_start()
    {
        var (host, tracking) = await RunningSinceNineAsync();
        await using var _ = host;
        host.At(Morning.AddHours(3));

        // Continue leaves the running entry open, so its End stays null.
        await tracking.HandleGapAsync(Morning.AddMinutes(62), GapAction.Continue);
        Assert.Null((await tracking.GetCurrentAsync())!.End);

        // The gap began at 62 minutes past nine and the entry is expected to end at the rounded
        // 10:00.
        await tracking.HandleGapAsync(Morning.AddMinutes(62), GapAction.Discard);
        Assert.Null(await tracking.GetCurrentAsync());
        var entry = Assert.Single(await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Morning)));
        Assert.Equal(Morning.AddMinutes(60), entry.End);
    }

    [Fact]
    public async Task Gap_booked_as_pause_and_work_goes_on()
    {
        var (host, tracking) = await RunningSinceNineAsync();
        await using var _ = host;
        host.At(Morning.AddHours(3));

        // A gap from 10:01 to now (12:00) splits the day into three entries: work from 9 to 10, a
        // pause from 10 to 12, and running work again from 12.
        await tracking.HandleGapAsync(Morning.AddMinutes(61), GapAction.BookAsPause);

        var day = await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Morning));
        Assert.Equal(3, day.Count);
        Assert.Equal((Morning, Morning.AddHours(1)), (day[0].Start, day[0].End!.Value));
        Assert.True(day[1].IsPause);
        Assert.Equal((Morning.AddHours(1), Morning.AddHours(3)), (day[1].Start, day[1].End!.Value));
        Assert.Equal(Morning.AddHours(3), day[2].Start);
        Assert.True(day[2].IsRunning);
        Assert.False(day[2].IsPause);
    }

    [Fact]
    public async Task Recover_caps_an_entry_not_seen_for_longer_than_the_gap()
    {
        var (host, tracking) = await RunningSinceNineAsync();
        await using var _ = host;
        host.At(Morning.AddMinutes(41));
        await tracking.HeartbeatAsync();

        host.At(Morning.AddMinutes(44));
        // Three minutes since the 9:41 heartbeat is under the five-minute gap, so nothing is
        // capped and null comes back.
        Assert.Null(await tracking.RecoverAfterGapAsync(TimeSpan.FromMinutes(5)));

        host.At(Morning.AddHours(5));
        // Five hours after the last heartbeat exceeds the gap; the entry ends at 9:40, the
        // heartbeat time 9:41 rounded.
        var capped = await tracking.RecoverAfterGapAsync(TimeSpan.FromMinutes(5));
        Assert.Equal(Morning.AddMinutes(40), capped!.End);
        Assert.Null(await tracking.GetCurrentAsync());
    }

    [Fact]
    public async Task Recover_removes_an_entry_that_would_have_no_length()
    {
        var (host, tracking) = await RunningSinceNineAsync();
        await using var _ = host;
        host.At(Morning.AddHours(5));
        // With no heartbeat, the capped entry would have no length, so it is removed from the day
        // while a non-null result is still returned.
        var gapped = await tracking.RecoverAfterGapAsync(TimeSpan.FromMinutes(5));
        Assert.NotNull(gapped);
        Assert.Empty(await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Morning)));
    }
}
