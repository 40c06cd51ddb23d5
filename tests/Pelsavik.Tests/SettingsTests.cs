/*
 * Tests the settings, backup and user services, each against a fresh test host. Settings are
 * stored as key/value rows. A value that cannot be read back falls back to its default. Backups
 * copy the live database file into a folder and prune it by file name. CurrentUser finds its user
 * again, or takes over a single user that has no login.
 */
using Microsoft.EntityFrameworkCore;
using Pelsavik.Core;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Settings_are_saved_and_loaded_back_and_bad_values_keep_the_default()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<SettingsService>();
        var s = await settings.LoadAsync();
        s.RoundingMinutes = 15;
        s.VacationPerYear = true;
        s.FederalState = "NW";
        await settings.SaveAsync(s);

        var loaded = settings.Load();
        // RecentCount was never set and reads back as its default of 8.
        Assert.Equal((15, true, "NW", 8), (loaded.RoundingMinutes, loaded.VacationPerYear, loaded.FederalState, loaded.RecentCount));

        await using (var db = await host.Get<IDbContextFactory<PelsavikDb>>().CreateDbContextAsync())
        {
            (await db.Settings.SingleAsync(x => x.Key == "RoundingMinutes")).Value = "viertel";
            await db.SaveChangesAsync();
        }
        Assert.Equal(5, (await settings.LoadAsync()).RoundingMinutes);
    }

    [Fact]
    public async Task Backup_copies_the_live_database_and_keeps_the_newest()
    {
        await using var host = await TestHost.StartAsync();
        await host.Get<TrackingService>().StartAsync("Alpha", "Design");
        var folder = Path.Combine(host.Folder, "Backups");
        Directory.CreateDirectory(folder);
        // Three empty files with older timestamps in their names stand for earlier backups.
        foreach (var old in new[] { "20200101_000000", "20210101_000000", "20220101_000000" })
            File.WriteAllText(Path.Combine(folder, $"pelsavik_{old}.db"), "");

        // With a keep count of 0, the folder still holds only the three files.
        Backup.Run(host.DatabaseFile, folder, 0);
        Assert.Equal(3, Directory.GetFiles(folder).Length);

        Backup.Run(host.DatabaseFile, folder, 2);
        var kept = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, kept.Count);
        // With 2 kept, the sorted names leave the 2022 file first. The second is the fresh copy,
        // whose timestamp sorts later.
        Assert.Equal("pelsavik_20220101_000000.db", kept[0]);

        var copy = new DbContextOptionsBuilder<PelsavikDb>().UseSqlite($"Data Source={Path.Combine(folder, kept[1]!)};Pooling=False").Options;
        await using var db = new PelsavikDb(copy);
        // The copy holds the project created through the running host.
        Assert.Equal("Alpha", (await db.Projects.SingleAsync()).Name);
    }

    [Fact]
    public async Task Current_user_is_created_once_adopted_and_saved()
    {
        await using var host = await TestHost.StartAsync();
        var me = host.Get<CurrentUser>();
        var factory = host.Get<IDbContextFactory<PelsavikDb>>();
        // A second instance over the same database finds the same user rather than creating one.
        Assert.Equal(me.Id, new CurrentUser(factory).Id);
        // A single user without a login is taken over once; one bound to another login is not.
        await using (var db = await factory.CreateDbContextAsync())
            await db.Users.ExecuteUpdateAsync(s => s.SetProperty(u => u.WindowsName, ""));
        // After adoption the user is bound to "anna", which is why "bert" gets a new user.
        Assert.Equal(me.Id, new CurrentUser(factory) { WindowsName = "anna" }.Id);
        Assert.NotEqual(me.Id, new CurrentUser(factory) { WindowsName = "bert" }.Id);

        var user = await me.GetAsync();
        Assert.Equal("anna", user.WindowsName);
        // SaveAsync writes onto the current user even though the passed object carries no Id.
        await me.SaveAsync(new User { FirstName = " Anna ", LastName = "Muster", TargetFriday = 300, VacationDaysPerYear = 25 });
        user = await me.GetAsync();
        // The first name comes back trimmed. TargetMonday was not set in the saved object and
        // reads 480.
        Assert.Equal(("Anna", "Muster", 300, 480, 25.0), (user.FirstName, user.LastName, user.TargetFriday, user.TargetMonday, user.VacationDaysPerYear));
    }
}
