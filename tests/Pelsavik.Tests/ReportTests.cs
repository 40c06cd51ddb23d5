/*
 * Tests reporting over a fixed set of seeded bookings. SeedAsync builds the data, and each test
 * starts its own host from it. The tests then read it back through three services: ReportService
 * groups the minutes, MatrixService lays them out in day, week and month columns, and
 * BudgetService checks budgets against them. The expected numbers all trace back to the four
 * bookings made in SeedAsync.
 */
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class ReportTests
{
    /// <summary>
    /// 9 March 2026 is a Monday, so AddDays(7) starts the next Monday-to-Sunday week and AddDays(8)
    /// is the following Tuesday.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 3, 9);

    /// <summary>Alpha (Kunde, 60 €/h): Design 2 h, Code 1 h at factor 0.5 (group Dev); Beta: Code 1 h; one pause.</summary>
    private static async Task<TestHost> SeedAsync()
    {
        var host = await TestHost.StartAsync();
        var catalog = host.Get<CatalogService>();
        var customer = new Customer { Name = "Kunde" };
        await catalog.SaveCustomerAsync(customer);
        var group = new ActivityGroup { Name = "Dev" };
        await catalog.SaveGroupAsync(group);
        await catalog.SaveProjectAsync(new Project { Name = "Alpha", CustomerId = customer.Id, HourlyRate = 60m });
        await catalog.SaveActivityAsync(new Activity { Name = "Code", GroupId = group.Id, Factor = 0.5 });
        await host.BookAsync("Alpha", "Design", Monday.AddHours(8), Monday.AddHours(10));
        // The 30-minute pause counts only where a call passes includePauses.
        await host.BookAsync("Alpha", "Design", Monday.AddHours(10), Monday.AddHours(10.5), isPause: true);
        await host.BookAsync("Alpha", "Code", Monday.AddDays(1).AddHours(8), Monday.AddDays(1).AddHours(9));
        // Beta has no customer and no hourly rate, and neither does Design have a group. Its only
        // booking lies eight days out, so day ranges of one or two days miss it, while the 13-day
        // range includes it.
        await host.BookAsync("Beta", "Code", Monday.AddDays(8).AddHours(8), Monday.AddDays(8).AddHours(9));
        return host;
    }

    [Fact]
    public async Task Report_for_each_grouping_with_amount()
    {
        await using var host = await SeedAsync();
        var reports = host.Get<ReportService>();
        var from = DateOnly.FromDateTime(Monday);
        var to = from.AddDays(13);

        var byProject = await reports.GetAsync(from, to, ReportGrouping.Project);
        // Alpha: 120 + 60 = 180 minutes, credited 120·1 + 60·0.5 = 150. At 60 €/h that is 150 €,
        // so the amount follows the credited minutes. Beta has no rate, so its amount is null.
        Assert.Equal([("Alpha", 180.0, 150.0, 150m), ("Beta", 60.0, 30.0, (decimal?)null)],
            byProject.Select(r => (r.Key, r.Minutes, r.CreditedMinutes, r.Amount)));
        Assert.Equal("Kunde", byProject[0].Sub);

        var byActivity = await reports.GetAsync(from, to, ReportGrouping.Activity);
        // Code combines Alpha's and Beta's 60 minutes each. Design has no group, so Sub is null.
        Assert.Equal([("Design", null, 120.0), ("Code", "Dev", 120.0)], byActivity.Select(r => (r.Key, r.Sub, r.Minutes)));
        var both = await reports.GetAsync(from, to, ReportGrouping.ProjectActivity);
        Assert.Equal(3, both.Count);
        // Alpha/Code is credited 30 minutes, which is 30 € at 60 €/h.
        Assert.Equal(30m, both.Single(r => r.Key == "Alpha" && r.Sub == "Code").Amount);
        var byCustomer = await reports.GetAsync(from, to, ReportGrouping.Customer);
        Assert.Equal([("Kunde", 180.0), ("(ohne Kunde)", 60.0)], byCustomer.Select(r => (r.Key, r.Minutes)));
        var byGroup = await reports.GetAsync(from, to, ReportGrouping.ActivityGroup, includePauses: true);
        // The pause's 30 minutes join Design's 120 in the group-less row.
        Assert.Equal([("(ohne Gruppe)", 150.0), ("Dev", 120.0)], byGroup.Select(r => (r.Key, r.Minutes)));
    }

    [Fact]
    public async Task Matrix_for_each_row_kind_and_unit()
    {
        await using var host = await SeedAsync();
        var matrix = host.Get<MatrixService>();
        var from = DateOnly.FromDateTime(Monday);

        var days = await matrix.GetAsync(from, from.AddDays(1), MatrixRows.Project, MatrixUnit.Day);
        Assert.Equal(2, days.Columns.Count);
        var alpha = Assert.Single(days.Rows);
        // Monday holds Design's 120 minutes and Tuesday holds Code's 60. Beta's booking falls
        // outside the range, so Alpha is the only row.
        Assert.Equal([120.0, 60.0], alpha.Cells.Select(c => c!.Minutes));

        var credited = await matrix.GetAsync(from, from.AddDays(1), MatrixRows.Activity, MatrixUnit.Day, includePauses: true, credited: true);
        Assert.Equal(["Code", "Design", "Pause"], credited.Rows.Select(r => r.Label));
        // Code credited 60 · 0.5 = 30, while the Pause row is credited 0.
        Assert.Equal(30, credited.Rows[0].Total);
        Assert.Equal(0, credited.Rows[2].Total);

        // Wednesday to the Tuesday after: two week columns, cut at the range.
        var weeks = await matrix.GetAsync(from.AddDays(2), from.AddDays(8), MatrixRows.ProjectAndActivity, MatrixUnit.Week);
        Assert.Equal([(from.AddDays(2), from.AddDays(6)), (from.AddDays(7), from.AddDays(8))], weeks.Columns.Select(c => (c.From, c.To)));
        // Alpha's bookings fall on Monday and Tuesday, before the range starts, so Beta/Code is
        // the only row.
        Assert.Equal(("Beta", "Code"), (weeks.Rows.Single().Label, weeks.Rows.Single().Sub));

        var months = await matrix.GetAsync(from, from.AddDays(30), MatrixRows.Customer, MatrixUnit.Month);
        // The first month column starts at the range start and the next at the first of April. The
        // last column ends at the range end, 8 April.
        Assert.Equal([from, new DateOnly(2026, 4, 1)], months.Columns.Select(c => c.From));
        Assert.Equal(new DateOnly(2026, 4, 8), months.Columns[1].To);
        Assert.Equal(["(ohne Kunde)", "Kunde"], months.Rows.Select(r => r.Label));
        // 120 + 60 + 60 = 240, with the pause left out.
        Assert.Equal(240, months.Total);

        var groups = await matrix.GetAsync(from, from.AddDays(30), MatrixRows.ActivityGroup, MatrixUnit.Month);
        Assert.Equal([("(ohne Gruppe)", 120.0), ("Dev", 120.0)], groups.Rows.Select(r => (r.Label, r.Total)));
    }

    [Fact]
    public async Task Budgets_summaries_totals_and_delete()
    {
        await using var host = await SeedAsync();
        var budgets = host.Get<BudgetService>();
        var alpha = (await host.Get<CatalogService>().GetProjectsAsync()).Single(p => p.Name == "Alpha");
        var code = (await host.Get<CatalogService>().GetActivitiesAsync()).Single(a => a.Name == "Code");
        // A budget with neither minutes nor a start date is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => budgets.SaveAsync(new ProjectBudget { ProjectId = alpha.Id }));
        await budgets.SaveAsync(new ProjectBudget { ProjectId = alpha.Id, Minutes = 600, ValidFrom = DateOnly.FromDateTime(Monday) });
        await budgets.SaveAsync(new ProjectBudget
        {
            ProjectId = alpha.Id, Name = "Code", Minutes = 120, ValidFrom = DateOnly.FromDateTime(Monday),
            ActivityIds = code.Id.ToString(),
        });
        await budgets.SaveAsync(new ProjectBudget { ProjectId = alpha.Id, Minutes = 60, ValidFrom = DateOnly.FromDateTime(Monday).AddDays(1) });

        var summary = Assert.Single(await budgets.GetSummariesAsync());
        // Each budget counts the bookings from its own ValidFrom on, so one booking can count in
        // several budgets. The summary's 180 is Alpha's total, not the sum over the budgets. The
        // total is 600 + 120 + 60 = 780, and 780 − 180 leaves 600 open.
        Assert.Equal(180, summary.UsedMinutes);
        Assert.Equal(780, summary.TotalMinutes);
        Assert.Equal(600, summary.OpenMinutes);
        // Unnamed budgets show as "Budget". The one from Tuesday sees only Code's 60 minutes, and
        // the Code budget sees only the Code activity.
        Assert.Equal([("Budget", 180.0), ("Code", 60.0), ("Budget", 60.0)], summary.Bookings.Select(b => (b.Budget.Name, b.UsedMinutes)));
        // 120 − 60 = 60.
        Assert.Equal(60, summary.Bookings[1].OpenMinutes);
        Assert.Equal(2, (await budgets.GetSummariesAsync(onlyWithBudget: false)).Count);
        Assert.Equal(780, (await budgets.GetTotalsAsync())[alpha.Id]);

        await budgets.DeleteAsync(summary.Bookings[0].Budget.Id);
        // Removing the 600-minute budget leaves 120 + 60.
        Assert.Equal(180, (await budgets.GetTotalsAsync())[alpha.Id]);
    }
}
