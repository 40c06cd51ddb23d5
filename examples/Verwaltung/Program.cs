// Übernimmt den Teil des Trays beim Start: Datenbank, Einstellungen, Sicherung, Verwaltung.
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core;
using Pelsavik.Core.Services;
using Pelsavik.Web;

AppSettings settings;
await using (var services = new ServiceCollection().AddPelsavikCore().BuildServiceProvider())
{
    await services.InitializePelsavikAsync();
    settings = await services.GetRequiredService<SettingsService>().LoadAsync();
    Backup.Run(PelsavikPaths.DatabaseFile, PelsavikPaths.BackupDirectory, settings.BackupCount);
}
Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

var web = PelsavikWeb.Build(args, settings.WebPort);
await web.RunAsync();
