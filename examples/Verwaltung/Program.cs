// Übernimmt den Teil des Trays beim Start: Datenbank, Einstellungen, Sicherung, Verwaltung.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core;
using Pelsavik.Core.Services;
using Pelsavik.Web;

// Like Program.Main of the tray: every thread, later ones too, formats the German way.
var culture = new CultureInfo("de-DE");
CultureInfo.DefaultThreadCurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;
CultureInfo.CurrentCulture = culture;
CultureInfo.CurrentUICulture = culture;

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
