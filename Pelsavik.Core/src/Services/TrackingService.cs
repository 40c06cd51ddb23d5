using Microsoft.EntityFrameworkCore;
using Pelsavik.Core.Data;
using Pelsavik.Core.Model;
using Pelsavik.Sync;

namespace Pelsavik.Core.Services;

/// <summary>
/// Die Zeiterfassungs-Logik: Start, Stopp, Pause und der Puffer (<see cref="TimeEntry.LastSeen"/>).
/// Benutzerbezogen — jede Methode arbeitet für den angemeldeten <see cref="CurrentUser"/>;
/// die Datenbank filtert hier aktiv nach <see cref="TimeEntry.UserId"/>. Projekte und Tätigkeiten
/// sind dagegen gemeinsam und werden unverändert aufgelöst.
/// </summary>
/// <remarks>
/// Alle Zeitpunkte liegen in Lokalzeit.
/// </remarks>
public class TrackingService
{
    readonly IDbContextFactory<PelsavikDb> _dbFactory;
    readonly SettingsService _settings;
    readonly CurrentUser _user;
    readonly ChangeNotifier _notifier;
    readonly TimeProvider _clock;

    /// <summary>Erzeugt den Dienst (DI-Konstruktor). <paramref name="clock"/> ist injizierbar,
    /// damit Tests die Zeit kontrollieren können.</summary>
    public TrackingService(IDbContextFactory<PelsavikDb> dbFactory, SettingsService settings,
        CurrentUser user, ChangeNotifier notifier, TimeProvider clock)
    {
        _dbFactory = dbFactory;
        _settings = settings;
        _user = user;
        _notifier = notifier;
        _clock = clock;
    }

    /// <summary>Aktuelle Ortszeit.</summary>
    public DateTime Now => _clock.GetLocalNow().DateTime;

    /// <summary>Ortszeit, auf das eingestellte Rundungsraster gerundet (synchron).</summary>
    public DateTime RoundedNow()
    {
        var minutes = _settings.Load().RoundingMinutes;

        return Timeline.Round(Now, minutes);
    }

    /// <summary>Wie <see cref="RoundedNow"/>, asynchron.</summary>
    public async Task<DateTime> RoundedNowAsync()
    {
        var settings = await _settings.LoadAsync();

        return Timeline.Round(Now, settings.RoundingMinutes);
    }

    /// <summary>
    /// Der aktuell laufende Eintrag (Arbeit oder Pause), falls vorhanden — nur für den angemeldeten
    /// Benutzer.
    /// </summary>
    public async Task<TimeEntry?> GetCurrentAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // If more than one entry is open, the one with the latest Start wins.
        return await db.TimeEntries
            .AsNoTracking()
            .Include(e => e.Project)
            .Include(e => e.Activity)
            .Where(e => e.UserId == _user.Id && e.End == null)
            .OrderByDescending(e => e.Start)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Eindeutige Projekt-Tätigkeits-Paare des angemeldeten Benutzers aus den letzten
    /// Einträgen (für „Erneut starten") — neueste zuerst.
    /// </summary>
    public async Task<List<RecentItem>> GetRecentAsync(int? count = null)
    {
        var n = count ?? _settings.Load().RecentCount;

        await using var db = await _dbFactory.CreateDbContextAsync();

        var entries = await db.TimeEntries
            .AsNoTracking()
            .Where(e => e.UserId == _user.Id && e.IsPause == false)
            .OrderByDescending(e => e.Start)
            .Take(300)
            .Select(e => new RecentItem(
                e.ProjectId, e.Project.Name,
                e.ActivityId, e.Activity.Name,
                e.Project.Color))
            .ToListAsync();

        // Distinct keeps the first, newest, occurrence of each pair, relying on RecentItem's
        // equality. Only the last 300 work entries are scanned, so fewer than n pairs may come
        // back.
        return entries.Distinct().Take(n).ToList();
    }

    // ============================================================ Commands

