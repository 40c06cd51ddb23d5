using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class TrackingTests
{
    [Fact]
    public async Task Start_by_names_creates_and_switching_closes_at_the_same_rounded_time()
    {
        await using var host = await TestHost.StartAsync(new DateTime(2026, 3, 11, 9, 1, 0));
        var tracking = host.Get<TrackingService>();

        var first = await tracking.StartAsync(" Alpha ", "Design");
        Assert.Equal(new DateTime(2026, 3, 11, 9, 0, 0), first.Start);
        var projects = await host.Get<CatalogService>().GetProjectsAsync();
        Assert.Equal("Alpha", Assert.Single(projects).Name);
        var activity = Assert.Single(await host.Get<CatalogService>().GetActivitiesAsync());
        Assert.True(activity.IsCounted && activity.IsProductive && activity.ShowInSelection);
        Assert.Equal(1, activity.Factor);

        host.At(new DateTime(2026, 3, 11, 10, 32, 0));
        var second = await tracking.StartAsync("Beta", "Design");
        var closed = await host.Get<EntryService>().GetAsync(first.Id);
        Assert.Equal(second.Start, closed!.End);
        Assert.Equal(new DateTime(2026, 3, 11, 10, 30, 0), second.Start);

        host.At(new DateTime(2026, 3, 11, 11, 0, 0));
        var pause = await tracking.TogglePauseAsync();
        Assert.True(pause!.IsPause);
        Assert.False(pause.IsCounted);
        host.At(new DateTime(2026, 3, 11, 11, 15, 0));
        var back = await tracking.TogglePauseAsync();
        Assert.False(back!.IsPause);
        Assert.Equal(second.ProjectId, back.ProjectId);

        host.At(new DateTime(2026, 3, 11, 12, 0, 0));
        await tracking.StopAsync();
        Assert.Null(await tracking.GetCurrentAsync());

        var recent = await tracking.GetRecentAsync();
        Assert.Equal(["Beta – Design", "Alpha – Design"], recent.Select(r => r.ToString()));
    }

    [Fact]
    public async Task Deleted_entry_is_hidden_but_kept_as_tombstone()
    {
        await using var host = await TestHost.StartAsync();
        var entry = await host.Get<TrackingService>().StartAsync("Alpha", "Design");
        await host.Get<EntryService>().DeleteAsync(entry.Id);

        Assert.Null(await host.Get<EntryService>().GetAsync(entry.Id));
        await using var db = await host.Get<IDbContextFactory<PelsavikDb>>().CreateDbContextAsync();
        var row = await db.TimeEntries.IgnoreQueryFilters().SingleAsync(e => e.Id == entry.Id);
        Assert.True(row.IsDeleted);
    }
}
