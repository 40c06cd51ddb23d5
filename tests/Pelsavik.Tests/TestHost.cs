/*
 * Builds the Core services on a fresh SQLite file in a new temp folder, with the registered
 * TimeProvider swapped for a FakeTimeProvider that the tests move by hand. StartAsync must be used
 * instead of the constructor, since it initialises the database before any service is used.
 * BookAsync and At let tests set up data and time. DisposeAsync frees the provider, clears this
 * file's connection pool and removes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Time.Testing;
using Pelsavik.Core;

namespace Pelsavik.Tests;

/// <summary>
/// The Core services as the program joins them, on a new SQLite file, with a test clock.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pelsavik-test").FullName;
    public string DatabaseFile => Path.Combine(Folder, "pelsavik.db");
    public FakeTimeProvider Clock { get; }
    public ServiceProvider Services { get; }

    private TestHost(DateTime localNow)
    {
        // The offset is zero and the local zone is set to UTC, so local and UTC time coincide and
        // a DateTime given as local time reaches the services unchanged.
        Clock = new FakeTimeProvider(new DateTimeOffset(localNow, TimeSpan.Zero));
        Clock.SetLocalTimeZone(TimeZoneInfo.Utc);
        var services = new ServiceCollection().AddPelsavikCore(DatabaseFile);
        // Replace swaps out the TimeProvider registration made by AddPelsavikCore, so every
        // service reads the fake clock rather than the system clock.
        services.Replace(ServiceDescriptor.Singleton<TimeProvider>(Clock));
        Services = services.BuildServiceProvider();
    }

    /// <summary>Starts on a Wednesday morning unless told otherwise.</summary>
    public static async Task<TestHost> StartAsync(DateTime? localNow = null)
    {
        var host = new TestHost(localNow ?? new DateTime(2026, 3, 11, 9, 0, 0));
        await host.Services.InitializePelsavikAsync();
        return host;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Books a finished entry on a project and activity found or created by name.</summary>
    public async Task<Pelsavik.Core.Model.TimeEntry> BookAsync(string project, string activity, DateTime start, DateTime? end,
        bool isPause = false)
    {
        var catalog = Get<Pelsavik.Core.Services.CatalogService>();
        // Names are compared exactly here, so a name differing only in case from a stored one is
        // saved anew, which CatalogService refuses with an ArgumentException.
        var p = (await catalog.GetProjectsAsync()).FirstOrDefault(x => x.Name == project);
        if (p is null) await catalog.SaveProjectAsync(p = new Pelsavik.Core.Model.Project { Name = project });
        var a = (await catalog.GetActivitiesAsync()).FirstOrDefault(x => x.Name == activity);
        if (a is null) await catalog.SaveActivityAsync(a = new Pelsavik.Core.Model.Activity { Name = activity });
        var entry = new Pelsavik.Core.Model.TimeEntry { ProjectId = p.Id, ActivityId = a.Id, Start = start, End = end, IsPause = isPause };
        await Get<Pelsavik.Core.Services.EntryService>().SaveAsync(entry);
        // Reads the saved entry back over a one-tick range from start to get the stored row;
        // Single throws if two entries share this start and pause flag.
        return (await Get<Pelsavik.Core.Services.EntryService>().GetRangeAsync(start, start.AddTicks(1))).Single(e => e.Start == start && e.IsPause == isPause);
    }

    /// <summary>
    /// With the UTC zone set above, a local 10:30 becomes 10:30 UTC on the fake clock.
    /// </summary>
    public void At(DateTime localNow) => Clock.SetUtcNow(new DateTimeOffset(localNow, TimeSpan.Zero));

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Only this host's pool, as in WebHost.
        Microsoft.Data.Sqlite.SqliteConnection.ClearPool(new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatabaseFile}"));
        // An IOException is swallowed so a folder still held open does not fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
