/*
 * Tests for time entries and for the catalog of projects, activities, groups and customers, each
 * on a fresh test host. The entry tests show that an edit drags touching neighbours along, that an
 * end before the start is refused, and that flags come from the activity. The catalog tests cover
 * trimmed unique names, hiding from the selection, usage counts, merging before deleting, and
 * deleting groups or customers, which only unlinks them.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class EntryTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    [Fact]
    public async Task Save_edit_with_neighbours_and_delete()
    {
        await using var host = await TestHost.StartAsync();
        var entries = host.Get<EntryService>();
        var first = await host.BookAsync("Alpha", "Design", Day.AddHours(8), Day.AddHours(10));
        var middle = await host.BookAsync("Alpha", "Design", Day.AddHours(10), Day.AddHours(12));
        var last = await host.BookAsync("Alpha", "Design", Day.AddHours(12), Day.AddHours(14));

        // The middle entry grows on both sides, into the entries before and after it.
        middle.Start = Day.AddHours(9.5);
        middle.End = Day.AddHours(12.5);
        await entries.SaveAsync(middle);

        // Touching neighbours follow the edit instead of overlapping: the first now ends at 9:30
        // and the last starts at 12:30.
        Assert.Equal(Day.AddHours(9.5), (await entries.GetAsync(first.Id))!.End);
        Assert.Equal(Day.AddHours(12.5), (await entries.GetAsync(last.Id))!.Start);

        await entries.DeleteAsync(middle.Id);
        // Deleting leaves two entries; nothing is added to fill the gap.
        Assert.Equal(2, (await entries.GetDayAsync(DateOnly.FromDateTime(Day))).Count);
    }

    [Fact]
    public async Task End_before_start_is_refused()
    {
        await using var host = await TestHost.StartAsync();
        var entry = await host.BookAsync("Alpha", "Design", Day.AddHours(8), Day.AddHours(10));
        entry.End = Day.AddHours(7);
        await Assert.ThrowsAsync<ArgumentException>(() => host.Get<EntryService>().SaveAsync(entry));
    }

    [Fact]
    public async Task New_entry_and_a_pause_that_becomes_work_take_their_flags_from_the_activity()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        await catalog.SaveActivityAsync(new Activity { Name = "Fahrt", IsTravel = true, IsProductive = false, Factor = 0.5 });
        // Booking copies IsTravel, IsProductive and Factor from the activity onto the entry.
        var entry = await host.BookAsync("Alpha", "Fahrt", Day.AddHours(8), Day.AddHours(10));
        Assert.True(entry.IsTravel);
        Assert.False(entry.IsProductive);
        Assert.Equal(0.5, entry.Factor);

        var pause = await host.BookAsync("Alpha", "Fahrt", Day.AddHours(10), Day.AddHours(11), isPause: true);
        // A pause is not counted, whatever its activity says.
        Assert.False(pause.IsCounted);
        pause.IsPause = false;
        // Turned into work, the entry takes IsCounted, the travel flag and the factor from its
        // activity again on save.
        await host.Get<EntryService>().SaveAsync(pause);
        var work = (await host.Get<EntryService>().GetAsync(pause.Id))!;
        Assert.Equal((true, true, 0.5), (work.IsCounted, work.IsTravel, work.Factor));
    }
}

public class CatalogTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    [Fact]
    public async Task Projects_are_saved_trimmed_and_duplicates_refused()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        // Names are trimmed before saving and compared after trimming, so "Alpha " and " Design"
        // clash with what exists; a blank name is refused as well.
        await catalog.SaveProjectAsync(new Project { Name = "  Alpha " });
        Assert.Equal("Alpha", Assert.Single(await catalog.GetProjectsAsync()).Name);
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.SaveProjectAsync(new Project { Name = "Alpha " }));
        await catalog.SaveActivityAsync(new Activity { Name = "Design" });
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.SaveActivityAsync(new Activity { Name = " Design" }));
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.SaveProjectAsync(new Project { Name = " " }));
    }

    [Fact]
    public async Task Hidden_items_leave_the_selection_only()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        await catalog.SaveProjectAsync(new Project { Name = "Alpha" });
        // ShowInSelection false hides an item only when includeArchived is false; with true both
        // projects come back.
        await catalog.SaveProjectAsync(new Project { Name = "Alt", ShowInSelection = false });
        await catalog.SaveActivityAsync(new Activity { Name = "Design", ShowInSelection = false });

        Assert.Equal(["Alpha"], (await catalog.GetProjectsAsync(includeArchived: false)).Select(p => p.Name));
        Assert.Equal(2, (await catalog.GetProjectsAsync(includeArchived: true)).Count);
        Assert.Empty(await catalog.GetActivitiesAsync(includeArchived: false));
    }

    [Fact]
    public async Task Usage_counts_and_delete_refused_while_booked_then_merge_moves_bookings()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        await host.BookAsync("Alpha", "Design", Day.AddHours(8), Day.AddHours(10));
        await host.BookAsync("Alpha", "Code", Day.AddHours(10), Day.AddHours(11));
        await host.BookAsync("Beta", "Code", Day.AddHours(11), Day.AddHours(11.5));

        var usage = await catalog.GetProjectUsageAsync();
        var alpha = usage.Single(u => u.Item.Name == "Alpha");
        // Alpha has 2 entries, 120 + 60 = 180 minutes; Code has 60 + 30 = 90 across two projects.
        Assert.Equal((2, 180.0), (alpha.EntryCount, alpha.Minutes));
        var code = (await catalog.GetActivityUsageAsync()).Single(u => u.Item.Name == "Code");
        Assert.Equal((2, 90.0), (code.EntryCount, code.Minutes));

        // A project with bookings cannot be deleted; it has to be merged into another first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.DeleteProjectAsync(alpha.Item.Id));
        var beta = usage.Single(u => u.Item.Name == "Beta").Item;
        // The first id is merged into the second: Beta's booking moves to Alpha and Beta is gone.
        await catalog.MergeProjectsAsync(beta.Id, alpha.Item.Id);
        Assert.Equal(["Alpha"], (await catalog.GetProjectsAsync()).Select(p => p.Name));
        Assert.All(await host.Get<EntryService>().GetDayAsync(DateOnly.FromDateTime(Day)), e => Assert.Equal(alpha.Item.Id, e.ProjectId));

        var design = (await catalog.GetActivitiesAsync()).Single(a => a.Name == "Design");
        await catalog.MergeActivitiesAsync(design.Id, code.Item.Id);
        // After merging Design into Code, Code is the only activity and holds all 3 entries.
        Assert.Equal(3, (await catalog.GetActivityUsageAsync()).Single().EntryCount);

        await catalog.SaveProjectAsync(new Project { Name = "Leer" });
        var empty = (await catalog.GetProjectsAsync()).Single(p => p.Name == "Leer");
        // A project without bookings can be deleted.
        await catalog.DeleteProjectAsync(empty.Id);
        Assert.DoesNotContain(await catalog.GetProjectsAsync(), p => p.Name == "Leer");
    }

    [Fact]
    public async Task Deleting_a_group_or_customer_only_unlinks()
    {
        await using var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        var group = new ActivityGroup { Name = " Entwicklung " };
        await catalog.SaveGroupAsync(group);
        var customer = new Customer { Name = "Kunde" };
        await catalog.SaveCustomerAsync(customer);
        await catalog.SaveActivityAsync(new Activity { Name = "Code", GroupId = group.Id });
        await catalog.SaveProjectAsync(new Project { Name = "Alpha", CustomerId = customer.Id });
        // The group name was saved trimmed and comes loaded with the activity.
        Assert.Equal("Entwicklung", (await catalog.GetActivitiesAsync()).Single().Group!.Name);

        await catalog.DeleteGroupAsync(group.Id);
        await catalog.DeleteCustomerAsync(customer.Id);

        // Deleting a group or customer clears the reference on its activities and projects, which
        // stay.
        Assert.Null((await catalog.GetActivitiesAsync()).Single().GroupId);
        Assert.Null((await catalog.GetProjectsAsync()).Single().CustomerId);
        Assert.Empty(await catalog.GetGroupsAsync());
        Assert.Empty(await catalog.GetCustomersAsync());
    }
}