    /// <summary>
    /// Starter nach Namen: legt fehlende Projekte/Tätigkeiten an (Anlage als Komfortfunktion)
    /// und startet anschließend per <see cref="StartAsync(Guid, Guid, string?, bool)"/>.
    /// </summary>
    public async Task<TimeEntry> StartAsync(string projectName, string activityName,
        string? note = null)
    {
        projectName = projectName.Trim();
        activityName = activityName.Trim();
        // Names that are empty or whitespace-only are rejected after trimming.
        if (projectName.Length == 0)
            throw new ArgumentException("Kein Projekt gewählt.");
        if (activityName.Length == 0)
            throw new ArgumentException("Keine Tätigkeit gewählt.");

        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var project = await db.Projects.FirstOrDefaultAsync(p => p.Name == projectName);
            if (project == null)
            {
                project = db.Projects.Add(new Project
                {
                    Name = projectName,
                }).Entity;
            }

            var activity = await db.Activities.FirstOrDefaultAsync(a => a.Name == activityName);
            if (activity == null)
            {
                activity = db.Activities.Add(new Activity
                {
                    Name = activityName,
                }).Entity;
            }

            // Saved here because the Guid overload reads project and activity through its own
            // context with FirstAsync, which throws if they are not stored yet.
            await db.SaveChangesAsync();

            return await StartAsync(project.Id, activity.Id, note);
        }
    }

    /// <summary>Startet einen Eintrag — beendet jeden laufenden (Arbeit oder Pause) des Benutzers.</summary>
    public async Task<TimeEntry> StartAsync(Guid projectId, Guid activityId,
        string? note = null, bool isPause = false)
    {
        // Taken once before anything is closed, so the same rounded time ends the running entry
        // and starts the new one.
        var at = RoundedNow();

        await using var db = await _dbFactory.CreateDbContextAsync();

        // FirstAsync throws for an unknown id before any running entry is touched.
        var activity = await db.Activities.FirstAsync(a => a.Id == activityId);
        var project = await db.Projects.FirstAsync(p => p.Id == projectId);

        // Closing and the new entry are saved together at the SaveChanges below, so the closed
        // entry's End equals the new entry's Start with no gap or overlap between them.
        await CloseRunningAsync(db, at);

        var entry = new TimeEntry
        {
            UserId = _user.Id,
            ProjectId = projectId,
            Project = project,
            ActivityId = activityId,
            Activity = activity,
            Start = at,
            LastSeen = Now,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            IsPause = isPause,
            // Stunden-Flags kommen von der Tätigkeit — Pausen tragen sie nie.
            IsProductive = isPause == false && activity.IsProductive,
            IsTravel = isPause == false && activity.IsTravel,
            IsCounted = isPause == false && activity.IsCounted,
            Factor = activity.Factor,
        };

        db.TimeEntries.Add(entry);
        await db.SaveChangesAsync();

        _notifier.Notify();

        return entry;
    }

    /// <summary>Schaltet zwischen Pause und Arbeit um; ohne laufenden Eintrag geschieht nichts.</summary>
    public async Task<TimeEntry?> TogglePauseAsync()
    {
        var current = await GetCurrentAsync();
        if (current == null)
            return null;

        // Project and activity carry over, but the note does not, because none is passed.
        return await StartAsync(current.ProjectId, current.ActivityId, isPause: !current.IsPause);
    }

    /// <summary>Beendet den laufenden Eintrag des Benutzers (Arbeit oder Pause), falls vorhanden.</summary>
    public async Task StopAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        await CloseRunningAsync(db, RoundedNow());
        await db.SaveChangesAsync();

        _notifier.Notify();
    }

    /// <summary>
    /// Schreibt das Puffer-Signal <see cref="TimeEntry.LastSeen"/> des laufenden Eintrags.
    /// Per ExecuteUpdate, ohne ChangeNotifier.
    /// </summary>
    public async Task HeartbeatAsync()
    {
        var now = Now;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Runs directly in the database, bypassing change tracking. It touches every open entry of
        // the user and affects zero rows when none is running.
        await db.TimeEntries
            .Where(e => e.UserId == _user.Id && e.End == null)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.LastSeen, now));
    }

    /// <summary>
    /// Nach einer Standby-Lücke: Gab es einen Herzschlag-Ausfall von mehr als
    /// <paramref name="maxGap"/> (Rechner schlief), wird der laufende Eintrag des Benutzers
    /// beim gerundeten letzten Lebenszeichen gekappt und der Eintrag zurückgegeben — dann muss der
    /// Aufrufer nachfragen. Sonst (<c>null</c>) lief alles normal weiter.
    /// </summary>
    public async Task<TimeEntry?> RecoverAfterGapAsync(TimeSpan maxGap)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        TimeEntry? gapped = null;
        var entries = await db.TimeEntries
            .Include(e => e.Project)
            .Include(e => e.Activity)
            .Where(e => e.UserId == _user.Id && e.End == null)
            .ToListAsync();

        foreach (var entry in entries)
        {
            // An entry without a heartbeat counts from its Start.
            var seen = entry.LastSeen ?? entry.Start;
            // A gap of exactly maxGap still counts as alive.
            if (Now - seen <= maxGap)
                continue;

            var end = Timeline.Round(seen, _settings.Load().RoundingMinutes);
            // Rounding can land before Start, so End is clamped. A clamped, zero-length entry is
            // removed.
            entry.End = end < entry.Start ? entry.Start : end;

            if (entry.End == entry.Start)
                db.TimeEntries.Remove(entry);

            // Also set for removed entries, and only the last one in the loop is returned.
            gapped = entry;
        }

        await db.SaveChangesAsync();

        if (gapped != null)
            _notifier.Notify();

        return gapped;
    }

    /// <summary>Letztes Lebenszeichen (Herzschlag) des laufenden Eintrags des Benutzers, falls
    /// vorhanden.</summary>
    public async Task<DateTime?> GetLastSeenAsync()
    {
        var current = await GetCurrentAsync();

        return current?.LastSeen;
    }

    /// <summary>
    /// Standby-Abfrage beantworten: Die Lücke ab <paramref name="gapStart"/> wird
    /// verworfen (<see cref="GapAction.Discard"/>) oder als Pause gebucht
    /// (<see cref="GapAction.BookAsPause"/>); beim Buchen als Pause läuft die Arbeit als neuer
    /// Eintrag weiter.
    /// </summary>
    public async Task HandleGapAsync(DateTime gapStart, GapAction action)
    {
        if (action == GapAction.Continue)
            return;

        var current = await GetCurrentAsync();
        // A gap at or before the entry's start leaves the entry untouched.
        if (current == null || gapStart <= current.Start)
            return;

        // Grenze der Lücke ist der gerundete Aussetzer, nie vor dem Start des Eintrags.
        var minutes = _settings.Load().RoundingMinutes;
        var gapStartR = Timeline.Round(gapStart, minutes);
        if (gapStartR < current.Start)
            gapStartR = current.Start;

        var now = RoundedNow();

        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var tracked = await db.TimeEntries.FirstAsync(e => e.Id == current.Id); // untracked → tracked

            // After the clamp above, this means the gap starts exactly at Start, so nothing worked
            // remains.
            if (gapStartR <= tracked.Start)
                db.TimeEntries.Remove(tracked);
            else
            {
                tracked.End = gapStartR;
                // Cleared on closing, as in CloseRunningAsync.
                tracked.LastSeen = null;
            }

            // A pause is booked only with positive length.
            if (action == GapAction.BookAsPause && now > gapStartR)
            {
                db.TimeEntries.Add(new TimeEntry
                {
                    UserId = _user.Id,
                    ProjectId = current.ProjectId,
                    ActivityId = current.ActivityId,
                    Start = gapStartR,
                    End = now,
                    IsPause = true,
                    IsProductive = false,
                    IsCounted = false,
                    Factor = current.Factor,
                });
            }

            await db.SaveChangesAsync();
        }

        if (action == GapAction.BookAsPause)
            await StartAsync(current.ProjectId, current.ActivityId, current.Note, current.IsPause);
        else
            _notifier.Notify();
    }

    // ========== Hilfen

    /// <summary>Beendet aktive Einträge <b>des angemeldeten Benutzers</b> an der übergebenen Position.</summary>
    async Task CloseRunningAsync(PelsavikDb db, DateTime at)
    {
        var running = await db.TimeEntries
            .Where(e => e.UserId == _user.Id && e.End == null)
            .ToListAsync();

        foreach (var entry in running)
        {
            // Liegt die Ende-Position nicht nach dem Start, wird der Eintrag entfernt statt mit
            // End <= Start gespeichert.
            if (at <= entry.Start)
            {
                // This happens when start and stop round to the same slot or the stop rounds
                // earlier.
                db.TimeEntries.Remove(entry);
            }
            else
            {
                entry.End = at;
                entry.LastSeen = null;
            }
        }
    }
}
