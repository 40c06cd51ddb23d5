/*
 * Runs the notification-area part of the program on the UI thread. The constructor wires icon
 * clicks, a cross-process show event, change notifications, session end and a one-minute timer,
 * then posts StartupAsync, which caps a leftover entry, may show welcome or selection, sends a
 * heartbeat and only then starts the timer. Each tick compares the last heartbeat with MaxGap and
 * asks how to book a gap, then sends a heartbeat, shows due reminders and may raise the "still
 * current?" balloon. Service changes repaint the icon and rebuild the menu, and all async work
 * goes through Run.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Pelsavik.Core.Licensing;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;

namespace Pelsavik.Tray;

/// <summary>
/// Das Programm im Infobereich: Symbol mit dem Stand der Erfassung, Auswahlfenster, Menü,
/// Standby-Abfrage, Erinnerungen und „Noch aktuell?“. Lebt so lange wie die Nachrichtenschleife.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    /// <summary>A heartbeat older than this means the PC slept in between.</summary>
    private static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Address of the Verwaltung: opened in the browser and passed to the welcome form.
    /// </summary>
    private readonly string _address;
    private readonly TrackingService _tracking;
    private readonly SettingsService _settings;
    private readonly ReminderService _reminders;
    private readonly LicenseService _licensing;
    private readonly ChangeNotifier _notifier;
    /// <summary>
    /// Captured here so that callbacks which may arrive on another thread, such as the thread-pool
    /// wait on the show event, can post their work back; a new WindowsFormsSynchronizationContext
    /// is used when none is installed yet.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// One tick every 60,000 ms; started only at the end of StartupAsync, so no tick runs before
    /// recovery and the first heartbeat.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    private readonly SelectionForm _selection;
    private readonly LicenseForm _license;
    private readonly ReminderForm _reminderForm;
    private readonly RegisteredWaitHandle _showWait;
    /// <summary>
    /// True while the gap dialog is open; ShowDialog pumps messages, so timer ticks keep arriving
    /// and would otherwise open a second dialog for the same gap.
    /// </summary>
    private bool _gapOpen;
    /// <summary>
    /// The running entry last asked "still current?" and when, so the next question waits a full
    /// interval from that moment.
    /// </summary>
    private Guid? _askedEntry;
    private DateTime _askedAt;

    public TrayContext(IServiceProvider services, string address, EventWaitHandle show)
    {
        _address = address;
        _tracking = services.GetRequiredService<TrackingService>();
        _settings = services.GetRequiredService<SettingsService>();
        _reminders = services.GetRequiredService<ReminderService>();
        _licensing = services.GetRequiredService<LicenseService>();
        _notifier = services.GetRequiredService<ChangeNotifier>();
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _selection = new SelectionForm(_tracking, services.GetRequiredService<CatalogService>());
        _license = new LicenseForm(_licensing);
        _reminderForm = new ReminderForm(_reminders);

        _icon.Icon = TrayIcons.For(TrayState.Idle);
        _icon.Text = "Pelsavik";
        _icon.ContextMenuStrip = _menu;
        // A left click opens the selection window near the tray; a right click is left to the
        // context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Run(() => _selection.ShowSelectionAsync(centered: false)); };
        _icon.MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenWeb(); };
        _icon.BalloonTipClicked += (_, _) => Run(() => _selection.ShowSelectionAsync(centered: false));
        _icon.Visible = true;

        _notifier.Changed += OnChanged;
        // A second start of the program sets the event; the selection window comes forward centred.
        _showWait = ThreadPool.RegisterWaitForSingleObject(show,
            (_, _) => _ui.Post(_ => Run(() => _selection.ShowSelectionAsync(centered: true)), null), null, -1, false);
        // SystemEvents is static, so this handler keeps the context reachable until Dispose
        // removes it.
        SystemEvents.SessionEnding += OnSessionEnding;
        // Each tick goes through Run, so an exception in one tick is shown and the timer keeps
        // firing.
        _timer.Tick += (_, _) => Run(TickAsync);

        // Posted rather than called, since the constructor cannot await; the work runs once the
        // message loop pumps.
        _ui.Post(_ => Run(StartupAsync), null);
    }

    /// <summary>Erster Start: Willkommen, danach das Auswahlfenster; immer: verwaisten Eintrag kappen.</summary>
    private async Task StartupAsync()
    {
        // An entry left running when the program last ended is capped at its last heartbeat.
        var recovered = await _tracking.RecoverAfterGapAsync(MaxGap);
        // The icon is set first, so it shows the state after recovery before any dialog blocks.
        await UpdateIconAsync();
        var settings = await _settings.LoadAsync();
        if (!settings.WelcomeShown)
        {
            // Modal; afterwards the settings are loaded again so the save below starts from the
            // stored values, not from the copy read before the dialog.
            using (var welcome = new WelcomeForm(_address)) welcome.ShowDialog();
            settings = await _settings.LoadAsync();
            settings.WelcomeShown = true;
            await _settings.SaveAsync(settings);
            await _selection.ShowSelectionAsync(centered: true);
        }
        else if (recovered is not null)
        {
            // On a normal start the window comes up only when an entry was capped, so the user can
            // pick what is running now.
            await _selection.ShowSelectionAsync(centered: true);
        }
        await _tracking.HeartbeatAsync();
        _timer.Start();
    }

    /// <summary>Jede Minute: Standby-Lücke, Herzschlag, fällige Erinnerungen, „Noch aktuell?“.</summary>
    private async Task TickAsync()
    {
        // Ticks that arrive while the gap dialog is open are dropped.
        if (_gapOpen) return;
        var lastSeen = await _tracking.GetLastSeenAsync();
        var now = _tracking.Now;
        // Example: last heartbeat 10:00, now 10:07, a gap of 7 minutes exceeds 5, so the dialog
        // asks; at 10:04 the tick would only send the heartbeat.
        if (lastSeen is { } seen && now - seen > MaxGap)
        {
            var current = await _tracking.GetCurrentAsync();
            // Set before ShowDialog because the dialog's message loop lets further ticks in;
            // finally clears it even if HandleGapAsync throws.
            _gapOpen = true;
            try
            {
                using var gap = new GapForm(Describe(current), seen, now);
                gap.ShowDialog();
                await _tracking.HandleGapAsync(seen, gap.Choice);
            }
            finally
            {
                _gapOpen = false;
            }
        }
        await _tracking.HeartbeatAsync();

        var due = await _reminders.GetDueAsync();
        // Reminders already in the window are skipped, so one that stays due over several ticks is
        // added once.
        foreach (var reminder in due.Where(r => !_reminderForm.IsShowing(r.Id)))
            _reminderForm.Add(reminder);
        // Shown only when hidden; a window already open just gains the new reminders.
        if (due.Count > 0 && !_reminderForm.Visible) _reminderForm.Show();

        await AskStillCurrentAsync();
    }

    private async Task AskStillCurrentAsync()
    {
        var minutes = (await _settings.LoadAsync()).StillCurrentMinutes;
        var current = await _tracking.GetCurrentAsync();
        // Off when the setting is 0 or less; idle time and pauses are never asked about.
        if (minutes <= 0 || current is null || current.IsPause) return;
        // Asked again after the same span, counted from the start or from the last question.
        var since = _askedEntry == current.Id ? _askedAt : current.Start;
        // Example: setting 60, entry started 9:00: asked at the first tick from 10:00, then again
        // from 11:00; a new entry counts from its own start.
        if (_tracking.Now - since < TimeSpan.FromMinutes(minutes)) return;
        _askedEntry = current.Id;
        _askedAt = _tracking.Now;
        _icon.ShowBalloonTip(10_000, "Noch aktuell?", Describe(current) + "\nKlicken, um zu wechseln.", ToolTipIcon.Info);
    }

    private async Task BuildMenuAsync(TimeEntry? current)
    {
        // Rebuilt from scratch each time: the recent project/activity pairs come first, each with
        // its project's colour swatch.
        _menu.Items.Clear();
        foreach (var item in await _tracking.GetRecentAsync())
        {
            var recent = item;
            var entry = new ToolStripMenuItem(recent.ToString(), null,
                (_, _) => Run(() => _tracking.StartAsync(recent.ProjectId, recent.ActivityId)));
            entry.Image = Swatch(TrayIcons.ParseColor(recent.ProjectColor, recent.ProjectName));
            _menu.Items.Add(entry);
        }
        if (_menu.Items.Count > 0) _menu.Items.Add(new ToolStripSeparator());
        // The label reads "Fortsetzen" while a pause runs; this item and "Beenden" are disabled
        // when nothing runs.
        _menu.Items.Add(new ToolStripMenuItem(current is { IsPause: true } ? "Fortsetzen" : "Pause", null,
            (_, _) => Run(_tracking.TogglePauseAsync)) { Enabled = current is not null });
        _menu.Items.Add(new ToolStripMenuItem("Beenden", null, (_, _) => Run(_tracking.StopAsync)) { Enabled = current is not null });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Verwaltung öffnen", null, (_, _) => OpenWeb()) { Font = new Font(_menu.Font, FontStyle.Bold) });
        _menu.Items.Add(new ToolStripMenuItem("Lizenz …", null, (_, _) => _license.ShowCentered()));
        _menu.Items.Add(new ToolStripMenuItem("Info", null,
            (_, _) => SplashForm.ShowAbout($"Pelsavik {Assets.Version} · {Assets.Copyright}")));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Pelsavik beenden", null, (_, _) => Run(ExitAsync)));
    }

    /// <summary>
    /// A new 12×12 bitmap for a menu item image; the 1-pixel margin leaves a 10×10 rounded square.
    /// </summary>
    private static Bitmap Swatch(Color color)
    {
        var bitmap = new Bitmap(12, 12);
        using var g = Graphics.FromImage(bitmap);
        TrayIcons.DrawSwatch(g, new Rectangle(1, 1, 10, 10), color);
        return bitmap;
    }

    /// <summary>Ohne Lizenz nach dem Testzeitraum ist die Verwaltung gesperrt: dann die Lizenz.</summary>
    private void OpenWeb()
    {
        if (!_licensing.GetStatus().FullAccess)
        {
            _license.ShowCentered("Die Verwaltung im Browser ist ohne Lizenz gesperrt.");
            return;
        }
        // UseShellExecute hands the address to the shell, which opens it in the default browser.
        Process.Start(new ProcessStartInfo(_address) { UseShellExecute = true });
    }

    private async Task ExitAsync()
    {
        // The running entry is stopped only when the setting asks for it; ExitThread then ends the
        // message loop.
        if ((await _settings.LoadAsync()).CloseEntryOnExit) await _tracking.StopAsync();
        ExitThread();
    }

    /// <summary>Beim Abmelden oder Herunterfahren wie beim Beenden über das Menü.</summary>
    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        // Waits synchronously, so the stop completes inside the handler before the session goes on
        // ending; the settings are read with the synchronous Load for the same reason.
        if (_settings.Load().CloseEntryOnExit) _tracking.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The change event may come from any thread, so the repaint is posted to the UI thread.
    /// </summary>
    private void OnChanged() => _ui.Post(_ => Run(UpdateIconAsync), null);

    private async Task UpdateIconAsync()
    {
        var current = await _tracking.GetCurrentAsync();
        // Nothing running gives Idle (red), a pause gives Paused (orange), anything else Active
        // (green).
        var state = current is null ? TrayState.Idle : current.IsPause ? TrayState.Paused : TrayState.Active;
        _icon.Icon = TrayIcons.For(state);
        // Example: a 200-character text is cut to 126 characters plus "…", exactly 127.
        var text = "Pelsavik – " + (current is null ? "nichts gebucht" : Describe(current));
        // NotifyIcon.Text takes at most 127 characters.
        _icon.Text = text.Length > 127 ? text[..126] + "…" : text;
        // Built ahead, so the right-click menu opens at once with the current state.
        await BuildMenuAsync(current);
    }

    /// <summary>
    /// Project and Activity are read with ?. so an entry loaded without them still yields text.
    /// </summary>
    private static string Describe(TimeEntry? entry) => entry switch
    {
        null => "keine",
        { IsPause: true } => "Pause",
        _ => $"{entry.Project?.Name} – {entry.Activity?.Name}",
    };

    /// <summary>Runs an action from a UI event; a failure is shown, not lost.</summary>
    private static async void Run(Func<Task> action)
    {
        // Being async void, Run can be called from event handlers without awaiting; the catch
        // keeps an exception from escaping to the synchronization context.
        try { await action(); }
        catch (Exception ex) { Program.ShowError(ex); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer stops first so no tick runs during teardown; handlers are removed before
            // the forms they may reach are disposed.
            _timer.Stop();
            _timer.Dispose();
            // Passing null ends the thread-pool wait on the show event without signalling
            // anything; the event handle itself is not closed here.
            _showWait.Unregister(null);
            _notifier.Changed -= OnChanged;
            SystemEvents.SessionEnding -= OnSessionEnding;
            // Hidden before Dispose so the icon leaves the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
            _selection.Dispose();
            _license.Dispose();
            _reminderForm.Dispose();
        }
        base.Dispose(disposing);
    }
}
