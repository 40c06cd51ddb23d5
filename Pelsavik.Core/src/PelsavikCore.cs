using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core.Data;
using Pelsavik.Core.Licensing;
using Pelsavik.Core.Services;

namespace Pelsavik.Core;

public static class PelsavikCore
{
    /// <summary>
    /// Registriert Datenzugriff und alle Dienste — für Desktop und Webserver gleich.
    /// </summary>
    public static IServiceCollection AddPelsavikCore(
        this IServiceCollection services,
        string? databaseFile = null)
    {
        string file = databaseFile ?? PelsavikPaths.DatabaseFile;

        // The factory is a singleton so the singleton services can hold it. Each operation creates
        // its own short-lived context.
        services.AddDbContextFactory<PelsavikDb>(o => o.UseSqlite($"Data Source={file}"),
            ServiceLifetime.Singleton);

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ChangeNotifier>();
        services.AddSingleton<CurrentUser>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<TrackingService>();
        services.AddSingleton<EntryService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<BalanceService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<MatrixService>();
        services.AddSingleton<BudgetService>();
        services.AddSingleton<HolidayService>();
        services.AddSingleton<ReminderService>();
        services.AddSingleton<MobileSyncService>();
        // Only the default setup gets a license file path, under roaming AppData rather than the
        // data directory. PELSAVIK_DATA does not move it. An explicit databaseFile leaves it
        // null.
        services.AddSingleton(new LicenseOptions(
            databaseFile == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Pelsavik", "lizenz.dat")
                : null,
            publicKeyPath: null));
        services.AddSingleton<LicenseService>();

        return services;
    }

    /// <summary>
    /// Bringt die Datenbank auf den aktuellen Stand und legt den
    /// bevorzugten Benutzer an, falls vorhanden.
    /// </summary>
    public static async Task InitializePelsavikAsync(this IServiceProvider sp)
    {
        await using (PelsavikDb db = await sp.GetRequiredService<IDbContextFactory<PelsavikDb>>()
                                              .CreateDbContextAsync())
        {
            // Migration must finish before any service below reads tables.
            await db.Database.MigrateAsync();
        }
        // Id is read only so CurrentUser does its work now, after migration. The value is
        // discarded.
        _ = sp.GetRequiredService<CurrentUser>().Id;
        await sp.GetRequiredService<ReminderService>().EnsureDefaultsAsync();

        // Uses the local date, not UTC, so the holidays match the user's calendar day.
        DateOnly today = DateOnly.FromDateTime(
            sp.GetRequiredService<TimeProvider>().GetLocalNow().DateTime);
        await sp.GetRequiredService<HolidayService>().EnsureAsync(today);
        await sp.GetRequiredService<LicenseService>().GetStatusAsync();
    }
}
