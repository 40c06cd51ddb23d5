/*
 * Starts the tray application as one instance per Windows user, with the database and the web
 * administration in the same process. Main sets German culture and takes a named mutex. If an
 * instance already runs, Main signals that instance through a named event and exits. Otherwise it
 * shows a splash screen, and StartWeb initialises and backs up the database, then starts the web
 * host on the first free port. Main then runs TrayContext until the tray exits and stops the web
 * host afterwards. Startup and UI-thread errors are appended to a log file and shown through
 * ShowError, whose text comes from Describe.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core;
using Pelsavik.Core.Services;
using Pelsavik.Web;

namespace Pelsavik.Tray;

/// <summary>
/// Startet Pelsavik als eine einzige Programmkomponente: Tray, Datenbank und Web-Verwaltung im selben Prozess.
/// </summary>
internal static class Program
{
   /// <summary>
   /// Windows Forms and the message boxes need the main thread to be a single-threaded apartment.
   /// </summary>
   [STAThread]
   private static int Main(string[] args)
   {
      // Applied as the default for new threads and to the current UI thread, so dates and numbers
      // are formatted in German on both.
      var culture = new CultureInfo("de-DE");
      CultureInfo.DefaultThreadCurrentCulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
      Thread.CurrentThread.CurrentCulture = culture;
      Thread.CurrentThread.CurrentUICulture = culture;

      // Adding the user name gives each Windows user a separate mutex and event, so one user's
      // running instance does not block another's.
      var instance = "Pelsavik.Tray." + Environment.UserName;
      // createdNew is false when a mutex with this name already exists. The using keeps the mutex
      // held until Main returns.
      using var mutex = new Mutex(initiallyOwned: true, instance, out var createdNew);

      // Eine zweite Instanz weist die bereits laufende an, sich in den Vordergrund zu holen – sie startet
      // nichts doppelt und verursacht keinen Datenbankzugriff.
      using var show = new EventWaitHandle(false, EventResetMode.AutoReset, instance + ".Show");
      // The running instance owns the same named event, which is passed to TrayContext below.
      // Setting it releases one waiter, because the event is auto-reset.
      if (!createdNew) {
         show.Set();
         return 0;
      }

      ApplicationConfiguration.Initialize();
      // Referenziert System.Diagnostics.Process unmittelbar aus Program.Main, damit die Assembly beim Start
      // sicher mitgeladen wird.
      GC.KeepAlive(typeof(System.Diagnostics.Process).Assembly);
      // Ein Fehler im Startschirm muss sichtbar werden, statt das Fenster stillschweigend zu schließen.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.ThreadException += (_, e) => ShowError(e.Exception);

      // The time is taken before the splash appears, so CloseAfter can count how long the splash
      // has already been visible against the two seconds.
      var shownAt = DateTime.Now;
      var splash = SplashForm.ShowStartup();

      // Die Verwaltung läuft als Bibliothek in diesem Prozess mit.
      WebApplication web;
      try {
         // Any startup failure closes the splash, reports the error and ends with exit code 1
         // before any tray icon exists.
         web = StartWeb(args, splash);
      } catch (Exception ex) {
         splash.Close();
         ShowError(ex);
         return 1;
      }

      splash.SetStatus("");
      splash.CloseAfter(TimeSpan.FromSeconds(2), shownAt);

      // Used only if the started host reports no URL.
      var address = web.Urls.FirstOrDefault() ?? "http://127.0.0.1:5280";
      using var context = new TrayContext(web.Services, address, show);
      Application.Run(context);

      // Application.Run returns only after the tray context ends, so the web host is stopped on
      // the way out.
      web.StopAsync().GetAwaiter().GetResult();
      return 0;
   }

   /// <summary>
   /// Runs before the web host exists. A short-lived provider opens the database, loads settings
   /// and runs the backup, and it is disposed before any port is tried.
   /// </summary>
   private static WebApplication StartWeb(string[] args, SplashForm splash)
   {
      splash.SetStatus("Datenbank wird geöffnet …");
      AppSettings settings;
      using (var services = new ServiceCollection().AddPelsavikCore().BuildServiceProvider()) {
         PelsavikCore.InitializePelsavikAsync(services).GetAwaiter().GetResult();
         settings = services.GetRequiredService<SettingsService>().Load();
         // Vor jedem Start der Verwaltung wird gesichert. Misslingt das, beendet sich der Vorgang
         // – so kann kein Programmstart ohne aktuelles Backup geschehen.
         Backup.Run(PelsavikPaths.DatabaseFile, PelsavikPaths.BackupDirectory, settings.BackupCount);
      }
      // Drops the pooled SQLite connections left by the disposed provider before the web host
      // opens the database itself.
      Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

      splash.SetStatus("Verwaltung wird gestartet …");
      Exception? last = null;
      // Tries ten consecutive ports. With WebPort 5280 that is 5280 to 5289. Only an IOException
      // moves on to the next port; any other exception leaves StartWeb at once.
      for (var port = settings.WebPort; port < settings.WebPort + 10; port++) {
         var candidate = PelsavikWeb.Build(args, port);
         try {
            candidate.StartAsync().GetAwaiter().GetResult();
            return candidate;
         } catch (IOException ex) {
            last = ex;
            candidate.DisposeAsync().AsTask().GetAwaiter().GetResult();
         }
      }
      // The last IOException is kept as the inner exception so the log shows why the final port
      // failed.
      throw new InvalidOperationException($"Die Web-Verwaltung konnte keinen freien Port ab {settings.WebPort} finden.", last);
   }

   internal static void ShowError(Exception ex)
   {
      // This fallback path only appears in the message if resolving DataDirectory throws. If only
      // the append fails, the message names the DataDirectory path. Logging errors are swallowed
      // so the message box is still shown.
      var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "Pelsavik", "fehler.log");
      try {
         log = Path.Combine(PelsavikPaths.DataDirectory, "fehler.log");
         File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\n\n");
      } catch (Exception) { }

      MessageBox.Show(
         "Es ist ein Fehler aufgetreten:\n\n" + Describe(ex) + "\n\nDetails stehen in:\n" + log,
         "Pelsavik", MessageBoxButtons.OK, MessageBoxIcon.Error);
   }

   /// <summary>
   /// Liefert eine verständliche Fehlermeldung; eine fehlende .NET-Bibliothek wird eigens benannt.
   /// </summary>
   internal static string Describe(Exception ex)
   {
      // Only these two exception types carry the name of the assembly that failed to load; for
      // every other type failing stays null.
      var failing = ex switch {
         FileNotFoundException missing => missing.FileName,
         FileLoadException load => load.FileName,
         _ => null
      };

      // Example: FileName "System.Diagnostics.Process, Version=…" shortens to
      // "System.Diagnostics.Process", which counts as a framework assembly and gets the restart
      // hint.
      if (IsFrameworkAssembly(failing))
         return $"Eine Programmbibliothek von .NET wurde nicht gefunden ({ShortName(failing)}).\n\n"
            + "Vermutlich wurde .NET im Hintergrund aktualisiert, während Pelsavik lief. Bitte Pelsavik über "
            + "das Tray-Menü beenden und neu starten.";

      var text = ex.Message;
      if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(failing))
         text = "Datei nicht gefunden: " + failing;
      // Falls back to the inner exception, described recursively, and finally to the exception's
      // type name.
      if (string.IsNullOrWhiteSpace(text))
         text = ex.InnerException != null ? Describe(ex.InnerException) : ex.GetType().Name;
      return text;
   }

   private static bool IsFrameworkAssembly(string? fileName) {
      var name = ShortName(fileName);
      return name.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
         || name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
         || name.Equals("netstandard", StringComparison.OrdinalIgnoreCase)
         || name.Equals("mscorlib", StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Keeps the text before the first comma of an assembly display name. Null or blank input gives
   /// "", which IsFrameworkAssembly rejects.
   /// </summary>
   private static string ShortName(string? fileName) =>
      string.IsNullOrWhiteSpace(fileName) ? "" : fileName.Split(',')[0].Trim();
}
